using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using AtomPhotoUploader;
using CyriNo.Imadoko.HatenaFotolife;
using CyriNo.Imadoko.Plugins;
using PhotoService;
using Xunit;

namespace Tests
{
    // Runs the photo service stand-in on this machine and sends every request to it as a proxy.
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets a fresh folder name under the temp path, so no files are left over
        /// from an earlier run; Dispose deletes it with everything in it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly AtomEndpoint Endpoint;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            // The port has to match the proxy address two lines below. These credentials are the
            // only ones the endpoint accepts, and PostPictureFailures relies on that.
            Endpoint = new AtomEndpoint(18091, "alice", "secret", Folder);
            Endpoint.Start();
            // This sets a static default that holds for the whole process;
            // PostAfterASuccessThatGetsNoResponseFails swaps it for one post and then puts it
            // back.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:18091/");
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw on the endpoint's serving thread, and
            // that ends its loop.
            Endpoint.Stop();
            Directory.Delete(Folder, true);
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Each call builds a new plug-in whose Setting holds only User and Pass, so no state
        /// carries over from earlier posts.
        /// </summary>
        private UploadResult Post(string user, string pass, byte[] picture, string comment)
        {
            PluginBase plugin = new HatenaFotolifePlugin();
            plugin.Setting = new[] { new PluginSettingEntry("User", user), new PluginSettingEntry("Pass", pass) };
            return Post(plugin, picture, comment);
        }

        private UploadResult Post(PluginBase plugin, byte[] picture, string comment)
        {
            // The endpoint names each saved file with a 32-digit hex GUID and no extension, so
            // upload.jpg never collides with a saved picture in the shared folder.
            string file = Path.Combine(service.Folder, "upload.jpg");
            File.WriteAllBytes(file, picture);
            UploadResult result = plugin.PostPicture(file, comment, "\"35.68\"", "\"139.76\"", new bool[0]);
            // The file is deleted only when PostPicture returns; if it throws, the file stays
            // until Dispose removes the folder.
            File.Delete(file);
            return result;
        }

        [Fact]
        public void PostPictureSavesPictureAndLinksItsPage()
        {
            // A fixed seed gives the same random bytes on every run, so a failure can be repeated,
            // and the byte-for-byte comparison below still means something.
            byte[] picture = new byte[3000];
            new Random(1).NextBytes(picture);
            // The comment contains <, & and >, which have to survive XML escaping on the way out;
            // the last assert reads the title the endpoint parsed to check that the same text
            // arrived.
            UploadResult result = Post("alice", "secret", picture, "a <&> b");

            Assert.True(result.Success, result.Content);
            // Content is expected to be HTML with a refresh whose URL= value ends at a double
            // quote, plus an anchor; the first regex reads the refresh and the second reads the
            // anchor.
            string refresh = Regex.Match(result.Content, "URL=([^\"]*)\"").Groups[1].Value;
            string link = Regex.Match(result.Content, "<a href=\"([^\"]*)\"").Groups[1].Value;
            Assert.Matches("^http://f\\.hatena\\.ne\\.jp/alice/[0-9a-f]+$", refresh);
            Assert.Equal(refresh, link);
            // The text after the last slash is the name the endpoint saved the picture under in
            // Folder, so this compares the stored bytes with the original ones.
            Assert.Equal(picture, File.ReadAllBytes(Path.Combine(service.Folder, refresh.Substring(refresh.LastIndexOf('/') + 1))));
            Assert.Equal("a <&> b", service.Endpoint.LastEntry.DocumentElement["title", "http://purl.org/atom/ns#"].InnerText);
        }

        /// <summary>
        /// Every case is expected to fail with an exact message. A wrong password gets the
        /// endpoint's 401 and the upload-failed text, while an empty user or an empty password is
        /// expected to give a different message.
        /// </summary>
        [Theory]
        [InlineData("alice", "wrong", "アップロードに失敗しました。")]
        [InlineData("", "secret", "同期処理が開始できませんでした。")]
        [InlineData("alice", "", "同期処理が開始できませんでした。")]
        public void PostPictureFailures(string user, string pass, string message)
        {
            UploadResult result = Post(user, pass, new byte[] { 1, 2, 3 }, "c");
            Assert.False(result.Success);
            Assert.Equal(message, result.Content);
        }

