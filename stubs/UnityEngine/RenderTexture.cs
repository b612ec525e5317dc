// Stand-in for the Unity engine: textures, render textures and PNG output. Pixels are kept as
// RGBA bytes; the screen is never drawn, so captures and ReadPixels give a blank picture.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }

    public class Texture : Object
    {
        internal Texture() { }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        readonly TextureFormat format;
        // Row 0 is the bottom row, as in the engine.
        internal byte[] pixels;

        /// <summary>
        /// mipChain is ignored and only the full-size level is kept, while Unity allocates mip
        /// levels when it is true; an RGB24 texture is still stored as four bytes a pixel with
        /// alpha 255, unlike Unity's three.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new byte[width * height * 4];
            if (format == TextureFormat.RGB24) for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.pixels, (byte)255);
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) Put(y * width + x, color.r, color.g, color.b, color.a);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) Put(i, colors[i].r, colors[i].g, colors[i].b, colors[i].a);
        }

        public void Apply() { }

        // Reads the blank screen (or render target): the region becomes black and transparent.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < width && destY + y < height) Put((destY + y) * width + destX + x, 0, 0, 0, 0);
        }

        void Put(int i, float r, float g, float b, float a)
        {
            pixels[i * 4] = Byte(r); pixels[i * 4 + 1] = Byte(g); pixels[i * 4 + 2] = Byte(b);
            pixels[i * 4 + 3] = format == TextureFormat.RGB24 ? (byte)255 : Byte(a);
        }

        static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        // Only the size is read from the header; the pixels stay blank.
        internal static Texture2D FromPng(byte[] bytes)
        {
            if (bytes.Length < 24 || bytes[1] != 'P' || bytes[2] != 'N' || bytes[3] != 'G') return null;
            return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)), TextureFormat.RGBA32, true);
        }

        // An 8-bit RGBA PNG, top row first.
        internal static byte[] Png(int width, int height, byte[] rgba)
        {
            int stride = width * 4;
            var raw = new byte[height * (stride + 1)];
            for (int y = 0; y < height; y++) Buffer.BlockCopy(rgba, (height - 1 - y) * stride, raw, y * (stride + 1) + 1, stride);
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) z.Write(raw);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width); BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; header[9] = 6;
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", packed.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, body, 0); data.CopyTo(body, 4);
            var word = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length); s.Write(word);
            s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            BinaryPrimitives.WriteUInt32BigEndian(word, ~crc); s.Write(word);
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth argument is ignored and nothing is allocated, where Unity makes a depth buffer
        /// of that many bits; Release is likewise a no-op here, not a release of GPU memory.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        public void Release() { }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// This always writes an RGBA PNG, whereas Unity writes one without an alpha channel for an
        /// RGB24 texture.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => Texture2D.Png(tex.width, tex.height, tex.pixels);
    }

    public static class ScreenCapture
    {
        // The screen is never drawn: a black picture of the screen's size.
        public static void CaptureScreenshot(string filename)
        {
            var blank = new byte[Screen.width * Screen.height * 4];
            for (int i = 3; i < blank.Length; i += 4) blank[i] = 255;
            File.WriteAllBytes(filename, Texture2D.Png(Screen.width, Screen.height, blank));
        }
    }
}
