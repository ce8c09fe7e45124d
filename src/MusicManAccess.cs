/*
 * Reads and writes MusicMan's private method and fields through reflection, so the main menu can
 * silence game music without changing that class. Every helper first calls EnsureResolved, which
 * looks up all members by name once with Harmony's AccessTools. Any member that is not found stays
 * null, and the null-conditional calls then skip it. SilenceForMainMenu chains the helpers in a
 * fixed order: stop the music, reset, clear the state fields, then stop and mute the AudioSource.
 * ReleaseMainMenuMute later undoes only the mute.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CustomMainMenu
{
    /// <summary>Reflection access to private MusicMan fields.</summary>
    internal static class MusicManAccess
    {
        /// <summary>
        /// Set before the lookups run, so a failed lookup is never retried and leaves its field
        /// null for the rest of the session.
        /// </summary>
        private static bool _resolved;
        private static MethodInfo _stopMusic;
        private static FieldInfo _musicSource;
        private static FieldInfo _currentMusic;
        private static FieldInfo _queuedMusic;
        private static FieldInfo _triggerMusic;
        private static FieldInfo _locationMusic;
        private static FieldInfo _randomEventMusic;
        private static FieldInfo _triggeredMusic;
        private static FieldInfo _stopMusicFlag;
        private static FieldInfo _musicVolume;
        private static FieldInfo _currentMusicVol;

        /// <summary>
        /// Allows "intro", "respawn", empty and null. It allows "menu" only when no custom menu
        /// music exists, because the &amp;&amp; binds tighter than the ||. For example, "menu" with
        /// custom music gives false, and "boss" always gives false.
        /// </summary>
        internal static bool IsAllowedMenuTrack(string name)
        {
            return name is "intro" or "respawn" or "" or null || name == "menu" && !CustomMainMenuPlugin.HasCustomMenuMusic();
        }

        private static void EnsureResolved()
        {
            if (_resolved)
                return;
            _resolved = true;
            Type t = typeof(MusicMan);
            _stopMusic = AccessTools.Method(t, "StopMusic");
            _musicSource = AccessTools.Field(t, "m_musicSource");
            _currentMusic = AccessTools.Field(t, "m_currentMusic");
            _queuedMusic = AccessTools.Field(t, "m_queuedMusic");
            _triggerMusic = AccessTools.Field(t, "m_triggerMusic");
            _locationMusic = AccessTools.Field(t, "m_locationMusic");
            _randomEventMusic = AccessTools.Field(t, "m_randomEventMusic");
            _triggeredMusic = AccessTools.Field(t, "m_triggeredMusic");
            _stopMusicFlag = AccessTools.Field(t, "m_stopMusic");
            _musicVolume = AccessTools.Field(t, "m_musicVolume");
            _currentMusicVol = AccessTools.Field(t, "m_currentMusicVol");
        }

        internal static AudioSource GetMusicSource(MusicMan mm)
        {
            EnsureResolved();
            return _musicSource?.GetValue(mm) as AudioSource;
        }

        internal static string GetActiveTrackName(MusicMan mm)
        {
            EnsureResolved();
            // The current track takes precedence over the queued one. If current is null and
            // queued is "intro", the result is "intro". If both are null, the result is an empty
            // string.
            MusicMan.NamedMusic current = _currentMusic?.GetValue(mm) as MusicMan.NamedMusic;
            MusicMan.NamedMusic queued = _queuedMusic?.GetValue(mm) as MusicMan.NamedMusic;
            return current?.m_name ?? queued?.m_name ?? string.Empty;
        }

        internal static void StopMusic(MusicMan mm)
        {
            EnsureResolved();
            _stopMusic?.Invoke(mm, null);
        }

        internal static void ClearWorldMusicState(MusicMan mm)
        {
            EnsureResolved();
            _currentMusic?.SetValue(mm, null);
            _queuedMusic?.SetValue(mm, null);
            // The string fields are set to empty rather than null.
            _triggerMusic?.SetValue(mm, string.Empty);
            _locationMusic?.SetValue(mm, string.Empty);
            _randomEventMusic?.SetValue(mm, string.Empty);
            _triggeredMusic?.SetValue(mm, string.Empty);
            // The stop flag is set to true and both volume fields to zero. This leaves the state
            // stopped at zero volume, not merely paused.
            _stopMusicFlag?.SetValue(mm, true);
            _musicVolume?.SetValue(mm, 0f);
            _currentMusicVol?.SetValue(mm, 0f);
        }

        internal static void ClearMusicSource(MusicMan mm, bool mute)
        {
            // GetMusicSource resolves the fields itself. A missing field or missing source makes
            // the method a no-op.
            AudioSource src = GetMusicSource(mm);
            if (src == null)
                return;
            src.Stop();
            src.clip = null;
            src.volume = 0f;
            src.mute = mute;
        }

        internal static void SilenceForMainMenu(MusicMan mm)
        {
            if (mm == null)
                return;
            StopMusic(mm);
            // The fields are cleared after Reset, so the values written by ClearWorldMusicState
            // are the ones left in place, whatever Reset assigns.
            mm.Reset();
            ClearWorldMusicState(mm);
            // Passing true keeps the source muted until ReleaseMainMenuMute is called.
            ClearMusicSource(mm, true);
        }

        /// <summary>
        /// Clears only the mute. The clip stays null and the volume stays at zero until something
        /// else sets them.
        /// </summary>
        internal static void ReleaseMainMenuMute(MusicMan mm)
        {
            AudioSource src = GetMusicSource(mm);
            if (src != null)
                src.mute = false;
        }
    }
}
