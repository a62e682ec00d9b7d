// Unity engine stand-in: ImageConversion, reading and writing real PNG files (zlib through System.IO.Compression).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = BuildCrcTable();

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Reads a PNG into the texture, which takes the image's size (rows flipped: textures start at the bottom).
        // 8-bit grey, grey+alpha, RGB, RGBA and palette images without interlacing are decoded; any other PNG
        // gets its size and a plain white fill. Bytes that are no PNG leave the texture alone and give false.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            // Unity's LoadImage also decodes JPG data, but this stub accepts only PNG bytes and
            // returns false for anything else.
            if (!TryDecode(data, out int width, out int height, out Color32[] rows)) return false;
            tex.Resize(width, height, TextureFormat.ARGB32);
            Color[] pixels = tex.Pixels;
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = rows == null ? Color.white : rows[(height - 1 - y) * width + x];
            tex.readable = !markNonReadable;
            return true;
        }

        // An 8-bit RGB (RGB24 textures) or RGBA PNG, top row first, every row unfiltered.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (!tex.readable) throw new InvalidOperationException("Texture '" + tex.name + "' is not readable.");
            int width = tex.width, height = tex.height, channels = tex.format == TextureFormat.RGB24 ? 3 : 4;
            Color[] pixels = tex.Pixels;
            var raw = new byte[height * (width * channels + 1)];
            int at = 0;
            for (int row = 0; row < height; row++)
            {
                raw[at++] = 0;
                int y = height - 1 - row;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw[at++] = c.r; raw[at++] = c.g; raw[at++] = c.b;
                    if (channels == 4) raw[at++] = c.a;
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);

            var png = new MemoryStream();
            png.Write(Signature);
            var header = new byte[13];
            WriteUInt(header, 0, (uint)width);
            WriteUInt(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(channels == 4 ? 6 : 2);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", packed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data == null || data.Length < 8 + 25 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            byte[] header = null, palette = null, transparency = null;
            var idat = new MemoryStream();
            for (int at = 8; ;)
            {
                if (at + 12 > data.Length) return false;
                int length = (int)ReadUInt(data, at);
                if (length < 0 || at + 12 + length > data.Length) return false;
                string type = Encoding.ASCII.GetString(data, at + 4, 4);
                if (Crc(data, at + 4, length + 4) != ReadUInt(data, at + 8 + length)) return false;
                var body = data.AsSpan(at + 8, length);
                if (header == null && (type != "IHDR" || length != 13)) return false;
                switch (type)
                {
                    case "IHDR": header = body.ToArray(); break;
                    case "PLTE": palette = body.ToArray(); break;
                    case "tRNS": transparency = body.ToArray(); break;
                    case "IDAT": idat.Write(body); break;
                }
                at += 12 + length;
                if (type == "IEND") break;
            }
            width = (int)ReadUInt(header, 0);
            height = (int)ReadUInt(header, 4);
            if (width <= 0 || height <= 0) return false;
            int depth = header[8], colorType = header[9], interlace = header[12];
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            if (depth != 8 || interlace != 0 || (colorType == 3 && palette == null)) return true; // size only: a plain fill

            int stride = width * channels;
            var raw = new byte[height * (stride + 1)];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                z.ReadExactly(raw);
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException) { return false; }

            pixels = new Color32[width * height];
            var previous = new byte[stride];
            var line = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int start = y * (stride + 1);
                byte filter = raw[start];
                if (filter > 4) return false;
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? line[i - channels] : 0, up = previous[i], upLeft = i >= channels ? previous[i - channels] : 0;
                    int predictor = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => 0,
                    };
                    line[i] = (byte)(raw[start + 1 + i] + predictor);
                }
                for (int x = 0; x < width; x++)
                {
                    int p = x * channels;
                    pixels[y * width + x] = colorType switch
                    {
                        0 => new Color32(line[p], line[p], line[p], 255),
                        2 => new Color32(line[p], line[p + 1], line[p + 2], 255),
                        3 => PaletteColor(palette, transparency, line[p]),
                        4 => new Color32(line[p], line[p], line[p], line[p + 1]),
                        _ => new Color32(line[p], line[p + 1], line[p + 2], line[p + 3]),
                    };
                }
                (previous, line) = (line, previous);
            }
            return true;
        }

        private static Color32 PaletteColor(byte[] palette, byte[] transparency, int index)
        {
            if (index * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
            byte alpha = transparency != null && index < transparency.Length ? transparency[index] : (byte)255;
            return new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha);
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream png, string type, byte[] body)
        {
            var chunk = new byte[12 + body.Length];
            WriteUInt(chunk, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            body.CopyTo(chunk, 8);
            WriteUInt(chunk, 8 + body.Length, Crc(chunk, 4, 4 + body.Length));
            png.Write(chunk);
        }

        private static uint ReadUInt(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
        private static void WriteUInt(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static uint Crc(byte[] data, int start, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < start + count; i++) crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
