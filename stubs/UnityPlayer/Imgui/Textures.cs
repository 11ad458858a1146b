// Stand-in for Unity's textures: Texture2D is an RGBA8 pixel store (rows bottom-up, as in Unity),
// PNG encode/decode through ImageConversion, a blank screen for ReadPixels and screenshots (there is
// no renderer), and an inert RenderTexture.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum FilterMode { Bilinear = 1 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        protected Texture() { }

        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] pixels;
        internal TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            // The mipChain argument is ignored and only one pixel level is kept. In Unity, passing
            // true builds a mipmap chain.
            format = textureFormat;
            Resize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        internal Color32[] Pixels => pixels;

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color32.From(colors[i]);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = Color32.From(color);
        }

        public Color GetPixel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            else
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            return pixels[y * width + x];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>
        /// This is empty because here the pixel array is the only copy. In Unity, Apply uploads the
        /// pixel changes to the graphics card and by default rebuilds the mipmaps.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies from RenderTexture.active, or the screen when none is active; with no renderer both read blank
        /// (the screen opaque black, a render texture transparent).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture target = RenderTexture.active;
            int sourceWidth = target != null ? target.width : Screen.width, sourceHeight = target != null ? target.height : Screen.height;
            Color32 blank = target != null ? new Color32(0, 0, 0, 0) : new Color32(0, 0, 0, 255);
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    if (sx + x < 0 || sy + y < 0 || sx + x >= sourceWidth || sy + y >= sourceHeight) continue;
                    pixels[ty * width + tx] = blank;
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// Create allocates nothing and always reports success, and Release frees nothing; the
        /// depth and format arguments are not kept either. Unity's RenderTexture allocates GPU
        /// memory in Create.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) =>
            PngCodec.Encode(tex.Pixels, tex.width, tex.height, tex.format != TextureFormat.RGB24);

        /// <summary>Replaces the texture's size and pixels with the decoded PNG; false (texture untouched) when the data
        /// is not a readable PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            int w, h;
            Color32[] decoded = PngCodec.Decode(data, out w, out h);
            if (decoded == null) return false;
            tex.Resize(w, h);
            Array.Copy(decoded, tex.Pixels, decoded.Length);
            return true;
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a PNG of the screen's size; blank (opaque black), because nothing is rendered.</summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Math.Max(1, Screen.width), h = Math.Max(1, Screen.height);
            var blank = new Color32[w * h];
            for (int i = 0; i < blank.Length; i++) blank[i] = new Color32(0, 0, 0, 255);
            // The file is written at once, during the call. In Unity the screenshot is taken at
            // the end of the frame.
            try { File.WriteAllBytes(filename, PngCodec.Encode(blank, w, h, false)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message);
            }
        }
    }
}
