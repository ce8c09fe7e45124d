using UnityEngine;

namespace CustomMainMenu
{
    /// <summary>Decodes PNG or JPEG bytes into a texture through Unity's ImageConversion.</summary>
    internal static class TextureDecode
    {
        internal static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            return ImageConversion.LoadImage(texture, data, markNonReadable);
        }
    }
}
