/*
 * Checks the Discord panel added to the menu. By default it shows only on the start screen. With
 * that gating off, it stays on character select but hides under the EULA window and during
 * cinematics. Join opens the invite URL, and DiscordLogoOffsetY moves only the logo. An invite
 * that is empty or not http opens nothing.
 */
using UnityEngine;
using Xunit;

namespace CustomMainMenu.Tests
{
    public class DiscordPanelTests
    {
        private const string Panel = "CustomMainMenuDiscordPanel";

        /// <summary>
        /// Invokes the button's onClick directly, without any pointer event.
        /// </summary>
        private static void PressJoin() => GameSession.Find<UnityEngine.UI.Button>("Join").onClick.Invoke();

        [Fact]
        public void Panel_ShowsOnTheStartScreenOnly_JoinOpensTheInvite_AndTheLogoFollowsItsOffset()
        {
            using var game = new GameSession().Boot();
            Assert.True(GameSession.Shown(Panel));

            FejdStartup.instance.OnStartGame();
            Assert.False(GameSession.Shown(Panel));
            FejdStartup.instance.OnSelelectCharacterBack();
            Assert.True(GameSession.Shown(Panel));

            PressJoin();
            // The opened URL is checked through the line it leaves in the captured log.
            Assert.Contains("OpenURL: https://discord.gg/example", game.Log);

            float logoY = GameSession.Find<RectTransform>("DiscordLogo").anchoredPosition.y;
            float joinY = GameSession.Find<RectTransform>("Join").anchoredPosition.y;
            // An offset of -40 moves the logo from its recorded y to y - 40, while Join keeps its
            // own y.
            game.Set("Discord Panel", "DiscordLogoOffsetY", "-40");
            Assert.Equal(logoY - 40f, GameSession.Find<RectTransform>("DiscordLogo").anchoredPosition.y);
            Assert.Equal(joinY, GameSession.Find<RectTransform>("Join").anchoredPosition.y);
        }

        [Fact]
        public void WithoutGating_ItStaysOnCharacterSelect_ButHidesUnderEulaAndCinematics()
        {
            using var game = new GameSession().Settings("[Discord Panel]\nVisibleOnlyOnStartMenu = false\n").Boot();

            FejdStartup.instance.OnStartGame();
            Assert.True(GameSession.Shown(Panel));
            FejdStartup.instance.m_eulaWindow.SetOpen(true);
            Assert.False(GameSession.Shown(Panel));
            FejdStartup.instance.m_eulaWindow.SetOpen(false);
            Assert.True(GameSession.Shown(Panel));

            FejdStartup.instance.OnCinematicsPlay();
            Assert.False(GameSession.Shown(Panel));
            // Waiting past the intro's length lets the cinematic end on its own, and the panel
            // returns after that.
            game.Wait(CinematicsManager.IntroSeconds + 0.5f);
            Assert.True(GameSession.Shown(Panel));
        }

        [Theory]
        [InlineData("")]
        [InlineData("ftp://discord.gg/example")]
        public void InviteThatIsNotHttp_OpensNothing(string url)
        {
            using var game = new GameSession().Boot();
            game.Set("Discord Panel", "DiscordInviteUrl", url);

            PressJoin();
            Assert.DoesNotContain("OpenURL", game.Log);
        }
    }
}
