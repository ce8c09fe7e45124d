using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CustomMainMenu
{
    /// <summary>
    /// BepInEx entry point. Holds the static state the other parts share; Awake overwrites
    /// Instance, so one instance is expected.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CustomMainMenuPlugin : BaseUnityPlugin
    {
        internal const string PluginGuid = "solvono.custommainmenu";
        internal const string PluginName = "Custom Main Menu";
        internal const string PluginVersion = "1.6.0";

        /// <summary>Folder under BepInEx/config that holds the player's own logo, music, tips, changelog and art.</summary>
        internal const string AssetFolderName = "CustomMainMenu";

        internal static CustomMainMenuPlugin Instance;
        internal static ConfigEntry<bool> ModEnabled;
        internal static ManualLogSource ModLog;
        internal static bool MainMenuActive;
        internal static GameObject DiscordPanelRoot;

        private static ConfigEntry<bool> _verboseLogging;
        private static Sprite _menuLogoSprite;
        private static readonly System.Random Random = new System.Random();
        private Harmony _harmony;

        /// <summary>
        /// False before Awake and after OnDestroy, since Instance is null then.
        /// </summary>
        internal static bool IsActive => Instance != null && ModEnabled != null && ModEnabled.Value;

        internal static bool IsVerboseLogging => _verboseLogging != null && _verboseLogging.Value;

        private void Awake()
        {
            Instance = this;
            ModLog = Logger;

            // Bind everything before the first write, so MenuAmbientMute can still read the retired section.
            Config.SaveOnConfigSet = false;
            ModEnabled = Config.Bind("General", "Enabled", true, "Turn the whole plug-in on or off. Off leaves every menu and loading screen vanilla.");
            _verboseLogging = Config.Bind("General", "VerboseLogging", false, "Log every step the plug-in takes.");
            SkipStartupIntro.BindConfig(Config);
            LogoPlacement.BindConfig(Config);
            MenuAmbientMute.BindConfig(Config);
            MenuMusic.BindConfig(Config);
            LoadingTips.BindConfig(Config);
            MenuChangelog.BindConfig(Config);
            DiscordPanelVisibility.BindConfig(Config);
            // Saving is switched back on only after every part has bound its entries; the
            // canonical layout is then written once.
            Config.SaveOnConfigSet = true;
            ConfigLayout.TryWrite(Config);

            MenuChangelog.Initialize();
            _harmony = new Harmony(PluginGuid);
            // Patches go in only after every entry is bound, so no patched method sees an unbound
            // entry.
            _harmony.PatchAll(typeof(CustomMainMenuPlugin).Assembly);
            LogInfo($"{PluginName} {PluginVersion} loaded (Enabled={ModEnabled.Value}).");

            if (IsVerboseLogging)
            {
                LogInfo(LogoPlacement.DescribeConfig());
                LogInfo(LoadingTips.DescribeConfig());
                LogInfo(MenuMusic.DescribeConfig());
            }
        }

        private void OnDestroy()
        {
            // Removes only the patches made under this plugin's Harmony id.
            _harmony?.UnpatchAll(PluginGuid);
            MenuMusic.StopImmediate();
            LoadingScreens.StopAllWatchers("plug-in unloaded");
            MenuAmbientMute.Shutdown();
            MenuChangelog.Shutdown();
            WorldMusicMute.Release();
            MainMenuActive = false;
            // Instance is cleared last, after every part has shut down; from here on IsActive is
            // false.
            Instance = null;
        }

        internal static void LogInfo(string message) => ModLog?.LogInfo(message);

        internal static void LogWarn(string message) => ModLog?.LogWarning(message);

        /// <summary>The menu is on screen: every part starts its menu session.</summary>
        internal static void PresentMainMenu(FejdStartup fejd, string reason)
        {
            // MainMenuActive makes repeated calls no-ops until LeaveMainMenu runs.
            if (!IsActive || fejd == null || MainMenuActive)
            {
                return;
            }

            MainMenuActive = true;
            LogInfo($"Main menu presented ({reason}).");
            // Any loading session left over is ended before the menu parts start.
            LoadingScreens.ResetForMainMenu();
            ApplyMenuLogo(fejd);
            MenuMusic.ResetForNewMenu();
            MenuMusic.RefreshTrackState();
            // World music is muted before the custom track starts.
            SilenceMusicManForMainMenu();
            MenuMusic.Start();
            MenuAmbientMute.Apply();
            // Instance is non-null here, because IsActive was checked above.
            Instance.StartCoroutine(MenuAtmosphere.ApplyWhenReady());
            MenuChangelog.OnMenuPresented();
            MenuChangelog.ApplyOnMenuOpen(fejd);
            DiscordPanelVisibility.Refresh(fejd, reason);
        }

        /// <summary>FejdStartup is gone: the menu session of every part ends.</summary>
        internal static void LeaveMainMenu()
        {
            // Runs even with the plug-in disabled, so a session started while it was enabled still
            // ends.
            if (!MainMenuActive)
            {
                return;
            }

            MainMenuActive = false;
            if (!IsActive)
            {
                // With the plug-in off, music stops now rather than playing on into the world
                // load.
                MenuMusic.StopImmediate();
            }

            // Custom music still playing through the world load keeps the world music muted until it stops.
            if (!MenuMusic.IsPlaying)
            {
                WorldMusicMute.Release();
            }

            MenuAmbientMute.Restore();
            MenuChangelog.StopWatching();
            DiscordPanelVisibility.ResetSessionState();
            LogoPlacement.ResetMenuSession();
            // The menu logo sprite and its texture belong to this class and are destroyed when the
            // session ends.
            DestroyOwnedSprite(_menuLogoSprite);
            _menuLogoSprite = null;
            LogInfo("Main menu left.");
        }

        internal static bool HasCustomMenuMusic() => IsActive && MenuMusic.HasTrack;

        internal static void SilenceMusicManForMainMenu()
        {
            if (HasCustomMenuMusic())
            {
                WorldMusicMute.Engage();
            }
        }

        internal static void OnVanillaStartupMusicReset()
        {
            // Outside the main menu, a vanilla music reset is left alone.
            if (MainMenuActive)
            {
                SilenceMusicManForMainMenu();
            }
        }

        internal static void PauseMenuMusicForCinematic() => MenuMusic.PauseForCinematic();

        internal static void ResumeMenuMusicAfterCinematic() => MenuMusic.ResumeAfterCinematic();

        internal static void CommitMenuMusicFadeForWorldEntry(string trigger) => MenuMusic.CommitForWorldEntry(trigger);

        /// <summary>
        /// The asset root under BepInEx/config; the defaults root is the folder holding this
        /// assembly.
        /// </summary>
        internal static string GetAssetRootPath() => Path.Combine(Paths.ConfigPath, AssetFolderName);

        internal static string GetPluginDefaultsRoot() => Path.GetDirectoryName(typeof(CustomMainMenuPlugin).Assembly.Location);

        internal static string GetLogoPath() => FindAsset("logo.png", "logo.jpg");

        internal static string GetCustomTipsPath() => FindAsset(LoadingTips.ContentFileName);

        internal static string GetChangelogPath() => FindAsset(MenuChangelog.ContentFileName);

        /// <summary>One loading*.png or loading*.jpg, picked at random, from the asset root, else the defaults root.</summary>
        internal static string GetRandomLoadingArtPath()
        {
            // The asset root wins whenever it holds at least one match; the defaults root is
            // searched only when it holds none. With three matches, each has a one in three
            // chance.
            foreach (string root in new[] { GetAssetRootPath(), GetPluginDefaultsRoot() })
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                string[] art = Directory.GetFiles(root, "loading*.png").Concat(Directory.GetFiles(root, "loading*.jpg")).ToArray();
                if (art.Length > 0)
                {
                    return art[Random.Next(art.Length)];
                }
            }

            return null;
        }

        /// <summary>The first of the names in the asset root, else in the defaults root; null when neither has one.</summary>
        private static string FindAsset(params string[] names)
        {
            // Roots form the outer loop, so logo.jpg in the asset root beats logo.png in the
            // defaults root.
            foreach (string root in new[] { GetAssetRootPath(), GetPluginDefaultsRoot() })
            {
                foreach (string name in names)
                {
                    string path = Path.Combine(root, name);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }

            return null;
        }

        internal static Sprite LoadSpriteFromDisk(string path)
        {
            Sprite sprite = LoadingScreens.SpriteFromFile(path);
            if (sprite != null)
            {
                sprite.name = Path.GetFileName(path);
            }

            return sprite;
        }

        /// <summary>Shows the sprite on the image, fitted into the image's box at the sprite's own aspect.</summary>
        internal static void ApplyLogo(Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.overrideSprite = sprite;
            image.color = Color.white;
            image.enabled = true;
            image.preserveAspect = true;

            RectTransform rt = image.rectTransform;
            Rect box = rt.rect;
            if (sprite.rect.width > 0f && sprite.rect.height > 0f && box.width > 0f && box.height > 0f)
            {
                // Fits the sprite into the box at its own aspect. A 400x200 box and an 800x200
                // sprite give scale min(0.5, 1) = 0.5, so the result is 400x100. Any zero size
                // leaves sizeDelta alone.
                float scale = Mathf.Min(box.width / sprite.rect.width, box.height / sprite.rect.height);
                rt.sizeDelta = new Vector2(sprite.rect.width * scale, sprite.rect.height * scale);
            }
        }

        /// <summary>Hides the glow and particle children of a vanilla logo.</summary>
        internal static void HideLogoVfxChildren(Transform logo)
        {
            for (int i = 0; i < logo.childCount; i++)
            {
                // Every child is turned off, whatever it holds.
                logo.GetChild(i).gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Also destroys the sprite's texture, so pass only sprites whose texture nothing else
        /// uses. Unity destroys both at the end of the frame.
        /// </summary>
        internal static void DestroyOwnedSprite(Sprite sprite)
        {
            if (sprite == null)
            {
                return;
            }

            Texture2D texture = sprite.texture;
            UnityEngine.Object.Destroy(sprite);
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        private static void ApplyMenuLogo(FejdStartup fejd)
        {
            // Takes the first Image named "Logo", inactive ones included.
            Image logo = fejd.m_mainMenu != null
                ? fejd.m_mainMenu.GetComponentsInChildren<Image>(true).FirstOrDefault(image => image.name == "Logo")
                : null;
            if (logo == null)
            {
                LogInfo("Menu logo not found under the main menu; logo left as-is.");
                return;
            }

            string path = GetLogoPath();
            Sprite sprite = path != null ? LoadSpriteFromDisk(path) : null;
            if (path == null)
            {
                LogInfo("No logo.png or logo.jpg in config or plugin defaults; vanilla menu logo stays.");
            }
            else if (sprite == null)
            {
                LogWarn($"Custom logo {path} could not be decoded; vanilla menu logo stays.");
            }
            else
            {
                // The previous sprite is destroyed only once a new one has decoded, so a failed
                // decode keeps it on screen.
                DestroyOwnedSprite(_menuLogoSprite);
                _menuLogoSprite = sprite;
                ApplyLogo(logo, sprite);
                HideLogoVfxChildren(logo.transform);
                LogInfo($"Custom menu logo applied: {path}.");
            }

            // The offset applies whether or not the vanilla logo was replaced.
            LogoPlacement.ApplyMenuOffset(logo);
        }
    }
}
