/*
 * Moves the menu and load-screen logos vertically by configured amounts, always measuring from a
 * remembered starting position so that repeated applies never add up. Each logo's baseline is
 * captured the first time a given Image instance is seen. While the menu is active, the menu
 * offset's change handler reapplies the offset against that baseline. ResetMenuSession forgets the
 * logos and baselines, so the next menu's images are measured afresh.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace CustomMainMenu;

/// <summary>
/// Shared vertical offsets for menu and loading-screen logos, plus runtime hooks to re-apply
/// layout when the offsets change.
/// </summary>
internal static class LogoPlacement
{
    private static ConfigEntry<float>? _menuOffsetY;
    private static ConfigEntry<float>? _loadingOffsetY;

    /// <summary>
    /// Last menu logo passed in, kept so that a setting change can move it without the caller.
    /// </summary>
    private static Image? _menuLogo;
    private static Vector2 _menuBaseline;
    private static int _menuLogoId;

    private static Image? _discordLogo;
    private static Vector2 _discordBaseline;
    private static int _discordLogoId;

    internal static void BindConfig(ConfigFile config)
    {
        // Removing the handler first keeps a second BindConfig call from subscribing it twice.
        if (_menuOffsetY != null)
        {
            _menuOffsetY.SettingChanged -= OnMenuOffsetChanged;
        }

        _menuOffsetY = config.Bind(
            "Main Menu",
            "LogoOffsetY",
            0f,
            "Vertical offset for the start-menu logo, in UI units. 0 is the current default placement. Negative moves the logo down, positive moves it up.");

        _loadingOffsetY = config.Bind(
            "Loading Screen",
            "LoadingLogoOffsetY",
            0f,
            "Vertical offset for the world-load logo, in UI units. 0 is the current default placement. Negative moves the logo down, positive moves it up. Only applies when that logo is shown.");

        _menuOffsetY.SettingChanged += OnMenuOffsetChanged;
    }

    internal static float MenuOffsetY => _menuOffsetY?.Value ?? 0f;

    internal static float LoadingOffsetY => _loadingOffsetY?.Value ?? 0f;

    /// <summary>Aligned with <see cref="DiscordPanelVisibility"/> panel offset.</summary>
    internal static float DiscordOffsetY => DiscordPanelVisibility.DiscordLogoOffsetY;

    internal static void ApplyMenuOffset(Image? logo)
    {
        if (logo == null || logo.rectTransform == null)
        {
            return;
        }

        int id = logo.GetInstanceID();
        // Example: a baseline y of 100 with an offset of -20 places the logo at 80. Changing the
        // offset to 10 then gives 110, not 90, because the baseline is not re-read for the same
        // instance.
        if (_menuLogoId != id)
        {
            _menuBaseline = logo.rectTransform.anchoredPosition;
            _menuLogoId = id;
        }

        _menuLogo = logo;
        SetY(logo.rectTransform, _menuBaseline, MenuOffsetY);
    }

    /// <summary>Loading logo offset; call only after the vanilla baseline is captured.</summary>
    internal static void ApplyLoadingOffset(RectTransform rt, Vector2 baseline)
    {
        // No baseline is stored here; the caller owns it. Passing the current position instead
        // would shift the logo again on each call.
        SetY(rt, baseline, LoadingOffsetY);
    }

    /// <summary>Discord logo layout offset; re-applied when the offset setting changes.</summary>
    internal static void ApplyDiscordLogoOffset(Image? logo)
    {
        if (logo == null || logo.rectTransform == null)
        {
            return;
        }

        int id = logo.GetInstanceID();
        if (_discordLogoId != id)
        {
            _discordBaseline = logo.rectTransform.anchoredPosition;
            _discordLogoId = id;
        }

        _discordLogo = logo;
        SetY(logo.rectTransform, _discordBaseline, DiscordOffsetY);
    }

    internal static void OnDiscordOffsetChanged()
    {
        // The logo is repositioned only while the menu is active; otherwise the new value takes
        // effect on the next apply call.
        if (!CustomMainMenuPlugin.MainMenuActive)
        {
            return;
        }

        ApplyDiscordLogoOffset(_discordLogo);
    }

    internal static void ResetMenuSession()
    {
        // After this, the next apply call treats its image as new and captures that image's
        // current position as the baseline.
        _menuLogo = null;
        _menuLogoId = 0;
        _menuBaseline = Vector2.zero;
        _discordLogo = null;
        _discordLogoId = 0;
        _discordBaseline = Vector2.zero;
    }

    internal static string DescribeConfig()
    {
        return "LogoOffsetY=" + MenuOffsetY
            + ", LoadingLogoOffsetY=" + LoadingOffsetY
            + ", DiscordLogoOffsetY=" + DiscordOffsetY + ".";
    }

    private static void OnMenuOffsetChanged(object? sender, System.EventArgs e)
    {
        if (!CustomMainMenuPlugin.MainMenuActive)
        {
            return;
        }

        Image? logo = _menuLogo;
        if (logo == null)
        {
            return;
        }

        ApplyMenuOffset(logo);
    }

    private static void SetY(RectTransform? rt, Vector2 baseline, float offsetY)
    {
        if (rt == null)
        {
            return;
        }

        // Only y changes. X always comes from the baseline, so any x set elsewhere on this
        // transform is overwritten.
        Vector2 p = baseline;
        p.y += offsetY;
        rt.anchoredPosition = p;
    }
}
