// Stand-in helper for the Valheim stand-in: builds the UI objects that the game's prefabs would hold.
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds RectTransform objects anchored, stretched or centred under a parent, and adds images with
/// blank sprites of a given size, TextMeshPro labels, buttons, and audio sources that start playing
/// only when set to loop.
/// </summary>
internal static class Ui
{
    internal static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size, Vector2 position)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.sizeDelta = size;
        rt.anchoredPosition = position;
        return go;
    }

    internal static GameObject Stretch(string name, Transform parent) => Make(name, parent, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

    internal static GameObject Centered(string name, Transform parent, float width, float height, float x = 0f, float y = 0f)
    {
        var mid = new Vector2(0.5f, 0.5f);
        return Make(name, parent, mid, mid, mid, new Vector2(width, height), new Vector2(x, y));
    }

    internal static Image Image(GameObject go, string spriteName, int width, int height)
    {
        Image image = go.AddComponent<Image>();
        image.sprite = Sprite.Create(new Texture2D(width, height, TextureFormat.RGBA32, false), new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
        image.sprite.name = spriteName;
        return image;
    }

    internal static TMPro.TMP_Text Label(GameObject go, string text)
    {
        TMPro.TMP_Text label = go.AddComponent<TMPro.TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    internal static Button Button(string name, Transform parent, float y, System.Action onClick)
    {
        GameObject go = Centered(name, parent, 300f, 60f, 0f, y);
        Label(go, name);
        Button button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }

    internal static AudioSource Source(string name, Transform parent, UnityEngine.Audio.AudioMixerGroup group, bool loop, float volume, float spatialBlend = 0f)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = new AudioClip { name = name.ToLowerInvariant() };
        source.outputAudioMixerGroup = group;
        source.loop = loop;
        source.volume = volume;
        source.spatialBlend = spatialBlend;
        if (loop)
        {
            source.Play();
        }

        return source;
    }
}
