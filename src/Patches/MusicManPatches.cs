/*
 * Harmony prefixes keep MusicMan from playing world music while the enabled mod reports the main
 * menu as active. Returning false from a prefix skips the original method. UpdateMusic is skipped
 * entirely, and StartMusic and TriggerMusic run only for names that IsAllowedMenuTrack accepts. An
 * Awake postfix silences each newly created MusicMan. When any of the three conditions is false,
 * every prefix returns true and the game behaves normally.
 */
using HarmonyLib;
using UnityEngine;

namespace CustomMainMenu.Patches
{
    /// <summary>
    /// Keeps world MusicMan silent while on the main menu; only menu tracks are allowed to start.
    /// </summary>
    internal static class MusicManPatches
    {
        /// <summary>
        /// All three conditions must hold: the config entry exists, it is enabled, and the main
        /// menu is active.
        /// </summary>
        private static bool ShouldBlockWorldMusic()
        {
            return CustomMainMenuPlugin.ModEnabled != null &&
                   CustomMainMenuPlugin.ModEnabled.Value &&
                   CustomMainMenuPlugin.MainMenuActive;
        }

        [HarmonyPatch(typeof(MusicMan), nameof(MusicMan.UpdateMusic))]
        private static class UpdateMusic_Prefix
        {
            private static bool Prefix()
            {
                if (!ShouldBlockWorldMusic())
                    return true;
                // This skips the per-call music update on the menu with no exceptions, unlike the
                // StartMusic filters.
                return false;
            }
        }

        /// <summary>
        /// The type array picks the string overload, and the next patch picks the NamedMusic
        /// overload.
        /// </summary>
        [HarmonyPatch(typeof(MusicMan), nameof(MusicMan.StartMusic), new[] { typeof(string) })]
        private static class StartMusic_String_Prefix
        {
            private static bool Prefix(string name)
            {
                if (!ShouldBlockWorldMusic())
                    return true;
                if (MusicManAccess.IsAllowedMenuTrack(name))
                    return true;
                CustomMainMenuPlugin.LogInfo($"Blocked MusicMan StartMusic(\"{name}\") on main menu.");
                return false;
            }
        }

        [HarmonyPatch(typeof(MusicMan), nameof(MusicMan.StartMusic), new[] { typeof(MusicMan.NamedMusic) })]
        private static class StartMusic_NamedMusic_Prefix
        {
            private static bool Prefix(MusicMan.NamedMusic music)
            {
                if (!ShouldBlockWorldMusic())
                    return true;
                // A null music object gives a null name, which IsAllowedMenuTrack accepts, so that
                // call runs.
                string name = music?.m_name;
                if (MusicManAccess.IsAllowedMenuTrack(name))
                    return true;
                CustomMainMenuPlugin.LogInfo($"Blocked MusicMan StartMusic({name}) on main menu.");
                return false;
            }
        }

        [HarmonyPatch(typeof(MusicMan), nameof(MusicMan.TriggerMusic))]
        private static class TriggerMusic_Prefix
        {
            private static bool Prefix(string name)
            {
                if (!ShouldBlockWorldMusic())
                    return true;
                if (MusicManAccess.IsAllowedMenuTrack(name))
                    return true;
                // Blocked triggers are dropped without a log line, unlike the StartMusic
                // overloads.
                return false;
            }
        }

        /// <summary>
        /// Priority.Last places this postfix after other postfixes on Awake, so the silencing
        /// happens once the object has finished starting up.
        /// </summary>
        [HarmonyPatch(typeof(MusicMan), nameof(MusicMan.Awake))]
        [HarmonyPriority(Priority.Last)]
        private static class Awake_Postfix
        {
            private static void Postfix()
            {
                if (!ShouldBlockWorldMusic())
                    return;
                CustomMainMenuPlugin.SilenceMusicManForMainMenu();
            }
        }
    }
}
