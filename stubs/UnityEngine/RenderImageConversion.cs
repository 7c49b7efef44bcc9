// Stand-in for Unity's UnityEngine.ImageConversion (the engine is not available here): encodes PNGs and decodes 8-bit non-interlaced PNGs, with Unity's bottom-up row order.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            // Only PNG data is decoded here. A JPG that Unity's LoadImage would accept makes this
            // return false, and so do 16-bit, interlaced or other unsupported PNGs.
            if (data == null || !TryDecodePng(data, out int width, out int height, out byte[] rgba)) return false;
            tex.format = TextureFormat.RGBA32;
            tex.Reinitialize(width, height);
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int o = ((height - 1 - y) * width + x) * 4;
                tex.pixels[y * width + x] = new Color(rgba[o] / 255f, rgba[o + 1] / 255f, rgba[o + 2] / 255f, rgba[o + 3] / 255f);
            }
            // When markNonReadable is true, Unity discards its CPU copy of the pixels. This stub
            // keeps tex.pixels filled and only clears the readable flag.
            tex.isReadable = !markNonReadable;
            return true;
        }


        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (format != GraphicsFormat.R8G8B8A8_SRGB && format != GraphicsFormat.R8G8B8A8_UNorm)
                throw new ArgumentException("EncodeArrayToPNG supports 8-bit RGBA formats only here.", nameof(format));
            int stride = rowBytes == 0 ? (int)width * 4 : (int)rowBytes;
            if (array.Length < stride * (long)height) throw new ArgumentException("The array is smaller than width x height pixels.", nameof(array));
            return EncodeRgba(array, (int)width, (int)height, stride);
        }

        // Rows come bottom-up (Unity's order); PNG stores them top-down.
        static byte[] EncodeRgba(byte[] bottomUp, int width, int height, int stride)
        {
            var raw = new byte[(width * 4 + 1) * height];
            for (int row = 0; row < height; row++)
            {
                int src = (height - 1 - row) * stride;
                int dst = row * (width * 4 + 1);
                raw[dst] = 0;
                Buffer.BlockCopy(bottomUp, src, raw, dst + 1, width * 4);
            }
            using var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);

            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 6;
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(data);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, Crc32(head.AsSpan(4, 4), data));
            s.Write(crc);
        }

        static void WriteBigEndian(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static uint ReadBigEndian(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

        static uint Crc32(ReadOnlySpan<byte> type, byte[] data)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in type) c = Step(c, b);
            foreach (byte b in data) c = Step(c, b);
            return c ^ 0xFFFFFFFF;

            static uint Step(uint c, byte b)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                return c;
            }
        }

        // Decodes 8-bit grey, RGB, palette, grey+alpha and RGBA PNGs (non-interlaced) to top-down RGBA bytes.
        public static bool TryDecodePng(byte[] data, out int width, out int height, out byte[] rgba)
        {
            width = height = 0;
            rgba = null;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            int colorType = -1, bitDepth = 0, interlace = 0;
            byte[] palette = null, alphas = null;
            using var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = (int)ReadBigEndian(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length > data.Length) return false;
                if (type == "IHDR")
                {
                    width = (int)ReadBigEndian(data, body);
                    height = (int)ReadBigEndian(data, body + 4);
                    bitDepth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE") palette = data.AsSpan(body, length).ToArray();
                else if (type == "tRNS") alphas = data.AsSpan(body, length).ToArray();
                else if (type == "IDAT") idat.Write(data, body, length);
                else if (type == "IEND") break;
                pos = body + length + 4;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (bitDepth != 8 || channels == 0 || interlace != 0 || width <= 0 || height <= 0 || (colorType == 3 && palette == null)) return false;

            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }
            catch (InvalidDataException) { return false; }

            var pixels = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                int src = y * (stride + 1) + 1, dst = y * stride;
                if (filter > 4) return false;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? pixels[dst + i - channels] : 0;
                    int b = y > 0 ? pixels[dst - stride + i] : 0;
                    int c = y > 0 && i >= channels ? pixels[dst - stride + i - channels] : 0;
                    int x = raw[src + i];
                    pixels[dst + i] = (byte)(filter switch
                    {
                        0 => x,
                        1 => x + a,
                        2 => x + b,
                        3 => x + ((a + b) >> 1),
                        _ => x + Paeth(a, b, c),
                    });
                }
            }

            rgba = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                int p = i * channels, o = i * 4;
                switch (colorType)
                {
                    case 0: rgba[o] = rgba[o + 1] = rgba[o + 2] = pixels[p]; rgba[o + 3] = 255; break;
                    case 2: rgba[o] = pixels[p]; rgba[o + 1] = pixels[p + 1]; rgba[o + 2] = pixels[p + 2]; rgba[o + 3] = 255; break;
                    case 3:
                        int index = pixels[p];
                        if (index * 3 + 2 >= palette.Length) return false;
                        rgba[o] = palette[index * 3]; rgba[o + 1] = palette[index * 3 + 1]; rgba[o + 2] = palette[index * 3 + 2];
                        rgba[o + 3] = alphas != null && index < alphas.Length ? alphas[index] : (byte)255;
                        break;
                    case 4: rgba[o] = rgba[o + 1] = rgba[o + 2] = pixels[p]; rgba[o + 3] = pixels[p + 1]; break;
                    default: rgba[o] = pixels[p]; rgba[o + 1] = pixels[p + 1]; rgba[o + 2] = pixels[p + 2]; rgba[o + 3] = pixels[p + 3]; break;
                }
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
