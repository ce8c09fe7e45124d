// Test helper: a BepInEx folder in a temp directory, the game booted through GameHost with the plug-in,
// its log captured, and everything unloaded at the end.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using CustomMainMenu;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomMainMenu.Tests
{
    /// <summary>
    /// Each session owns one temp root and redirects Console.Out into its log from construction
    /// until Dispose. Tests chain Settings, File, Ogg, Png or Jpg, then Boot, and must dispose the
    /// session with using so the game quits, the console is restored and the folder is deleted.
    /// Test parallelization is off for the assembly because the console and the booted game are
    /// shared by the whole process.
    /// </summary>
    internal sealed class GameSession : IDisposable
    {
        /// <summary>
        /// Keeps the console writer from before construction so Dispose can put it back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        public GameSession()
        {
            // A new GUID-named folder keeps sessions from seeing each other's files.
            Root = Path.Combine(Path.GetTempPath(), "cmm-" + Guid.NewGuid().ToString("N"));
            // Creating Assets also creates Root and its config folder on the way.
            Directory.CreateDirectory(Assets);
            Console.SetOut(_log);
        }

        public string Root { get; }

        /// <summary>
        /// Asset files are read from config/CustomMainMenu under Root, next to the config file.
        /// </summary>
        public string Assets => Path.Combine(Root, "config", "CustomMainMenu");

        public string ConfigPath => Path.Combine(Root, "config", "solvono.custommainmenu.cfg");

        public string Log => _log.ToString();

        /// <summary>
        /// Writes the whole config file, so a second call replaces the first one's text.
        /// </summary>
        public GameSession Settings(string ini)
        {
            System.IO.File.WriteAllText(ConfigPath, ini);
            return this;
        }

        public GameSession File(string name, string text)
        {
            System.IO.File.WriteAllText(Path.Combine(Assets, name), text);
            return this;
        }

        /// <summary>
        /// Writes the four-character OggS marker followed by 60 NUL characters, with no audio data
        /// after them.
        /// </summary>
        public GameSession Ogg(string name) => File(name, "OggS" + new string('\0', 60));

        /// <summary>A PNG that holds only its signature and IHDR, which is all the stand-in decoder reads.</summary>
        public GameSession Png(string name, int width, int height)
        {
            // The file is 33 bytes: an 8-byte signature, IHDR length 13 and type, then width at
            // offset 16 and height at 20, both big-endian. Reverse turns BitConverter's
            // little-endian bytes around, so 600 is written as 00 00 02 58. The remaining bytes
            // stay zero.
            var bytes = new byte[33];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
            BitConverter.GetBytes(width).Reverse().ToArray().CopyTo(bytes, 16);
            BitConverter.GetBytes(height).Reverse().ToArray().CopyTo(bytes, 20);
            System.IO.File.WriteAllBytes(Path.Combine(Assets, name), bytes);
            return this;
        }

        public GameSession Jpg(string name, int width, int height)
        {
            // Holds the SOI marker and one SOF0 segment of length 11 with 8-bit precision. Height
            // and then width follow as big-endian 16-bit values, so 1280 becomes 0x05, 0x00; only
            // the low 16 bits are kept. One component comes next, then EOI and zero padding.
            byte[] bytes = { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0, 0xFF, 0xD9, 0, 0, 0, 0, 0, 0, 0 };
            System.IO.File.WriteAllBytes(Path.Combine(Assets, name), bytes);
            return this;
        }

        public GameSession Boot(float seconds = 1f)
        {
            // The default one-second wait runs the start-up frames before any assertion.
            GameHost.Boot<CustomMainMenuPlugin>(Root);
            Wait(seconds);
            return this;
        }

        /// <summary>
        /// Advances the frame loop by the given number of game seconds.
        /// </summary>
        public void Wait(float seconds) => FrameLoop.Run(seconds);

        public void Set(string section, string key, string value)
        {
            // Goes through the plug-in's live ConfigFile with a serialized string, as an edited
            // config file would.
            GameHost.Plugin.Config[new ConfigDefinition(section, key)].SetSerializedValue(value);
        }

        /// <summary>The live object of that name, active or not.</summary>
        public static GameObject Find(string name)
        {
            // With FindObjectsSortMode.None, duplicate names give whichever match comes first. No
            // match gives null.
            return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Select(t => t.gameObject)
                .FirstOrDefault(go => go.name == name);
        }

        /// <summary>
        /// Gives default when no object has that name or it lacks the component.
        /// </summary>
        public static T Find<T>(string name) => Find(name) is GameObject go ? go.GetComponent<T>() : default;

        public static bool Shown(string name)
        {
            GameObject go = Find(name);
            // Requires activeInHierarchy, so an object under an inactive parent counts as hidden.
            return go != null && go.activeInHierarchy;
        }

        /// <summary>
        /// In Unity, overrideSprite reads back the override when one is set, and otherwise the base
        /// sprite.
        /// </summary>
        public static string SpriteOf(string name) => Find<Image>(name).overrideSprite.name;

        public void Dispose()
        {
            // Quits before restoring the console so shutdown output still lands in the log, then
            // removes the whole folder.
            GameHost.Quit();
            Console.SetOut(_console);
            Directory.Delete(Root, true);
        }
    }
}
