// Stand-in for the host program: loads the plug-in from the assemblies beside it, keeps its
// settings in settings.txt there, and runs one job:
//   settings | post PICTURE COMMENT LATITUDE LONGITUDE | location LATITUDE LONGITUDE
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyriNo.Imadoko.Plugins;

namespace Host
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Type type = Directory.GetFiles(dir, "*.dll")
                .SelectMany(file => Assembly.LoadFrom(file).GetExportedTypes())
                .First(t => !t.IsAbstract && t.IsSubclassOf(typeof(PluginBase)) && t.IsDefined(typeof(PluginAttribute), false));
            PluginAttribute attribute = (PluginAttribute)Attribute.GetCustomAttribute(type, typeof(PluginAttribute));
            PluginBase plugin = (PluginBase)Activator.CreateInstance(type);
            Console.WriteLine("{0} {1} {2}", attribute.Name, attribute.Version, plugin.TargetUri);

            string settingsPath = Path.Combine(dir, "settings.txt");
            if (File.Exists(settingsPath))
            {
                plugin.Setting = File.ReadAllLines(settingsPath)
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .Select(pair => new PluginSettingEntry(pair[0], pair[1]))
                    .ToArray();
            }

            UploadResult result;
            switch (args.Length == 0 ? "" : args[0])
            {
                case "settings":
                    PluginSettingControl control = plugin.CreateSettingControl();
                    control.Reload();
                    control.Dock = DockStyle.Fill;
                    Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                    Form form = new Form { Text = attribute.Name, AcceptButton = ok, ClientSize = control.Size };
                    form.Controls.Add(control);
                    form.Controls.Add(ok);
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        control.Commit();
                        File.WriteAllLines(settingsPath, plugin.Setting.Select(entry => entry.Key + "=" + entry.Value));
                    }
                    return;
                case "post":
                    result = plugin.PostPicture(args[1], args[2], args[3], args[4], new bool[0]);
                    break;
                case "location":
                    result = plugin.PostLocation(args[1], args[2]);
                    break;
                default:
                    Console.WriteLine("usage: settings | post PICTURE COMMENT LATITUDE LONGITUDE | location LATITUDE LONGITUDE");
                    return;
            }
            Console.WriteLine("{0} {1}", result.Success, result.Content);
        }
    }
}
