// Stand-in for the Unity engine: textures that keep their pixels, sprites, materials that keep their
// properties and keywords, and PNG encoding (handed on to StbImageWriteSharp).
using System;
using System.Collections.Generic;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        // Row 0 is the bottom row, as in Unity.
        readonly Color32[] pixels;
        bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }

        /// <summary>
        /// The setters here never check readability, unlike Unity, which throws on a texture that
        /// is no longer readable.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            // This stub always clamps out-of-range coordinates to the edge, whatever wrapMode is;
            // Unity clamps or repeats depending on the wrap mode.
            return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return Array.ConvertAll(pixels, c => (Color)c);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) readable = false;
        }

        internal Color32[] Pixels { get { CheckReadable(); return pixels; } }

        void CheckReadable()
        {
            if (!readable) throw new UnityException($"Texture '{name}' is not readable.");
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            Color32[] px = tex.Pixels;
            var data = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
            {
                // PNG rows run top down.
                int src = (tex.height - 1 - y) * tex.width;
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = px[src + x];
                    int i = (y * tex.width + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, tex.width, tex.height, ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0f, 0f, 0f, 0f));

        /// <summary>
        /// This stub ignores rect, pivot, pixelsPerUnit, extrude and meshType and keeps only the
        /// texture and border; Unity uses them to shape the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, border = border };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static Shader Find(string name)
        {
            // This stub makes a shader for any name, unlike Unity, which gives null when no shader
            // by that name exists.
            if (!Loaded.TryGetValue(name, out Shader s) || s == null) Loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    // Properties are the ones set on the material (or on the one it was copied from).
    public class Material : Object
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; }

        public bool HasProperty(int nameID) => floats.ContainsKey(nameID) || colors.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => colors.TryGetValue(Shader.PropertyToID(name), out Color c) ? c : Color.clear;
        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }
}
