/*
 * Checks the custom menu music. A mainmenu*.ogg track plays on the menu while the game's music
 * source stays muted. The track keeps playing through spawn, then fades out and is destroyed, and
 * the world music is unmuted. A cinematic pauses it. With no usable file, with the plug-in
 * disabled or with it unloaded, the vanilla menu track is heard. MenuMusicPlaylistTests drive the
 * static MenuMusicPlaylist directly, so its Dispose clears the order for the next test.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CustomMainMenu.Tests
{
    public class MenuMusicTests
    {
        /// <summary>
        /// Gives null once the custom music object has been destroyed.
        /// </summary>
        private static AudioSource Custom => GameSession.Find<AudioSource>("CustomMainMenuMusicAudio");

        private static AudioSource World => GameSession.Find<AudioSource>("MusicMan");

        [Fact]
        public void Menu_PlaysCustomTrack_KeepsWorldMusicMuted_AndShufflesTheOtherOnReturn()
        {
            using var game = new GameSession().Ogg("mainmenu.ogg").Ogg("mainmenu2.ogg").Boot();
            // Keeps the first track's name to compare after returning to the menu.
            string first = Custom.clip.name;
            Assert.True(Custom.isPlaying);
            Assert.True(World.mute);
            Assert.False(World.isPlaying);

            FejdStartup.instance.OnWorldStart();
            // The music keeps playing through spawn, and three seconds later it has faded, been
            // destroyed and unmuted the world music.
            game.Wait(Game.SpawnSeconds);
            Assert.True(Custom.isPlaying);
            Assert.True(World.mute);
            game.Wait(3f);
            Assert.Null(GameSession.Find("CustomMainMenuMusicAudio"));
            Assert.False(World.mute);

            // With two tracks, the return picks the one not just played.
            Game.instance.Logout();
            game.Wait(1f);
            Assert.NotEqual(first, Custom.clip.name);
        }

        [Fact]
        public void JoinStart_FadesTheMusicAtOnce()
        {
            using var game = new GameSession().Ogg("mainmenu.ogg").Boot();
            // Unlike world start, joining starts the fade without waiting for spawn, so the music
            // is gone within 2.5 seconds.
            FejdStartup.instance.OnJoinStart();
            game.Wait(2.5f);
            Assert.Null(GameSession.Find("CustomMainMenuMusicAudio"));
        }

        [Fact]
        public void CinematicFromTheMenu_PausesTheMusic_AndGoingBackResumesIt()
        {
            using var game = new GameSession().Ogg("mainmenu.ogg").Boot();
            // The custom track is paused rather than stopped, and the game's source plays its
            // intro music unmuted.
            FejdStartup.instance.OnCinematicsPlay();
            Assert.True(Custom.isPaused);
            Assert.Equal("music_intro", World.clip.name);
            Assert.False(World.mute);

            FejdStartup.instance.OnCinematicsStop();
            Assert.True(Custom.isPlaying);
            Assert.True(World.mute);
            Assert.False(World.isPlaying);
        }

        [Fact]
        public void NotOggSlot_IsSkippedWithOneWarning_AndTheNextUsableOnePlays()
        {
            // Verbose logging is on and InOrder lists slots 4 and 5, but slot 4 holds plain text.
            using var game = new GameSession().Settings("[General]\nVerboseLogging = true\n[Main Menu]\nMusicSelectionMode = InOrder\nMusicOrder = 4,5\n")
                .File("mainmenu4.ogg", "not ogg").Ogg("mainmenu5.ogg").Boot();

            Assert.Contains("MusicFixedSlot=1, music files=4=", game.Log);
            // Exactly one warning for slot 4, then slot 5's clip plays under its file name without
            // the extension.
            Assert.Single(game.Log.Split('\n'), l => l.Contains("Menu music slot 4 skipped"));
            Assert.Equal("mainmenu5", Custom.clip.name);
        }

        [Fact]
        public void BackOnTheMenuDuringTheFade_TheMusicPlaysAgain()
        {
            using var game = new GameSession().Ogg("mainmenu.ogg").Boot();
            // Logging out half a second into the fade keeps the source alive, and it plays again.
            FejdStartup.instance.OnJoinStart();
            game.Wait(0.5f);
            Game.instance.Logout();
            game.Wait(4f);

            Assert.NotNull(Custom);
            Assert.True(Custom.isPlaying);
        }

        [Fact]
        public void TurnedOffOnTheMenu_TheMusicStopsWithTheMenu_AndTheWorldMusicIsHeard()
        {
            using var game = new GameSession().Ogg("mainmenu.ogg").Boot();
            // Disabling on the menu means the music ends with the menu and the world music is
            // unmuted.
            game.Set("General", "Enabled", "false");
            FejdStartup.instance.OnWorldStart();
            game.Wait(1f);

            Assert.Null(Custom);
            Assert.False(World.mute);
        }

        [Fact]
        public void UnloadedOnTheMenu_TheVanillaMenuTrackIsHeard()
        {
            using var game = new GameSession().Ogg("mainmenu.ogg").Boot();
            AudioSource world = World;
            // Destroying the plug-in's object hands back the game's source, unmuted and with the
            // vanilla menu clip.
            UnityEngine.Object.Destroy(GameHost.Plugin.gameObject);

            Assert.False(world.mute);
            Assert.Equal("music_menu", world.clip.name);
        }

        [Fact]
        public void WithNoUsableFile_TheVanillaMenuTrackPlays()
        {
            // The only file is not Ogg, so nothing custom is created and the vanilla track plays
            // unmuted.
            using var game = new GameSession().File("mainmenu6.ogg", "not ogg").Boot();

            Assert.Null(Custom);
            Assert.Equal("music_menu", World.clip.name);
            Assert.True(World.isPlaying);
            Assert.False(World.mute);
        }
    }

    public class MenuMusicPlaylistTests : IDisposable
    {
        /// <summary>
        /// A separate temp folder, with no game booted, for the playlist alone.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cmm-playlist-" + Guid.NewGuid().ToString("N"));

        public MenuMusicPlaylistTests()
        {
            Directory.CreateDirectory(_root);
        }

        /// <summary>
        /// Writes an OggS-marked file for each slot under the name the playlist expects, scans the
        /// folder, then applies the order string.
        /// </summary>
        private void Scan(string order, params int[] slots)
        {
            foreach (int slot in slots)
            {
                File.WriteAllText(Path.Combine(_root, MenuMusicPlaylist.FileNameForSlot(slot)), "OggS");
            }

            MenuMusicPlaylist.Scan(_root, null);
            MenuMusicPlaylist.SetOrder(order);
        }

        /// <summary>
        /// Picks count times, remembering each slot so the next pick sees it; the fixed slot
        /// defaults to 1.
        /// </summary>
        private static int[] Play(MusicSelectionMode mode, int count, int fixedSlot = 1)
        {
            return Enumerable.Range(0, count).Select(_ =>
            {
                int slot = MenuMusicPlaylist.PickSlot(mode, fixedSlot);
                MenuMusicPlaylist.RememberSlot(slot);
                return slot;
            }).ToArray();
        }

        [Fact]
        public void InOrder_FollowsMusicOrder_AndWraps()
        {
            // Order "3, 1" leaves out slot 2 and wraps: 3, 1, 3, 1.
            Scan("3, 1", 1, 2, 3);
            Assert.Equal(new[] { 3, 1, 3, 1 }, Play(MusicSelectionMode.InOrder, 4));
        }

        [Fact]
        public void SetOrder_SkipsWhatIsNotASlot_AndLeavesOutUnlistedSlotsInEveryMode()
        {
            // x, 13 and 0 are skipped and the repeated 2 counts once. Slot 1 exists but is not
            // listed, so Fixed on slot 1 gives 0, meaning no slot.
            Scan("x, 2, 13, 0, 2", 1, 2);
            Assert.Equal(new[] { 2, 2, 2 }, Play(MusicSelectionMode.Shuffle, 3));
            Assert.All(Play(MusicSelectionMode.Random, 10), slot => Assert.Equal(2, slot));
            Assert.Equal(0, MenuMusicPlaylist.PickSlot(MusicSelectionMode.Fixed, 1));
        }

        [Fact]
        public void Shuffle_PlaysEachSlotOnceBeforeAnyRepeats()
        {
            // An empty order uses every slot that was found.
            Scan(string.Empty, 1, 2, 3);
            int[] played = Play(MusicSelectionMode.Shuffle, 6);
            Assert.Equal(new[] { 1, 2, 3 }, played.Take(3).OrderBy(s => s));
            Assert.Equal(new[] { 1, 2, 3 }, played.Skip(3).OrderBy(s => s));
            // The new round does not start with the slot that ended the last one.
            Assert.NotEqual(played[2], played[3]);
        }

        [Fact]
        public void Fixed_PlaysItsSlotOnlyWhileUsable_AndMarkBadDropsASlot()
        {
            Scan(string.Empty, 1, 2);
            // Once slot 2 is marked bad, Fixed gives 0 instead of falling back, while InOrder
            // still finds 1. When both are bad, every mode gives 0.
            Assert.Equal(2, MenuMusicPlaylist.PickSlot(MusicSelectionMode.Fixed, 2));

            MenuMusicPlaylist.MarkBad(2);
            Assert.Equal(0, MenuMusicPlaylist.PickSlot(MusicSelectionMode.Fixed, 2));
            Assert.Equal(1, MenuMusicPlaylist.PickSlot(MusicSelectionMode.InOrder, 1));
            MenuMusicPlaylist.MarkBad(1);
            Assert.False(MenuMusicPlaylist.HasUsableSlot);
            Assert.Equal(0, MenuMusicPlaylist.PickSlot(MusicSelectionMode.Random, 1));
        }

        public void Dispose()
        {
            // Clears the static order so the next test does not inherit it, then removes the
            // folder.
            MenuMusicPlaylist.SetOrder(string.Empty);
            Directory.Delete(_root, true);
        }
    }
}
