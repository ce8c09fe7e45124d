// Stand-in for Valheim's main scene (Game and the Hud's loading screen) and for the loader's part: the
// scenes built in code, BepInEx loading the plug-in onto a GameObject, and the boot of the game.
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public const float SpawnSeconds = 4f;
    public static Game instance;
    public static Action m_playerInitialSpawn;

    public void Awake()
    {
        instance = this;
    }

    public void Start()
    {
        StartCoroutine(SpawnPlayer());
    }

    private IEnumerator SpawnPlayer()
    {
        // The spawn comes after a fixed realtime wait here, while Valheim's Game spawns the player
        // once the world has loaded.
        yield return new WaitForSecondsRealtime(SpawnSeconds);
        if (Hud.instance != null)
        {
            Hud.instance.m_loadingScreen.alpha = 0f;
        }

        m_playerInitialSpawn?.Invoke();
    }

    /// <summary>
    /// Logout only loads the start scene in this stub, while Valheim's Game also saves and shuts
    /// down the session first.
    /// </summary>
    public void Logout() => SceneManager.LoadScene("start");
}

public class Hud : MonoBehaviour
{
    public const float TipSeconds = 8f;
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    public Image m_loadingImage;
    public TMP_Text m_loadingTip;
    public Image m_loadingIndicator;
    public List<string> m_loadingTips = new List<string>
    {
        "Trolls hit hard. Block or dodge.",
        "Eat three kinds of food for the most health.",
        "A sturdy roof keeps the rain off.",
    };
    private readonly System.Random m_random = new System.Random();
    private float m_tipTimer;

    public void Awake()
    {
        instance = this;
        GameObject canvas = Ui.Stretch("HudCanvas", transform);
        canvas.AddComponent<Canvas>();
        GameObject screen = Ui.Stretch("LoadingScreen", canvas.transform);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
        m_loadingImage = Ui.Image(Ui.Centered("LoadingImage", screen.transform, 1600f, 900f), "loading_bkg", 1600, 900);
        var top = new Vector2(0.5f, 1f);
        Ui.Image(Ui.Make("TopLetterbox", screen.transform, new Vector2(0f, 1f), Vector2.one, top, new Vector2(0f, 160f), Vector2.zero), "black", 4, 4);
        GameObject titleLogo = Ui.Make("TitleLogo", screen.transform, top, top, top, new Vector2(500f, 120f), new Vector2(0f, -20f));
        Ui.Image(titleLogo, "valheim_logo_fire", 500, 120);
        Ui.Image(Ui.Stretch("Flames", titleLogo.transform), "fire_fx", 500, 120);
        GameObject backdrop = Ui.Make("TipBackdrop", screen.transform, Vector2.zero, new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 140f), Vector2.zero);
        Ui.Image(backdrop, "black", 4, 4);
        m_loadingTip = Ui.Label(Ui.Centered("TipText", backdrop.transform, 1400f, 80f), string.Empty);
        m_loadingIndicator = Ui.Image(Ui.Make("Spinner", screen.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(64f, 64f), new Vector2(-200f, 40f)), "spinner", 64, 64);
    }

    public void Update()
    {
        m_tipTimer -= Time.deltaTime;
        if (m_loadingScreen.alpha > 0f && m_tipTimer <= 0f)
        {
            m_tipTimer = TipSeconds;
            UpdateLoadingTip();
        }
    }

    /// <summary>Picks the next loading tip from m_loadingTips, as a click on the tip does too.</summary>
    public void UpdateLoadingTip()
    {
        if (m_loadingTips.Count > 0)
        {
            m_loadingTip.text = m_loadingTips[m_random.Next(m_loadingTips.Count)];
        }
    }
}

/// <summary>The loader's and the game's part: builds the scenes and loads a BepInEx plug-in.</summary>
public static class GameHost
{
    public static BaseUnityPlugin Plugin { get; private set; }

    /// <summary>Sets BepInEx's paths below root, adds the plug-in to a kept GameObject, then starts the boot scene.</summary>
    public static T Boot<T>(string bepInExRoot) where T : BaseUnityPlugin
    {
        FrameLoop.Reset();
        FejdStartup.s_firstStartup = true;
        PlatformPrefs.Clear();
        Game.m_playerInitialSpawn = null;
        Paths.ConfigPath = System.IO.Path.Combine(bepInExRoot, "config");
        Paths.PluginPath = System.IO.Path.Combine(bepInExRoot, "plugins");
        SceneManager.SceneBuilder = Build;
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Plugin = manager.AddComponent<T>();
        SceneManager.LoadScene("boot");
        FrameLoop.Step();
        return (T)Plugin;
    }

    /// <summary>Unloads the plug-in and ends the game.</summary>
    public static void Quit()
    {
        if (Plugin != null)
        {
            UnityEngine.Object.Destroy(Plugin.gameObject);
        }

        Plugin = null;
        FrameLoop.Reset();
    }

    private static void Build(string scene)
    {
        switch (scene)
        {
            case "boot":
                new GameObject("SceneLoader").AddComponent<SceneLoader>();
                break;
            case "start":
                if (MusicMan.instance == null)
                {
                    new GameObject("MusicMan").AddComponent<MusicMan>();
                }

                if (AudioMan.instance == null)
                {
                    new GameObject("AudioMan").AddComponent<AudioMan>();
                }

                var lightGo = new GameObject("Directional Light");
                Light sun = lightGo.AddComponent<Light>();
                sun.type = LightType.Directional;
                RenderSettings.sun = sun;
                RenderSettings.fog = false;
                var ambience = new GameObject("StartSceneAmbience");
                Ui.Source("Ocean", ambience.transform, null, true, 0.8f, 1f);
                Ui.Source("Wind", ambience.transform, null, true, 0.5f, 1f);
                new GameObject("CinematicsManager").AddComponent<CinematicsManager>();
                new GameObject("FejdStartup").AddComponent<FejdStartup>();
                break;
            case "main":
                RenderSettings.fog = false;
                new GameObject("Hud").AddComponent<Hud>();
                new GameObject("Game").AddComponent<Game>();
                break;
        }
    }
}
