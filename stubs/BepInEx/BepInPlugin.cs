// Stand-in for BepInEx: the plug-in attribute and the loader-set paths.
using System;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0, 0);
        }

        public string GUID { get; }

        public string Name { get; }

        public Version Version { get; }
    }

    public static class Paths
    {
        // Whoever loads the plug-in sets these; the defaults follow the usual BepInEx layout.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");

        public static string PluginPath { get; set; } = Path.Combine("BepInEx", "plugins");
    }
}
