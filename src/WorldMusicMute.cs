namespace CustomMainMenu
{
    /// <summary>
    /// Keeps the world MusicMan silent while the custom menu music plays, and gives it back when
    /// the menu music gives up or stops, or the menu is left without it.
    /// </summary>
    internal static class WorldMusicMute
    {
        private static bool _engaged;

        internal static void Engage()
        {
            _engaged = true;
            MusicManAccess.SilenceForMainMenu(MusicMan.instance);
        }

        internal static void Release()
        {
            if (!_engaged)
            {
                return;
            }

            _engaged = false;
            MusicMan mm = MusicMan.instance;
            if (mm == null)
            {
                return;
            }

            MusicManAccess.ReleaseMainMenuMute(mm);

            // Still on the menu: vanilla's menu track takes over again.
            FejdStartup fejd = FejdStartup.instance;
            if (CustomMainMenuPlugin.MainMenuActive && fejd != null)
            {
                fejd.ResetStartupMusic();
            }

            CustomMainMenuPlugin.LogInfo("World music released.");
        }
    }
}
