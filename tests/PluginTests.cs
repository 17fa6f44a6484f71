/*
 * Drives the Hatena Fotolife plug-in through the PluginBase API with no network: one test loads
 * the settings control from Setting and commits it back, and the other checks the answer to a
 * location-only post.
 */
using System.Linq;
using System.Windows.Forms;
using CyriNo.Imadoko.HatenaFotolife;
using CyriNo.Imadoko.Plugins;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        [Fact]
        public void SettingScreenShowsAndCommitsUserAndPass()
        {
            PluginBase plugin = new HatenaFotolifePlugin();
            // An unrelated "Other" entry comes first, so Reload has to find User and Pass by key,
            // not by position in the array.
            plugin.Setting = new[] { new PluginSettingEntry("Other", "x"), new PluginSettingEntry("User", "alice"), new PluginSettingEntry("Pass", "secret") };
            PluginSettingControl control = plugin.CreateSettingControl();
            control.Reload();
            // Find with true searches nested child controls as well, and Single fails the test if
            // the name is missing or appears more than once.
            TextBox user = (TextBox)control.Controls.Find("userNameTextBox", true).Single();
            TextBox pass = (TextBox)control.Controls.Find("passwordTextBox", true).Single();
            Assert.Equal("alice", user.Text);
            Assert.Equal("secret", pass.Text);

            user.Text = "bob";
            pass.Text = "hunter2";
            control.Commit();
            // The expected sequence holds only User and Pass, in that order, so Commit is expected
            // to replace the whole Setting array and drop the "Other" entry.
            Assert.Equal(new[] { "User=bob", "Pass=hunter2" }, plugin.Setting.Select(entry => entry.Key + "=" + entry.Value));
        }

        [Fact]
        public void PostLocationSaysLocationOnlyPostsAreNotSupported()
        {
            // The coordinates carry literal quotation marks, the same form ServiceTests passes;
            // the result is expected to count as a success while its Content says that
            // location-only uploads are not supported.
            UploadResult result = new HatenaFotolifePlugin().PostLocation("\"35.68\"", "\"139.76\"");
            Assert.True(result.Success);
            Assert.Contains("位置情報のみのアップロードには対応していません。", result.Content);
        }
    }
}
