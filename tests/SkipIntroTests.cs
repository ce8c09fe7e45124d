using UnityEngine;
using Xunit;

namespace CustomMainMenu.Tests
{
    public class SkipIntroTests
    {
        [Fact]
        public void Boot_PresentsTheMenuAtOnce_WithoutSplashCinematicOrAnimation()
        {
            using var game = new GameSession().Boot(0.5f);

            Assert.True(CustomMainMenuPlugin.MainMenuActive);
            Assert.Contains("Splash logos skipped.", game.Log);
            Assert.False(CinematicsManager.IsStartedPlaying());
            Assert.Equal(1f, GameSession.Find<CanvasGroup>("MainMenu").alpha);
            Assert.NotEqual("music_intro", GameSession.Find<AudioSource>("MusicMan").clip?.name);
        }

        [Fact]
        public void SkipIntroOff_ShowsSplashThenCinematic_AndPresentsTheMenuWhenItEnds()
        {
            using var game = new GameSession().Settings("[Startup]\nSkipIntro = false\n").Boot();
            Assert.True(GameSession.Shown("SplashLogos"));

            game.Wait(3f);
            Assert.True(CinematicsManager.IsStartedPlaying());
            Assert.False(CustomMainMenuPlugin.MainMenuActive);

            game.Wait(CinematicsManager.IntroSeconds);
            Assert.True(CustomMainMenuPlugin.MainMenuActive);
            Assert.Contains("Main menu presented (startup cinematic stopped).", game.Log);
        }
    }
}