        [Fact]
        public void PostAfterASuccessThatGetsNoResponseFails()
        {
            PluginBase plugin = new HatenaFotolifePlugin();
            plugin.Setting = new[] { new PluginSettingEntry("User", "alice"), new PluginSettingEntry("Pass", "secret") };
            // A successful post on the same plug-in instance comes first, so the failing post
            // below is made by a plug-in that has already finished one post.
            Assert.True(Post(plugin, new byte[] { 1, 2, 3 }, "first").Success);

            // This listener reads the second post, then closes the connection with no HTTP response.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 18092);
            silent.Start();
            // The callback reads the request one byte at a time until the text so far ends with
            // "</entry>", which is the end of the Atom body. It then disposes the client, closing
            // the connection without writing any HTTP response.
            silent.BeginAcceptTcpClient(async =>
            {
                using (TcpClient client = silent.EndAcceptTcpClient(async))
                {
                    string received = string.Empty;
                    while (!received.EndsWith("</entry>"))
                    {
                        received += (char)client.GetStream().ReadByte();
                    }
                }
            }, null);
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Only the second post goes to the silent listener; the finally block restores the
            // fixture's proxy and stops the listener, so later tests reach the endpoint again.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:18092/");
            try
            {
                UploadResult result = Post(plugin, new byte[] { 1, 2, 3 }, "second");
                Assert.False(result.Success);
                // The expected result is a failure with empty Content, not one of the messages
                // checked in PostPictureFailures.
                Assert.Equal(string.Empty, result.Content);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                silent.Stop();
            }
        }

        [Fact]
        public void PostCompletesOnlyAfterPostFinishedHasRun()
        {
            XmlDocument entry = new XmlDocument();
            // The content is valid Base64 and the entry has a title, so the endpoint saves it.
            // Because the request's host is f.hatena.ne.jp, the endpoint decodes the Nonce as
            // Base64 when it checks the digest.
            entry.LoadXml("<entry xmlns=\"http://purl.org/atom/ns#\"><title>t</title><content mode=\"base64\">AQID</content></entry>");
            AtomResponse response = null;
            Atom atom = new Atom("http://f.hatena.ne.jp/atom/post");
            // A handler that takes a while, as a slow response body does in Atom's own callback.
            atom.PostFinished += r => { Thread.Sleep(500); response = r; };
            IAsyncResult result = atom.Post(entry, "alice", "secret", null);

            // SpinUntil returns false once 30 seconds pass without completion, and that fails the
            // test instead of leaving it hanging.
            Assert.True(SpinWait.SpinUntil(() => result.IsCompleted, 30000));
            Assert.NotNull(response);
        }

        [Fact]
        public void FlickrPostIsAcceptedWithStandaloneAfterFirstChild()
        {
            XmlDocument entry = new XmlDocument();
            entry.LoadXml("<entry xmlns=\"http://purl.org/atom/ns#\"><title>t</title><content mode=\"base64\">AQID</content></entry>");
            AtomResponse response = null;
            ManualResetEvent finished = new ManualResetEvent(false);
            Atom atom = new Atom("http://www.flickr.com/services/atom/upload/");
            // Setting the event lets the test wait for the callback itself rather than for the
            // completion of the IAsyncResult.
            atom.PostFinished += r => { response = r; finished.Set(); };
            atom.Post(entry, "alice", "secret", null);

            Assert.True(finished.WaitOne(30000));
            // The endpoint answers 401 for a bad digest and 400 for a bad entry, so Created shows
            // that both the Flickr digest and the content were accepted.
            Assert.Equal(HttpStatusCode.Created, response.HTTPStatusCode);
            // ChildNodes[1] is the node that follows the entry's first child; the test expects
            // Atom to have put a typepad-namespace standalone element holding "1" there before
            // sending.
            XmlNode second = service.Endpoint.LastEntry.DocumentElement.ChildNodes[1];
            Assert.Equal("standalone", second.LocalName);
            Assert.Equal("http://sixapart.com/atom/typepad#", second.NamespaceURI);
            Assert.Equal("1", second.InnerText);
        }
    }
}
