// Stand-in for Unity's renderer and GPU side (UnityEngine: textures, ComputeShader,
// GraphicsBuffer, the immediate-mode GUI and Gizmos). Nothing is drawn or computed on a GPU: each
// keeps what it is given so a run can read it back, and a RenderTexture holds pixels that a run
// writes in place of the shader that would.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        internal Color[] pixels;

        internal Color Pixel(int x, int y) => pixels[y * width + x];
    }

    public class RenderTexture : Texture
    {
        bool created;

        public static RenderTexture active { get; set; }
        public bool enableRandomWrite { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public bool Create() => created = true;
        public bool IsCreated() => created;

        /// <summary>Host side: writes one pixel, as the raymarching shader would (x from the left,
        /// y from the bottom).</summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
    }

    public enum TextureFormat { RGBAFloat, RFloat }

    public class Texture2D : Texture
    {
        readonly TextureFormat format;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
            return true;
        }

        /// <summary>Copies a rectangle of RenderTexture.active to (destX, destY); source pixels
        /// outside the render texture are not read. A single-channel format keeps only red.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                if (sx < 0 || sy < 0 || sx >= from.width || sy >= from.height || dx >= width || dy >= height)
                    continue;
                var color = from.Pixel(sx, sy);
                pixels[dy * width + dx] = format == TextureFormat.RFloat ? new Color(color.r, 0f, 0f, 1f) : color;
            }
        }

        public void Apply() { }

        public Color GetPixel(int x, int y) => Pixel(Mathf.Clamp(x, 0, width - 1), Mathf.Clamp(y, 0, height - 1));

        public Color[] GetPixels() => (Color[])pixels.Clone();
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        public enum Target { Structured }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        /// <summary>Host side.</summary>
        public bool disposed { get; private set; }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.target = target;
            this.count = count;
            this.stride = stride;
        }

        public void Dispose() => disposed = true;
    }

    /// <summary>
    /// Keeps the values set by name, the textures and buffers set per kernel, and each dispatch.
    /// </summary>
    public class ComputeShader : Object
    {
        readonly List<string> kernels;

        /// <summary>Host side: what the last Set* call gave each name.</summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();
        /// <summary>Host side: textures and buffers by (kernel, name).</summary>
        public readonly Dictionary<(int kernel, string name), object> kernelValues = new Dictionary<(int, string), object>();
        /// <summary>Host side: each Dispatch in order.</summary>
        public readonly List<(int kernel, int x, int y, int z)> dispatches = new List<(int, int, int, int)>();

        public ComputeShader(params string[] kernelNames) => kernels = new List<string>(kernelNames);

        public int FindKernel(string name)
        {
            int index = kernels.IndexOf(name);
            if (index < 0) throw new ArgumentException($"Kernel {name} not found");
            return index;
        }

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetInts(string name, params int[] values) => this.values[name] = values;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
        public void SetTexture(int kernelIndex, string name, Texture texture) => kernelValues[(kernelIndex, name)] = texture;
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => kernelValues[(kernelIndex, name)] = buffer;
        public void Dispatch(int kernelIndex, int x, int y, int z) => dispatches.Add((kernelIndex, x, y, z));
    }

    public class GUIStyle { }

    public class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
    }

    public static class GUILayout
    {
        /// <summary>Host side: the text of every label drawn in the last frame's OnGUI calls.</summary>
        public static readonly List<string> labels = new List<string>();

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Space(float pixels) { }
        public static void Label(string text) => labels.Add(text);
        public static void Label(string text, GUIStyle style) => labels.Add(text);
    }

    public static class Gizmos
    {
        /// <summary>Host side: what the last frame's OnDrawGizmos calls drew.</summary>
        public static readonly List<(string shape, Vector3 from, Vector3 to, float radius, Color color)> drawn =
            new List<(string, Vector3, Vector3, float, Color)>();

        public static Color color { get; set; } = Color.white;

        public static void DrawWireSphere(Vector3 center, float radius) => drawn.Add(("WireSphere", center, center, radius, color));
        public static void DrawLine(Vector3 from, Vector3 to) => drawn.Add(("Line", from, to, 0f, color));
    }
}
