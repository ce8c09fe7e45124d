/*
 * Builds a small invite panel on the start menu's canvas and keeps its active state in line with
 * the menu screens. BindConfig must run first to create the three config entries. EnsureReady then
 * builds the panel once, stores it in CustomMainMenuPlugin.DiscordPanelRoot, and tags the main
 * menu, cinematics list and eula window with DiscordPanelRelay components, each carrying the
 * RelayKind that Evaluate accepts as the menu that just changed. Each evaluation folds
 * MainMenuActive, the overlay checks and the gating setting into one boolean, and ApplyVisible
 * writes it to the GameObject only when it differs from what was last applied or from the panel's
 * actual state.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CustomMainMenu
{
    /// <summary>
    /// Decides whether the Discord invite panel is shown. Two things bound it: the main menu
    /// being up at all, and, with "VisibleOnlyOnStartMenu" on, the start game screen itself
    /// rather than the character or world list. Overlays such as cinematics and the eula
    /// window hide it as well.
    /// </summary>
    internal static class DiscordPanelVisibility
    {
        /// <summary>
        /// These entries stay null until BindConfig runs, so every reader below checks for null
        /// first.
        /// </summary>
        private static ConfigEntry<bool> _visibleOnlyOnStartMenu;
        private static ConfigEntry<string> _discordInviteUrl;
        private static ConfigEntry<float> _logoOffsetY;
        /// <summary>
        /// Null means nothing has been applied this session, so the next ApplyVisible always
        /// writes, whatever the panel's current state.
        /// </summary>
        private static bool? _lastAppliedVisible;

        internal static void BindConfig(ConfigFile config)
        {
            _visibleOnlyOnStartMenu = config.Bind(
                "Discord Panel",
                "VisibleOnlyOnStartMenu",
                true,
                "When true, the Discord panel is visible only on the main Start Game screen. Hidden on character/world select and during load.");

            _discordInviteUrl = config.Bind(
                "Discord Panel",
                "DiscordInviteUrl",
                "https://discord.gg/example",
                "Discord invite opened by the panel button (http or https). Leave empty to disable the link.");

            // Removing the handler before binding again means a second BindConfig call leaves one
            // subscription rather than two.
            if (_logoOffsetY != null)
                _logoOffsetY.SettingChanged -= OnLogoOffsetChanged;
            // AcceptableValueRange limits this setting to -150..150 UI units.
            _logoOffsetY = config.Bind(
                "Discord Panel",
                "DiscordLogoOffsetY",
                0f,
                new ConfigDescription(
                    "Vertical offset for the Discord panel's logo image, in UI units. 0 is the default placement, negative moves it down and positive up, and the panel title and Join button stay where they are.",
                    new AcceptableValueRange<float>(-150f, 150f)));
            _logoOffsetY.SettingChanged += OnLogoOffsetChanged;
        }

        /// <summary>
        /// Reads as 0 before BindConfig has run.
        /// </summary>
        internal static float DiscordLogoOffsetY => _logoOffsetY?.Value ?? 0f;

        private static void OnLogoOffsetChanged(object sender, EventArgs e) => LogoPlacement.OnDiscordOffsetChanged();

        /// <summary>
        /// Opens the configured invite with the system handler, so the panel button doubles as
        /// the join route.
        /// </summary>
        internal static bool TryOpenInviteUrl()
        {
            // Trimming lets a value with stray spaces still open. An unbound entry becomes an
            // empty string, which fails validation.
            string url = (_discordInviteUrl?.Value ?? string.Empty).Trim();
            if (!IsValidInviteUrl(url))
                return false;

            Application.OpenURL(url);
            CustomMainMenuPlugin.LogInfo("Discord opened.");
            return true;
        }

        /// <summary>
        /// Only absolute http or https URIs pass. For example, an ftp address parses as absolute
        /// but is rejected by the scheme check.
        /// </summary>
        private static bool IsValidInviteUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return false;
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// An unbound setting counts as gating on, matching the config default of true.
        /// </summary>
        internal static bool IsGatingEnabled() => _visibleOnlyOnStartMenu == null || _visibleOnlyOnStartMenu.Value;

        /// <summary>Recompute visibility without an overlay-relay event.</summary>
        internal static void Refresh(FejdStartup fejd, string reason) => Evaluate(fejd, null, false, reason);

        /// <summary>Fold this in: a menu the relay just reported either opened or closed.</summary>
        internal static void Evaluate(FejdStartup fejd, RelayKind? changed, bool changedActive, string reason)
        {
            GameObject panel = CustomMainMenuPlugin.DiscordPanelRoot;
            // The panel is missing until EnsureReady has built it, or when BuildPanel found no
            // canvas. Until then every evaluation does nothing.
            if (panel == null)
                return;

            bool visible = ComputeShouldBeVisible(fejd, changed, changedActive);
            ApplyVisible(panel, visible, reason);
        }

        /// <summary>
        /// Visible means the main menu is up, no overlay is on top of it, and, with gating on,
        /// that the main menu screen is the one on show. eula counts as an overlay too.
        /// </summary>
        private static bool ComputeShouldBeVisible(FejdStartup fejd, RelayKind? changed, bool changedActive)
        {
            // The checks run in a fixed order: the menu flag first, then overlays, then gating, so
            // an overlay hides the panel even with gating off.
            if (!CustomMainMenuPlugin.MainMenuActive)
                return false;

            if (IsOverlayBlockingStartMenu(fejd, changed, changedActive))
                return false;

            if (!IsGatingEnabled())
                return true;

            // Trust the event being processed when there is one.
            if (fejd == null || fejd.m_mainMenu == null)
                return false;
            // When the change being processed is the main menu's own, its reported state decides.
            // Otherwise the menu's current activeInHierarchy is read.
            if (changed == RelayKind.Main)
                return changedActive;
            return fejd.m_mainMenu.activeInHierarchy;
        }

        private static bool IsOverlayBlockingStartMenu(FejdStartup fejd, RelayKind? changed, bool changedActive)
        {
            // A playing cinematic blocks the panel even when fejd is null.
            if (CinematicsManager.IsStartedPlaying())
                return true;

            if (fejd == null)
                return false;

            GameObject cinematics = fejd.m_cinematicsMenuList;
            if (cinematics != null)
            {
                // The same rule as for the main menu applies here: the relayed state wins for its
                // own kind, and the live hierarchy is used otherwise.
                bool active = changed == RelayKind.Cinematics ? changedActive : cinematics.activeInHierarchy;
                if (active)
                    return true;
            }

            EulaWindow eula = fejd.m_eulaWindow;
            if (eula != null)
            {
                // The eula window is judged by its IsWindowActive method rather than by its
                // GameObject's hierarchy state.
                bool active = changed == RelayKind.Eula ? changedActive : eula.IsWindowActive();
                if (active)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The Canvas that owns the main menu, preferring the parent of m_mainMenu, then the
        /// parent of FejdStartup, then its children.
        /// </summary>
        internal static Canvas ResolveStartMenuCanvas(FejdStartup fejd)
        {
            if (fejd == null)
                return null;

            if (fejd.m_mainMenu != null)
            {
                // Passing true includes inactive parents, so the canvas is still found while the
                // menu is hidden.
                Canvas fromMenu = fejd.m_mainMenu.GetComponentInParent<Canvas>(true);
                if (fromMenu != null)
                    return fromMenu;
            }

            Canvas fejdCanvas = fejd.GetComponentInParent<Canvas>(true);
            if (fejdCanvas != null)
                return fejdCanvas;

            return fejd.GetComponentInChildren<Canvas>(true);
        }

        private static void ApplyVisible(GameObject panel, bool visible, string reason)
        {
            // Both conditions must match to skip. If something else deactivated the panel after it
            // was last shown, the cached true no longer matches activeSelf and SetActive runs
            // again.
            if (_lastAppliedVisible == visible && panel.activeSelf == visible)
                return;

            panel.SetActive(visible);
            _lastAppliedVisible = visible;

            if (CustomMainMenuPlugin.IsVerboseLogging)
            {
                CustomMainMenuPlugin.LogInfo(
                    $"Discord panel {(visible ? "shown" : "hidden")} ({reason}); gating={IsGatingEnabled()}.");
            }
        }

        /// <summary>
        /// After a reset, the next ApplyVisible writes unconditionally.
        /// </summary>
        internal static void ResetSessionState() => _lastAppliedVisible = null;

        /// <summary>Builds the panel once per menu, then refreshes its visibility.</summary>
        internal static void EnsureReady(FejdStartup fejd, string reason)
        {
            // If BuildPanel returns null, the root stays null and the next EnsureReady call tries
            // to build it again.
            if (CustomMainMenuPlugin.DiscordPanelRoot == null)
                CustomMainMenuPlugin.DiscordPanelRoot = BuildPanel(fejd);
            Refresh(fejd, reason);
        }

        internal static void Hide(string reason)
        {
            GameObject panel = CustomMainMenuPlugin.DiscordPanelRoot;
            if (panel != null)
                ApplyVisible(panel, false, reason);
        }

        /// <summary>A panel in the lower left of the start menu: logo, title and a Join button.</summary>
        private static GameObject BuildPanel(FejdStartup fejd)
        {
            Canvas canvas = ResolveStartMenuCanvas(fejd);
            if (canvas == null)
            {
                CustomMainMenuPlugin.LogWarn("Discord panel: no start menu canvas found.");
                return null;
            }

            // An anchor and pivot of (0,0) tie the panel's lower-left corner to the canvas's
            // lower-left corner, and the position then places it 40 units in from each edge.
            GameObject panel = CreateRect("CustomMainMenuDiscordPanel", canvas.transform, Vector2.zero, new Vector2(320f, 240f), new Vector2(40f, 40f));
            GameObject logo = CreateRect("DiscordLogo", panel.transform, new Vector2(0.5f, 1f), new Vector2(128f, 128f), new Vector2(0f, -16f));
            Image logoImage = logo.AddComponent<Image>();
            logoImage.sprite = Sprite.Create(new Texture2D(128, 128, TextureFormat.RGBA32, false), new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
            logoImage.sprite.name = "discord_logo_placeholder";
            GameObject title = CreateRect("Title", panel.transform, new Vector2(0.5f, 0.5f), new Vector2(300f, 32f), new Vector2(0f, -40f));
            title.AddComponent<TextMeshProUGUI>().text = "Join us on Discord";
            GameObject join = CreateRect("Join", panel.transform, new Vector2(0.5f, 0f), new Vector2(200f, 48f), new Vector2(0f, 12f));
            // The lambda throws away TryOpenInviteUrl's result, so a click with an invalid URL
            // simply does nothing.
            join.AddComponent<Button>().onClick.AddListener(() => TryOpenInviteUrl());
            CreateRect("Label", join.transform, new Vector2(0.5f, 0.5f), new Vector2(200f, 48f), Vector2.zero).AddComponent<TextMeshProUGUI>().text = "Join";
            // The configured offset is applied once the logo image exists, so the current setting
            // takes effect as soon as the panel is built.
            LogoPlacement.ApplyDiscordLogoOffset(logoImage);

            // AddRelay skips null targets, so a missing cinematics list or eula window just goes
            // untracked.
            AddRelay(fejd.m_mainMenu, RelayKind.Main);
            AddRelay(fejd.m_cinematicsMenuList, RelayKind.Cinematics);
            AddRelay(fejd.m_eulaWindow != null ? fejd.m_eulaWindow.gameObject : null, RelayKind.Eula);
            return panel;
        }

        private static GameObject CreateRect(string name, Transform parent, Vector2 anchor, Vector2 size, Vector2 position)
        {
            // The anchors and pivot all share one point, so the position is measured between
            // matching points of parent and child. For example, the logo's (0.5,1) with (0,-16)
            // puts its top centre 16 units below the panel's top centre.
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local layout set below rather than preserving the world
            // position.
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
            return go;
        }

        private static void AddRelay(GameObject menu, RelayKind kind)
        {
            // The existing-component check keeps repeated builds from stacking several relays on
            // one menu object.
            if (menu != null && menu.GetComponent<DiscordPanelRelay>() == null)
                menu.AddComponent<DiscordPanelRelay>().Kind = kind;
        }
    }
}
