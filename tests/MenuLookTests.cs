/*
 * Checks the main-menu look. A logo.png replaces the menu logo and hides its glow, while one that
 * fails to decode leaves the vanilla logo and logs why. Ambience from scene and audio-manager
 * sources is muted while GUI sounds and music keep their levels, and the night fog and dim sun are
 * applied. World start gives the ambience back, and a MuteAmbient value under the retired Menu
 * Scenery section is moved to Main Menu.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace CustomMainMenu.Tests
{
    public class LogoTests
    {
        [Fact]
        public void CustomLogo_ReplacesTheMenuLogo_HidesItsEffects_AndFollowsLogoOffsetY()
        {
            using var game = new GameSession().Png("logo.png", 600, 200).Boot();
            // Holds the same RectTransform, so the later read shows the moved position.
            var logo = GameSession.Find<RectTransform>("Logo");

            Assert.Equal("logo.png", GameSession.SpriteOf("Logo"));
            // The sprite's size matches the 600 by 200 written into the PNG header.
            Assert.Equal(new Vector2(600f, 200f), GameSession.Find<UnityEngine.UI.Image>("Logo").sprite.rect.size);
            Assert.False(GameSession.Shown("LogoGlow"));
            float y = logo.anchoredPosition.y;
            game.Set("Main Menu", "LogoOffsetY", "40");
            Assert.Equal(y + 40f, logo.anchoredPosition.y);
        }

        [Fact]
        public void LogoThatDoesNotDecode_LeavesTheVanillaLogo_AndSaysWhy()
        {
            // The broken logo.png wins over a valid logo.jpg, so the vanilla logo stays and the
            // jpg is not used.
            using var game = new GameSession().File("logo.png", "not an image").Jpg("logo.jpg", 300, 100).Boot();

            Assert.Equal("valheim_logo", GameSession.SpriteOf("Logo"));
            Assert.True(GameSession.Shown("LogoGlow"));
            Assert.Contains("logo.png could not be decoded", game.Log);
        }
    }

    public class AmbienceTests
    {
        private static AudioSource Source(string name) => GameSession.Find<AudioSource>(name);

        [Fact]
        public void Menu_MutesSceneAndAudioManAmbience_KeepsGuiAndMusic_AndSetsTheNightLook()
        {
            using var game = new GameSession().Boot();

            // Each of these six sources must be both muted and at volume zero.
            foreach (string name in new[] { "Ocean", "Wind", "OceanAmbient", "WindLoop", "AmbientLoop", "RandomAmbient" })
            {
                Assert.True(Source(name).mute, name);
                Assert.Equal(0f, Source(name).volume);
            }

            // GUI sources keep their volumes of 1 and 0.8.
            Assert.Equal(1f, Source("GuiSfx").volume);
            Assert.Equal(0.8f, Source("ButtonClickSource").volume);
            Assert.False(Source("MusicMan").mute);
            Assert.True(RenderSettings.fog);
            Assert.Equal(0.08f, RenderSettings.fogDensity);
            Assert.Equal(0.05f, RenderSettings.sun.intensity);

            // Scene sources such as Ocean get their 0.8 back at once. The audio manager's WindLoop
            // needs a frame before it is unmuted at 0.6.
            game.Set("Main Menu", "MuteAmbient", "false");
            Assert.Equal(0.8f, Source("Ocean").volume);
            game.Wait(0.1f);
            Assert.False(Source("WindLoop").mute);
            Assert.Equal(0.6f, Source("WindLoop").volume);
        }

        [Fact]
        public void WorldStart_GivesAudioManItsAmbienceBack()
        {
            using var game = new GameSession().Boot();
            FejdStartup.instance.OnWorldStart();
            game.Wait(0.5f);

            // After world start, OceanAmbient is unmuted at 0.7.
            Assert.False(Source("OceanAmbient").mute);
            Assert.Equal(0.7f, Source("OceanAmbient").volume);
        }

        [Fact]
        public void RetiredMenuScenerySetting_IsCarriedOverToMainMenu()
        {
            using var game = new GameSession().Settings("[Menu Scenery]\nMuteAmbient = false\n").Boot();

            // The rewritten file drops the old section but keeps the value, and the value takes
            // effect.
            string text = File.ReadAllText(game.ConfigPath);
            Assert.DoesNotContain("[Menu Scenery]", text);
            Assert.Contains("MuteAmbient = false", text);
            Assert.False(Source("Ocean").mute);
        }
    }
}
