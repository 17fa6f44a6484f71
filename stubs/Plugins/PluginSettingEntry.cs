// Stand-in for the host program's plug-in API: one setting of a plug-in, a key and its value.
namespace CyriNo.Imadoko.Plugins
{
    public class PluginSettingEntry
    {
        public PluginSettingEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }

        public string Value { get; private set; }
    }
}
