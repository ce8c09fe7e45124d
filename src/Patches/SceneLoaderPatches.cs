/*
 * Routes loading-scene and cinematic events to SkipStartupIntro. Splash logos are suppressed
 * around StartLoading, a destroyed loader is forgotten, the startup cinematic is suppressed when
 * CinematicsManager wakes, and a stopped cinematic is reported. Unlike the other patch files, none
 * of these hooks checks ModEnabled.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CustomMainMenu.Patches
{
    /// <summary>
    /// StartLoading: suppress the splash logos both before and after the original method runs.
    /// </summary>
    [HarmonyPatch(typeof(SceneLoader), nameof(SceneLoader.StartLoading))]
    internal static class SceneLoader_StartLoading_SkipIntro
    {
        private static void Prefix(SceneLoader __instance)
        {
            SkipStartupIntro.SuppressSplashLogos(__instance);
        }

        private static void Postfix(SceneLoader __instance)
        {
            SkipStartupIntro.SuppressSplashLogos(__instance);
        }
    }

    [HarmonyPatch(typeof(SceneLoader), nameof(SceneLoader.OnDestroy))]
    internal static class SceneLoader_OnDestroy_SkipIntro_Postfix
    {
        /// <summary>
        /// Lets SkipStartupIntro drop the loader it handled once that loader is destroyed.
        /// </summary>
        private static void Postfix(SceneLoader __instance)
        {
            SkipStartupIntro.ForgetLoader(__instance);
        }
    }

    [HarmonyPatch(typeof(CinematicsManager), "Awake")]
    internal static class CinematicsManager_Awake_SkipIntro_Postfix
    {
        private static void Postfix()
        {
            SkipStartupIntro.SuppressStartupCinematic();
        }
    }

    /// <summary>
    /// A second, separate postfix on CinematicsManager.Stop. It runs alongside the Discord refresh
    /// postfix, with no priority set between the two.
    /// </summary>
    [HarmonyPatch(typeof(CinematicsManager), nameof(CinematicsManager.Stop))]
    internal static class CinematicsManager_Stop_PresentMenu_Postfix
    {
        private static void Postfix()
        {
            SkipStartupIntro.OnCinematicManagerStopped();
        }
    }
}
