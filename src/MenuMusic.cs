/*
 * Plays custom main-menu music from numbered file slots, on a separate AudioSource that lasts
 * across scenes and is routed to the game's music mixer. Start asks MenuMusicPlaylist for a slot
 * and runs LoadRoutine on the plugin. That coroutine loads the file as an OGG clip and hands it to
 * Attach. A slot that fails is marked bad and another one is tried, and when none are left the
 * world music mute is released. Cinematics pause and resume the track. World entry sets Committed
 * and fades out, then StopImmediate tears everything down. ResetForNewMenu clears Committed for
 * the next menu.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace CustomMainMenu
{
    internal static class MenuMusic
    {
        /// <summary>Linear gain applied to the main-menu music.</summary>
        internal const float BaseGain = 0.72f;
        /// <summary>
        /// Length of the fade-out on world entry, in unscaled seconds.
        /// </summary>
        private const float FadeSeconds = 2.25f;
        /// <summary>
        /// Passed to the download handler's compressed flag before each request is sent.
        /// </summary>
        private const bool KeepCompressed = true;

        private static ConfigEntry<string> _selectionMode;
        private static ConfigEntry<string> _order;
        private static ConfigEntry<int> _fixedSlot;

        /// <summary>
        /// Set once by CommitForWorldEntry and cleared by ResetForNewMenu. While it is set, no
        /// loaded clip is attached, no failed slot is retried and no resume takes place.
        /// </summary>
        internal static bool Committed;
        private static bool _trackKnown;
        private static bool _hasTrack;
        /// <summary>
        /// Multiplier from 0 to 1 on the volume. It is lowered only by FadeRoutine and reset to 1
        /// by Attach and StopImmediate.
        /// </summary>
        private static float _fade = 1f;
        private static GameObject _go;
        private static AudioSource _source;
        private static AudioClip _clip;
        private static Coroutine _loadRoutine;
        private static Coroutine _fadeRoutine;
        private static UnityWebRequest _request;
        private static bool _paused;
        /// <summary>
        /// One bit per slot from 1 to MaxSlots, so each slot's failure is logged only once.
        /// </summary>
        private static int _warnedSlotMask;

        internal static void BindConfig(ConfigFile config)
        {
            // The old handler is removed first, so binding again does not stack handlers.
            if (_order != null)
            {
                _order.SettingChanged -= OnOrderChanged;
            }

            _selectionMode = config.Bind("Main Menu", "MusicSelectionMode", "Shuffle",
                new ConfigDescription(
                    "How the next track is chosen when you have more than one music file: Random repeats freely, Shuffle plays every file once before any repeat, InOrder follows MusicOrder, Fixed always plays MusicFixedSlot. Takes effect the next time the main menu opens.",
                    new AcceptableValueList<string>("Random", "Shuffle", "InOrder", "Fixed")));

            _order = config.Bind("Main Menu", "MusicOrder", string.Empty,
                "Which files to use and in what order, as slot numbers, for example 3,1,2 (slot 1 is mainmenu.ogg). "
                + "Empty uses every file found, lowest first, and leaving a slot out excludes it in every mode.");

            _fixedSlot = config.Bind("Main Menu", "MusicFixedSlot", 1,
                new ConfigDescription("Slot played when MusicSelectionMode is Fixed. Ignored by the other modes.",
                    new AcceptableValueRange<int>(1, MenuMusicPlaylist.MaxSlots)));

            _order.SettingChanged += OnOrderChanged;
            // The order currently stored in the config is applied straight away, not only when it
            // changes.
            MenuMusicPlaylist.SetOrder(_order.Value);
        }

        private static void OnOrderChanged(object sender, EventArgs e)
        {
            MenuMusicPlaylist.SetOrder(_order?.Value);
        }

        private static MusicSelectionMode Mode
        {
            get
            {
                // Matching ignores case and surrounding spaces. Any other value, or an empty one,
                // gives Shuffle.
                string value = (_selectionMode?.Value ?? string.Empty).Trim();
                if (value.Equals("Random", StringComparison.OrdinalIgnoreCase))
                {
                    return MusicSelectionMode.Random;
                }

                if (value.Equals("InOrder", StringComparison.OrdinalIgnoreCase))
                {
                    return MusicSelectionMode.InOrder;
                }

                if (value.Equals("Fixed", StringComparison.OrdinalIgnoreCase))
                {
                    return MusicSelectionMode.Fixed;
                }

                return MusicSelectionMode.Shuffle;
            }
        }

        private static int FixedSlot => _fixedSlot?.Value ?? 1;

        internal static string DescribeConfig()
        {
            // Scans the folders again, so the slot list it reports is current.
            RefreshTrackState();
            string order = string.IsNullOrWhiteSpace(_order?.Value) ? "(every file)" : _order.Value;
            return $"MusicSelectionMode={Mode}, MusicOrder={order}, MusicFixedSlot={FixedSlot}, music files={MenuMusicPlaylist.DescribeSlots()}.";
        }

        /// <summary>True if at least one usable music file exists in the slots that MusicOrder uses.</summary>
        internal static bool HasTrack
        {
            get
            {
                // The folders are scanned on first access only. After that the cache holds until
                // RefreshTrackState or FailSlot updates it.
                if (!_trackKnown)
                {
                    RefreshTrackState();
                }

                return _hasTrack;
            }
        }

        /// <summary>True while a custom track is loaded, playing, paused or fading out.</summary>
        internal static bool IsPlaying => _source != null && _clip != null;

        internal static void RefreshTrackState()
        {
            MenuMusicPlaylist.Scan(CustomMainMenuPlugin.GetAssetRootPath(), CustomMainMenuPlugin.GetPluginDefaultsRoot());
            _hasTrack = MenuMusicPlaylist.HasUsableSlot;
            _trackKnown = true;
        }

        internal static void ResetForNewMenu()
        {
            // A fade left over from the last menu is cut short. A track that is not fading keeps
            // playing into the new menu.
            if (_fadeRoutine != null)
            {
                StopImmediate();
            }

            Committed = false;
        }

        internal static void Start()
        {
            CustomMainMenuPlugin plugin = CustomMainMenuPlugin.Instance;
            if (plugin == null || !HasTrack || CinematicsManager.IsStartedPlaying())
            {
                return;
            }

            // A track that is already loaded is kept and made sure to play. No new slot is picked.
            if (_source != null && _clip != null)
            {
                EnsurePlaying();
                return;
            }

            // A load already in progress blocks a second one.
            if (_loadRoutine != null)
            {
                return;
            }

            int slot = MenuMusicPlaylist.PickSlot(Mode, FixedSlot);
            // A slot of 0 means none could be picked.
            if (slot == 0)
            {
                GiveMusicBackToVanilla();
                return;
            }

            _loadRoutine = plugin.StartCoroutine(LoadRoutine(slot));
        }

        private static IEnumerator LoadRoutine(int slot)
        {
            yield return new WaitForSecondsRealtime(0.1f);

            string path = MenuMusicPlaylist.GetPath(slot);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                WarnSlotOnce(slot, "the file is missing");
                FailSlot(slot);
                yield break;
            }

            UnityWebRequest request;
            try
            {
                // The local path is made absolute and turned into a file URI so the web request
                // can read it.
                request = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(path)).AbsoluteUri, AudioType.OGGVORBIS);
                ((DownloadHandlerAudioClip)request.downloadHandler).compressed = KeepCompressed;
            }
            catch (Exception exception)
            {
                WarnSlotOnce(slot, exception.Message);
                FailSlot(slot);
                yield break;
            }

            _request = request;
            // The yield sits outside the try, because C# does not allow yield return inside a try
            // block that has a catch clause.
            yield return request.SendWebRequest();

            AudioClip clip = null;
            bool unusable = false;
            try
            {
                if (request.result != UnityWebRequest.Result.Success)
                {
                    unusable = true;
                    WarnSlotOnce(slot, request.error);
                }
                else if (CustomMainMenuPlugin.MainMenuActive && !Committed && CustomMainMenuPlugin.IsActive)
                {
                    clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip == null)
                    {
                        unusable = true;
                        WarnSlotOnce(slot, "the file decoded to nothing");
                    }
                    else
                    {
                        Attach(clip, slot);
                        // Once attached, the clip belongs to _clip, so it is set to null here to
                        // keep the finally block from destroying it.
                        clip = null;
                    }
                }
            }
            catch (Exception exception)
            {
                // When Attach throws after the clip was obtained, the slot is not failed, and the
                // finally block destroys the clip unless _clip already holds it.
                unusable = clip == null;
                WarnSlotOnce(slot, exception.Message);
            }
            finally
            {
                if (clip != null && _clip != clip)
                {
                    UnityEngine.Object.Destroy(clip);
                }

                // The request is disposed on every path. The field is cleared only when it still
                // points to this request.
                request.Dispose();

                if (_request == request)
                {
                    _request = null;
                }

                _loadRoutine = null;
            }

            if (unusable)
            {
                // This runs after the finally block, so _loadRoutine is already null and a retry
                // started by FailSlot is not blocked.
                FailSlot(slot);
            }
        }

        private static void FailSlot(int slot)
        {
            _loadRoutine = null;
            // The slot is marked bad before HasUsableSlot is read, so this slot no longer counts.
            MenuMusicPlaylist.MarkBad(slot);
            _hasTrack = MenuMusicPlaylist.HasUsableSlot;

            if (!_hasTrack)
            {
                GiveMusicBackToVanilla();
                return;
            }

            // Another slot is tried only while the menu is still open and not committed.
            if (CustomMainMenuPlugin.MainMenuActive && !Committed && CustomMainMenuPlugin.IsActive)
            {
                Start();
            }
        }

        private static void WarnSlotOnce(int slot, string detail)
        {
            // Example: slot 3 gives bit 1 << 2 = 4. A slot outside the range gives 0, so its
            // warning is logged every time.
            int bit = slot >= 1 && slot <= MenuMusicPlaylist.MaxSlots ? 1 << (slot - 1) : 0;
            if (bit != 0 && (_warnedSlotMask & bit) != 0)
            {
                return;
            }

            _warnedSlotMask |= bit;
            CustomMainMenuPlugin.LogWarn($"Menu music slot {slot} skipped: {detail}.");
        }

        private static void GiveMusicBackToVanilla()
        {
            _hasTrack = false;
            // Never leave the world mixer muted with nothing here to play it.
            WorldMusicMute.Release();
        }

        private static void Attach(AudioClip clip, int slot)
        {
            EnsureSource();

            // A clip being replaced is destroyed here, because nothing else refers to it.
            if (_clip != null && _clip != clip)
            {
                UnityEngine.Object.Destroy(_clip);
            }

            _clip = clip;
            AudioSource src = _source;
            src.clip = clip;
            src.loop = true;
            _paused = false;
            _fade = 1f;
            ApplyVolume();

            if (!src.isPlaying)
            {
                src.Play();
            }

            MenuMusicPlaylist.RememberSlot(slot);

            CustomMainMenuPlugin.LogInfo($"Menu music playing (slot {slot}).");
        }

        private static void EnsureSource()
        {
            if (_source != null && _go != null)
            {
                return;
            }

            _go = new GameObject("CustomMainMenuMusicAudio");
            // Kept across scene loads, so music can keep playing into a new menu scene until
            // StopImmediate destroys it.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _source = _go.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = true;
            // A spatial blend of 0 plays the track in 2D, at the same level wherever the listener
            // is.
            _source.spatialBlend = 0f;
            AttachMixer(_source);
        }

        private static void AttachMixer(AudioSource src)
        {
            try
            {
                MusicMan mm = MusicMan.instance;
                // Without MusicMan or its mixer, the source plays on the default output and skips
                // the mixer.
                if (mm != null && mm.m_musicMixer != null)
                {
                    src.outputAudioMixerGroup = mm.m_musicMixer;
                }
            }
            catch
            {
            }
        }

        private static void EnsurePlaying()
        {
            ApplyVolume();
            // A source paused for a cinematic stays paused. Only ResumeAfterCinematic unpauses it.
            if (!_paused && _source != null && !_source.isPlaying)
            {
                _source.Play();
            }
        }

        private static float GetVanillaMusicGain()
        {
            try
            {
                if (MusicMan.instance != null)
                {
                    // With MusicMan present, its master music volume is used. Otherwise the stored
                    // prefs are multiplied, for example 0.5 × 0.8 = 0.4. Any exception gives full
                    // gain.
                    return Mathf.Clamp01(MusicMan.m_masterMusicVolume);
                }

                float music = PlatformPrefs.GetFloat("MusicVolume", 1f);
                float master = PlatformPrefs.GetFloat("MasterVolume", 1f);
                return Mathf.Clamp01(music * master);
            }
            catch
            {
                return 1f;
            }
        }

        internal static void ApplyVolume()
        {
            if (_source != null)
            {
                // Example: 0.72 × 0.4 × 1 = 0.288, and halfway through the fade 0.72 × 0.4 × 0.5 =
                // 0.144.
                _source.volume = BaseGain * GetVanillaMusicGain() * _fade;
            }
        }

        internal static void PauseForCinematic()
        {
            // The cinematic's own track plays on the world music source, so it must be heard.
            if (MusicMan.instance != null)
            {
                // The mute on the world music is lifted before the custom track is paused.
                MusicManAccess.ReleaseMainMenuMute(MusicMan.instance);
            }

            if (_source != null && _source.isPlaying)
            {
                _source.Pause();
                _paused = true;
                CustomMainMenuPlugin.LogInfo("Menu music paused for cinematic.");
            }
        }

        internal static void ResumeAfterCinematic()
        {
            // There is no resume once the menu is gone or world entry has started.
            if (!CustomMainMenuPlugin.MainMenuActive || Committed)
            {
                return;
            }

            if (_source != null && _clip != null)
            {
                if (_paused)
                {
                    _source.UnPause();
                    _paused = false;
                    CustomMainMenuPlugin.LogInfo("Menu music resumed after cinematic.");
                }

                EnsurePlaying();
                return;
            }

            // When nothing is loaded, the normal start path runs and picks a slot.
            Start();
        }

        internal static void CommitForWorldEntry(string trigger)
        {
            // Runs only once per menu. Later triggers return until ResetForNewMenu.
            if (!CustomMainMenuPlugin.IsActive || Committed)
            {
                return;
            }

            Committed = true;
            if (CustomMainMenuPlugin.IsVerboseLogging)
            {
                CustomMainMenuPlugin.LogInfo($"Stopping menu music ({trigger}).");
            }

            // A pending load is cancelled so that no clip is attached while the fade runs.
            CancelLoad();

            CustomMainMenuPlugin plugin = CustomMainMenuPlugin.Instance;
            // Without a source there is nothing to fade. StopImmediate still clears state and
            // releases the world mute.
            if (_source == null || _go == null || plugin == null)
            {
                StopImmediate();
                return;
            }

            if (_fadeRoutine != null)
            {
                plugin.StopCoroutine(_fadeRoutine);
                _fadeRoutine = null;
            }

            _paused = false;
            _fadeRoutine = plugin.StartCoroutine(FadeRoutine());
        }

        private static IEnumerator FadeRoutine()
        {
            // The fade starts from the current level, so a second fade carries on downward instead
            // of jumping back up.
            float start = _fade;
            float t = 0f;
            while (t < FadeSeconds && _source != null)
            {
                t += Time.unscaledDeltaTime;
                // Example: starting at 1 with t = 1.125, the value is Lerp(1, 0, 0.5) = 0.5.
                _fade = Mathf.Lerp(start, 0f, Mathf.Clamp01(t / FadeSeconds));
                ApplyVolume();
                yield return null;
            }

            // The field is cleared first, so StopImmediate does not stop this coroutine while it
            // is still running.
            _fadeRoutine = null;
            StopImmediate();
            CustomMainMenuPlugin.LogInfo("Menu music stopped after fade.");
        }

        private static void CancelLoad()
        {
            CustomMainMenuPlugin plugin = CustomMainMenuPlugin.Instance;
            if (_loadRoutine != null)
            {
                if (plugin != null)
                {
                    plugin.StopCoroutine(_loadRoutine);
                }

                _loadRoutine = null;
            }

            if (_request != null)
            {
                try
                {
                    _request.Dispose();
                }
                catch
                {
                }

                _request = null;
            }
        }

        internal static void StopImmediate()
        {
            CancelLoad();

            CustomMainMenuPlugin plugin = CustomMainMenuPlugin.Instance;
            if (_fadeRoutine != null)
            {
                if (plugin != null)
                {
                    plugin.StopCoroutine(_fadeRoutine);
                }

                _fadeRoutine = null;
            }

            // The clip is detached before the source is stopped and destroyed, and is destroyed
            // itself only at the end.
            AudioClip clip = _clip;
            _clip = null;
            if (_source != null)
            {
                _source.Stop();
                _source.clip = null;
            }

            if (_go != null)
            {
                UnityEngine.Object.Destroy(_go);
            }

            _go = null;
            _source = null;
            _paused = false;
            _fade = 1f;

            if (clip != null)
            {
                UnityEngine.Object.Destroy(clip);
            }

            // Nothing here plays any more: the world music may be heard again.
            WorldMusicMute.Release();
        }
    }
}
