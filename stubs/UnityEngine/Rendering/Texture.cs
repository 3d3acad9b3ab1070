// Stand-in for UnityEngine.Texture, Texture2D, Sprite, ImageConversion and ScreenCapture: textures keep their pixels
// and encode them as real PNG files; a capture of the screen is a blank image of the screen's size (nothing is drawn).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// Only RGB24 is defined in this stub, unlike Unity's enum, which lists many more formats.
    /// </summary>
    public enum TextureFormat { RGB24 = 3 }

    public class Texture : Object
    {
        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_Pixels;          // null while every pixel is still m_Fill
        readonly Color32 m_Fill;
        internal int updateCount;

        /// <summary>
        /// The format and mipChain arguments are ignored in this stub: pixels are always kept as
        /// Color32 with no mip levels, unlike Unity, which stores the pixels in the given format
        /// and allocates a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, default(Color32)) { }

        internal Texture2D(int width, int height, Color32 fill) : base(width, height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D has out of range width / height");
            m_Fill = fill;
        }

        internal Color32 Pixel(int x, int y) => m_Pixels == null ? m_Fill : m_Pixels[y * width + x];

        // Rows run from the bottom, as in Unity.
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var c = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) c[j * blockWidth + i] = Color32.ToColor(Pixel(x + i, y + j));
            return c;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != width * height)
            {
                Debug.LogError("SetPixels called with invalid number of pixels in the array");
                return;
            }
            var p = new Color32[colors.Length];
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
            m_Pixels = p;
        }

        // Unity uploads the pixels to the GPU here; the stand-in has none, so it only counts the update.
        public void Apply() => updateCount++;
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture { get; private set; }
        internal Rect rect { get; private set; }
        internal Vector2 pivot { get; private set; }
        internal float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null || rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: the rectangle lies outside the texture");
                return null;
            }
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name,
            };
        }
    }

    public static class ImageConversion
    {
        static readonly uint[] s_Crc = MakeCrcTable();

        // A PNG of the texture's pixels: 8-bit RGB, one zlib-compressed IDAT.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var data = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + tex.width * 3];
                for (int y = tex.height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < tex.width; x++)
                    {
                        var c = tex.Pixel(x, y);
                        row[1 + x * 3] = c.r;
                        row[2 + x * 3] = c.g;
                        row[3 + x * 3] = c.b;
                    }
                    z.Write(row);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var head = new byte[13];
            BigEndian(head, 0, tex.width);
            BigEndian(head, 4, tex.height);
            head[8] = 8;
            head[9] = 2;
            Chunk(png, "IHDR", head);
            Chunk(png, "IDAT", data.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        // A baseline JPEG of the texture's size, flat in its mean colour: every 8x8 block holds only its DC term.
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            // Only this mean colour reaches the file, unlike Unity, whose JPEG carries the
            // texture's actual pixels.
            double r = 0, g = 0, b = 0;
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixel(x, y);
                    r += c.r; g += c.g; b += c.b;
                }
            double n = (double)tex.width * tex.height;
            r /= n; g /= n; b /= n;
            var ycc = new[]
            {
                0.299 * r + 0.587 * g + 0.114 * b,
                -0.1687 * r - 0.3313 * g + 0.5 * b + 128,
                0.5 * r - 0.4187 * g - 0.0813 * b + 128,
            };
            // the IJG scaling of the standard DC step (16) by quality
            int q = Math.Clamp(quality, 1, 100), scale = q < 50 ? 5000 / q : 200 - 2 * q;
            int step = Math.Clamp((16 * scale + 50) / 100, 1, 255);

            var o = new MemoryStream();
            void Marker(int m, params byte[] body)
            {
                o.WriteByte(0xFF);
                o.WriteByte((byte)m);
                o.WriteByte((byte)((body.Length + 2) >> 8));
                o.WriteByte((byte)(body.Length + 2));
                o.Write(body);
            }
            o.Write(new byte[] { 0xFF, 0xD8 });
            var dqt = new byte[65];
            for (int i = 1; i < 65; i++) dqt[i] = 1;
            dqt[1] = (byte)step;
            Marker(0xDB, dqt);
            Marker(0xC0, 8, (byte)(tex.height >> 8), (byte)tex.height, (byte)(tex.width >> 8), (byte)tex.width, 3,
                1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0);
            // DC table: categories 0..11 as 4-bit codes; AC table: end-of-block alone, code "0"
            var dc = new byte[29];
            dc[4] = 12;
            for (int i = 0; i < 12; i++) dc[17 + i] = (byte)i;
            Marker(0xC4, dc);
            var ac = new byte[18];
            ac[0] = 0x10;
            ac[1] = 1;
            Marker(0xC4, ac);
            Marker(0xDA, 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0);

            var bits = new BitWriter(o);
            int blocks = ((tex.width + 7) / 8) * ((tex.height + 7) / 8);
            for (int k = 0; k < blocks; k++)
                for (int c = 0; c < 3; c++)
                {
                    int diff = k == 0 ? (int)Math.Round(8 * (ycc[c] - 128) / step) : 0;
                    int cat = 0;
                    while ((Math.Abs(diff) >> cat) > 0) cat++;
                    bits.Put(cat, 4);
                    if (cat > 0) bits.Put(diff > 0 ? diff : diff + (1 << cat) - 1, cat);
                    bits.Put(0, 1);
                }
            bits.Flush();
            o.Write(new byte[] { 0xFF, 0xD9 });
            return o.ToArray();
        }

        sealed class BitWriter
        {
            readonly Stream m_Out;
            int m_Acc, m_Count;
            internal BitWriter(Stream s) { m_Out = s; }

            internal void Put(int value, int count)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    m_Acc = (m_Acc << 1) | ((value >> i) & 1);
                    if (++m_Count == 8) Emit();
                }
            }

            internal void Flush()
            {
                while (m_Count != 0) Put(1, 1);
            }

            void Emit()
            {
                m_Out.WriteByte((byte)m_Acc);
                if (m_Acc == 0xFF) m_Out.WriteByte(0);
                m_Acc = m_Count = 0;
            }
        }

        static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var buf = new byte[12 + data.Length];
            BigEndian(buf, 0, data.Length);
            for (int i = 0; i < 4; i++) buf[4 + i] = (byte)type[i];
            Array.Copy(data, 0, buf, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++) crc = s_Crc[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            BigEndian(buf, 8 + data.Length, (int)~crc);
            s.Write(buf);
        }

        static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        /// <summary>
        /// The file is written at once in this stub, unlike Unity, which takes the capture at the
        /// end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
            => File.WriteAllBytes(filename, CaptureScreenshotAsTexture(superSize).EncodeToPNG());

        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);

        // Nothing is rendered: the screen reads back as opaque black.
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int s = Math.Max(1, superSize);
            return new Texture2D(Screen.width * s, Screen.height * s, new Color32(0, 0, 0, 255)) { name = "Screenshot" };
        }
    }
}
