// Stand-in for the photo service's Atom endpoint: checks each POST's X-WSSE digest against its
// own user and password, saves the entry's picture in a folder and answers 201 with the entry's
// links. Start: mono PhotoService.exe PORT USER PASSWORD FOLDER
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace PhotoService
{
    public class AtomEndpoint
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string user;
        private readonly string password;
        private readonly string folder;

        public AtomEndpoint(int port, string user, string password, string folder)
        {
            listener.Prefixes.Add("http://*:" + port + "/");
            this.user = user;
            this.password = password;
            this.folder = folder;
        }

        /// <summary>The last entry that was read, whether or not it was accepted.</summary>
        public XmlDocument LastEntry { get; private set; }

        public static void Main(string[] args)
        {
            Directory.CreateDirectory(args[3]);
            new AtomEndpoint(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerResponse response = context.Response;
                string outcome = Handle(context.Request, response);
                Console.WriteLine(outcome);
                response.Close();
            }
        }

        // Answers one request and returns its log line: the user, the title, and the saved file or
        // why it was refused.
        private string Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            XmlDocument entry = new XmlDocument();
            try
            {
                entry.Load(request.InputStream);
            }
            catch (XmlException)
            {
                entry = null;
            }
            LastEntry = entry;
            XmlElement root = entry == null ? null : entry.DocumentElement;
            XmlElement title = root == null ? null : root["title", root.NamespaceURI];
            XmlElement content = root == null ? null : root["content", root.NamespaceURI];
            string titleText = title == null ? null : title.InnerText;

            Match wsse = Regex.Match(request.Headers["X-WSSE"] ?? "",
                "Username=\"(.*?)\", PasswordDigest=\"(.*?)\", Nonce=\"(.*?)\", Created=\"(.*?)\"");
            string name = wsse.Groups[1].Value;
            string prefix = name + " \"" + titleText + "\": ";
            if (!wsse.Success || name != user || !DigestMatches(request.Url.Host, wsse.Groups[2].Value, wsse.Groups[3].Value, wsse.Groups[4].Value))
            {
                response.StatusCode = 401;
                return prefix + "refused, 401: unknown user or wrong digest";
            }

            byte[] picture = null;
            try
            {
                picture = title == null || content == null ? null : Convert.FromBase64String(content.InnerText);
            }
            catch (FormatException)
            {
            }
            if (picture == null)
            {
                response.StatusCode = 400;
                return prefix + "refused, 400: no entry with a title and base64 content";
            }

            string fileName = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(Path.Combine(folder, fileName), picture);

            string host = request.UserHostName;
            string escapedTitle = SecurityElement.Escape(titleText);
            byte[] body = Encoding.UTF8.GetBytes(
                "<entry xmlns=\"http://purl.org/atom/ns#\">" +
                    "<title>" + escapedTitle + "</title>" +
                    "<link rel=\"service.edit\" type=\"application/x.atom+xml\" href=\"http://" + host + "/atom/edit/" + fileName + "\" title=\"" + escapedTitle + "\"/>" +
                    "<link href=\"http://" + host + "/" + user + "/" + fileName + "\" rel=\"alternate\" type=\"text/html\"/>" +
                "</entry>");
            response.StatusCode = 201;
            response.ContentType = "application/x.atom+xml";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            return prefix + "saved " + Path.Combine(folder, fileName);
        }

        // The digest is Base64(SHA-1(nonce bytes + Created + password)). The nonce bytes are the
        // Base64-decoded Nonce, but the Nonce text's UTF-8 bytes on www.flickr.com.
        private bool DigestMatches(string host, string digest, string nonce, string created)
        {
            byte[] nonceB;
            try
            {
                nonceB = host == "www.flickr.com" ? Encoding.UTF8.GetBytes(nonce) : Convert.FromBase64String(nonce);
            }
            catch (FormatException)
            {
                return false;
            }
            byte[] rest = Encoding.UTF8.GetBytes(created + password);
            byte[] all = new byte[nonceB.Length + rest.Length];
            nonceB.CopyTo(all, 0);
            rest.CopyTo(all, nonceB.Length);
            return digest == Convert.ToBase64String(new SHA1Managed().ComputeHash(all));
        }
    }
}
