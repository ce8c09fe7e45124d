// Stand-in for UnityEngine's assets and rendering state: Texture2D, Sprite, ImageConversion (reads a PNG's
// or JPEG's size, decodes no pixels), TextAsset, AudioClip, AudioSource, AudioMixerGroup, Light,
// RenderSettings and Shader globals, all plain state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Sizes the texture from a PNG's IHDR or a JPEG's SOF header; anything else returns false.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored here. In Unity, passing true frees the CPU copy, so the
            // texture can no longer be read from scripts.
            if (data == null || data.Length < 24)
            {
                return false;
            }

            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G' && data[12] == (byte)'I' && data[13] == (byte)'H')
            {
                tex.Resize(BigEndian(data, 16, 4), BigEndian(data, 20, 4));
                return true;
            }

            if (data[0] != 0xFF || data[1] != 0xD8)
            {
                return false;
            }

            int i = 2;
            while (i + 9 < data.Length && data[i] == 0xFF)
            {
                byte marker = data[i + 1];
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    tex.Resize(BigEndian(data, i + 7, 2), BigEndian(data, i + 5, 2));
                    return true;
                }

                i += 2 + BigEndian(data, i + 2, 2);
            }

            return false;
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | data[offset + i];
            }

            return value;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            // Pivot and pixels per unit are dropped here, while Unity stores both on the sprite.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public enum AudioType { OGGVORBIS }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public bool mute { get; set; }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying { get; private set; }

        public bool isPaused { get; private set; }

        public void Play()
        {
            // isPlaying stays true until Stop or Pause, looping or not. In Unity, a source that is
            // not looping stops by itself when its clip ends.
            isPlaying = clip != null;
            isPaused = false;
        }

        public void Pause()
        {
            isPaused = isPlaying;
            isPlaying = false;
        }

        public void UnPause()
        {
            isPlaying = isPaused;
            isPaused = false;
        }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
        }
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public float intensity { get; set; } = 1f;

        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }

        public static Color fogColor { get; set; }

        public static float fogDensity { get; set; }

        public static Rendering.AmbientMode ambientMode { get; set; }

        public static Color ambientLight { get; set; }

        public static Light sun { get; set; }
    }

    public static class Shader
    {
        public static readonly Dictionary<string, object> Globals = new Dictionary<string, object>();

        public static void SetGlobalVector(string name, Vector4 value) => Globals[name] = value;

        public static void SetGlobalColor(string name, Color value) => Globals[name] = value;

        public static void SetGlobalFloat(string name, float value) => Globals[name] = value;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Trilight, Flat, Custom }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}
