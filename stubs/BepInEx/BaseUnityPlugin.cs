// Stand-in for BepInEx: the base class of a plug-in, giving it Config and Logger.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null)
            {
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            }

            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
