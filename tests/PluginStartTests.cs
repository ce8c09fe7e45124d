using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace CustomMainMenu.Tests
{
    public class PluginStartTests
    {
        private static string[] Sections(string path)
        {
            return File.ReadAllLines(path).Where(l => l.StartsWith("[")).Select(l => l.Trim('[', ']')).ToArray();
        }

        [Fact]
        public void Boot_WritesSettingsInSectionOrder_AndUsesAValueEditedBeforehand()
        {
            using var game = new GameSession().Settings("[Main Menu]\nLogoOffsetY = 25\n").Boot();

            Assert.Contains("Custom Main Menu 1.6.0 loaded", game.Log);
            Assert.Equal(ConfigLayout.SectionOrder, Sections(game.ConfigPath));
            Assert.Equal(-95f, GameSession.Find<RectTransform>("Logo").anchoredPosition.y);
        }

        [Fact]
        public void LaterSaves_KeepOurOrder_AndLeaveOtherFilesAlone()
        {
            using var game = new GameSession().Boot();
            game.Set("Changelog", "TitleText", "News");
            Assert.Equal(ConfigLayout.SectionOrder, Sections(game.ConfigPath));

            string other = Path.Combine(game.Root, "config", "other.cfg");
            var config = new ConfigFile(other, true);
            config.Bind("Zeta", "A", 1, "a");
            config.Bind("Alpha", "B", 2, "b");
            Assert.Equal(new[] { "Alpha", "Zeta" }, Sections(other));
        }

        [Fact]
        public void Disabled_LeavesEveryPartVanilla()
        {
            using var game = new GameSession()
                .Settings("[General]\nEnabled = false\n")
                .Png("logo.png", 600, 200).Ogg("mainmenu.ogg").File("changelog.txt", "News");
            game.Boot();
            Assert.True(GameSession.Shown("SplashLogos"));

            game.Wait(12f);
            Assert.False(CustomMainMenuPlugin.MainMenuActive);
            Assert.Equal("valheim_logo", GameSession.SpriteOf("Logo"));
            Assert.Null(GameSession.Find("CustomMainMenuDiscordPanel"));
            Assert.Null(GameSession.Find("CustomMainMenuMusicAudio"));
            Assert.False(GameSession.Shown("ChangeLog"));
            Assert.False(GameSession.Find<AudioSource>("Ocean").mute);
            Assert.Equal("music_menu", GameSession.Find<AudioSource>("MusicMan").clip.name);
            Assert.False(RenderSettings.fog);
        }
    }
}
