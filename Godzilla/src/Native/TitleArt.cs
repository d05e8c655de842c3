using System;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public class TitleArt {
    public BitmapSource Background;
    public BitmapSource Logo;
    public BitmapSource Cursor;

    private class Raw {
        public byte[] Data;
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Folders are tried in order, and inside each folder the variant files in this order. The
    /// first file whose three pictures all decode wins, any failure moves on to the next candidate,
    /// and null means none worked.
    /// </summary>
    public static TitleArt Load(params string[] folders) {
        foreach (string folder in folders) {
            if (string.IsNullOrEmpty(folder)) {
                continue;
            }
            string[] variants = new string[] {"bp", "en", "fr", "ns"};
            for (int at = 0; at < variants.Length; at++) {
                string variant = variants[at];
                try {
                    string source = Path.Combine(folder, "mn_title_" + variant + ".pac");
                    if (!File.Exists(source) || new FileInfo(source).Length > 67108864) {
                        continue;
                    }
                    byte[] pac = File.ReadAllBytes(source);
                    return new TitleArt {
                        Background = Source(Picture(Entry(pac, "tit_back1.dds"), 1920, 1080, false)),
                        Logo = Trim(Picture(Entry(pac, "tit_titlelogo_EN.dds"), 2048, 512, true)),
                        Cursor = Bar(Picture(Entry(pac, "main_cursor.dds"), 256, 256, true))
                    };
                } catch {
                    continue;
                }
            }
        }
        return null;
    }

    private static uint U32(byte[] data, int at) {
        if (at < 0 || at + 4 > data.Length) {
            throw new InvalidDataException();
        }
        return BitConverter.ToUInt32(data, at);
    }

    private static byte[] Entry(byte[] data, string wanted) {
        // This checks the container signature and requires at least a 32-byte header.
        if (data.Length < 32 || data[0] != 97 || data[1] != 100 || data[2] != 100 || data[3] != 0) {
            throw new InvalidDataException();
        }
        uint length = U32(data, 4);
        uint table = U32(data, 8);
        uint stride = U32(data, 12);
        uint count = U32(data, 16);
        uint bytes = U32(data, 20);
        // Each table row is 32 bytes. The header's size field must equal the whole file, there can
        // be at most 4096 rows, and the table must lie inside the file.
        if (length != 4 || stride != 32 || table < 32 || bytes != (uint)data.Length || count > 4096 || table + stride * count > bytes) {
            throw new InvalidDataException();
        }
        for (uint index = 0; index < count; index++) {
            int row = (int)(table + stride * index);
            // The row layout is data offset at +0, data size at +4 and name offset at +16. Using
            // longs keeps offset + size from overflowing.
            long size = U32(data, row + 4);
            long offset = U32(data, row);
            long name = U32(data, row + 16);
            // The name must lie before the data, and its NUL terminator must fall in that gap.
            if (name >= bytes || offset < name || offset + size > bytes) {
                throw new InvalidDataException();
            }
            int terminator = Array.IndexOf(data, (byte)0, (int)name, (int)(offset - name));
            if (terminator < 0) {
                throw new InvalidDataException();
            }
            if (Encoding.UTF8.GetString(data, (int)name, terminator - (int)name) != wanted) {
                continue;
            }
            byte[] phyre = new byte[size];
            Buffer.BlockCopy(data, (int)offset, phyre, 0, (int)size);
            return Decompress(phyre);
        }
        throw new FileNotFoundException(wanted);
    }

    private static byte[] Decompress(byte[] data) {
        // Byte 6 must be 8. Byte 5 gives the distance bits and byte 25 the minimum match length.
        if (data.Length < 32 || data[0] != 76 || data[1] != 90 || data[2] != 83 || data[3] != 0 || data[6] != 8) {
            throw new InvalidDataException();
        }
        // The control stream runs from "at" up to "literals", and the literal bytes run from there
        // to the end of the input.
        long at = U32(data, 8);
        long literals = U32(data, 12);
        long output_size = U32(data, 16);
        long input_size = U32(data, 20);
        int distance_bits = data[5];
        int minimum = data[25];
        if (distance_bits <= 0 || distance_bits >= 16 || minimum <= 0 || at < 32 || at > literals || literals > input_size || input_size != data.Length || output_size > 67108864) {
            throw new InvalidDataException();
        }
        long control_end = literals;
        int distance_mask = (1 << distance_bits) - 1;
        byte[] output = new byte[output_size];
        long written = 0;
        while (written < output_size) {
            if (at + 2 > control_end) {
                throw new InvalidDataException();
            }
            // Each little-endian flag word covers 16 items. A set bit copies one literal byte, and
            // a clear bit reads a 16-bit match token.
            int flags = data[at] | (data[at + 1] << 8);
            at += 2;
            for (int bit = 0; bit < 16 && written < output_size; bit++) {
                if ((flags & (1 << bit)) != 0) {
                    if (literals >= input_size) {
                        throw new InvalidDataException();
                    }
                    output[written++] = data[literals++];
                    continue;
                }
                if (at + 2 > control_end) {
                    throw new InvalidDataException();
                }
                int token = data[at] | (data[at + 1] << 8);
                at += 2;
                // For example, with 4 distance bits and a minimum of 3, token 0x25 gives length 5
                // + 3 = 8 and distance 2.
                int length = (token & distance_mask) + minimum;
                int distance = token >> distance_bits;
                if (distance <= 0 || distance > written || length > output_size - written) {
                    throw new InvalidDataException();
                }
                // Copying byte by byte lets a match overlap its own output. Distance 2 with length
                // 8 repeats the last two bytes four times.
                for (int copied = 0; copied < length; copied++) {
                    output[written] = output[written - distance];
                    written++;
                }
            }
        }
        return output;
    }

    private static bool Has(byte[] data, string tag) {
        // Only the first 8 KiB are searched, and the tag must be followed by a NUL. The extra -1
        // keeps the terminator read in bounds.
        int end = Math.Min(data.Length, 8192) - tag.Length - 1;
        for (int at = 0; at < end; at++) {
            int i = 0;
            for (; i < tag.Length && data[at + i] == tag[i]; i++) {
            }
            if (i == tag.Length && data[at + i] == 0) {
                return true;
            }
        }
        return false;
    }

    private static byte[] Pixels(byte[] phyre, int width, int height, bool alpha) {
        if (phyre.Length < 4 || phyre[0] != 82 || phyre[1] != 89 || phyre[2] != 72 || phyre[3] != 80 || !Has(phyre, alpha ? "DXT5" : "DXT1")) {
            throw new InvalidDataException();
        }
        // Each 4×4 pixel block takes 8 bytes in DXT1 and 16 in DXT5. Blocks are stored in tiles of
        // 8×8 blocks, with both block counts padded to multiples of 8.
        int size = alpha ? 16 : 8;
        int columns = (width + 3) / 4;
        int rows = (height + 3) / 4;
        int data_columns = (columns + 7) / 8 * 8;
        int data_rows = (rows + 7) / 8 * 8;
        // Pixel data fills the end of the buffer, and whatever precedes it is a header of at most
        // 16 KiB. For 1920×1080 DXT1, 480 by 270 blocks pad to 480 by 272, so the data is 480 ×
        // 272 × 8 = 1,044,480 bytes.
        int table = phyre.Length - data_rows * data_columns * size;
        if (table < 0 || table > 16384) {
            throw new InvalidDataException();
        }
        byte[] result = new byte[width * height * 4];
        byte[] colors = new byte[16];
        byte[] alphas = new byte[8];
        for (int block_y = 0; block_y < rows; block_y++) {
            for (int block_x = 0; block_x < columns; block_x++) {
                int entry = 0;
                // Inside a tile, blocks follow Morton order, interleaving the x and y bits. Block
                // (5, 3) becomes entry 27.
                for (int bit = 0; bit < 3; bit++) {
                    entry |= ((block_x >> bit) & 1) << (2 * bit);
                    entry |= ((block_y >> bit) & 1) << (2 * bit + 1);
                }
                int b = table + ((block_y / 8 * (data_columns / 8) + block_x / 8) * 64 + entry) * size;
                ulong alpha_bits = 0;
                if (alpha) {
                    alphas[0] = phyre[b];
                    alphas[1] = phyre[b + 1];
                    for (int shade = 2; shade < 8; shade++) {
                        // When the first alpha is larger, six values are interpolated between the
                        // two. Otherwise four are, and the last two are fixed at 0 and 255.
                        alphas[shade] = alphas[0] > alphas[1]
                            ? (byte)(((8 - shade) * alphas[0] + (shade - 1) * alphas[1]) / 7)
                            : (shade < 6 ? (byte)(((6 - shade) * alphas[0] + (shade - 1) * alphas[1]) / 5) : (shade == 6 ? (byte)0 : (byte)255));
                    }
                    // These 48 bits hold a 3-bit alpha index for each of the 16 pixels.
                    for (int i = 0; i < 6; i++) {
                        alpha_bits |= ((ulong)phyre[b + 2 + i]) << (8 * i);
                    }
                    b += 8;
                }
                int first = phyre[b] | (phyre[b + 1] << 8);
                int second = phyre[b + 2] | (phyre[b + 3] << 8);
                uint indexes = BitConverter.ToUInt32(phyre, b + 4);
                Rgb(first, colors, 0);
                Rgb(second, colors, 4);
                // DXT5 colour always uses four colours. DXT1 switches to three colours plus
                // transparent black when the first colour is not larger.
                bool four = alpha || first > second;
                for (int i = 0; i < 3; i++) {
                    colors[8 + i] = (byte)(four ? (2 * colors[i] + colors[4 + i]) / 3 : (colors[i] + colors[4 + i]) / 2);
                    colors[12 + i] = (byte)(four ? (colors[i] + 2 * colors[4 + i]) / 3 : 0);
                }
                colors[11] = 255;
                colors[15] = (byte)(four ? 255 : 0);
                for (int pixel = 0; pixel < 16; pixel++) {
                    int x = block_x * 4 + pixel % 4;
                    int y = block_y * 4 + pixel / 4;
                    if (x >= width || y >= height) {
                        continue;
                    }
                    int color = (int)((indexes >> (2 * pixel)) & 3);
                    // Rows are written bottom-up, and channels are swapped to BGRA order.
                    int output = ((height - 1 - y) * width + x) * 4;
                    result[output] = colors[color * 4 + 2];
                    result[output + 1] = colors[color * 4 + 1];
                    result[output + 2] = colors[color * 4];
                    result[output + 3] = alpha ? alphas[(int)((alpha_bits >> (3 * pixel)) & 7)] : colors[color * 4 + 3];
                }
            }
        }
        return result;
    }

    private static void Rgb(int color, byte[] to, int at) {
        // This expands 5-6-5 colour to 8 bits per channel, so a 5-bit 31 gives 255 and 16 gives
        // 131.
        to[at] = (byte)((color >> 11) * 255 / 31);
        to[at + 1] = (byte)(((color >> 5) & 63) * 255 / 63);
        to[at + 2] = (byte)((color & 31) * 255 / 31);
        to[at + 3] = 255;
    }

    private static Raw Picture(byte[] phyre, int width, int height, bool alpha) {
        return new Raw { Data = Pixels(phyre, width, height, alpha), Width = width, Height = height };
    }

    private static BitmapSource Source(byte[] bgra, int width, int height) {
        // Pbgra32 expects premultiplied colour, so channels are scaled by alpha in place and the
        // input array is modified.
        for (int i = 0; i < bgra.Length; i += 4) {
            int alpha = bgra[i + 3];
            if (alpha != 255) {
                bgra[i] = (byte)(bgra[i] * alpha / 255);
                bgra[i + 1] = (byte)(bgra[i + 1] * alpha / 255);
                bgra[i + 2] = (byte)(bgra[i + 2] * alpha / 255);
            }
        }
        BitmapSource result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, bgra, width * 4);
        // Freezing makes the bitmap immutable and usable from any thread.
        result.Freeze();
        return result;
    }

    private static BitmapSource Source(Raw raw) {
        return Source(raw.Data, raw.Width, raw.Height);
    }

    private static BitmapSource Trim(Raw raw) {
        // The crop is the bounding box of pixels with alpha above 8. An entirely transparent image
        // throws, which sends Load to the next candidate.
        int left = raw.Width;
        int top = raw.Height;
        int right = -1;
        int bottom = -1;
        for (int y = 0; y < raw.Height; y++) {
            for (int x = 0; x < raw.Width; x++) {
                if (raw.Data[(y * raw.Width + x) * 4 + 3] <= 8) {
                    continue;
                }
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }
        if (right < left) {
            throw new InvalidDataException();
        }
        int width = right - left + 1;
        int height = bottom - top + 1;
        byte[] output = new byte[width * height * 4];
        for (int y = 0; y < height; y++) {
            Buffer.BlockCopy(raw.Data, ((top + y) * raw.Width + left) * 4, output, y * width * 4, width * 4);
        }
        return Source(output, width, height);
    }

    private static BitmapSource Bar(Raw raw) {
        // Rows 0 to 127 of the decoded data are taken as four 32-row bands, from the last band to
        // the first. They are laid side by side in the left 1024 columns and mirrored into the
        // right 1024.
        byte[] output = new byte[2048 * 32 * 4];
        for (int y = 0; y < 32; y++) {
            for (int x = 0; x < 1024; x++) {
                int source = (((3 - x / 256) * 32 + y) * raw.Width + x % 256) * 4;
                int left = (y * 1024 * 2 + x) * 4;
                int right = (y * 1024 * 2 + 2048 - 1 - x) * 4;
                Buffer.BlockCopy(raw.Data, source, output, left, 4);
                Buffer.BlockCopy(raw.Data, source, output, right, 4);
            }
        }
        return Source(output, 2048, 32);
    }
}
