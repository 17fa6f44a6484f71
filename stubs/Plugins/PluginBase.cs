// Stand-in for the host program's plug-in API: the base class of every plug-in.
using System;

namespace CyriNo.Imadoko.Plugins
{
    public abstract class PluginBase
    {
        private PluginSettingEntry[] setting = new PluginSettingEntry[0];

        public abstract Uri TargetUri { get; }

        public PluginSettingEntry[] Setting
        {
            get { return setting; }
            set { setting = value; }
        }

        /// <summary>Looks a value up by key in the current <see cref="Setting"/>.</summary>
        public SettingLookup SettingList
        {
            get { return new SettingLookup(this); }
        }

        public abstract UploadResult PostLocation(string latitude, string longitude);

        public abstract UploadResult PostPicture(string filePath, string comment, string latitude, string longitude, bool[] additionalSwitch);

        /// <summary>Creates the plug-in's settings control for the host, bound to this plug-in.</summary>
        public PluginSettingControl CreateSettingControl()
        {
            PluginSettingControl control = CreateSettingControlInstance();
            control.Plugin = this;
            return control;
        }

        protected abstract PluginSettingControl CreateSettingControlInstance();

        public sealed class SettingLookup
        {
            private readonly PluginBase plugin;

            internal SettingLookup(PluginBase plugin)
            {
                this.plugin = plugin;
            }

            /// <summary>The value stored under the key, or null where there is none.</summary>
            public string this[string key]
            {
                get
                {
                    foreach (PluginSettingEntry entry in plugin.Setting)
                    {
                        if (entry.Key == key)
                        {
                            return entry.Value;
                        }
                    }
                    return null;
                }
            }
        }
    }
}
