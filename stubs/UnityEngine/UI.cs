// Stand-in for Unity's UI (UnityEngine.UI, TMPro, Canvas, CanvasGroup, CanvasRenderer, UnityEvent) and
// UnityWebRequest for local audio files: plain state, and an Ogg check on file:// audio.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour, UI.INeedsRectTransform
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component
    {
        /// <summary>
        /// GetAlpha always returns 1 in this stub, while Unity's CanvasRenderer returns the alpha
        /// last set with SetAlpha.
        /// </summary>
        public float GetAlpha() => 1f;

    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();

        public void AddListener(Action call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (Action call in _listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Marks the components that live on a RectTransform.</summary>
    public interface INeedsRectTransform
    {
    }

    public abstract class Graphic : MonoBehaviour, INeedsRectTransform
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public Material material { get; set; }

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        /// <summary>
        /// The body is empty here, while Unity's Graphic.SetAllDirty marks the layout, vertices and
        /// material for rebuild.
        /// </summary>
        public void SetAllDirty()
        {
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        private Sprite _overrideSprite;

        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }

        public Sprite overrideSprite
        {
            get => _overrideSprite != null ? _overrideSprite : sprite;
            set => _overrideSprite = value;
        }

        public bool preserveAspect { get; set; }

        public Type type { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
    }

    public class Selectable : MonoBehaviour, INeedsRectTransform
    {
    }

    public class Button : Selectable
    {
        public Events.UnityEvent onClick { get; } = new Events.UnityEvent();
    }
}

namespace UnityEngine
{
    public sealed class Material : Object
    {
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip Clip;

        public bool compressed { get; set; }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.Clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; internal set; }

        public DownloadHandler downloadHandler { get; internal set; }

        public Result result { get; private set; }

        public string error { get; private set; }

        /// <summary>Reads a file:// audio file: missing fails, not Ogg fails, else the clip is named after the file.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // The request finishes at once and only reads a local path taken from the URL, while
            // Unity's UnityWebRequest runs asynchronously and can fetch over the network.
            string path = new Uri(url).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else if (!StartsWithOggS(path))
            {
                result = Result.DataProcessingError;
                error = "Unable to complete request: not an Ogg file";
            }
            else
            {
                result = Result.Success;
                ((DownloadHandlerAudioClip)downloadHandler).Clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) };
            }

            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        private static bool StartsWithOggS(string path)
        {
            var head = new byte[4];
            using (FileStream stream = File.OpenRead(path))
            {
                return stream.Read(head, 0, 4) == 4 && head[0] == 'O' && head[1] == 'g' && head[2] == 'g' && head[3] == 'S';
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, while Unity's UnityWebRequest frees its native
        /// request here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored here, while Unity uses it to decode the clip; this
        /// stub accepts only Ogg files.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip() };
        }
    }
}
