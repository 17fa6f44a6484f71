// Stand-in for the host program's plug-in API: the base of a plug-in's settings screen.
using System.Windows.Forms;

namespace CyriNo.Imadoko.Plugins
{
    public class PluginSettingControl : UserControl
    {
        /// <summary>The plug-in whose settings this control edits.</summary>
        public PluginBase Plugin { get; set; }

        public virtual void Reload()
        {
        }

        public virtual void Commit()
        {
        }
    }
}
