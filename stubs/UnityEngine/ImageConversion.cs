// The engine's plain stand-in: ImageConversion, reading PNG (decoded) and JPEG (size only) images into a Texture2D and writing PNG.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 8)
            {
                return false;
            }
            if (IsPng(data))
            {
                if (data.Length < 24)
                {
                    return false;
                }
                int width = ReadBigEndian(data, 16);
                int height = ReadBigEndian(data, 20);
                tex.Reinitialize(width, height, TextureFormat.RGBA32, tex.mipmapCount > 1);
                // Pixels are set only for 8-bit, non-interlaced PNGs of colour type 0, 2, 3, 4 or
                // 6. Any other PNG keeps the pixels Reinitialize left, yet LoadImage still returns
                // true. Unity decodes such PNGs, including 16-bit and interlaced ones.
                Color32[] pixels = TryDecodePng(data, width, height);
                if (pixels != null)
                {
                    tex.SetPixels32(pixels);
                }
                tex._encoded = data;
                tex.Apply(true, markNonReadable);
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                if (!TryReadJpegSize(data, out int width, out int height))
                {
                    return false;
                }
                // Only the frame size is read from a JPEG and its pixels are never decoded. The
                // texture takes the JPEG's size and RGB24 format but not its image, unlike Unity,
                // which decodes the JPEG.
                tex.Reinitialize(width, height, TextureFormat.RGB24, tex.mipmapCount > 1);
                tex._encoded = data;
                tex.Apply(true, markNonReadable);
                return true;
            }
            return false;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int width = Math.Max(1, tex.width);
            int height = Math.Max(1, tex.height);
            Color32[] pixels = tex.width > 0 && tex.height > 0 ? tex.GetPixels32() : new Color32[1];
            var raw = new byte[(width * 4 + 1) * height];
            int offset = 0;
            for (int row = height - 1; row >= 0; row--)
            {
                raw[offset++] = 0;
                for (int column = 0; column < width; column++)
                {
                    Color32 pixel = pixels[row * width + column];
                    raw[offset++] = pixel.r;
                    raw[offset++] = pixel.g;
                    raw[offset++] = pixel.b;
                    raw[offset++] = pixel.a;
                }
            }
            byte[] compressed;
            using (var memory = new MemoryStream())
            {
                using (var zlib = new ZLibStream(memory, CompressionLevel.Optimal, true))
                {
                    zlib.Write(raw, 0, raw.Length);
                }
                compressed = memory.ToArray();
            }
            using var output = new MemoryStream();
            output.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new byte[13];
            WriteBigEndian(header, 0, width);
            WriteBigEndian(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(output, "IHDR", header);
            WriteChunk(output, "IDAT", compressed);
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static bool IsPng(byte[] data)
        {
            return data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
        }

        private static int ReadBigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        private static void WriteBigEndian(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, data.Length);
            output.Write(length, 0, 4);
            var typeAndData = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++)
            {
                typeAndData[i] = (byte)type[i];
            }
            Array.Copy(data, 0, typeAndData, 4, data.Length);
            output.Write(typeAndData, 0, typeAndData.Length);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, (int)Crc(typeAndData));
            output.Write(crc, 0, 4);
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        private static uint Crc(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte value in data)
            {
                c = CrcTable[(c ^ value) & 0xFF] ^ (c >> 8);
            }
            return c ^ 0xFFFFFFFFu;
        }

        private static bool TryReadJpegSize(byte[] data, out int width, out int height)
        {
            width = 0;
            height = 0;
            int offset = 2;
            while (offset + 9 < data.Length)
            {
                if (data[offset] != 0xFF)
                {
                    offset++;
                    continue;
                }
                byte marker = data[offset + 1];
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0xFF)
                {
                    offset += marker == 0xFF ? 1 : 2;
                    continue;
                }
                int length = (data[offset + 2] << 8) | data[offset + 3];
                bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (startOfFrame)
                {
                    height = (data[offset + 5] << 8) | data[offset + 6];
                    width = (data[offset + 7] << 8) | data[offset + 8];
                    return width > 0 && height > 0;
                }
                offset += 2 + length;
            }
            return false;
        }

        private static Color32[] TryDecodePng(byte[] data, int width, int height)
        {
            try
            {
                return DecodePng(data, width, height);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Color32[] DecodePng(byte[] data, int width, int height)
        {
            int bitDepth = data[24];
            int colorType = data[25];
            int interlace = data[28];
            if (bitDepth != 8 || interlace != 0)
            {
                return null;
            }
            byte[] palette = null;
            byte[] transparency = null;
            using var idat = new MemoryStream();
            int offset = 8;
            while (offset + 8 <= data.Length)
            {
                int length = ReadBigEndian(data, offset);
                string type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
                int start = offset + 8;
                if (type == "IDAT")
                {
                    idat.Write(data, start, length);
                }
                else if (type == "PLTE")
                {
                    palette = new byte[length];
                    Array.Copy(data, start, palette, 0, length);
                }
                else if (type == "tRNS")
                {
                    transparency = new byte[length];
                    Array.Copy(data, start, transparency, 0, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                offset = start + length + 4;
            }
            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return null;
            }
            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            idat.Position = 0;
            using (var zlib = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length)
                {
                    int count = zlib.Read(raw, read, raw.Length - read);
                    if (count <= 0)
                    {
                        break;
                    }
                    read += count;
                }
            }
            var previous = new byte[stride];
            var current = new byte[stride];
            var pixels = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                int rowStart = row * (stride + 1);
                byte filter = raw[rowStart];
                for (int i = 0; i < stride; i++)
                {
                    int value = raw[rowStart + 1 + i];
                    int left = i >= channels ? current[i - channels] : 0;
                    int up = previous[i];
                    int upLeft = i >= channels ? previous[i - channels] : 0;
                    switch (filter)
                    {
                        case 1: value += left; break;
                        case 2: value += up; break;
                        case 3: value += (left + up) / 2; break;
                        case 4: value += Paeth(left, up, upLeft); break;
                    }
                    current[i] = (byte)value;
                }
                int targetRow = height - 1 - row;
                for (int column = 0; column < width; column++)
                {
                    int i = column * channels;
                    Color32 pixel;
                    switch (colorType)
                    {
                        case 0:
                            pixel = new Color32(current[i], current[i], current[i], 255);
                            break;
                        case 2:
                            pixel = new Color32(current[i], current[i + 1], current[i + 2], 255);
                            break;
                        case 3:
                            int index = current[i];
                            byte alpha = transparency != null && index < transparency.Length ? transparency[index] : (byte)255;
                            pixel = palette != null && index * 3 + 2 < palette.Length
                                ? new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha)
                                : new Color32(0, 0, 0, alpha);
                            break;
                        case 4:
                            pixel = new Color32(current[i], current[i], current[i], current[i + 1]);
                            break;
                        default:
                            pixel = new Color32(current[i], current[i + 1], current[i + 2], current[i + 3]);
                            break;
                    }
                    pixels[targetRow * width + column] = pixel;
                }
                (previous, current) = (current, previous);
            }
            return pixels;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
            {
                return a;
            }
            return pb <= pc ? b : c;
        }
    }
}
