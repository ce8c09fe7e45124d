/*
 * This class holds the Startup/SkipIntro setting and a set of hooks. The four Suppress/Clear hooks
 * each turn off one part of the game's start-up, but only while the plug-in is active and the
 * setting is on or not yet bound. Those parts are the first-startup flag, the menu's fade-in
 * animation, the startup cinematic and the splash logos. When FejdStartup is ready, the main menu
 * is presented at once, unless a cinematic is already playing. In that case _awaitingCinematic
 * remembers the wait, and the cinematic-stopped hook presents the menu instead, once.
 * _suppressedLoader only keeps the skip message to one log line per SceneLoader.
 */
using BepInEx.Configuration;

namespace CustomMainMenu
{
    /// <summary>
    /// Skips the splash logos, the intro cinematic and the menu's first-start animation, and
    /// presents the main menu as soon as FejdStartup is ready, or once a startup cinematic stops.
    /// </summary>
    internal static class SkipStartupIntro
    {
        private static ConfigEntry<bool> _skipIntro;
        private static SceneLoader _suppressedLoader;
        private static bool _awaitingCinematic;

        internal static void BindConfig(ConfigFile config)
        {
            _skipIntro = config.Bind(
                "Startup",
                "SkipIntro",
                true,
                "Skip the splash logos, the intro cinematic and the menu's first-start animation, and go straight to the main menu.");
        }

        private static bool ShouldSkip()
        {
            // A null entry means BindConfig has not run yet, and skipping then follows the
            // setting's default of true.
            return CustomMainMenuPlugin.IsActive && (_skipIntro == null || _skipIntro.Value);
        }

        internal static void ClearFirstStartupFlag()
        {
            if (ShouldSkip())
            {
                FejdStartup.s_firstStartup = false;
            }
        }

        internal static void SuppressFirstStartupAnimation(FejdStartup fejd)
        {
            if (!ShouldSkip() || fejd == null)
                return;
            fejd.m_playMenuAnimation = false;
            // Alpha is set to 1 so the menu shows fully at once instead of starting from the
            // fade's current value.
            if (fejd.m_menuFade != null)
                fejd.m_menuFade.alpha = 1f;
        }

        internal static void SuppressStartupCinematic()
        {
            if (ShouldSkip() && CinematicsManager.instance != null)
            {
                CinematicsManager.instance.m_playStartupCinematic = false;
            }
        }

        internal static void SuppressSplashLogos(SceneLoader loader)
        {
            if (!ShouldSkip() || loader == null)
                return;
            loader.m_showLogos = false;
            if (loader.m_splashLogos != null)
                loader.m_splashLogos.SetActive(false);
            // The message is logged only when a different loader is suppressed. ForgetLoader
            // clears the field, so a later loader logs again.
            if (_suppressedLoader != loader)
            {
                _suppressedLoader = loader;
                CustomMainMenuPlugin.LogInfo("Splash logos skipped.");
            }
        }

        internal static void ForgetLoader(SceneLoader loader)
        {
            if (_suppressedLoader == loader)
            {
                _suppressedLoader = null;
            }
        }

        internal static void OnFejdStartupReady(FejdStartup fejd)
        {
            // This wait and the presentation below do not depend on SkipIntro.
            if (CinematicsManager.IsStartedPlaying())
            {
                _awaitingCinematic = true;
                CustomMainMenuPlugin.LogInfo("Startup cinematic playing; the main menu waits for it to end.");
                return;
            }

            CustomMainMenuPlugin.PresentMainMenu(fejd, "FejdStartup.Start");
        }

        internal static void OnCinematicManagerStopped()
        {
            if (!_awaitingCinematic)
                return;
            // The flag is cleared before presenting, so a second stop does nothing.
            _awaitingCinematic = false;
            CustomMainMenuPlugin.PresentMainMenu(FejdStartup.instance, "startup cinematic stopped");
        }
    }
}
