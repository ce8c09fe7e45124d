/*
 * Silences ambient and looping audio in the start-menu scene and on AudioMan's own object while
 * the menu is up, and puts each source back afterward. Apply either mutes or restores, depending
 * on the master, menu and MuteAmbient state, and the setting-change handler calls Apply again.
 * Each silenced source's original volume and mute flag are recorded once, keyed by instance ID, so
 * repeated passes can re-silence without losing the values Restore writes back. BindConfig also
 * carries over a value from the old section name when the current section has none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace CustomMainMenu;

/// <summary>
/// Silences idle start-menu scene ambience (ocean, wind, crickets) while the custom main menu is up.
/// </summary>
internal static class MenuAmbientMute
{
    private static ConfigEntry<bool>? _muteAmbient;

    /// <summary>
    /// Original volume and mute flag for each silenced source, in the order first seen. _mutedIds
    /// holds the same sources' IDs for duplicate checks.
    /// </summary>
    private static readonly List<MutedSource> _muted = new List<MutedSource>();
    private static readonly HashSet<int> _mutedIds = new HashSet<int>();
    /// <summary>
    /// Reused buffer for GetComponentsInChildren, so no new array is allocated per pass; it is
    /// emptied after each use.
    /// </summary>
    private static readonly List<AudioSource> _scratch = new List<AudioSource>();

    private struct MutedSource
    {
        public AudioSource Source;
        public float Volume;
        public bool Mute;
    }

    internal static void BindConfig(ConfigFile config)
    {
        if (_muteAmbient != null)
        {
            _muteAmbient.SettingChanged -= OnMuteSettingChanged;
        }

        _muteAmbient = config.Bind(
            "Main Menu",
            "MuteAmbient",
            true,
            "Mute ocean, wind, and looping biome ambient on the start menu. Button clicks still follow the Effects slider. Off restores vanilla menu ambient.");

        // Runs before the handler is attached, so setting the migrated value does not trigger
        // Apply here.
        TryMigrateMuteAmbientFromRetiredSection(config);
        _muteAmbient.SettingChanged += OnMuteSettingChanged;
    }

    /// <summary>One-time load of the old [Menu Scenery] MuteAmbient before that section was removed.</summary>
    private static void TryMigrateMuteAmbientFromRetiredSection(ConfigFile config)
    {
        if (_muteAmbient == null)
        {
            return;
        }

        string path = config.ConfigFilePath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        // Current file already wins if the user edited it.
        if (TryReadIniBool(path, "Main Menu", "MuteAmbient", out _))
        {
            return;
        }

        if (TryReadIniBool(path, "Menu Scenery", "MuteAmbient", out bool legacy))
        {
            _muteAmbient.Value = legacy;
        }
    }

    private static bool TryReadIniBool(string path, string section, string key, out bool value)
    {
        value = false;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch
        {
            return false;
        }

        // Minimal line scan: blank and comment lines are skipped, a bracket line switches the
        // current section, and the first matching key in that section decides the result.
        bool inSection = false;
        string header = "[" + section + "]";
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';')
            {
                continue;
            }

            if (line[0] == '[')
            {
                inSection = string.Equals(line, header, StringComparison.Ordinal);
                continue;
            }

            if (!inSection || !line.StartsWith(key, StringComparison.Ordinal))
            {
                continue;
            }

            int eq = line.IndexOf('=');
            // The prefix test alone would also match a longer key such as MuteAmbientX, so the
            // text before '=' must equal the key exactly.
            if (eq <= 0 || !string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.Ordinal))
            {
                continue;
            }

            string raw = line.Substring(eq + 1).Trim();
            // Example: 'MuteAmbient = false  # old' yields 'false' after cutting at the space. A
            // value that begins with one of these characters is left whole and fails to parse.
            int cut = raw.IndexOfAny(new[] { ' ', '\t', '#', ';' });
            if (cut > 0)
            {
                raw = raw.Substring(0, cut);
            }

            return bool.TryParse(raw, out value);
        }

        return false;
    }

    internal static void Shutdown()
    {
        if (_muteAmbient != null)
        {
            _muteAmbient.SettingChanged -= OnMuteSettingChanged;
        }

        Restore();
    }

    private static bool ShouldMute()
    {
        // An unbound setting counts as on, matching its default of true.
        return CustomMainMenuPlugin.IsActive
               && CustomMainMenuPlugin.MainMenuActive
               && (_muteAmbient == null || _muteAmbient.Value);
    }

    internal static void Apply()
    {
        if (!ShouldMute())
        {
            Restore();
            return;
        }

        MuteStartSceneAmbient();
    }

    internal static void Restore()
    {
        for (int i = 0; i < _muted.Count; i++)
        {
            MutedSource row = _muted[i];
            // Destroyed sources compare equal to null in Unity and are skipped; the list is
            // cleared regardless.
            if (row.Source == null)
            {
                continue;
            }

            row.Source.volume = row.Volume;
            row.Source.mute = row.Mute;
        }

        _muted.Clear();
        _mutedIds.Clear();
    }

    private static void OnMuteSettingChanged(object? sender, System.EventArgs e)
    {
        Apply();
    }

    /// <summary>
    /// Mutes ambient and looping AudioSources in the start scene, leaving GUI and music groups alone.
    /// </summary>
    private static void MuteStartSceneAmbient()
    {
        try
        {
            FejdStartup? startup = FejdStartup.instance;
            if (startup == null)
            {
                return;
            }

            AudioMan? audioMan = AudioMan.instance;
            AudioMixerGroup? gui = audioMan != null ? audioMan.m_guiMixer : null;
            AudioMixerGroup? amb = audioMan != null ? audioMan.m_ambientMixer : null;
            AudioMixerGroup? music = MusicMan.instance != null ? MusicMan.instance.m_musicMixer : null;
            int silenced = 0;

            // Only the roots of the scene holding FejdStartup are searched, so objects in other
            // loaded scenes are untouched.
            Scene scene = startup.gameObject.scene;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                silenced += SilenceAmbientSources(roots[r], gui, amb, music);
            }

            if (silenced > 0 && CustomMainMenuPlugin.IsVerboseLogging)
            {
                CustomMainMenuPlugin.LogInfo($"Menu ambient muted ({silenced} scene source(s)).");
            }
        }
        catch (Exception ex)
        {
            // An exception may leave the buffer holding sources from a half-finished pass.
            _scratch.Clear();
            CustomMainMenuPlugin.LogInfo("Menu ambient scene mute skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// AudioMan prefixes: while the menu is up with MuteAmbient on, AudioMan's own ambient sources are
    /// silenced and vanilla's update, which would raise them again, is skipped.
    /// </summary>
    internal static bool TrySilenceAndSkipVanilla()
    {
        // Returns true after silencing. It returns false when muting is off or AudioMan is absent,
        // leaving the caller to decide whether the vanilla update runs.
        AudioMan? audioMan = AudioMan.instance;
        if (!ShouldMute() || audioMan == null)
        {
            return false;
        }

        AudioMixerGroup? music = MusicMan.instance != null ? MusicMan.instance.m_musicMixer : null;
        SilenceAmbientSources(audioMan.gameObject, audioMan.m_guiMixer, audioMan.m_ambientMixer, music);
        return true;
    }

    private static int SilenceAmbientSources(GameObject root, AudioMixerGroup? gui, AudioMixerGroup? amb, AudioMixerGroup? music)
    {
        int silenced = 0;
        root.GetComponentsInChildren<AudioSource>(true, _scratch);
        for (int i = 0; i < _scratch.Count; i++)
        {
            AudioSource src = _scratch[i];
            if (ShouldMuteSceneSource(src, gui, amb, music) && RememberAndSilence(src))
            {
                silenced++;
            }
        }

        _scratch.Clear();
        return silenced;
    }

    private static bool ShouldMuteSceneSource(
        AudioSource src,
        AudioMixerGroup? gui,
        AudioMixerGroup? ambient,
        AudioMixerGroup? music)
    {
        if (src == null)
        {
            return false;
        }

        AudioMixerGroup group = src.outputAudioMixerGroup;
        // Order matters: GUI and music groups are excluded before any ambient or loop rule can
        // claim them.
        if (IsGuiOrMusicGroup(group, gui, music))
        {
            return false;
        }

        if (ambient != null && group == ambient)
        {
            return true;
        }

        if (group != null && GroupNameContains(group, "Ambient"))
        {
            return true;
        }

        // Fallback for other groups: a looping source, or one playing with more than a trace of 3D
        // blend. Example: a looping source on a group named SFX is muted, while a non-looping 2D
        // click is not.
        return src.loop || (src.isPlaying && src.spatialBlend > 0.05f);
    }

    private static bool IsGuiOrMusicGroup(AudioMixerGroup group, AudioMixerGroup? gui, AudioMixerGroup? music)
    {
        if (group == null)
        {
            return false;
        }

        if (gui != null && group == gui)
        {
            return true;
        }

        if (music != null && group == music)
        {
            return true;
        }

        // Name matches cover groups that are not the exact mixer references, such as a group named
        // 'GUI Sounds'.
        return GroupNameContains(group, "GUI") || GroupNameContains(group, "Music");
    }

    private static bool GroupNameContains(AudioMixerGroup group, string token)
    {
        string name = group.name;
        return !string.IsNullOrEmpty(name) && name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool RememberAndSilence(AudioSource src)
    {
        if (src == null)
        {
            return false;
        }

        int id = src.GetInstanceID();
        // HashSet.Add returns false for a known ID. Skipping the record keeps the first volume;
        // recording again would store the 0 set on the earlier pass.
        if (!_mutedIds.Add(id))
        {
            // Already remembered: keep the first baseline and just re-silence.
            src.volume = 0f;
            src.mute = true;
            return false;
        }

        _muted.Add(new MutedSource
        {
            Source = src,
            Volume = src.volume,
            Mute = src.mute
        });
        src.volume = 0f;
        src.mute = true;
        return true;
    }
}
