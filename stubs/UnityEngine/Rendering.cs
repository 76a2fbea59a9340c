// Stand-in for the Unity engine (the host program, which is not rebuilt): materials, textures, shaders and
// the graphics calls. Rendering is not rebuilt: cameras, render textures, compute shaders and the Graphics
// and GL calls accept their calls and leave their targets as they are (blank, their initial content).
// The data objects hold their data: a material its named properties, a Texture2D its pixels (copied,
// read back as the blank render target, encoded to a real PNG), a compute buffer what was set into it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D = 2 }
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R32G32B32A32_SFloat = 51 }
}

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureFormat { ARGB32 = 5, RGBAFloat = 20 }

    public class Shader : Object
    {
        static readonly List<string> ids = new List<string>();

        /// <summary>One id per property name, for the life of the program.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                int id = ids.IndexOf(name);
                if (id < 0) { id = ids.Count; ids.Add(name); }
                return id;
            }
        }
        /// <summary>
        /// An id that PropertyToID did not hand out throws here (index out of range), so the
        /// Material setters that take an id throw as well, where Unity accepts any integer id.
        /// </summary>
        internal static string Name(int id) { lock (ids) return ids[id]; }
    }

    /// <summary>A shader and its named properties (colours, vectors, numbers and textures).</summary>
    public class Material : Object
    {
        [Serializable]
        class Property
        {
            public string name;
            public Vector4 value;
            public Texture texture;
        }

        [SerializeField] Shader m_Shader;
        [SerializeField] List<Property> m_Properties = new List<Property>();
        [SerializeField] int m_RenderQueue = 2000;
        [SerializeField] bool m_EnableInstancing;

        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            m_Shader = source.m_Shader;
            m_RenderQueue = source.m_RenderQueue;
            m_EnableInstancing = source.m_EnableInstancing;
            m_Properties = source.m_Properties.Select(p => new Property { name = p.name, value = p.value, texture = p.texture }).ToList();
        }
        Material() { }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue; set => m_RenderQueue = value; }
        public bool enableInstancing { get => m_EnableInstancing; set => m_EnableInstancing = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        Property Find(string name, bool create)
        {
            Property p = m_Properties.FirstOrDefault(q => q.name == name);
            if (p == null && create) m_Properties.Add(p = new Property { name = name });
            return p;
        }

        public void SetVector(string name, Vector4 value) => Find(name, true).value = value;
        public void SetVector(int id, Vector4 value) => SetVector(Shader.Name(id), value);
        Vector4 GetVector(string name) => Find(name, false)?.value ?? default;
        public void SetColor(string name, Color value) => SetVector(name, value);
        public void SetColor(int id, Color value) => SetVector(id, value);
        public Color GetColor(string name) => GetVector(name);
        public void SetFloat(string name, float value) => SetVector(name, new Vector4(value, 0, 0, 0));
        public void SetFloat(int id, float value) => SetFloat(Shader.Name(id), value);
        public float GetFloat(string name) => GetVector(name).x;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => Find(name, true).texture = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.Name(id), value);
        Texture GetTexture(string name) => Find(name, false)?.texture;
    }

    public abstract class Texture : Object
    {
        [SerializeField] FilterMode m_FilterMode = FilterMode.Bilinear;
        public abstract int width { get; set; }
        public abstract int height { get; set; }
        public FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }
    }

    /// <summary>Pixels row by row from the bottom left, as Unity keeps them.</summary>
    public class Texture2D : Texture
    {
        [SerializeField] int m_Width, m_Height;
        [SerializeField] TextureFormat m_Format;
        [SerializeField] Color[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_Pixels = Enumerable.Repeat(new Color(0.8039216f, 0.8039216f, 0.8039216f, 0.8039216f), width * height).ToArray();
        }
        Texture2D() { }

        public override int width { get => m_Width; set => throw new NotSupportedException("Texture2D.width cannot be set"); }
        public override int height { get => m_Height; set => throw new NotSupportedException("Texture2D.height cannot be set"); }
        public TextureFormat format => m_Format;

        /// <summary>
        /// Coordinates out of range are always clamped to the edge pixel here, where Unity clamps
        /// or repeats them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) =>
            m_Pixels[Mathf.Clamp(y, 0, m_Height - 1) * m_Width + Mathf.Clamp(x, 0, m_Width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color;
        }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data in the texture");
            m_Pixels = (Color[])colors.Clone();
        }
        /// <summary>The pixels are held on the CPU only: nothing to upload.</summary>
        public void Apply() { }

        /// <summary>Reads the active render target, which is blank (transparent black).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, Color.clear);
        }

        /// <summary>An 8-bit RGBA PNG (rows from the top, as PNG keeps them).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = m_Height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < m_Width; x++)
                {
                    Color32 c = m_Pixels[y * m_Width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            BigEndian(header, (uint)m_Width); BigEndian(header, (uint)m_Height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", Zlib(raw.ToArray()));
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] Zlib(byte[] data)
        {
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var deflate = new DeflateStream(z, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            BigEndian(z, b << 16 | a);
            return z.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            BigEndian(png, (uint)data.Length);
            png.Write(typed, 0, typed.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte d in typed)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1;
            }
            BigEndian(png, ~crc);
        }

        static void BigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, volumeDepth, msaaSamples;
        public bool enableRandomWrite;
        public GraphicsFormat graphicsFormat;
        public TextureDimension dimension;
    }

    /// <summary>A render target: it keeps its size and settings; nothing is drawn into it.</summary>
    public class RenderTexture : Texture
    {
        [SerializeField] int m_Width, m_Height;
        public static RenderTexture active { get; set; }
        public bool enableRandomWrite { get; set; }

        /// <summary>
        /// The depth-buffer argument is dropped, where Unity keeps it as the texture's depth.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; }
        /// <summary>
        /// Only width, height and enableRandomWrite are taken from the descriptor; its format,
        /// sample count, volume depth and dimension are dropped, where Unity builds the texture
        /// with them.
        /// </summary>
        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, 0) { enableRandomWrite = desc.enableRandomWrite; }
        RenderTexture() { }

        public override int width { get => m_Width; set => m_Width = value; }
        public override int height { get => m_Height; set => m_Height = value; }
        /// <summary>
        /// Nothing is allocated and the result is always true, where Unity creates the GPU resource
        /// and reports whether that worked.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public class ComputeBuffer
    {
        Array data;
        /// <summary>
        /// Count and stride are neither kept nor checked, so SetData accepts an array of any
        /// length, where Unity's buffer has a fixed size that data is checked against.
        /// </summary>
        public ComputeBuffer(int count, int stride) { }
        public void SetData(Array data) => this.data = (Array)data.Clone();
        /// <summary>What was set: the kernels are not run.</summary>
        public void GetData(Array data)
        {
            if (this.data != null) Array.Copy(this.data, data, Math.Min(this.data.Length, data.Length));
        }
        public void Release() => data = null;
    }

    /// <summary>Kernels are found by name and accept their parameters; they are not run.</summary>
    public class ComputeShader : Object
    {
        [SerializeField] List<string> m_Kernels = new List<string>();
        public int FindKernel(string name)
        {
            // An unknown name is added and given the next index, so this never fails, where Unity
            // throws an ArgumentException for a kernel the shader does not have.
            if (!m_Kernels.Contains(name)) m_Kernels.Add(name);
            return m_Kernels.IndexOf(name);
        }
        /// <summary>
        /// Every kernel reports 8 × 8 × 1 whatever its index, where Unity reports the thread-group
        /// size the kernel was compiled with.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z) { x = 8; y = 8; z = 1; }
        public void SetInt(int nameID, int val) { }
        public void SetInt(string name, int val) { }
        public void SetInts(int nameID, params int[] values) { }
        public void SetInts(string name, params int[] values) { }
        public void SetBool(int nameID, bool val) { }
        public void SetBool(string name, bool val) { }
        public void SetFloat(int nameID, float val) { }
        public void SetFloat(string name, float val) { }
        public void SetVector(int nameID, Vector4 val) { }
        public void SetVector(string name, Vector4 val) { }
        public void SetVectorArray(int nameID, Vector4[] values) { }
        public void SetVectorArray(string name, Vector4[] values) { }
        public void SetMatrix(int nameID, Matrix4x4 val) { }
        public void SetMatrix(string name, Matrix4x4 val) { }
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) { }
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
        public void SetTexture(int kernelIndex, int nameID, Texture texture) { }
        public void SetTexture(int kernelIndex, string name, Texture texture) { }
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }

    public static class Graphics
    {
        /// <summary>Texture2D pixels are copied; other targets are not drawn.</summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is Texture2D s && dst is Texture2D d) d.SetPixels(s.GetPixels());
        }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }

    public static class GL
    {
        public static void Viewport(Rect pixelRect) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    /// <summary>A plain GPU.</summary>
    public static class SystemInfo
    {
        public static int graphicsDeviceVendorID => 0;
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept; rect, pivot and pixels per unit are dropped, where Unity's
        /// sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    /// <summary>Colour and alpha keys, interpolated linearly between them.</summary>
    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };

        public Color Evaluate(float time)
        {
            Color c = Lerp(m_ColorKeys.Select(k => (k.time, k.color)).ToArray(), time);
            c.a = Lerp(m_AlphaKeys.Select(k => (k.time, new Color(k.alpha, 0, 0))).ToArray(), time).r;
            return c;
        }

        static Color Lerp((float time, Color value)[] keys, float time)
        {
            if (keys.Length == 0) return Color.white;
            int i = Array.FindIndex(keys, k => k.time > time);
            if (i == 0) return keys[0].value;
            if (i < 0) return keys[keys.Length - 1].value;
            var (t0, a) = keys[i - 1];
            var (t1, b) = keys[i];
            return Color.Lerp(a, b, (time - t0) / (t1 - t0));
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}
