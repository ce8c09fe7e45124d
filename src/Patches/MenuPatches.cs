/*
 * Harmony postfixes hook three moments: FejdStartup's destruction tells the plug-in the main menu
 * was left, ChangeLog.Start gets the custom changelog text, and every ConfigFile.Save is followed
 * by a rewrite of this plug-in's own settings file. The changelog patch does nothing while the mod
 * is off or its setting is not yet bound; the other two run regardless.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace CustomMainMenu.Patches
{
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnDestroy))]
    internal static class FejdStartup_OnDestroy_LeaveMenu_Postfix
    {
        private static void Postfix()
        {
            CustomMainMenuPlugin.LeaveMainMenu();
        }
    }

    /// <summary>The changelog panel shows the custom text, or vanilla's where there is none.</summary>
    [HarmonyPatch(typeof(ChangeLog), nameof(ChangeLog.Start))]
    internal static class ChangeLog_Start_CustomText_Postfix
    {
        private static void Postfix(ChangeLog __instance)
        {
            if (CustomMainMenuPlugin.ModEnabled == null || !CustomMainMenuPlugin.ModEnabled.Value)
                return;
            MenuChangelog.OnChangeLogStart(__instance);
            string text = MenuChangelog.BuildPanelText(__instance);
            // A null text leaves the vanilla changelog in the panel.
            if (text != null && __instance.m_textField != null)
                __instance.m_textField.text = text;
        }
    }

    /// <summary>BepInEx saves sections alphabetically; put ours back in the documented order.</summary>
    [HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Save))]
    internal static class ConfigFile_Save_Layout_Postfix
    {
        private static void Postfix(ConfigFile __instance)
        {
            // Files of other plug-ins are left as BepInEx wrote them.
            if (ConfigLayout.IsOurs(__instance))
                ConfigLayout.TryWrite(__instance);
        }
    }
}
