/*
 * Checks the X-WSSE header that Atom builds, in both its usual and its Flickr form, by recomputing
 * the digest from the header's own Nonce and Created values and checking that Created is the
 * current UTC time. TZ is set to Asia/Tokyo for each test and put back afterwards.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AtomPhotoUploader;
using Xunit;

namespace Tests
{
    public class WsseTests : IDisposable
    {
        /// <summary>
        /// Holds the TZ value from before the test, null if it was unset, so that Dispose can put
        /// it back; setting null removes the variable.
        /// </summary>
        private readonly string zone = Environment.GetEnvironmentVariable("TZ");

        // A local zone other than UTC, so that local time passed off as UTC shows in Created.
        public WsseTests()
        {
            SetZone("Asia/Tokyo");
        }

        public void Dispose()
        {
            SetZone(zone);
        }

        private static void SetZone(string name)
        {
            Environment.SetEnvironmentVariable("TZ", name);
            // Clearing the cached data makes the local zone be read again, so the TZ change takes
            // effect on systems where that variable decides the local zone.
            TimeZoneInfo.ClearCachedData();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DigestIsSha1OfNonceCreatedAndPassword(bool flickr)
        {
            // Several headers, so that a nonce whose sign bit is set turns up for the Flickr form.
            for (int i = 0; i < 20; i++)
            {
                // Each of the twenty headers has a fresh nonce and time, and every one of them has
                // to pass.
                string header = flickr ? Atom.GetWSSEHeader_Flickr("alice", "secret") : Atom.GetWSSEHeader("alice", "secret");
                // The whole header has to match: the UsernameToken prefix, user alice, then
                // digest, nonce and Created in that order, with nothing after them.
                Match match = Regex.Match(header, "^UsernameToken Username=\"alice\", PasswordDigest=\"(.*)\", Nonce=\"(.*)\", Created=\"(.*)\"$");
                Assert.True(match.Success, header);
                string nonce = match.Groups[2].Value;
                if (flickr)
                {
                    // A nonce printed from a negative number would start with "-" and fail here.
                    Assert.Matches("^[0-9]+$", nonce);
                }
                // This follows the endpoint's DigestMatches rule: the Flickr form hashes the UTF-8
                // bytes of the digits, the usual form hashes the Base64-decoded nonce, and Created
                // and the password follow in both.
                byte[] nonceB = flickr ? Encoding.UTF8.GetBytes(nonce) : Convert.FromBase64String(nonce);
                byte[] rest = Encoding.UTF8.GetBytes(match.Groups[3].Value + "secret");
                byte[] all = new byte[nonceB.Length + rest.Length];
                nonceB.CopyTo(all, 0);
                rest.CopyTo(all, nonceB.Length);
                Assert.Equal(Convert.ToBase64String(SHA1.Create().ComputeHash(all)), match.Groups[1].Value);
                // A Created ending in Z or an offset is converted to UTC. Tokyo is nine hours
                // ahead of UTC, so a local time labelled as UTC lands nine hours past UtcNow and
                // falls outside the one-minute range.
                DateTime created = DateTime.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                Assert.InRange(created, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            }
        }
    }
}
