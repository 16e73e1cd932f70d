// Stand-in for the Unity engine (UnityEngine): Texture2D as a pixel array, ImageConversion (PNG decode/encode, JPEG size and a plain baseline JPEG encoder). Not Unity; plain holder/logic for this program.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    // Pixels are kept as Color32, row 0 at the bottom as in Unity.
    public partial class Texture2D : Texture
    {
        internal Color32[] px;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored: the texture is one pixel array with no
        /// mip levels, while Unity builds a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Reinitialize(width, height, textureFormat); }
        internal void Reinitialize(int width, int height, TextureFormat textureFormat) { this.width = width; this.height = height; format = textureFormat; px = new Color32[width * height]; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = c; }
        public Color GetPixel(int x, int y) => px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) { for (int i = 0; i < px.Length && i < colors.Length; i++) px[i] = colors[i]; }
        public Color[] GetPixels() => Array.ConvertAll(px, c => (Color)c);
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, px, Math.Min(colors.Length, px.Length));
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        /// <summary>
        /// Does nothing here; Unity uploads the changed pixels to the GPU, while in this stub the
        /// pixel array is the only copy.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// Leaves the texture unchanged; Unity copies pixels from the active render target into it.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }

        // Raw data in the texture's format: RGBA32, BGRA32 (4 bytes) or RGB24 (3 bytes) per pixel.
        int Bpp => format == TextureFormat.RGB24 ? 3 : 4;
        internal byte[] Raw()
        {
            int n = Bpp; var b = new byte[px.Length * n];
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i]; int o = i * n;
                switch (format)
                {
                    case TextureFormat.BGRA32: b[o] = c.b; b[o + 1] = c.g; b[o + 2] = c.r; b[o + 3] = c.a; break;
                    case TextureFormat.RGB24: b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; break;
                    default: b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; b[o + 3] = c.a; break;
                }
            }
            return b;
        }
        public void LoadRawTextureData(byte[] data)
        {
            int n = Bpp;
            for (int i = 0; i < px.Length && i * n + n <= data.Length; i++)
            {
                int o = i * n;
                px[i] = format switch
                {
                    TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                };
            }
        }
        public void LoadRawTextureData(IntPtr data, int size) { var b = new byte[size]; Marshal.Copy(data, b, 0, size); LoadRawTextureData(b); }
        /// <summary>
        /// Returns a fresh copy of the raw bytes and ignores mipLevel, so writes to it do not reach
        /// the texture; Unity's array refers to the texture's own data.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(Raw()).ToArray());
    }

    public static partial class ImageConversion
    {
        // PNG: size and pixels; JPEG: size only (pixels left mid grey).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored here; in Unity it makes the texture unreadable from
            // script after loading.
            if (data == null || data.Length < 8) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                var p = DecodePng(data, out int w, out int h);
                if (p == null) return false;
                // A PNG is loaded as RGBA32 here; Unity loads it as ARGB32.
                tex.Reinitialize(w, h, TextureFormat.RGBA32); tex.px = p;
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int o = 2; o + 9 < data.Length;)
                {
                    if (data[o] != 0xFF) { o++; continue; }
                    int m = data[o + 1];
                    if (m == 0xFF || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { o++; continue; }
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        tex.Reinitialize(data[o + 7] << 8 | data[o + 8], data[o + 5] << 8 | data[o + 6], TextureFormat.RGB24);
                        Array.Fill(tex.px, new Color32(128, 128, 128, 255));
                        return true;
                    }
                    o += 2 + (data[o + 2] << 8 | data[o + 3]);
                }
            }
            // On failure the texture is left as it was; Unity replaces it with a small placeholder
            // image while also returning false.
            return false;
        }

        public static byte[] EncodeToPNG(this Texture2D tex) => EncodePng(tex.px, tex.width, tex.height, tex.format != TextureFormat.RGB24);
        /// <summary>
        /// The format and rowBytes arguments are ignored: the bytes are always read as four 8-bit
        /// channels per pixel with tightly packed rows, while Unity honours the given
        /// GraphicsFormat and row pitch.
        /// </summary>
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            var p = new Color32[width * height];   // R8G8B8A8 rows, bottom first
            for (int i = 0; i < p.Length && i * 4 + 3 < array.Length; i++) p[i] = new Color32(array[i * 4], array[i * 4 + 1], array[i * 4 + 2], array[i * 4 + 3]);
            return EncodePng(p, (int)width, (int)height, true);
        }

        static int BE(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];

        // Non-interlaced PNG of any colour type, bit depth 1..16; an interlaced one keeps its size, pixels left blank.
        static Color32[] DecodePng(byte[] d, out int w, out int h)
        {
            w = h = 0; int depth = 8, type = 6, inter = 0; byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= d.Length;)
            {
                int len = BE(d, pos), o = pos + 8;
                string t = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                if (o + len > d.Length) break;
                if (t == "IHDR") { w = BE(d, o); h = BE(d, o + 4); depth = d[o + 8]; type = d[o + 9]; inter = d[o + 12]; }
                else if (t == "PLTE") pal = d.AsSpan(o, len).ToArray();
                else if (t == "tRNS") trns = d.AsSpan(o, len).ToArray();
                else if (t == "IDAT") idat.Write(d, o, len);
                else if (t == "IEND") break;
                pos = o + len + 4;
            }
            if (w <= 0 || h <= 0) return null;
            var px = new Color32[w * h];
            if (inter != 0) return px;
            int ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 }, bits = ch * depth, stride = (w * bits + 7) / 8, unit = Math.Max(1, bits / 8);
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            var r = raw.ToArray();
            var prev = new byte[stride]; var row = new byte[stride];
            int max = (1 << Math.Min(depth, 8)) - 1;
            for (int y = 0; y < h && (y + 1) * (stride + 1) <= r.Length; y++)
            {
                int f = r[y * (stride + 1)];
                Array.Copy(r, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= unit ? row[i - unit] : 0, b = prev[i], c = i >= unit ? prev[i - unit] : 0;
                    row[i] = (byte)(row[i] + f switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 });
                }
                for (int x = 0; x < w; x++)
                {
                    int S(int k)
                    {
                        if (depth == 8) return row[x * ch + k];
                        if (depth == 16) return row[(x * ch + k) * 2];
                        int bit = x * depth;
                        return row[bit / 8] >> (8 - depth - bit % 8) & max;
                    }
                    Color32 c32;
                    switch (type)
                    {
                        case 0: { int g = type == 0 && depth < 8 ? S(0) * 255 / max : S(0); c32 = new Color32((byte)g, (byte)g, (byte)g, 255); break; }
                        case 2: c32 = new Color32((byte)S(0), (byte)S(1), (byte)S(2), 255); break;
                        case 3: { int i = S(0); c32 = pal != null && i * 3 + 2 < pal.Length ? new Color32(pal[i * 3], pal[i * 3 + 1], pal[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255) : default; break; }
                        case 4: c32 = new Color32((byte)S(0), (byte)S(0), (byte)S(0), (byte)S(1)); break;
                        default: c32 = new Color32((byte)S(0), (byte)S(1), (byte)S(2), (byte)S(3)); break;
                    }
                    px[(h - 1 - y) * w + x] = c32;
                }
                (prev, row) = (row, prev);
            }
            return px;
        }
        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }

        static byte[] EncodePng(Color32[] px, int w, int h, bool alpha)
        {
            int n = alpha ? 4 : 3;
            var raw = new byte[h * (w * n + 1)];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px[(h - 1 - y) * w + x]; int o = y * (w * n + 1) + 1 + x * n;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; if (alpha) raw[o + 3] = c.a;
                }
            var zs = new MemoryStream();
            using (var z = new ZLibStream(zs, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Chunk(ms, "IHDR", new byte[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w, (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h, 8, (byte)(alpha ? 6 : 2), 0, 0, 0 });
            Chunk(ms, "IDAT", zs.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[data.Length + 4];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, b, 0);
            data.CopyTo(b, 4);
            uint c = 0xFFFFFFFF;
            foreach (var x in b) { c ^= x; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
            c = ~c;
            int n = data.Length;
            s.Write(new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n });
            s.Write(b);
            s.Write(new[] { (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c });
        }

        // Baseline JPEG, YCbCr 4:4:4, quantisation from the JPEG standard's example tables scaled by quality;
        // one fixed-length Huffman table each for DC (4-bit codes) and AC (8-bit codes).
        static readonly byte[] Zig = { 0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5, 12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28, 35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51, 58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };
        static readonly byte[] QL = { 16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55, 14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62, 18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92, 49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99 };
        static readonly byte[] QC = { 17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99, 24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99 };
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            int w = tex.width, h = tex.height, sc = quality < 50 ? 5000 / Math.Max(1, quality) : 200 - Math.Clamp(quality, 1, 100) * 2;
            var q = new byte[2][];
            for (int t = 0; t < 2; t++) { q[t] = new byte[64]; for (int i = 0; i < 64; i++) q[t][i] = (byte)Math.Clamp(((t == 0 ? QL : QC)[i] * sc + 50) / 100, 1, 255); }
            var acSym = new byte[162]; var acIdx = new int[256]; acSym[0] = 0x00; acSym[1] = 0xF0;
            for (int run = 0, k = 2; run < 16; run++) for (int s = 1; s <= 10; s++, k++) acSym[k] = (byte)(run << 4 | s);
            for (int i = 0; i < 162; i++) acIdx[acSym[i]] = i;
            var o = new MemoryStream();
            void W(params byte[] b) => o.Write(b);
            void Seg(int m, byte[] body) { W(0xFF, (byte)m, (byte)((body.Length + 2) >> 8), (byte)(body.Length + 2)); W(body); }
            W(0xFF, 0xD8);
            Seg(0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            var dqt = new byte[130];
            for (int t = 0; t < 2; t++) { dqt[t * 65] = (byte)t; for (int i = 0; i < 64; i++) dqt[t * 65 + 1 + i] = q[t][Zig[i]]; }
            Seg(0xDB, dqt);
            Seg(0xC0, new byte[] { 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 3, 1, 0x11, 0, 2, 0x11, 1, 3, 0x11, 1 });
            var dht = new MemoryStream();
            dht.WriteByte(0x00); for (int i = 0; i < 16; i++) dht.WriteByte((byte)(i == 3 ? 12 : 0)); for (int i = 0; i < 12; i++) dht.WriteByte((byte)i);
            dht.WriteByte(0x10); for (int i = 0; i < 16; i++) dht.WriteByte((byte)(i == 7 ? 162 : 0)); dht.Write(acSym);
            Seg(0xC4, dht.ToArray());
            Seg(0xDA, new byte[] { 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });
            int acc = 0, nb = 0;
            void Bits(int v, int n) { for (int i = n - 1; i >= 0; i--) { acc = acc << 1 | (v >> i & 1); if (++nb == 8) { o.WriteByte((byte)acc); if (acc == 0xFF) o.WriteByte(0); acc = nb = 0; } } }
            int Size(int v) { v = Math.Abs(v); int s = 0; while (v > 0) { s++; v >>= 1; } return s; }
            void Val(int v, int s) { if (s > 0) Bits(v < 0 ? v + (1 << s) - 1 : v, s); }
            var cos = new double[8, 8];
            for (int x = 0; x < 8; x++) for (int u = 0; u < 8; u++) cos[x, u] = Math.Cos((2 * x + 1) * u * Math.PI / 16) * (u == 0 ? Math.Sqrt(0.5) : 1);
            var pred = new int[3]; var blk = new double[3][]; var tmp = new double[64];
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int c = 0; c < 3; c++) blk[c] = new double[64];
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                        {
                            var p = tex.px[(h - 1 - Math.Min(by + y, h - 1)) * w + Math.Min(bx + x, w - 1)];
                            blk[0][y * 8 + x] = 0.299 * p.r + 0.587 * p.g + 0.114 * p.b - 128;
                            blk[1][y * 8 + x] = -0.168736 * p.r - 0.331264 * p.g + 0.5 * p.b;
                            blk[2][y * 8 + x] = 0.5 * p.r - 0.418688 * p.g - 0.081312 * p.b;
                        }
                    for (int c = 0; c < 3; c++)
                    {
                        var f = blk[c];
                        for (int y = 0; y < 8; y++) for (int u = 0; u < 8; u++) { double s = 0; for (int x = 0; x < 8; x++) s += f[y * 8 + x] * cos[x, u]; tmp[y * 8 + u] = s / 2; }
                        for (int v = 0; v < 8; v++) for (int u = 0; u < 8; u++) { double s = 0; for (int y = 0; y < 8; y++) s += tmp[y * 8 + u] * cos[y, v]; f[v * 8 + u] = s / 2; }
                        var qt = q[c == 0 ? 0 : 1];
                        int dc = (int)Math.Round(f[0] / qt[0]), diff = dc - pred[c]; pred[c] = dc;
                        int ds = Size(diff); Bits(ds, 4); Val(diff, ds);
                        int zeros = 0;
                        for (int i = 1; i < 64; i++)
                        {
                            int z = Zig[i], a = (int)Math.Round(f[z] / qt[z]);
                            if (a == 0) { zeros++; continue; }
                            while (zeros > 15) { Bits(acIdx[0xF0], 8); zeros -= 16; }
                            int s = Size(a); Bits(acIdx[zeros << 4 | s], 8); Val(a, s); zeros = 0;
                        }
                        if (zeros > 0) Bits(acIdx[0x00], 8);
                    }
                }
            if (nb > 0) Bits((1 << (8 - nb)) - 1, 8 - nb);
            W(0xFF, 0xD9);
            return o.ToArray();
        }
    }
}
