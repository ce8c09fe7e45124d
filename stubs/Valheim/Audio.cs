// Stand-in for Valheim's MusicMan and AudioMan: kept across scenes, with their mixer groups, the music
// source and the ambient loop sources that their per-frame updates keep at level.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public AudioMixerGroup m_musicMixer;
    public List<NamedMusic> m_music = new List<NamedMusic>();
    private AudioSource m_musicSource;
    private NamedMusic m_currentMusic;
    private NamedMusic m_queuedMusic;
    private string m_triggerMusic = string.Empty;
    private string m_locationMusic = string.Empty;
    private string m_randomEventMusic = string.Empty;
    private string m_triggeredMusic = string.Empty;
    private bool m_stopMusic;
    private float m_musicVolume = 1f;
    private float m_currentMusicVol;

    public class NamedMusic
    {
        public string m_name;
        public AudioClip m_clip;
        public float m_volume = 1f;
    }

    public void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        m_musicMixer = new AudioMixerGroup { name = "Music" };
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.outputAudioMixerGroup = m_musicMixer;
        m_musicSource.loop = true;
        foreach (string name in new[] { "menu", "intro", "respawn", "meadows" })
        {
            m_music.Add(new NamedMusic { m_name = name, m_clip = new AudioClip { name = "music_" + name } });
        }
    }

    public void Update() => UpdateMusic(Time.deltaTime);

    /// <summary>Stops the music when asked to; in a world, plays the location's music when nothing else plays.</summary>
    public void UpdateMusic(float dt)
    {
        if (m_stopMusic)
        {
            m_stopMusic = false;
            StopMusic();
        }
        else if (Game.instance != null && m_currentMusic == null)
        {
            // The location music is fixed to meadows here, while Valheim picks it from the
            // environment the player is in.
            m_locationMusic = "meadows";
            StartMusic(m_locationMusic);
        }
    }

    public void TriggerMusic(string name)
    {
        m_triggerMusic = name;
        StartMusic(name);
    }

    public void StartMusic(string name)
    {
        StartMusic(m_music.Find(m => m.m_name == name));
    }

    public void StartMusic(NamedMusic music)
    {
        if (music == null)
        {
            return;
        }

        m_currentMusic = music;
        m_stopMusic = false;
        m_musicVolume = music.m_volume;
        m_currentMusicVol = m_musicVolume;
        m_musicSource.clip = music.m_clip;
        m_musicSource.volume = m_currentMusicVol * m_masterMusicVolume;
        m_musicSource.Play();
    }

    private void StopMusic()
    {
        m_musicSource.Stop();
        m_currentMusic = null;
    }

    public void Reset()
    {
        StopMusic();
        m_queuedMusic = null;
        m_triggerMusic = string.Empty;
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_guiMixer;
    public AudioMixerGroup m_ambientMixer;
    public AudioSource m_oceanAmbientSource;
    public AudioSource m_windLoopSource;
    public AudioSource m_ambientLoopSource;
    public AudioSource m_randomAmbientSource;

    public void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        m_guiMixer = new AudioMixerGroup { name = "GUI" };
        m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
        m_oceanAmbientSource = Ui.Source("OceanAmbient", transform, m_ambientMixer, true, 0.7f);
        m_windLoopSource = Ui.Source("WindLoop", transform, m_ambientMixer, true, 0.6f);
        m_ambientLoopSource = Ui.Source("AmbientLoop", transform, m_ambientMixer, true, 0.5f);
        m_randomAmbientSource = Ui.Source("RandomAmbient", transform, m_ambientMixer, false, 0.4f, 1f);
        Ui.Source("GuiSfx", transform, m_guiMixer, false, 1f);
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        UpdateWindAmbience(dt);
        UpdateOceanAmbiance(dt);
        UpdateAmbientLoop(dt);
        UpdateRandomAmbient(dt);
    }

    public void UpdateWindAmbience(float dt) => KeepAtLevel(m_windLoopSource, 0.6f);

    public void UpdateOceanAmbiance(float dt) => KeepAtLevel(m_oceanAmbientSource, 0.7f);

    public void UpdateAmbientLoop(float dt) => KeepAtLevel(m_ambientLoopSource, 0.5f);

    public void UpdateRandomAmbient(float dt)
    {
        m_randomAmbientSource.volume = 0.4f;
        m_randomAmbientSource.mute = false;
    }

    /// <summary>
    /// This stub keeps the volumes fixed and never uses dt, while Valheim's AudioMan fades these
    /// loops with wind strength and the nearness of the ocean.
    /// </summary>
    private static void KeepAtLevel(AudioSource source, float volume)
    {
        source.volume = volume;
        source.mute = false;
        if (!source.isPlaying)
        {
            source.Play();
        }
    }
}
