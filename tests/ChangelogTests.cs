/*
 * Boots the game with the plug-in and checks the changelog panel. Text from changelog.txt replaces
 * the vanilla text, or sits above it when OverrideVanillaText is off. The title follows TitleText
 * and falls back to the vanilla caption when that is cleared. The panel picks up edits to the file
 * and hides while a cinematic plays. Without the file, the vanilla panel is left to the game.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using TMPro;
using Xunit;

namespace CustomMainMenu.Tests
{
    public class ChangelogTests
    {
        /// <summary>
        /// Looks up the object named Text on every read, so each assertion sees the panel's current
        /// text.
        /// </summary>
        private static string PanelText => GameSession.Find<TMP_Text>("Text").text;

        [Fact]
        public void Menu_OpensThePanelWithOurText_MarksItSeen_AndFollowsEditsTitleAndCinematics()
        {
            using var game = new GameSession().File("changelog.txt", "Server news\n").Boot();

            Assert.True(GameSession.Shown("ChangeLog"));
            Assert.Equal("Server news", PanelText);
            Assert.False(GameSession.Shown("ChangelogNotice"));
            // A non-zero ChangeLogHash in the prefs shows the text was recorded as seen, which
            // matches the notice staying hidden.
            Assert.NotEqual(0, PlatformPrefs.GetInt("ChangeLogHash"));

            game.Set("Changelog", "TitleText", "Server news");
            Assert.Equal("Server news", GameSession.Find<TMP_Text>("Topic").text);
            // An empty title falls back to the vanilla caption, Changelog.
            game.Set("Changelog", "TitleText", string.Empty);
            Assert.Equal("Changelog", GameSession.Find<TMP_Text>("Topic").text);

            // The edit is picked up over time, so the loop advances both real time and game
            // frames, for at most five seconds, before the exact check.
            File.AppendAllText(Path.Combine(game.Assets, "changelog.txt"), "Edited\n");
            var clock = Stopwatch.StartNew();
            while (!PanelText.Contains("Edited") && clock.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(50);
                game.Wait(0.1f);
            }

            // The trailing newlines are dropped, so "Server news\n" plus "Edited\n" reads back as
            // two lines joined by one newline.
            Assert.Equal("Server news\nEdited", PanelText);

            FejdStartup.instance.OnCinematicsPlay();
            Assert.False(GameSession.Shown("ChangeLog"));
            FejdStartup.instance.OnCinematicsStop();
            Assert.True(GameSession.Shown("ChangeLog"));
        }

        [Fact]
        public void OverrideOff_PutsOurTextAboveVanillas_AndAClearedTitleIsVanillasAgain()
        {
            using var game = new GameSession().Settings("[Changelog]\nOverrideVanillaText = false\nTitleText = News\n").File("changelog.txt", "Ours").Boot();

            // With override off, our text comes first, then a blank line, then the vanilla patch
            // notes. Carriage returns are removed so the check holds for either line ending.
            Assert.StartsWith("Ours\n\nPatch 0.220.3", PanelText.Replace("\r", string.Empty));
            Assert.Equal("News", GameSession.Find<TMP_Text>("Topic").text);
            game.Set("Changelog", "TitleText", string.Empty);
            Assert.Equal("Changelog", GameSession.Find<TMP_Text>("Topic").text);
        }

        [Fact]
        public void UseCustomTextWithoutAFile_LeavesThePanelToVanilla_EvenAcrossACinematic()
        {
            // No changelog.txt is written, so the plug-in only logs the missing file and does not
            // open the panel itself.
            using var game = new GameSession().Boot();

            Assert.False(GameSession.Shown("ChangeLog"));
            Assert.Contains("Changelog file not found", game.Log);

            // When the vanilla button opens the panel, the panel is shown again once the cinematic
            // stops.
            GameSession.Find<UnityEngine.UI.Button>("ChangelogButton").onClick.Invoke();
            FejdStartup.instance.OnCinematicsPlay();
            FejdStartup.instance.OnCinematicsStop();
            Assert.True(GameSession.Shown("ChangeLog"));
        }
    }
}
