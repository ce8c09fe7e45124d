using HarmonyLib;

namespace CustomMainMenu.Patches
{
    /// <summary>
    /// Arms the loading-screen session from Game.Start and applies it on Hud.Awake; custom tips go in
    /// right before the Hud picks its loading tip.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class Game_Start_LoadingScreen_Postfix
    {
        private static void Postfix()
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            LoadingScreens.TryStartLoadingScreenWatcher("Game.Start");
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    internal static class Hud_Awake_LoadingScreen_Postfix
    {
        private static void Postfix(Hud __instance)
        {
            LoadingScreens.OnHudAwake(__instance);
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateLoadingTip))]
    internal static class Hud_UpdateLoadingTip_CustomTips_Prefix
    {
        private static void Prefix(Hud __instance)
        {
            LoadingTips.ApplyToShuffle(__instance);
        }
    }
}
