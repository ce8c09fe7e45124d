/*
 * Gives the start-menu scene a dim night look by setting Unity fog and flat ambient lighting,
 * turning and tinting the scene's directional light, and pushing matching shader globals.
 * ApplyWhenReady is a coroutine that retries TryApply once per frame for up to eight frames,
 * stopping early once the light is found or the menu closes. ResolveSun looks for the light only
 * in the scene holding FejdStartup.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CustomMainMenu;

/// <summary>
/// Matches the website palette and hides distant start-scene terrain (e.g. Plains across the lake).
/// </summary>
internal static class MenuAtmosphere
{
    /// <summary>
    /// Night fraction reported in the verbose log.
    /// </summary>
    private const float NightTimeFraction = 0.875f;

    private const float SunAngle = 45f;

    /// <summary>Website darkest sky tone used for fog.</summary>
    private static readonly Color FogColor = new Color(0.047f, 0.165f, 0.196f, 1f);

    /// <summary>Cool grey-blue twilight fill (scene was too green under the sun alone).</summary>
    private static readonly Color AmbientLight = new Color(0.191f, 0.269f, 0.36f, 1f);

    /// <summary>Dim cyan-teal moonlight tint on the directional light (website teal family).</summary>
    private static readonly Color SunColor = new Color(0.337f, 0.729f, 0.714f, 1f);

    /// <summary>Atmospheric fog strength for distant terrain.</summary>
    private const float FogDensity = 0.08f;

    /// <summary>Subtle moonlight on landscape.</summary>
    private const float SunIntensity = 0.05f;

    /// <summary>
    /// Factor applied to the shader-global <c>_SunColor</c>.
    /// </summary>
    private const float ValheimLitSunIntensity = 0.7f;

    /// <summary>
    /// Reset at the start of each run, so the closing log reflects only the current attempt.
    /// </summary>
    private static bool _applied;

    internal static IEnumerator ApplyWhenReady()
    {
        _applied = false;
        for (int i = 0; i < 8; i++)
        {
            if (!CustomMainMenuPlugin.MainMenuActive || !CustomMainMenuPlugin.IsActive)
            {
                break;
            }

            if (TryApply())
            {
                yield break;
            }

            yield return null;
        }

        // Logged only while the menu is still up, so a loop cut short by leaving the menu stays
        // silent.
        if (CustomMainMenuPlugin.MainMenuActive && !_applied)
        {
            CustomMainMenuPlugin.LogInfo("Menu atmosphere: no directional light on the start scene; night look was not applied.");
        }
    }

    private static bool TryApply()
    {
        UnityEngine.Light? sun = ResolveSun();
        if (sun == null)
        {
            return false;
        }

        RenderSettings.fog = true;
        RenderSettings.fogColor = FogColor;
        RenderSettings.fogDensity = FogDensity;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
        RenderSettings.ambientLight = AmbientLight;

        // The three rotations combine right to left: the rightmost turns about x first, then the
        // turn about y, then the sun-angle tilt about x.
        Quaternion rot = Quaternion.Euler(-SunAngle, 0f, 0f)
            * Quaternion.Euler(0f, -90f, 0f)
            * Quaternion.Euler(225f, 0f, 0f);
        sun.transform.rotation = rot;
        sun.intensity = SunIntensity;
        sun.color = SunColor;

        // The shader direction is the reverse of the light's forward vector, pointing from the
        // scene toward the light.
        Vector3 dir = -(rot * Vector3.forward);
        Shader.SetGlobalVector("_SunDir", dir);
        Shader.SetGlobalVector("_SkyboxSunDir", dir);
        Shader.SetGlobalColor("_SunFogColor", FogColor);
        // The global colour is scaled by 0.7 separately from the Light component, so materials
        // reading it get a strength apart from sun.intensity.
        Shader.SetGlobalColor("_SunColor", SunColor * ValheimLitSunIntensity);
        Shader.SetGlobalColor("_AmbientColor", AmbientLight);
        Shader.SetGlobalFloat("_Wet", 0f);

        _applied = true;
        if (CustomMainMenuPlugin.IsVerboseLogging)
        {
            CustomMainMenuPlugin.LogInfo(
                $"Menu atmosphere applied (night, fog density {FogDensity:0.###}, fraction {NightTimeFraction:0.###}).");
        }

        return true;
    }

    private static UnityEngine.Light? ResolveSun()
    {
        FejdStartup? startup = FejdStartup.instance;
        if (startup == null)
        {
            return null;
        }

        Scene scene = startup.gameObject.scene;
        UnityEngine.Light? rs = RenderSettings.sun;
        // Lookup order: the render-settings sun, then an object named Directional Light, then any
        // directional light including inactive ones. Each must belong to this scene, so lights
        // from other loaded scenes are skipped.
        if (rs != null && rs.type == UnityEngine.LightType.Directional
            && rs.gameObject.scene == scene)
        {
            return rs;
        }

        GameObject? go = GameObject.Find("Directional Light");
        if (go != null && go.scene == scene)
        {
            UnityEngine.Light? light = go.GetComponent<UnityEngine.Light>();
            if (light != null && light.type == UnityEngine.LightType.Directional)
            {
                return light;
            }
        }

        UnityEngine.Light[] all = Object.FindObjectsByType<UnityEngine.Light>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            UnityEngine.Light? l = all[i];
            if (l != null && l.type == UnityEngine.LightType.Directional && l.gameObject.scene == scene)
            {
                return l;
            }
        }

        return null;
    }
}
