/*
 * Shows and fills the main-menu changelog panel from a text file, and keeps it in sync with that
 * file and with the config while the menu is open. Initialize loads the file once, and
 * OnMenuPresented reloads it and starts a file watcher. Both file edits and config changes go
 * through RefreshLiveText, which reapplies visibility through ApplyOnMenuOpen and rewrites the
 * body of the ChangeLog instance stored by OnChangeLogStart. Until that instance is stored, only
 * visibility changes take effect. The title label is found once and cached, and its first text is
 * kept as the vanilla title. HideForCinematic and RestoreAfterCinematic share a flag so the panel
 * comes back after a cinematic, and showing the panel clears the unread-changelog notice.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CustomMainMenu
{
    internal static class MenuChangelog
    {
        internal const string ContentFileName = "changelog.txt";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _useCustomText;
        private static ConfigEntry<bool> _overrideVanillaText;
        private static ConfigEntry<bool> _autoOpen;
        private static ConfigEntry<string> _titleText;

        private static FileSystemWatcher _watcher;
        /// <summary>
        /// Raw contents of the changelog file. It is empty when the file is missing, and a read
        /// that fails leaves the previous text in place.
        /// </summary>
        private static string _customText = string.Empty;

        private static ChangeLog _changeLog;
        private static TMP_Text _titleLabel;
        private static Text _titleTextLabel;
        /// <summary>
        /// Title text read from the label when it is first found. It is both what the label is
        /// reset to and the key passed to localisation.
        /// </summary>
        private static string _vanillaTitle = string.Empty;
        /// <summary>
        /// Set when a cinematic hides the panel, or delays an auto-open. It is consumed once by
        /// RestoreAfterCinematic and cleared by StopWatching.
        /// </summary>
        private static bool _restoreAfterCinematic;

        /// <summary>
        /// Looked up by name. When it is null, MarkChangelogSeen still hides the notice but leaves
        /// the stored hash alone.
        /// </summary>
        private static readonly MethodInfo ChangelogHashMethod = AccessTools.Method(typeof(FejdStartup), "GetChangelogHash");
        /// <summary>
        /// Built on first use as an open-instance delegate, so the FejdStartup passed in becomes
        /// the call target.
        /// </summary>
        private static Func<FejdStartup, int> _changelogHash;

        /// <summary>
        /// Null when the field is not present or building the accessor throws. In that case
        /// RefreshLiveText skips resetting the scroll.
        /// </summary>
        private static readonly AccessTools.FieldRef<ChangeLog, bool> HasSetScrollRef = ResolveHasSetScroll();

        private static AccessTools.FieldRef<ChangeLog, bool> ResolveHasSetScroll()
        {
            try
            {
                // Checking that the field exists first means a missing field gives null through
                // this branch, and not only through the catch.
                bool instanceMember = AccessTools.Field(typeof(ChangeLog), "m_hasSetScroll") != null;
                return instanceMember ? AccessTools.FieldRefAccess<ChangeLog, bool>("m_hasSetScroll") : null;
            }
            catch
            {
                return null;
            }
        }

        internal static void BindConfig(ConfigFile config)
        {
            _enabled = config.Bind(
                "Changelog",
                "Enabled",
                true,
                "Show the vanilla changelog panel and its menu button. With UseCustomText on, the panel stays hidden until changelog.txt has text in it.");

            _useCustomText = config.Bind(
                "Changelog",
                "UseCustomText",
                true,
                "Fill the changelog from CustomMainMenu/changelog.txt. Edits apply live, without restarting the game.");

            _overrideVanillaText = config.Bind(
                "Changelog",
                "OverrideVanillaText",
                true,
                "On: only your text is shown. Off: your text is placed above Valheim's own changelog.");

            _autoOpen = config.Bind(
                "Changelog",
                "AutoOpen",
                true,
                "Open the changelog automatically when the main menu appears. The changelog button still collapses it.");

            _titleText = config.Bind(
                "Changelog",
                "TitleText",
                string.Empty,
                "Replaces the changelog panel title. Leave empty to keep the vanilla title.");
            // A title change only redoes the label. The three settings below change which text is
            // shown and whether the panel is visible, so they run the full refresh. AutoOpen has
            // no handler, so a change to it is seen the next time ApplyOnMenuOpen runs.
            _titleText.SettingChanged += (_, __) => ApplyTitle();

            _enabled.SettingChanged += (_, __) => RefreshLiveText();
            _useCustomText.SettingChanged += (_, __) => RefreshLiveText();
            _overrideVanillaText.SettingChanged += (_, __) => RefreshLiveText();
        }

        internal static bool IsFeatureEnabled()
        {
            // Before BindConfig has run, _enabled is null, so the feature counts as off.
            return CustomMainMenuPlugin.IsActive && _enabled != null && _enabled.Value;
        }

        internal static bool UsesCustomText()
        {
            // Unlike _enabled, a missing entry here counts as on.
            return _useCustomText == null || _useCustomText.Value;
        }

        internal static bool HasCustomText()
        {
            // A file that holds only spaces or blank lines counts as having no text.
            return !string.IsNullOrWhiteSpace(_customText);
        }

        /// <summary>
        /// True when the changelog panel should be displayed at all.
        /// </summary>
        internal static bool ShouldShowPanel()
        {
            if (!IsFeatureEnabled())
            {
                return false;
            }

            // Example: with the feature on, UseCustomText on and an empty file, this gives false
            // and the panel is hidden. With UseCustomText off, it gives true whatever the file
            // holds.
            return !UsesCustomText() || HasCustomText();
        }

        internal static string GetContentFilePath()
        {
            return CustomMainMenuPlugin.GetChangelogPath();
        }

        internal static void Initialize()
        {
            // Only this first load reports a missing file. Later reloads stay quiet.
            LoadContentFile(logMissing: true);
        }

        internal static void OnMenuPresented()
        {
            LoadContentFile(logMissing: false);
            // StartWatching returns early when a watcher exists, so opening the menu again does
            // not add a second watcher.
            StartWatching();
        }

        internal static void StopWatching()
        {
            // Cleared even when no watcher exists, so a restore still pending from a cinematic
            // cannot fire after the menu has gone.
            _restoreAfterCinematic = false;

            if (_watcher == null)
            {
                return;
            }

            // Events are turned off before the handlers are removed and the watcher is disposed.
            _watcher.EnableRaisingEvents = false;
            _watcher.Changed -= OnContentFileChanged;
            _watcher.Created -= OnContentFileChanged;
            _watcher.Renamed -= OnContentFileChanged;
            _watcher.Deleted -= OnContentFileChanged;
            _watcher.Dispose();
            _watcher = null;
        }

        internal static void Shutdown()
        {
            StopWatching();
        }

        /// <summary>
        /// Text the panel should display, or null to leave Valheim's own text untouched.
        /// </summary>
        internal static string BuildPanelText(ChangeLog instance)
        {
            // Null tells RefreshLiveText to fall back to ReadVanillaText, which puts the game's
            // own text back.
            if (!IsFeatureEnabled() || !UsesCustomText() || !HasCustomText())
            {
                return null;
            }

            // Trailing whitespace is cut so that exactly one blank line sits between the parts.
            // Example: "Notes\n\n" plus vanilla text becomes "Notes", two newlines, then the
            // vanilla text.
            string custom = _customText.TrimEnd();
            // A missing entry counts as override on.
            if (_overrideVanillaText == null || _overrideVanillaText.Value)
            {
                return custom;
            }

            string vanilla = ReadVanillaText(instance);
            if (!string.IsNullOrEmpty(vanilla))
            {
                return custom + Environment.NewLine + Environment.NewLine + vanilla;
            }

            return custom;
        }

        internal static void OnChangeLogStart(ChangeLog instance)
        {
            // Give the label its vanilla title back first, so that it is read again as vanilla's.
            SetTitleText(_vanillaTitle);
            // Clearing the cached labels makes ResolveTitleLabel search this instance's hierarchy.
            // It then reads _vanillaTitle afresh from the label that was just reset.
            _changeLog = instance;
            _titleLabel = null;
            _titleTextLabel = null;
            ApplyTitle();
        }

        internal static void ApplyOnMenuOpen(FejdStartup fejd)
        {
            if (fejd == null || fejd.m_changeLog == null)
            {
                return;
            }

            // When the panel should not show, only the panel is deactivated. The menu button is
            // left as it is.
            if (!ShouldShowPanel())
            {
                if (fejd.m_changeLog.activeSelf)
                {
                    fejd.m_changeLog.SetActive(false);
                }

                return;
            }

            // A missing entry counts as auto-open.
            bool autoOpen = _autoOpen == null || _autoOpen.Value;

            // While a cinematic plays, neither the button nor the panel is touched. The open is
            // only remembered for RestoreAfterCinematic, and only when auto-open is on.
            if (CinematicsManager.IsStartedPlaying())
            {
                if (autoOpen)
                {
                    _restoreAfterCinematic = true;
                }

                return;
            }

            if (fejd.m_showChangelogButton != null && !fejd.m_showChangelogButton.activeSelf)
            {
                fejd.m_showChangelogButton.SetActive(true);
            }

            // The panel is set to match autoOpen, so with AutoOpen off an already open panel is
            // closed here as well.
            if (fejd.m_changeLog.activeSelf != autoOpen)
            {
                fejd.m_changeLog.SetActive(autoOpen);
            }

            ApplyTitle();

            // Only a panel opened automatically counts as seen. With AutoOpen off, the notice
            // stays until the player opens the panel.
            if (autoOpen)
            {
                MarkChangelogSeen(fejd);
            }

            if (CustomMainMenuPlugin.IsVerboseLogging)
            {
                CustomMainMenuPlugin.LogInfo($"Changelog panel ready (autoOpen={autoOpen}, customText={HasCustomText()}).");
            }
        }

        internal static void HideForCinematic()
        {
            FejdStartup fejd = FejdStartup.instance;
            // Nothing is hidden and no flag is set unless the panel is visible and allowed to
            // show, so a panel that was already closed is never reopened afterwards.
            if (fejd == null || fejd.m_changeLog == null || !fejd.m_changeLog.activeSelf || !ShouldShowPanel())
            {
                return;
            }

            _restoreAfterCinematic = true;
            fejd.m_changeLog.SetActive(false);
        }

        internal static void RestoreAfterCinematic()
        {
            if (!_restoreAfterCinematic)
            {
                return;
            }

            // The flag is cleared before the checks below, so each hide leads to at most one
            // attempt to restore.
            _restoreAfterCinematic = false;

            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null || fejd.m_changeLog == null || !ShouldShowPanel())
            {
                return;
            }

            // HideForCinematic sets the flag for any visible panel. With AutoOpen off, though, the
            // panel stays closed after the cinematic.
            if (_autoOpen != null && !_autoOpen.Value)
            {
                return;
            }

            if (!fejd.m_changeLog.activeSelf)
            {
                fejd.m_changeLog.SetActive(true);
            }

            ApplyTitle();

            // The panel is showing again, so the player has now seen what it says.
            MarkChangelogSeen(fejd);
        }

        private static void MarkChangelogSeen(FejdStartup fejd)
        {
            // The exclamation mark means there is an unread changelog. Once it is on screen
            // the player has the chance to read it, so acknowledge it.
            if (fejd.m_changeLogNotice != null && fejd.m_changeLogNotice.activeSelf)
            {
                fejd.m_changeLogNotice.SetActive(false);
            }

            try
            {
                // When the method cannot be found, the function returns after the notice is
                // already hidden, and the stored hash is left alone.
                if (_changelogHash == null)
                {
                    if (ChangelogHashMethod == null)
                    {
                        return;
                    }

                    _changelogHash = (Func<FejdStartup, int>)Delegate.CreateDelegate(typeof(Func<FejdStartup, int>), ChangelogHashMethod);
                }

                int hash = _changelogHash(fejd);
                // The pref is written and saved only when the hash differs, so a changelog already
                // marked as seen causes no write.
                if (PlatformPrefs.GetInt("ChangeLogHash", 0) != hash)
                {
                    PlatformPrefs.SetInt("ChangeLogHash", hash);
                    PlatformPrefs.Save();
                }
            }
            catch (Exception exception)
            {
                // A failure is only logged. The notice has already been hidden either way.
                CustomMainMenuPlugin.LogInfo($"Changelog notice could not be marked as seen: {exception.Message}");
            }
        }

        private static string ReadVanillaText(ChangeLog instance)
        {
            TextAsset asset = instance != null ? instance.m_changeLog : null;
            // A null instance, a null asset or null asset text all give an empty string.
            return asset != null ? asset.text ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Custom title, or the vanilla one re-localised so it still follows the game
        /// language.
        /// </summary>
        internal static void ApplyTitle()
        {
            // When no label can be found, nothing is cached, so the next call searches again.
            if (!ResolveTitleLabel())
            {
                return;
            }

            // Detaching comes before the write, so a later language change does not overwrite the
            // text set here.
            DetachTitleFromLocalization();

            string custom = _titleText?.Value;
            // A TitleText of only whitespace counts as empty, and the localised vanilla title is
            // used.
            SetTitleText(string.IsNullOrWhiteSpace(custom) ? LocalizeVanillaTitle() : custom);
        }

        private static bool ResolveTitleLabel()
        {
            // Cached labels are reused until OnChangeLogStart clears them.
            if (_titleLabel != null || _titleTextLabel != null)
            {
                return true;
            }

            Transform root = ResolveChangeLogTransform();
            if (root == null)
            {
                return false;
            }

            // "Topic" is the title label of the changelog panel.
            Transform topic = FindChildByName(root, "Topic");
            if (topic != null)
            {
                _titleLabel = topic.GetComponent<TMP_Text>();
                if (_titleLabel == null)
                {
                    _titleTextLabel = topic.GetComponent<Text>();
                }
            }

            // No "Topic" label: fall back to the first label that is not the body text.
            if (_titleLabel == null && _titleTextLabel == null)
            {
                TMP_Text bodyText = _changeLog != null ? _changeLog.m_textField : null;

                // The search includes inactive children, takes the first TMP_Text that is not the
                // body field, and does not fall back to legacy Text labels.
                foreach (TMP_Text candidate in root.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (candidate != null && candidate != bodyText)
                    {
                        _titleLabel = candidate;
                        break;
                    }
                }
            }

            if (_titleLabel == null && _titleTextLabel == null)
            {
                return false;
            }

            // The label's text at this moment becomes the vanilla title. That is why
            // OnChangeLogStart puts the old title back before the cache is cleared.
            _vanillaTitle = _titleLabel != null ? _titleLabel.text : _titleTextLabel.text;
            return true;
        }

        private static Transform ResolveChangeLogTransform()
        {
            // The instance stored by OnChangeLogStart is used before the panel object of
            // FejdStartup.
            if (_changeLog != null)
            {
                return _changeLog.transform;
            }

            FejdStartup fejd = FejdStartup.instance;
            return fejd != null && fejd.m_changeLog != null ? fejd.m_changeLog.transform : null;
        }

        private static void SetTitleText(string text)
        {
            // Null or empty text is ignored, so the label is never blanked. For example,
            // OnChangeLogStart does nothing here before any title has been captured.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (_titleLabel != null)
            {
                _titleLabel.text = text;
            }
            else if (_titleTextLabel != null)
            {
                _titleTextLabel.text = text;
            }
        }

        private static void DetachTitleFromLocalization()
        {
            try
            {
                Localization localization = Localization.instance;
                if (localization == null)
                {
                    return;
                }

                // Removing from the cache is what stops Localization.SetupLanguage from
                // rewriting this label on a language change.
                if (_titleLabel != null)
                {
                    localization.RemoveTextFromCache(_titleLabel);
                }
                else if (_titleTextLabel != null)
                {
                    localization.RemoveTextFromCache(_titleTextLabel);
                }
            }
            catch (Exception exception)
            {
                CustomMainMenuPlugin.LogInfo($"Changelog title could not be detached from localisation: {exception.Message}");
            }
        }

        /// <summary>
        /// Re-run the original label key through the live language so a customised panel
        /// still shows the vanilla title in the player's current language.
        /// </summary>
        private static string LocalizeVanillaTitle()
        {
            // An empty title is returned unchanged, which SetTitleText then ignores.
            if (string.IsNullOrEmpty(_vanillaTitle))
            {
                return _vanillaTitle;
            }

            try
            {
                Localization localization = Localization.instance;
                // Without a Localization instance, the title is used as captured.
                return localization != null ? localization.Localize(_vanillaTitle) : _vanillaTitle;
            }
            catch (Exception exception)
            {
                CustomMainMenuPlugin.LogInfo($"Changelog title could not be localised: {exception.Message}");
                return _vanillaTitle;
            }
        }

        private static Transform FindChildByName(Transform parent, string childName)
        {
            // Searches depth first, checking each child and then its subtree before the next
            // sibling. The match ignores case, the first match wins, and the parent itself is
            // never compared.
            for (int index = 0; index < parent.childCount; index++)
            {
                Transform child = parent.GetChild(index);
                if (string.Equals(child.name, childName, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }

                Transform found = FindChildByName(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static void LoadContentFile(bool logMissing)
        {
            try
            {
                string path = GetContentFilePath();
                // A missing file clears the text, which hides the panel while UseCustomText is on.
                if (!File.Exists(path))
                {
                    _customText = string.Empty;
                    if (logMissing)
                    {
                        // The message names the user folder path, which can differ from the path
                        // that was checked above.
                        CustomMainMenuPlugin.ModLog?.LogInfo($"Changelog file not found in config or plugin defaults; changelog panel stays empty until you add {GetUserChangelogPath()}.");
                    }

                    return;
                }

                // The text is assigned only after a successful read, so a failed read keeps the
                // old text.
                _customText = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception exception)
            {
                CustomMainMenuPlugin.LogWarn($"Changelog file could not be read: {exception.Message}");
            }
        }

        private static string GetUserChangelogPath()
        {
            return Path.Combine(CustomMainMenuPlugin.GetAssetRootPath(), ContentFileName);
        }

        private static void StartWatching()
        {
            if (_watcher != null)
            {
                return;
            }

            try
            {
                string root = CustomMainMenuPlugin.GetAssetRootPath();
                // With no folder, no watcher is created. Another try happens only on the next
                // OnMenuPresented.
                if (!Directory.Exists(root))
                {
                    return;
                }

                // The filter watches only the changelog file. Events are passed through BepInEx's
                // synchronizing object, so the handler can safely touch Unity objects.
                _watcher = new FileSystemWatcher(root, ContentFileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject,
                };

                _watcher.Changed += OnContentFileChanged;
                _watcher.Created += OnContentFileChanged;
                _watcher.Renamed += OnContentFileChanged;
                _watcher.Deleted += OnContentFileChanged;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                CustomMainMenuPlugin.LogWarn($"Changelog file watcher could not start: {exception.Message}");
            }
        }

        private static void OnContentFileChanged(object sender, FileSystemEventArgs e)
        {
            string previous = _customText;
            LoadContentFile(logMissing: false);

            // When one save raises several events, each reads the same text, and only the first
            // that sees a change goes on to refresh.
            if (string.Equals(previous, _customText, StringComparison.Ordinal))
            {
                return;
            }

            RefreshLiveText();
        }

        private static void RefreshLiveText()
        {
            FejdStartup fejd = FejdStartup.instance;
            if (fejd != null && CustomMainMenuPlugin.MainMenuActive)
            {
                // Visibility is reapplied only while the main menu is active.
                ApplyOnMenuOpen(fejd);
            }

            ChangeLog instance = _changeLog;
            if (instance == null)
            {
                return;
            }

            string customText = BuildPanelText(instance);
            if (instance.m_textField != null)
            {
                // When BuildPanelText gives null, the game's own text is written back, which
                // undoes any earlier custom text.
                instance.m_textField.text = customText ?? ReadVanillaText(instance);
            }

            // Clear the flag so the changelog scroll is set up again for the new text.
            if (HasSetScrollRef != null)
            {
                HasSetScrollRef(instance) = false;
            }

            ApplyTitle();
        }
    }
}
