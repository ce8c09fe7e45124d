/*
 * Hooks the game's startup-menu class and its audio manager with Harmony to change how the main
 * menu behaves. The Start prefix clears a first-startup flag before vanilla Start runs. The Start
 * postfix then suppresses the first-startup animation and reports the menu as ready. The world and
 * join postfixes start a loading-screen watcher. The cinematic hooks pause menu music and hide
 * menu panels while a cinematic plays, then restore them afterwards. The four ambient-audio
 * prefixes skip the vanilla update whenever MenuAmbientMute reports that it silenced the sound.
 */
using HarmonyLib;

namespace CustomMainMenu.Patches
{
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
    public static class FejdStartup_Start_SkipIntro
    {
        /// <summary>
        /// This prefix has no ModEnabled check, so the flag is cleared before vanilla Start even
        /// when the mod is turned off.
        /// </summary>
        private static void Prefix()
        {
            SkipStartupIntro.ClearFirstStartupFlag();
        }

        private static void Postfix(FejdStartup __instance)
        {
            // A null ModEnabled entry counts as disabled, so the patch returns quietly instead of
            // throwing.
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            if (__instance == null)
            {
                CustomMainMenuPlugin.LogWarn("FejdStartup.Start: instance null.");
                return;
            }
            // The animation is suppressed on this instance before the ready notification goes out
            // for it.
            SkipStartupIntro.SuppressFirstStartupAnimation(__instance);
            SkipStartupIntro.OnFejdStartupReady(__instance);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnWorldStart))]
    public static class FejdStartup_OnWorldStart_Postfix
    {
        private static void Postfix()
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            CustomMainMenuPlugin.LogInfo("FejdStartup.OnWorldStart.");
            LoadingScreens.TryStartLoadingScreenWatcher("FejdStartup.OnWorldStart");
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnJoinStart))]
    public static class FejdStartup_OnJoinStart_Postfix
    {
        private static void Postfix()
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            CustomMainMenuPlugin.LogInfo("FejdStartup.OnJoinStart.");
            // A join commits the menu-music fade before the watcher starts, which OnWorldStart
            // does not do.
            CustomMainMenuPlugin.CommitMenuMusicFadeForWorldEntry("FejdStartup.OnJoinStart");
            LoadingScreens.TryStartLoadingScreenWatcher("FejdStartup.OnJoinStart");
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCharacterStart))]
    public static class FejdStartup_OnCharacterStart_Postfix
    {
        private static void Postfix()
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            // Fires when the character-select world UI becomes visible — not gameplay entry.
            CustomMainMenuPlugin.LogInfo("FejdStartup.OnCharacterStart (world select UI; loading watcher not started).");
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ResetStartupMusic))]
    public static class FejdStartup_ResetStartupMusic_Postfix
    {
        private static void Postfix()
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            CustomMainMenuPlugin.OnVanillaStartupMusicReset();
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.PlayIntroCinematic))]
    public static class FejdStartup_PlayIntroCinematic_Prefix
    {
        /// <summary>
        /// This runs as a prefix, so the cinematic and first-startup animation are suppressed
        /// before the vanilla PlayIntroCinematic body executes.
        /// </summary>
        private static void Prefix(FejdStartup __instance)
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            SkipStartupIntro.SuppressStartupCinematic();
            SkipStartupIntro.SuppressFirstStartupAnimation(__instance);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCinematicsPlay))]
    public static class FejdStartup_OnCinematicsPlay_Prefix
    {
        /// <summary>
        /// This runs as a prefix, so music is paused and the Discord panel and changelog are hidden
        /// before vanilla cinematic playback begins.
        /// </summary>
        private static void Prefix()
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            CustomMainMenuPlugin.PauseMenuMusicForCinematic();
            DiscordPanelVisibility.Hide("FejdStartup.OnCinematicsPlay");
            MenuChangelog.HideForCinematic();
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCinematicsStop))]
    public static class FejdStartup_OnCinematicsStop_Postfix
    {
        /// <summary>
        /// This undoes the OnCinematicsPlay prefix. The Discord panel goes through Refresh with the
        /// instance rather than being shown outright, so its visibility is worked out again.
        /// </summary>
        private static void Postfix(FejdStartup __instance)
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            CustomMainMenuPlugin.ResumeMenuMusicAfterCinematic();
            MenuChangelog.RestoreAfterCinematic();
            DiscordPanelVisibility.Refresh(__instance, "FejdStartup.OnCinematicsStop");
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnCinematicsBack))]
    public static class FejdStartup_OnCinematicsBack_Music_Postfix
    {
        /// <summary>
        /// Backing out of a cinematic resumes music and restores the changelog like the Stop path
        /// does, but it leaves the Discord panel untouched.
        /// </summary>
        private static void Postfix()
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            CustomMainMenuPlugin.ResumeMenuMusicAfterCinematic();
            MenuChangelog.RestoreAfterCinematic();
        }
    }

    [HarmonyPatch(typeof(AudioMan), nameof(AudioMan.UpdateWindAmbience))]
    internal static class AudioMan_UpdateWindAmbience_MenuAmbient_Prefix
    {
        /// <summary>
        /// Harmony skips the original method when a bool prefix returns false. If
        /// TrySilenceAndSkipVanilla returns true, the vanilla wind update does not run; if it
        /// returns false, the update runs as normal.
        /// </summary>
        private static bool Prefix()
        {
            return !MenuAmbientMute.TrySilenceAndSkipVanilla();
        }
    }

    [HarmonyPatch(typeof(AudioMan), nameof(AudioMan.UpdateOceanAmbiance))]
    internal static class AudioMan_UpdateOceanAmbiance_MenuAmbient_Prefix
    {
        /// <summary>
        /// Same pattern as the wind prefix, applied to the ocean ambience update.
        /// </summary>
        private static bool Prefix()
        {
            return !MenuAmbientMute.TrySilenceAndSkipVanilla();
        }
    }

    [HarmonyPatch(typeof(AudioMan), nameof(AudioMan.UpdateAmbientLoop))]
    internal static class AudioMan_UpdateAmbientLoop_MenuAmbient_Prefix
    {
        /// <summary>
        /// Same pattern, applied to the ambient loop update.
        /// </summary>
        private static bool Prefix()
        {
            return !MenuAmbientMute.TrySilenceAndSkipVanilla();
        }
    }

    [HarmonyPatch(typeof(AudioMan), nameof(AudioMan.UpdateRandomAmbient))]
    internal static class AudioMan_UpdateRandomAmbient_MenuAmbient_Prefix
    {
        /// <summary>
        /// Same pattern, applied to the random ambient sound update.
        /// </summary>
        private static bool Prefix()
        {
            return !MenuAmbientMute.TrySilenceAndSkipVanilla();
        }
    }
}
