// Stand-in for the host program's plug-in API: the attribute that names a plug-in and its version.
using System;

namespace CyriNo.Imadoko.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; private set; }

        public string Version { get; private set; }
    }
}
