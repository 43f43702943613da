using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace BELRORIA
{
    internal class Utilities
    {        
        /// <summary>
        /// Textures are keyed by URI. No entry is ever removed, so every loaded texture stays
        /// referenced for the process lifetime.
        /// </summary>
        private static Dictionary<string, Texture2D> _cachedTextures = new();

        public static IEnumerator LoadTextureFromUriCached(string uri, Action<Texture2D> OnSuccess, Action<long> OnError = null)
        {
            // A cache hit calls OnSuccess immediately, without yielding a frame.
            if (_cachedTextures.TryGetValue(uri, out var texture))
            {
                OnSuccess?.Invoke(texture);
            }
            else
            {
                // The second argument requests a non-readable texture, so its pixels cannot be
                // read back on the CPU.
                using (var req = UnityWebRequestTexture.GetTexture(uri, true))
                {
                    yield return req.SendWebRequest();
                    
                    if (req.isNetworkError || req.isHttpError)
                    {
                        // Failures are not cached, so a later call for the same URI downloads
                        // again.
                        OnError?.Invoke(req.responseCode);
                        yield break;
                    }

                    texture = DownloadHandlerTexture.GetContent(req);
                    OnSuccess?.Invoke(texture);
                    // The texture is cached only after OnSuccess runs. Two loads of one URI
                    // started before either finishes both download, and the later one replaces the
                    // cached texture.
                    _cachedTextures[uri] = texture;
                }
            }
        }

        /// <summary>
        /// Loads a texture from your embedded resources
        /// </summary>
        /// <param name="resourcePath">Path to your embedded resource, (i.e. MyPlugin.Image.png)</param>
        /// <returns></returns>
        public static Texture2D LoadTextureFromResources(string resourcePath)
        {
            return LoadTextureRaw(GetResource(Assembly.GetCallingAssembly(), resourcePath));
        }

        /// <summary>
        /// Loads a texture straight from a byte[], useful if you want to de-clutter your assembly from a billion small files. Just load the files into your assembly as Byte[].
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static Texture2D LoadTextureRaw(byte[] file)
        {
            // An empty array returns null. A null array throws.
            if (file.Count() > 0)
            {
                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the decoded image.
                Texture2D Tex2D = new(2, 2);
                // LoadImage returns false for data it cannot decode, which leads to a null return.
                if (Tex2D.LoadImage(file))
                {
                    return Tex2D;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets an embedded resource of an assembly and returns it's byte[]
        /// </summary>
        /// <param name="asm"></param>
        /// <param name="ResourceName"></param>
        /// <returns></returns>
        public static byte[] GetResource(Assembly asm, string ResourceName)
        {
            // An unknown resource name yields a null stream, so the next line throws.
            var stream = asm.GetManifestResourceStream(ResourceName);
            var bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);
            return bytes;
        }

        /// <summary>
        /// Creates a sprite from a texture
        /// </summary>
        /// <param name="SpriteTexture">Texture to create the sprite from</param>
        /// <param name="PixelsPerUnit">Pixels per unit of the sprite</param>
        /// <returns></returns>
        public static Sprite LoadSpriteFromTexture(Texture2D SpriteTexture, float PixelsPerUnit = 100.0f)
        {
            if (SpriteTexture)
                return Sprite.Create(SpriteTexture, new Rect(0, 0, SpriteTexture.width, SpriteTexture.height), new Vector2(0, 0), PixelsPerUnit);
            return null;
        }
    }
}
