// Stand-in for the Unity engine's textures and sprites (UnityEngine.Texture, Texture2D, Sprite, ImageConversion,
// ScreenCapture and their enums): replacement for pixel storage and PNG writing (8 bits a channel, real PNG files);
// nothing is drawn and ReadPixels reads nothing.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine {
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum SpriteAlignment { Center = 0, TopLeft = 1, TopCenter = 2, TopRight = 3, LeftCenter = 4, RightCenter = 5, BottomLeft = 6, BottomCenter = 7, BottomRight = 8, Custom = 9 }

    public class Texture : Object {
        /// <summary>
        /// Here width and height are plain values that can be written. Unity's Texture throws when
        /// width or height is set.
        /// </summary>
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture {
        Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored here and only one level of pixels is kept. Unity allocates mipmap
        /// levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public TextureFormat format { get; private set; }
        bool HasAlpha => format != TextureFormat.RGB24 && format != TextureFormat.RGB565 && format != TextureFormat.R16 && format != TextureFormat.DXT1;

        void Reinitialize(int w, int h) {
            width = Math.Max(0, w);
            height = Math.Max(0, h);
            pixels = new Color32[width * height];
            if (!HasAlpha) for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }
        Color32 Store(Color32 c) { if (!HasAlpha) c.a = 255; return c; }

        // Pixel (0, 0) is the bottom left.
        public void SetPixel(int x, int y, Color color) {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = Store(color);
        }
        public Color[] GetPixels() {
            var r = new Color[pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = pixels[i];
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) pixels[i] = Store(colors[i]);
        }
        /// <summary>
        /// This Apply does nothing and ignores both arguments. Unity's Apply uploads the pixel
        /// changes to the GPU, rebuilds mipmaps when updateMipmaps is true, and frees the CPU copy
        /// when makeNoLongerReadable is true.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }

        internal bool hasAlphaForPng => HasAlpha;
    }

    public static class ImageConversion {
        public static byte[] EncodeToPNG(this Texture2D tex) =>
            Png.Encode(tex.width, tex.height, tex.GetPixels32(), tex.hasAlphaForPng);
    }

    public static class ScreenCapture {
        // Writes a blank (opaque black) PNG of the screen's size times superSize; nothing is rendered here.
        public static void CaptureScreenshot(string filename, int superSize = 1) {
            int s = Math.Max(1, superSize), w = Screen.width * s, h = Screen.height * s;
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i].a = 255;
            File.WriteAllBytes(filename, Png.Encode(w, h, px, false));
        }
    }

    static class Png {
        static readonly uint[] crcTable = MakeTable();
        static uint[] MakeTable() {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        // pixels: rows from the bottom up (as textures keep them); PNG rows go from the top down.
        public static byte[] Encode(int w, int h, Color32[] pixels, bool alpha) {
            int bpp = alpha ? 4 : 3;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true)) {
                var row = new byte[1 + w * bpp];
                for (int y = h - 1; y >= 0; y--) {
                    int o = 1;
                    for (int x = 0; x < w; x++) {
                        Color32 c = pixels[y * w + x];
                        row[o++] = c.r; row[o++] = c.g; row[o++] = c.b;
                        if (alpha) row[o++] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)w);
            BigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8;
            ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void BigEndian(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data) {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            BigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            s.Write(tail, 0, 4);
        }
    }

    public class Sprite : Object {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds((rect.size * 0.5f - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);

        // pivot is given relative to the rect (0..1) and kept in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) {
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit,
                name = texture != null ? texture.name : "" };
        }
    }
}
