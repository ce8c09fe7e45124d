/*
 * Adds Harmony postfixes that keep the Discord panel's visibility in step with main-menu screen
 * changes. There are postfixes on FejdStartup's screen transitions, on the three ways Settings
 * closes, on CinematicsManager.Stop and on EulaWindow.SetOpen. Each one does nothing unless the
 * ModEnabled config entry exists and is true. SetupGui calls EnsureReady, and every other hook
 * calls Refresh with a string naming the hook that fired. Because these are postfixes, each call
 * sees the state that the original method has just left. The hooks outside FejdStartup get no
 * FejdStartup argument and pass the static FejdStartup.instance instead.
 */
using HarmonyLib;

namespace CustomMainMenu.Patches
{
    /// <summary>
    /// The class-level attribute supplies the target type. Each method attribute below adds only
    /// the method name, which Harmony resolves by that exact string.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup))]
    internal static class DiscordPanelPatches
    {
        /// <summary>
        /// A null config entry, for example before the config is bound, counts as disabled.
        /// </summary>
        private static bool IsModActive()
        {
            return CustomMainMenuPlugin.ModEnabled != null && CustomMainMenuPlugin.ModEnabled.Value;
        }

        [HarmonyPostfix]
        [HarmonyPatch("SetupGui")]
        private static void SetupGui_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            // SetupGui uses EnsureReady instead of Refresh. Every later transition only refreshes.
            DiscordPanelVisibility.EnsureReady(__instance, "FejdStartup.SetupGui");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnStartGame")]
        private static void OnStartGame_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            // The second argument identifies the hook that triggered this refresh.
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnStartGame");
        }

        [HarmonyPostfix]
        [HarmonyPatch("ShowCharacterSelection")]
        private static void ShowCharacterSelection_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.ShowCharacterSelection");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnCharacterStart")]
        private static void OnCharacterStart_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnCharacterStart");
        }

        [HarmonyPostfix]
        [HarmonyPatch("ShowStartGame")]
        private static void ShowStartGame_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.ShowStartGame");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnStartGameBack")]
        private static void OnStartGameBack_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnStartGameBack");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnSelelectCharacterBack")]
        private static void OnSelelectCharacterBack_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnSelelectCharacterBack");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnCredits")]
        private static void OnCredits_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnCredits");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnCreditsBack")]
        private static void OnCreditsBack_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnCreditsBack");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnButtonSettings")]
        private static void OnButtonSettings_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnButtonSettings");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnCinematics")]
        private static void OnCinematics_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnCinematics");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnCinematicsBack")]
        private static void OnCinematicsBack_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnCinematicsBack");
        }

        [HarmonyPostfix]
        [HarmonyPatch("OnButtonEula")]
        private static void OnButtonEula_Postfix(FejdStartup __instance)
        {
            if (!IsModActive())
                return;
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnButtonEula");
        }
    }

    /// <summary>
    /// All three Settings close paths go through RefreshAfterSettingsClose, so a change to the
    /// guard or the target affects all three.
    /// </summary>
    [HarmonyPatch(typeof(Settings), nameof(Settings.OnBack))]
    internal static class Settings_OnBack_Discord_Postfix
    {
        /// <summary>
        /// Harmony binds this method as a postfix by its name, so it needs no attribute.
        /// </summary>
        private static void Postfix()
        {
            RefreshAfterSettingsClose("Settings.OnBack");
        }

        internal static void RefreshAfterSettingsClose(string reason)
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            // Settings passes no FejdStartup into its postfix, so the static instance is used.
            DiscordPanelVisibility.Refresh(FejdStartup.instance, reason);
        }
    }

    [HarmonyPatch(typeof(Settings), nameof(Settings.CloseSettings))]
    internal static class Settings_CloseSettings_Discord_Postfix
    {
        private static void Postfix()
        {
            Settings_OnBack_Discord_Postfix.RefreshAfterSettingsClose("Settings.CloseSettings");
        }
    }

    [HarmonyPatch(typeof(Settings), nameof(Settings.ApplyAndClose))]
    internal static class Settings_ApplyAndClose_Discord_Postfix
    {
        private static void Postfix()
        {
            Settings_OnBack_Discord_Postfix.RefreshAfterSettingsClose("Settings.ApplyAndClose");
        }
    }

    [HarmonyPatch(typeof(CinematicsManager), nameof(CinematicsManager.Stop))]
    internal static class CinematicsManager_Stop_Discord_Postfix
    {
        private static void Postfix()
        {
            // This repeats the ModEnabled guard inline rather than calling a shared helper.
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            DiscordPanelVisibility.Refresh(FejdStartup.instance, "CinematicsManager.Stop");
            // The changelog is restored after the Discord refresh, and only when the mod is
            // enabled.
            MenuChangelog.RestoreAfterCinematic();
        }
    }

    [HarmonyPatch(typeof(EulaWindow), nameof(EulaWindow.SetOpen))]
    internal static class EulaWindow_SetOpen_Discord_Postfix
    {
        /// <summary>
        /// Harmony fills open from SetOpen's parameter of the same name, so the name must stay the
        /// same.
        /// </summary>
        private static void Postfix(bool open)
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            // The reason string records whether the window was opening or closing.
            DiscordPanelVisibility.Refresh(FejdStartup.instance, open ? "EulaWindow.SetOpen(true)" : "EulaWindow.SetOpen(false)");
        }
    }
}
