/*
 * Builds WSSE UsernameToken headers and posts an XML document as an Atom entry over HTTP, then
 * reports the reply through the PostFinished event. Post checks the credentials and has
 * CreateAtomRequest build the request and its header. It then writes the UTF-8 body synchronously
 * and waits for the reply asynchronously. PostCallback buffers the reply into an AtomResponse and
 * raises the event. CreateAtomRequest may change the document, so it runs before the body is
 * serialized.
 */
using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace AtomPhotoUploader
{
	public delegate void PostFinishedDelegate(AtomResponse response);

	public class Atom
	{
		public event PostFinishedDelegate PostFinished;

		string url;

		public Atom(string url)
		{
			this.url = url;
		}

		public static string GetWSSEHeader(string username, string password)
		{
			byte[] nonceB = new byte[8];
			new RNGCryptoServiceProvider().GetBytes(nonceB);
			// The digest hashes the 8 raw nonce bytes, while the header carries their Base64 form.
			return GetWSSEHeaderInternal(username, password, nonceB, Convert.ToBase64String(nonceB));
		}

		public static string GetWSSEHeader_Flickr(string username, string password)
		{
			byte[] randomB = new byte[4];
			new RNGCryptoServiceProvider().GetBytes(randomB);
			// Masking with int.MaxValue clears the sign bit, so -5 becomes 2147483643. The digest
			// hashes the UTF-8 bytes of this decimal string, which is also the header nonce.
			string nonceS = (BitConverter.ToInt32(randomB, 0) & int.MaxValue).ToString();
			return GetWSSEHeaderInternal(username, password, Encoding.UTF8.GetBytes(nonceS), nonceS);
		}

		private static string GetWSSEHeaderInternal(string username, string password, byte[] nonceB, string nonce)
		{
			string wsseHeaderFmt = "UsernameToken Username=\"{0}\", PasswordDigest=\"{1}\", Nonce=\"{2}\", Created=\"{3}\"";

			string created = DateTime.UtcNow.ToString("u").Replace(' ', 'T');
			byte[] createdB = Encoding.UTF8.GetBytes(created);
			byte[] passB = Encoding.UTF8.GetBytes(password);

			SHA1Managed sha1 = new SHA1Managed();
			sha1.Initialize();
			// The digest input is nonce, then created, then password. An 8-byte nonce, the
			// 20-character timestamp and the password "abc" give 31 bytes.
			byte[] concatB = new byte[nonceB.Length + createdB.Length + passB.Length];
			Array.Copy(nonceB, 0, concatB, 0, nonceB.Length);
			Array.Copy(createdB, 0, concatB, nonceB.Length, createdB.Length);
			Array.Copy(passB, 0, concatB, nonceB.Length + createdB.Length, passB.Length);
			byte[] hashB = sha1.ComputeHash(concatB);

			return string.Format(wsseHeaderFmt, username, Convert.ToBase64String(hashB), nonce, created);
		}

		public IAsyncResult Post(XmlDocument input, string username, string password, object userdata)
		{
			if (username == null || username.Length == 0 || password == null || password.Length == 0)
			{
				return null;
			}
			HttpWebRequest req = CreateAtomRequest(input, username, password);
			if (req == null)
			{
				return null;
			}

			// ContentLength counts UTF-8 bytes, not characters, and must be set before the request
			// stream is opened.
			byte[] postBytes = Encoding.UTF8.GetBytes(input.OuterXml);
			req.ContentLength = postBytes.Length;
			Stream reqs = req.GetRequestStream();
			reqs.Write(postBytes, 0, postBytes.Length);
			reqs.Close();

			// Request and user data travel in AsyncState as a two-element array that PostCallback
			// unpacks. The returned result completes only after PostCallback has run.
			return Task.Factory.FromAsync(req.BeginGetResponse, PostCallback, new object[2] { req, userdata });
		}

		private void PostCallback(IAsyncResult async)
		{
			object[] state = async.AsyncState as object[];
			if (state == null)
			{
				throw new ArgumentNullException("AsyncState");
			}
			HttpWebRequest req = (HttpWebRequest)state[0];
			HttpWebResponse res = null;
			try
			{
				// Error statuses arrive as a WebException. Using its Response lets those replies
				// reach PostFinished, while a failure with no response at all skips the event.
				res = req.EndGetResponse(async) as HttpWebResponse;
			}
			catch (WebException we)
			{
				res = we.Response as HttpWebResponse;
			}

			if (PostFinished != null && res != null)
			{
				AtomResponse response = new AtomResponse();
				if (state.Length > 1)
				{
					response.UserData = state[1];
				}
				response.HTTPStatus = res.StatusDescription;
				response.HTTPStatusCode = res.StatusCode;

				// The body is copied into memory because closing the reader also closes the
				// network stream. The copy is rewound so the XmlReader starts at the top.
				MemoryStream ms = new MemoryStream();
				Stream resS = res.GetResponseStream();
				{
					StreamReader sr = new StreamReader(resS);
					StreamWriter sw = new StreamWriter(ms);
					sw.Write(sr.ReadToEnd());
					sw.Flush();
					sr.Close();
					ms.Position = 0;
				}
				response.ResponseXml = new XmlTextReader(ms);

				PostFinished(response);
			}
		}

		private HttpWebRequest CreateAtomRequest(XmlDocument input, string username, string password)
		{
			HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
			if (req == null)
			{
				return null;
			}
			req.Method = "POST";

			// This is a case-sensitive prefix check. For this prefix the decimal nonce is used,
			// and a standalone element is inserted after the root's first child, which changes the
			// caller's document.
			if (url.StartsWith("http://www.flickr.com/"))
			{
				req.Headers.Add("X-WSSE", GetWSSEHeader_Flickr(username, password));
				XmlElement standalone = input.CreateElement("standalone", "http://sixapart.com/atom/typepad#");
				standalone.AppendChild(input.CreateTextNode("1"));
				input.DocumentElement.InsertAfter(standalone, input.DocumentElement.FirstChild);
			}
			else
			{
				req.Headers.Add("X-WSSE", GetWSSEHeader(username, password));
			}
			req.ContentType = "application/x.atom+xml";
			return req;
		}
	}
}
