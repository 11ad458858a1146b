// Stand-in part of Unity's image conversion: a PNG encoder and decoder over System.IO.Compression
// (zlib = 2-byte header + deflate + Adler-32; chunks carry a CRC-32). Pixels are RGBA8, rows
// bottom-up as in Unity textures; PNG rows are top-down.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class PngCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] crcTable;

        public static byte[] Encode(Color32[] pixels, int width, int height, bool alpha)
        {
            int channels = alpha ? 4 : 3, stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            for (int row = 0; row < height; row++)
            {
                int src = (height - 1 - row) * width, dst = row * (stride + 1);
                raw[dst++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 p = pixels[src + x];
                    raw[dst++] = p.r; raw[dst++] = p.g; raw[dst++] = p.b;
                    if (alpha) raw[dst++] = p.a;
                }
            }
            var output = new MemoryStream();
            output.Write(Signature, 0, Signature.Length);
            var header = new byte[13];
            WriteUInt(header, 0, (uint)width);
            WriteUInt(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(output, "IHDR", header);
            WriteChunk(output, "IDAT", ZlibCompress(raw));
            WriteChunk(output, "IEND", new byte[0]);
            return output.ToArray();
        }

        /// <summary>Decodes a PNG to RGBA8 pixels, bottom row first; null when the data is not a PNG it can read.</summary>
        public static Color32[] Decode(byte[] data, out int width, out int height)
        {
            width = height = 0;
            // Any data that does not start with the PNG signature, JPG included, gives null here.
            // Unity's ImageConversion.LoadImage also decodes JPG data.
            if (data == null || data.Length < 8) return null;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return null;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, transparency = null;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = (int)ReadUInt(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length + 4 > data.Length) return null;
                if (Crc(data, pos + 4, length + 4) != ReadUInt(data, body + length)) return null;
                switch (type)
                {
                    case "IHDR":
                        width = (int)ReadUInt(data, body);
                        height = (int)ReadUInt(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE": palette = Slice(data, body, length); break;
                    case "tRNS": transparency = Slice(data, body, length); break;
                    case "IDAT": idat.Write(data, body, length); break;
                }
                pos = body + length + 4;
                if (type == "IEND") break;
            }
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; if (palette == null) return null; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return null;
            }
            if (width <= 0 || height <= 0 || (bitDepth != 1 && bitDepth != 2 && bitDepth != 4 && bitDepth != 8 && bitDepth != 16)) return null;
            byte[] raw;
            try { raw = ZlibDecompress(idat.ToArray()); }
            catch (InvalidDataException) { return null; }

            var pixels = new Color32[width * height];
            int bitsPerPixel = channels * bitDepth, bytesPerPixel = Math.Max(1, bitsPerPixel / 8);
            int offset = 0;
            // Adam7 passes: start x/y and step x/y; a non-interlaced image is one pass over everything.
            int[][] passes = interlace == 1
                ? new[] { new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 }, new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 } }
                : new[] { new[] { 0, 0, 1, 1 } };
            foreach (var p in passes)
            {
                int passWidth = (width - p[0] + p[2] - 1) / p[2], passHeight = (height - p[1] + p[3] - 1) / p[3];
                if (passWidth <= 0 || passHeight <= 0) continue;
                int stride = (passWidth * bitsPerPixel + 7) / 8;
                var previous = new byte[stride];
                var line = new byte[stride];
                for (int row = 0; row < passHeight; row++)
                {
                    if (offset + 1 + stride > raw.Length) return null;
                    int filter = raw[offset];
                    Array.Copy(raw, offset + 1, line, 0, stride);
                    offset += 1 + stride;
                    if (!Unfilter(filter, line, previous, bytesPerPixel)) return null;
                    int y = p[1] + row * p[3];
                    for (int col = 0; col < passWidth; col++)
                    {
                        int x = p[0] + col * p[2];
                        pixels[(height - 1 - y) * width + x] = ReadPixel(line, col, colorType, bitDepth, channels, palette, transparency);
                    }
                    var swap = previous; previous = line; line = swap;
                }
            }
            return pixels;
        }

        static bool Unfilter(int filter, byte[] line, byte[] previous, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0, up = previous[i], upLeft = i >= bpp ? previous[i - bpp] : 0;
                int predictor;
                switch (filter)
                {
                    case 0: predictor = 0; break;
                    case 1: predictor = left; break;
                    case 2: predictor = up; break;
                    case 3: predictor = (left + up) / 2; break;
                    case 4:
                        int estimate = left + up - upLeft;
                        int pa = Math.Abs(estimate - left), pb = Math.Abs(estimate - up), pc = Math.Abs(estimate - upLeft);
                        predictor = pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft;
                        break;
                    default: return false;
                }
                line[i] = (byte)(line[i] + predictor);
            }
            return true;
        }

        static Color32 ReadPixel(byte[] line, int col, int colorType, int bitDepth, int channels, byte[] palette, byte[] trns)
        {
            if (bitDepth < 8)
            {
                int bit = col * bitDepth, mask = (1 << bitDepth) - 1;
                int v = (line[bit / 8] >> (8 - bitDepth - bit % 8)) & mask;
                if (colorType == 3) return PaletteColor(v, palette, trns);
                byte gray = (byte)(v * 255 / mask);
                byte a = trns != null && trns.Length >= 2 && ((trns[0] << 8) | trns[1]) == v ? (byte)0 : (byte)255;
                return new Color32(gray, gray, gray, a);
            }
            int bytes = bitDepth / 8, start = col * channels * bytes;
            // 16-bit samples keep their high byte; tRNS compares full samples.
            int S(int c) => bytes == 2 ? (line[start + c * 2] << 8) | line[start + c * 2 + 1] : line[start + c];
            byte B(int c) => line[start + c * bytes];
            int T(int i) => (trns[i * 2] << 8) | trns[i * 2 + 1];
            switch (colorType)
            {
                case 3: return PaletteColor(line[start], palette, trns);
                case 0:
                    {
                        byte a = trns != null && trns.Length >= 2 && T(0) == S(0) ? (byte)0 : (byte)255;
                        return new Color32(B(0), B(0), B(0), a);
                    }
                case 4: return new Color32(B(0), B(0), B(0), B(1));
                case 2:
                    {
                        byte a = trns != null && trns.Length >= 6 && T(0) == S(0) && T(1) == S(1) && T(2) == S(2) ? (byte)0 : (byte)255;
                        return new Color32(B(0), B(1), B(2), a);
                    }
                default: return new Color32(B(0), B(1), B(2), B(3));
            }
        }

        static Color32 PaletteColor(int index, byte[] palette, byte[] trns)
        {
            if (index * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
            byte a = trns != null && index < trns.Length ? trns[index] : (byte)255;
            return new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], a);
        }

        static byte[] ZlibCompress(byte[] raw)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(raw, 0, raw.Length);
            uint adler = Adler32(raw);
            var tail = new byte[4];
            WriteUInt(tail, 0, adler);
            output.Write(tail, 0, 4);
            return output.ToArray();
        }

        static byte[] ZlibDecompress(byte[] data)
        {
            if (data.Length < 6 || (data[0] & 0x0F) != 8 || ((data[0] << 8) | data[1]) % 31 != 0) throw new InvalidDataException("not a zlib stream");
            var output = new MemoryStream();
            using (var deflate = new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress))
                deflate.CopyTo(output);
            return output.ToArray();
        }

        static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            int i = 0;
            while (i < data.Length)
            {
                // 5552 bytes is the longest run before the sums must be reduced.
                int end = Math.Min(data.Length, i + 5552);
                for (; i < end; i++) { a += data[i]; b += a; }
                a %= 65521; b %= 65521;
            }
            return (b << 16) | a;
        }

        static uint Crc(byte[] data, int start, int count)
        {
            if (crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                crcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + count; i++) crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void WriteChunk(Stream output, string type, byte[] body)
        {
            var chunk = new byte[body.Length + 12];
            WriteUInt(chunk, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            Array.Copy(body, 0, chunk, 8, body.Length);
            WriteUInt(chunk, 8 + body.Length, Crc(chunk, 4, body.Length + 4));
            output.Write(chunk, 0, chunk.Length);
        }

        static byte[] Slice(byte[] data, int start, int count)
        {
            var s = new byte[count];
            Array.Copy(data, start, s, 0, count);
            return s;
        }

        static uint ReadUInt(byte[] d, int i) => ((uint)d[i] << 24) | ((uint)d[i + 1] << 16) | ((uint)d[i + 2] << 8) | d[i + 3];

        static void WriteUInt(byte[] d, int i, uint v)
        {
            d[i] = (byte)(v >> 24); d[i + 1] = (byte)(v >> 16); d[i + 2] = (byte)(v >> 8); d[i + 3] = (byte)v;
        }
    }
}
