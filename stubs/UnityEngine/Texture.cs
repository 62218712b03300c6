// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture, Cubemap, Sprite): pixels kept in memory, PNG read, no GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// These numeric values count up from 0 and differ from Unity's (RGB24 is 3 there), so a format
    /// cast to or from int does not match Unity.
    /// </summary>
    public enum TextureFormat { RGB24, RGBA32, ARGB32, BGRA32, RGBAFloat }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public class Texture : Object
    {
        static long s_NextNativeId;

        internal int m_Width;
        internal int m_Height;
        // Row 0 is the bottom row. Null means every pixel equals m_Fill (allocated on first write).
        internal Color[] m_Pixels;
        internal Color m_Fill;
        long m_NativeId;

        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public int anisoLevel = 1;

        protected Texture()
        {
            name = "";
        }

        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }

        /// <summary>
        /// Gives a per-texture counter value, assigned on first call and reset on clone, not a
        /// graphics API pointer as in Unity; it only tells textures apart.
        /// </summary>
        public IntPtr GetNativeTexturePtr()
        {
            if (m_NativeId == 0)
                m_NativeId = Interlocked.Increment(ref s_NextNativeId);
            return new IntPtr(m_NativeId);
        }

        internal override Object CloneForInstantiate()
        {
            Texture copy = (Texture)base.CloneForInstantiate();
            if (m_Pixels != null) copy.m_Pixels = (Color[])m_Pixels.Clone();
            copy.m_NativeId = 0;
            return copy;
        }

        internal virtual bool IsFloatFormat { get { return false; } }
        internal virtual bool HasAlpha { get { return true; } }

        internal void SetSize(int w, int h)
        {
            m_Width = Math.Max(0, w);
            m_Height = Math.Max(0, h);
            m_Pixels = null;
            m_Fill = new Color(0f, 0f, 0f, 0f);
        }

        internal void Fill(Color c)
        {
            m_Pixels = null;
            m_Fill = Store(c);
        }

        internal Color[] Pixels()
        {
            if (m_Pixels == null)
            {
                m_Pixels = new Color[m_Width * m_Height];
                if (m_Fill.r != 0f || m_Fill.g != 0f || m_Fill.b != 0f || m_Fill.a != 0f)
                    for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = m_Fill;
            }
            return m_Pixels;
        }

        internal Color Read(int x, int y)
        {
            return m_Pixels == null ? m_Fill : m_Pixels[y * m_Width + x];
        }

        internal void Write(int x, int y, Color c)
        {
            Pixels()[y * m_Width + x] = Store(c);
        }

        // Quantises to what the texture's format can hold.
        internal Color Store(Color c)
        {
            if (!IsFloatFormat)
                c = new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            if (!HasAlpha)
                c.a = 1f;
            return c;
        }

        static float Q(float v)
        {
            if (!(v > 0f)) return 0f;
            if (v >= 1f) return 1f;
            return (float)Math.Round(v * 255f) / 255f;
        }

        internal static byte ToByte(float v)
        {
            if (!(v > 0f)) return 0;
            if (v >= 1f) return 255;
            return (byte)Math.Round(v * 255f);
        }

        internal Color Sample(float u, float v, bool bilinear)
        {
            if (m_Width == 0 || m_Height == 0) return new Color(0f, 0f, 0f, 0f);
            if (m_Pixels == null) return m_Fill;
            if (!bilinear)
            {
                int x = Clamp((int)Math.Floor(u * m_Width), m_Width);
                int y = Clamp((int)Math.Floor(v * m_Height), m_Height);
                return m_Pixels[y * m_Width + x];
            }
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color c00 = m_Pixels[Clamp(y0, m_Height) * m_Width + Clamp(x0, m_Width)];
            Color c10 = m_Pixels[Clamp(y0, m_Height) * m_Width + Clamp(x0 + 1, m_Width)];
            Color c01 = m_Pixels[Clamp(y0 + 1, m_Height) * m_Width + Clamp(x0, m_Width)];
            Color c11 = m_Pixels[Clamp(y0 + 1, m_Height) * m_Width + Clamp(x0 + 1, m_Width)];
            return Mix(Mix(c00, c10, tx), Mix(c01, c11, tx), ty);
        }

        static Color Mix(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        static int Clamp(int i, int n)
        {
            return i < 0 ? 0 : (i >= n ? n - 1 : i);
        }

        // Copies source into this texture, scaling (nearest for Point filtering, else bilinear) when sizes differ.
        internal void CopyFrom(Texture source)
        {
            if (source == null || ReferenceEquals(source, this)) return;
            if (source.m_Pixels == null || source.m_Width == 0 || source.m_Height == 0)
            {
                Fill(source.m_Fill);
                return;
            }
            Color[] dst = Pixels();
            if (source.m_Width == m_Width && source.m_Height == m_Height)
            {
                for (int i = 0; i < dst.Length; i++) dst[i] = Store(source.m_Pixels[i]);
                return;
            }
            bool bilinear = source.filterMode != FilterMode.Point;
            for (int y = 0; y < m_Height; y++)
                for (int x = 0; x < m_Width; x++)
                    dst[y * m_Width + x] = Store(source.Sample((x + 0.5f) / m_Width, (y + 0.5f) / m_Height, bilinear));
        }
    }

    public class Texture2D : Texture
    {
        TextureFormat m_Format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mipmap levels exist, unlike Unity, where true builds a mip
        /// chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Format = textureFormat;
            SetSize(width, height);
        }

        internal override bool IsFloatFormat { get { return m_Format == TextureFormat.RGBAFloat; } }
        internal override bool HasAlpha { get { return m_Format != TextureFormat.RGB24; } }

        int Wrap(int i, int n)
        {
            if (wrapMode == TextureWrapMode.Clamp) return i < 0 ? 0 : (i >= n ? n - 1 : i);
            i %= n;
            return i < 0 ? i + n : i;
        }

        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return new Color(0f, 0f, 0f, 0f);
            return Read(Wrap(x, m_Width), Wrap(y, m_Height));
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Write(x, y, color);
        }

        public Color[] GetPixels()
        {
            return (Color[])Pixels().Clone();
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, m_Width, m_Height, colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Array size must be at least width*height");
            Color[] px = Pixels();
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    px[(y + j) * m_Width + x + i] = Store(colors[j * blockWidth + i]);
        }

        void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_Width || y + h > m_Height)
                throw new ArgumentException("Texture rectangle is out of bounds");
        }

        public Color32[] GetPixels32()
        {
            Color32[] result = new Color32[m_Width * m_Height];
            for (int i = 0; i < result.Length; i++)
            {
                Color c = m_Pixels == null ? m_Fill : m_Pixels[i];
                result[i] = new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
            }
            return result;
        }

        /// <summary>
        /// Does nothing here because SetPixel and SetPixels already change the stored pixels that
        /// reads return. In Unity, Apply is what uploads those changes to the GPU.
        /// </summary>
        public void Apply() { }

        // Reads the rectangle (pixels, origin bottom-left) of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            // With no active RenderTexture nothing is read, unlike Unity, which then reads from
            // the screen.
            if (src == null) return;
            int sx0 = (int)source.x, sy0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                int sy = sy0 + j, dy = destY + j;
                if (sy < 0 || sy >= src.m_Height || dy < 0 || dy >= m_Height) continue;
                for (int i = 0; i < w; i++)
                {
                    int sx = sx0 + i, dx = destX + i;
                    if (sx < 0 || sx >= src.m_Width || dx < 0 || dx >= m_Width) continue;
                    Write(dx, dy, src.Read(sx, sy));
                }
            }
        }

        // Decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette, not interlaced). False on anything else.
        public bool LoadImage(byte[] data)
        {
            int w, h;
            bool alpha;
            Color32[] rows;
            // Where Unity would decode a JPG, this gives false and returns before SetSize, so the
            // texture keeps its size, format and pixels.
            if (!Png.Decode(data, out w, out h, out alpha, out rows))
                return false;
            m_Format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            SetSize(w, h);
            Color[] px = Pixels();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = rows[(h - 1 - y) * w + x];
                    px[y * w + x] = Store(new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
                }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;


        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            SetSize(width, height);
        }

        public void Release()
        {
            m_Pixels = null;
            m_Fill = new Color(0f, 0f, 0f, 0f);
        }
    }

    public class Cubemap : Texture
    {
        TextureFormat m_Format;
        Color[][] m_Faces = new Color[6][];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            m_Format = textureFormat;
            SetSize(width, width);
        }

        internal override bool IsFloatFormat { get { return m_Format == TextureFormat.RGBAFloat; } }
        internal override bool HasAlpha { get { return m_Format != TextureFormat.RGB24; } }

        public Color[] GetPixels(CubemapFace face)
        {
            Color[] f = m_Faces[(int)face];
            return f == null ? new Color[m_Width * m_Height] : (Color[])f.Clone();
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (colors == null || colors.Length < m_Width * m_Height)
                throw new ArgumentException("Array size must be at least width*height");
            Color[] f = new Color[m_Width * m_Height];
            for (int i = 0; i < f.Length; i++) f[i] = Store(colors[i]);
            Color[][] faces = (Color[][])m_Faces.Clone();
            faces[(int)face] = f;
            m_Faces = faces;
        }

        /// <summary>
        /// Does nothing, unlike Unity, where Apply uploads the faces to the GPU; SetPixels already
        /// makes its faces visible to GetPixels.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        Rect m_Rect;

        Sprite()
        {
            name = "";
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        /// <summary>
        /// Only the rect is kept; the texture, pivot and pixelsPerUnit are ignored, unlike Unity's
        /// Sprite, which stores them and exposes them as properties.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            Sprite s = new Sprite();
            s.m_Rect = rect;
            return s;
        }

        public Rect rect { get { return m_Rect; } }
    }

    // Minimal PNG decoder: 8-bit non-interlaced images.
    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // rows: top row first.
        internal static bool Decode(byte[] data, out int width, out int height, out bool alpha, out Color32[] rows)
        {
            width = height = 0; alpha = false; rows = null;
            try
            {
                if (data == null || data.Length < 8) return false;
                for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
                int pos = 8, colorType = -1;
                byte[] palette = null, paletteAlpha = null;
                MemoryStream idat = new MemoryStream();
                bool end = false;
                while (!end && pos + 8 <= data.Length)
                {
                    int len = (int)BE(data, pos);
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int start = pos + 8;
                    if (len < 0 || start + len + 4 > data.Length) return false;
                    switch (type)
                    {
                        case "IHDR":
                            width = (int)BE(data, start);
                            height = (int)BE(data, start + 4);
                            int bitDepth = data[start + 8];
                            colorType = data[start + 9];
                            if (bitDepth != 8 || data[start + 10] != 0 || data[start + 11] != 0 || data[start + 12] != 0) return false;
                            if (colorType != 0 && colorType != 2 && colorType != 3 && colorType != 4 && colorType != 6) return false;
                            if (width <= 0 || height <= 0) return false;
                            break;
                        case "PLTE":
                            palette = new byte[len];
                            Array.Copy(data, start, palette, 0, len);
                            break;
                        case "tRNS":
                            paletteAlpha = new byte[len];
                            Array.Copy(data, start, paletteAlpha, 0, len);
                            break;
                        case "IDAT":
                            idat.Write(data, start, len);
                            break;
                        case "IEND":
                            end = true;
                            break;
                    }
                    pos = start + len + 4;
                }
                if (colorType < 0 || (colorType == 3 && palette == null)) return false;

                int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : 4;
                int stride = width * channels;
                byte[] raw = new byte[(stride + 1) * height];
                idat.Position = 0;
                using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0;
                    while (read < raw.Length)
                    {
                        int n = z.Read(raw, read, raw.Length - read);
                        if (n <= 0) return false;
                        read += n;
                    }
                }

                byte[] cur = new byte[stride], prev = new byte[stride];
                rows = new Color32[width * height];
                alpha = colorType == 4 || colorType == 6 || paletteAlpha != null;
                for (int y = 0; y < height; y++)
                {
                    int o = y * (stride + 1);
                    int filter = raw[o];
                    for (int i = 0; i < stride; i++)
                    {
                        int x = raw[o + 1 + i];
                        int a = i >= channels ? cur[i - channels] : 0;
                        int b = prev[i];
                        int c = i >= channels ? prev[i - channels] : 0;
                        switch (filter)
                        {
                            case 0: break;
                            case 1: x += a; break;
                            case 2: x += b; break;
                            case 3: x += (a + b) >> 1; break;
                            case 4: x += Paeth(a, b, c); break;
                            default: rows = null; return false;
                        }
                        cur[i] = (byte)x;
                    }
                    for (int px = 0; px < width; px++)
                    {
                        int k = px * channels;
                        Color32 col;
                        switch (colorType)
                        {
                            case 0: col = new Color32(cur[k], cur[k], cur[k], 255); break;
                            case 2: col = new Color32(cur[k], cur[k + 1], cur[k + 2], 255); break;
                            case 3:
                                int p = cur[k];
                                if (p * 3 + 2 >= palette.Length) { rows = null; return false; }
                                byte pa = paletteAlpha != null && p < paletteAlpha.Length ? paletteAlpha[p] : (byte)255;
                                col = new Color32(palette[p * 3], palette[p * 3 + 1], palette[p * 3 + 2], pa);
                                break;
                            case 4: col = new Color32(cur[k], cur[k], cur[k], cur[k + 1]); break;
                            default: col = new Color32(cur[k], cur[k + 1], cur[k + 2], cur[k + 3]); break;
                        }
                        rows[y * width + px] = col;
                    }
                    byte[] t = prev; prev = cur; cur = t;
                }
                return true;
            }
            catch (Exception)
            {
                rows = null;
                return false;
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            return pb <= pc ? b : c;
        }

        static uint BE(byte[] d, int o)
        {
            return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];
        }
    }
}
