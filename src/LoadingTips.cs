/*
 * Loads up to twenty loading-screen tips from a text file and swaps them into the HUD's tip list,
 * while keeping a copy of that HUD's own list so it can be put back. ReloadFromDisk fills the
 * shared cache. ApplyToShuffle captures the HUD's list before overwriting it. RestoreVanilla and
 * ResetSession write that copy back to the same HUD instance. Each Enabled check reads the mod's
 * master switch first, so every feature here is off when the mod is off or before BindConfig has
 * run. The letterbox, backdrop and logo settings are only bound, combined and reported here.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CustomMainMenu;

/// <summary>
/// World-load screen text: custom tips, top-letterbox visibility, and loading logo.
/// </summary>
internal static class LoadingTips
{
    /// <summary>
    /// Null until BindConfig runs; each Enabled method treats null as off.
    /// </summary>
    private static ConfigEntry<bool>? _useCustomTips;
    private static ConfigEntry<bool>? _hideTopLetterbox;
    private static ConfigEntry<bool>? _hideTipBackdrop;
    private static ConfigEntry<bool>? _useCustomLoadingLogo;
    private static ConfigEntry<bool>? _showCustomLogoWhenLetterboxHidden;

    internal const string ContentFileName = "customtips.txt";
    internal const int MaxTips = 20;

    /// <summary>
    /// Shared cache filled by ReloadFromDisk; an empty cache means the HUD keeps its own tips. Its
    /// capacity equals the cap, so filling it never grows the list.
    /// </summary>
    private static readonly List<string> CachedTips = new(MaxTips);

    /// <summary>Vanilla <c>Hud.m_loadingTips</c> snapshot for restore on the start menu.</summary>
    private static List<string>? _vanillaTips;

    /// <summary>Instance ID of the HUD when <see cref="_vanillaTips"/> was captured.</summary>
    private static int _vanillaFromHudId;

    /// <summary>
    /// Must run before any Enabled check can return true, since those checks treat an unbound entry
    /// as false.
    /// </summary>
    internal static void BindConfig(ConfigFile config)
    {
        _useCustomTips = config.Bind(
            "Loading Screen",
            "UseCustomTips",
            false,
            "Use tips from CustomMainMenu/customtips.txt on the world-load screen. Off keeps Valheim's own tips. One tip per line, up to " + MaxTips + ". Blank lines are skipped. Missing or empty file keeps vanilla tips.");
        _hideTopLetterbox = config.Bind(
            "Loading Screen",
            "HideTopLetterbox",
            false,
            "Hide the top black letterbox and Valheim's fiery loading logo. The bottom tip bar stays. Restored when you are in-world so sleep/teleport overlays stay vanilla. Use ShowCustomLogoWhenLetterboxHidden if you still want your menu logo on that screen.");
        _hideTipBackdrop = config.Bind(
            "Loading Screen",
            "HideTipBackdrop",
            false,
            "Hide the black bar behind loading-screen tips. Tip text, click-to-cycle, and the spinner stay. Restored in-world.");
        _useCustomLoadingLogo = config.Bind(
            "Loading Screen",
            "UseCustomLoadingLogo",
            false,
            "Replace Valheim's fiery loading-screen logo with the same logo.png / logo.jpg used on the start menu. Off keeps the vanilla title. Missing file leaves vanilla.");
        _showCustomLogoWhenLetterboxHidden = config.Bind(
            "Loading Screen",
            "ShowCustomLogoWhenLetterboxHidden",
            false,
            "If HideTopLetterbox is on, still show the custom loading logo. Does nothing unless UseCustomLoadingLogo is on. Never keeps the vanilla fiery logo.");
    }

    internal static bool UseCustomTipsEnabled()
    {
        return CustomMainMenuPlugin.ModEnabled != null
            && CustomMainMenuPlugin.ModEnabled.Value
            && _useCustomTips != null
            && _useCustomTips.Value;
    }

    internal static bool HideTopLetterboxEnabled()
    {
        return CustomMainMenuPlugin.ModEnabled != null
            && CustomMainMenuPlugin.ModEnabled.Value
            && _hideTopLetterbox != null
            && _hideTopLetterbox.Value;
    }

    internal static bool HideTipBackdropEnabled()
    {
        return CustomMainMenuPlugin.ModEnabled != null
            && CustomMainMenuPlugin.ModEnabled.Value
            && _hideTipBackdrop != null
            && _hideTipBackdrop.Value;
    }

    internal static bool UseCustomLoadingLogoEnabled()
    {
        return CustomMainMenuPlugin.ModEnabled != null
            && CustomMainMenuPlugin.ModEnabled.Value
            && _useCustomLoadingLogo != null
            && _useCustomLoadingLogo.Value;
    }

    /// <summary>
    /// Also requires the custom logo setting, so this flag alone never turns anything on.
    /// </summary>
    internal static bool ShowCustomLogoWhenLetterboxHiddenEnabled()
    {
        return UseCustomLoadingLogoEnabled()
            && _showCustomLogoWhenLetterboxHidden != null
            && _showCustomLogoWhenLetterboxHidden.Value;
    }

    /// <summary>True when the custom loading logo should show on the load screen.</summary>
    internal static bool ShouldShowCustomLoadingLogo()
    {
        // Example: custom logo on, letterbox hidden and the show flag off gives false. With the
        // letterbox shown, the show flag is not consulted and the result is true.
        if (!UseCustomLoadingLogoEnabled())
        {
            return false;
        }

        if (!HideTopLetterboxEnabled())
        {
            return true;
        }

        return ShowCustomLogoWhenLetterboxHiddenEnabled();
    }

    internal static bool HasCustomTips()
    {
        // Both conditions must hold, so a cache left over from an earlier load is ignored once the
        // setting is turned off.
        return UseCustomTipsEnabled() && CachedTips.Count > 0;
    }

    internal static string GetContentFilePath()
    {
        return CustomMainMenuPlugin.GetCustomTipsPath();
    }

    internal static void ReloadFromDisk()
    {
        // Clearing first means a disabled setting, a missing file or a read failure all leave an
        // empty cache, which HasCustomTips reads as keeping the HUD's tips.
        CachedTips.Clear();

        if (!UseCustomTipsEnabled())
        {
            return;
        }

        try
        {
            string path = GetContentFilePath();
            if (!File.Exists(path))
            {
                CustomMainMenuPlugin.LogInfo("Custom loading tips enabled but " + ContentFileName + " was not found; vanilla tips stay.");
                return;
            }

            bool truncated = false;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                // Lines are trimmed, so whitespace-only lines count as blank and never use up one
                // of the slots.
                string tip = lines[i].Trim();
                if (tip.Length == 0)
                {
                    continue;
                }

                // The flag is set only when a non-blank line exists past the cap. A file with 25
                // tips keeps the first 20 and reports extras, while a file with exactly 20 reports
                // none.
                if (CachedTips.Count >= MaxTips)
                {
                    truncated = true;
                    break;
                }

                CachedTips.Add(tip);
            }

            if (CachedTips.Count == 0)
            {
                CustomMainMenuPlugin.LogInfo("Custom loading tips file is empty; vanilla tips stay.");
                return;
            }

            CustomMainMenuPlugin.LogInfo(
                "Custom loading tips loaded: " + CachedTips.Count + (truncated ? " (extra lines beyond " + MaxTips + " ignored)." : "."));
        }
        catch (System.Exception ex)
        {
            // A failure part-way through could leave a partial list, so the cache is emptied to
            // fall back to the HUD's own tips.
            CachedTips.Clear();
            CustomMainMenuPlugin.LogWarn("Custom loading tips could not be read: " + ex.Message);
        }
    }

    /// <summary>Capture vanilla tips once per HUD instance so we can restore on the start menu.</summary>
    internal static void CaptureVanillaIfNeeded(Hud? hud)
    {
        if (!UseCustomTipsEnabled() || hud == null || hud.m_loadingTips == null)
        {
            return;
        }

        // Keyed by instance ID, so a new HUD object gets a fresh snapshot. Repeat calls on the
        // same HUD keep the first copy instead of copying tips that were already replaced.
        int hudId = hud.GetInstanceID();
        if (_vanillaTips != null && _vanillaFromHudId == hudId)
        {
            return;
        }

        _vanillaTips = new List<string>(hud.m_loadingTips);
        _vanillaFromHudId = hudId;
    }

    internal static void ApplyToShuffle(Hud? hud)
    {
        if (hud == null || hud.m_loadingTips == null || !HasCustomTips())
        {
            return;
        }

        // The snapshot must be taken before the list is cleared; otherwise the restore copy would
        // hold the custom tips.
        CaptureVanillaIfNeeded(hud);
        hud.m_loadingTips.Clear();
        hud.m_loadingTips.AddRange(CachedTips);
    }

    internal static void RestoreVanilla(Hud? hud)
    {
        if (_vanillaTips == null || hud == null || hud.m_loadingTips == null)
        {
            return;
        }

        // A snapshot taken from an older HUD is never written into a different one.
        if (hud.GetInstanceID() != _vanillaFromHudId)
        {
            return;
        }

        hud.m_loadingTips.Clear();
        hud.m_loadingTips.AddRange(_vanillaTips);
    }

    internal static void ResetSession()
    {
        // Until the next load reads the file again, later tip changes keep Valheim's own tips.
        CachedTips.Clear();
        RestoreVanilla(Hud.instance);
    }

    internal static string DescribeConfig()
    {
        // Reports effective values after the master switch is applied, not the raw settings.
        return "UseCustomTips=" + UseCustomTipsEnabled()
            + ", HideTopLetterbox=" + HideTopLetterboxEnabled()
            + ", HideTipBackdrop=" + HideTipBackdropEnabled()
            + ", UseCustomLoadingLogo=" + UseCustomLoadingLogoEnabled()
            + ", ShowCustomLogoWhenLetterboxHidden=" + ShowCustomLogoWhenLetterboxHiddenEnabled() + ".";
    }
}
