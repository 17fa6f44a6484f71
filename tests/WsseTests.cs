using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AtomPhotoUploader;
using Xunit;

namespace Tests
{
    public class WsseTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DigestIsSha1OfNonceCreatedAndPassword(bool flickr)
        {
            // Several headers, so that a nonce whose sign bit is set turns up for the Flickr form.
            for (int i = 0; i < 20; i++)
            {
                string header = flickr ? Atom.GetWSSEHeader_Flickr("alice", "secret") : Atom.GetWSSEHeader("alice", "secret");
                Match match = Regex.Match(header, "^UsernameToken Username=\"alice\", PasswordDigest=\"(.*)\", Nonce=\"(.*)\", Created=\"(.*)\"$");
                Assert.True(match.Success, header);
                string nonce = match.Groups[2].Value;
                if (flickr)
                {
                    Assert.Matches("^[0-9]+$", nonce);
                }
                byte[] nonceB = flickr ? Encoding.UTF8.GetBytes(nonce) : Convert.FromBase64String(nonce);
                byte[] rest = Encoding.UTF8.GetBytes(match.Groups[3].Value + "secret");
                byte[] all = new byte[nonceB.Length + rest.Length];
                nonceB.CopyTo(all, 0);
                rest.CopyTo(all, nonceB.Length);
                Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(all)), match.Groups[1].Value);
            }
        }
    }
}
