/*
 * Drives a world load with the plug-in and checks the loading screen. With every option on, it
 * shows one of the custom images and a tip from customtips.txt, hides the top letterbox and tip
 * backdrop, and swaps and moves the logo. Once spawning ends, every vanilla part comes back. With
 * options off, or with the tips and logo files missing, the vanilla parts stay.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CustomMainMenu.Tests
{
    public class LoadingScreenTests
    {
        /// <summary>
        /// Turns each loading-screen option on and sets the logo offset to -30.
        /// </summary>
        private const string AllOn = "[Loading Screen]\nUseCustomTips = true\nHideTopLetterbox = true\nHideTipBackdrop = true\n"
            + "UseCustomLoadingLogo = true\nShowCustomLogoWhenLetterboxHidden = true\nLoadingLogoOffsetY = -30\n";

        private static Image Image(string name) => GameSession.Find<Image>(name);

        [Fact]
        public void WorldLoad_ShowsArtTipsAndLogo_ThenGivesTheVanillaScreenBack()
        {
            // 25 tips separated by blank lines, five more than the 20 that are kept, which is what
            // produces the warning below.
            string tips = string.Join("\n\n", Enumerable.Range(1, 25).Select(i => "Tip " + i));
            using var game = new GameSession().Settings(AllOn).Png("loading1.png", 1920, 1080).Jpg("loading2.jpg", 1280, 720)
                .Png("logo.png", 600, 200).File("customtips.txt", tips).Boot();
            FejdStartup.instance.OnWorldStart();
            game.Wait(0.5f);

            Assert.True(LoadingScreens.IsFullscreenLike(Image("LoadingImage").rectTransform));
            // Either image may be chosen, so the sprite width must be one of the two file widths.
            Assert.Contains(Image("LoadingImage").sprite.rect.width, new[] { 1920f, 1280f });
            string tip = GameSession.Find<TMPro.TMP_Text>("TipText").text;
            // Only the first 20 tips can be shown.
            Assert.Contains(tip, Enumerable.Range(1, 20).Select(i => "Tip " + i));
            Assert.Contains("extra lines beyond 20 ignored", game.Log);
            Assert.False(GameSession.Shown("TopLetterbox"));
            Assert.False(Image("TipBackdrop").enabled);
            Assert.Equal("logo.png", GameSession.SpriteOf("TitleLogo"));
            // -50 is the vanilla logo y of -20 plus the -30 offset.
            Assert.Equal(-50f, Image("TitleLogo").rectTransform.anchoredPosition.y);

            Assert.False(GameSession.Shown("Flames"));

            // Waiting past spawn time hands the screen back, including the vanilla 1600 by 900
            // image size.
            game.Wait(Game.SpawnSeconds + 1f);
            Assert.Equal("loading_bkg", GameSession.SpriteOf("LoadingImage"));
            Assert.Equal(new Vector2(1600f, 900f), Image("LoadingImage").rectTransform.sizeDelta);
            Assert.True(GameSession.Shown("TopLetterbox"));
            Assert.True(Image("TipBackdrop").enabled);
            // The backdrop gets its raycast target back along with its visibility.
            Assert.True(Image("TipBackdrop").raycastTarget);
            Assert.Equal("valheim_logo_fire", GameSession.SpriteOf("TitleLogo"));
            Assert.True(GameSession.Shown("Flames"));
            Assert.Equal(-20f, Image("TitleLogo").rectTransform.anchoredPosition.y);
            // After the restore, a tip update still sees three entries in the vanilla tip list.
            Hud.instance.UpdateLoadingTip();
            Assert.Equal(3, Hud.instance.m_loadingTips.Count);
        }

        [Fact]
        public void WithEveryOptionOff_TheVanillaScreenShows()
        {
            // No settings file, so every option is at its default (off) and the logo and tips
            // files are ignored.
            using var game = new GameSession().Png("logo.png", 600, 200).File("customtips.txt", "Mine").Boot();
            FejdStartup.instance.OnWorldStart();
            game.Wait(0.5f);

            Assert.Equal("loading_bkg", GameSession.SpriteOf("LoadingImage"));
            Assert.True(GameSession.Shown("TopLetterbox"));
            Assert.True(Image("TipBackdrop").enabled);
            Assert.Equal("valheim_logo_fire", GameSession.SpriteOf("TitleLogo"));
            Assert.NotEqual("Mine", GameSession.Find<TMPro.TMP_Text>("TipText").text);
        }

        [Fact]
        public void WithoutTheTipsOrLogoFile_VanillaTipsStay_AndTheHiddenLetterboxStillHidesTheFieryLogo()
        {
            // Every option is on but neither the logo file nor the tips file exists.
            using var game = new GameSession().Settings(AllOn).Boot();
            FejdStartup.instance.OnWorldStart();
            game.Wait(0.5f);

            // The fiery logo is still hidden while the letterbox is hidden, even with no custom
            // logo to replace it.
            Assert.False(GameSession.Shown("TitleLogo"));

            Assert.Contains("customtips.txt was not found; vanilla tips stay.", game.Log);
            // The tip shown comes from the vanilla list.
            Assert.Contains(GameSession.Find<TMPro.TMP_Text>("TipText").text, Hud.instance.m_loadingTips);
        }
    }
}
