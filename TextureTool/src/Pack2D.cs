using System;
using System.Collections.Generic;
using System.IO;

/// <summary>The textures of one header bank and its pixel bank (a .2DV/.2DP pair or a model).</summary>
public class Pack2D
{
    public string Name;       // base name: "X" for X.2DV, or the model stem
    public byte[] Vir;        // header bank, the same array as MdlFile.Vir
    public byte[] Pix;        // unpacked pixel bank, the same array as MdlFile.Pix
    public List<Tex2D> Textures = new List<Tex2D>();

    public static Pack2D Load(string name, byte[] vir, byte[] pix) => MdlFile.Load(name, vir, pix).Textures();

    /// <summary>The top level as RGBA8, Width*Height*4, rows top-down.</summary>
    public byte[] Decode(Tex2D t)
    {
        byte[] rgba = new byte[t.Width * t.Height * 4];
        Blocks(t, (at, x0, y0, n) =>
        {
            byte[] px = DecodeBlock(t.Format, Read(t, at));
            // Texels past the right and bottom edges are dropped.
            for (int y = 0; y < n && y0 + y < t.Height; y++)
                for (int x = 0; x < n && x0 + x < t.Width; x++)
                    Array.Copy(px, (y * n + x) * 4, rgba, ((y0 + y) * t.Width + x0 + x) * 4, 4);
        });
        return rgba;
    }

    /// <summary>
    /// Writes the top level back into Pix in place. A block whose visible texels already decode to
    /// the input keeps its bytes, so Encode(t, Decode(t)) changes nothing.
    /// </summary>
    public void Encode(Tex2D t, byte[] rgba)
    {
        Blocks(t, (at, x0, y0, n) =>
        {
            byte[] px = new byte[n * n * 4], cur = DecodeBlock(t.Format, Read(t, at));
            bool same = true;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Texels past the edges repeat the last column and row.
                    int i = (y * n + x) * 4, sx = Math.Min(x0 + x, t.Width - 1), sy = Math.Min(y0 + y, t.Height - 1);
                    Array.Copy(rgba, (sy * t.Width + sx) * 4, px, i, 4);
                    // The same rule as Build: alpha equal, and RGB equal unless alpha is 0. CTX1
                    // derives blue, so only red and green count.
                    if (x0 + x < t.Width && y0 + y < t.Height && (t.Format == 60 ? cur[i] != px[i] || cur[i + 1] != px[i + 1]
                        : cur[i + 3] != px[i + 3] || cur[i + 3] != 0 && (cur[i] != px[i] || cur[i + 1] != px[i + 1] || cur[i + 2] != px[i + 2]))) same = false;
                }
            if (same) return;
            byte[] b = EncodeBlock(t.Format, px);
            Swap(b, t.Endian);
            b.CopyTo(Pix, at);
        });
    }

    /// <summary>
    /// Puts an edited PNG into the texture. A PNG of another size is scaled to the texture's size
    /// first. The mip levels are not rebuilt, so the highest mip level is cleared as PaintTexture does.
    /// </summary>
    public void Replace(Tex2D t, byte[] rgba, int w, int h)
    {
        if (w != t.Width || h != t.Height)
        {
            Console.WriteLine("   " + t.Name + ": " + w + "x" + h + " -> " + t.Width + "x" + t.Height);
            rgba = Scale(rgba, w, h, t.Width, t.Height);
        }
        Encode(t, rgba);
        if (t.MaxMip > 0) { t.F4 &= 0xFFFFFC3Fu; Be.Put32(Vir, t.HeaderOffset + 28 + 16, t.F4); }
    }

    // Calls f(byte address, first texel x, first texel y, block side) for every block of the top level.
    void Blocks(Tex2D t, Action<int, int, int, int> f)
    {
        if (!t.Supported) throw new NotSupportedException("formato " + t.FormatName + " nao suportado");
        int n = t.Format == 6 ? 1 : 4, bpb = Bpb(t.Format), L = bpb == 4 ? 2 : bpb == 8 ? 3 : 4;
        int bw = (t.Width + n - 1) / n, bh = (t.Height + n - 1) / n, xo, yo;
        // The pitch counts texels; 0 means the width.
        int pitch = Math.Max((t.Pitch + n - 1) / n, bw);
        // A small texture sits inside the packed mip tail.
        t.TailOffset(out xo, out yo);
        for (int by = 0; by < bh; by++)
            for (int bx = 0; bx < bw; bx++)
            {
                int X = bx + xo, Y = by + yo;
                int at = t.DataOffset + (t.Tiled ? Tiled2D(X, Y, (pitch + 31) & ~31, L) : Y * pitch + X) * bpb;
                if (at < t.DataOffset || at + bpb > t.DataOffset + t.DataSize || at + bpb > Pix.Length)
                    throw new InvalidDataException("textura " + t.Name + ": bloco fora dos dados");
                f(at, bx * n, by * n, n);
            }
    }

    // The console's 2D tiling (tiles of 32x32 blocks); x, y and pitch in blocks, result in blocks.
    static int Tiled2D(int x, int y, int alignedPitch, int L)
    {
        int macro = ((x >> 5) + (y >> 5) * (alignedPitch >> 5)) << (L + 7);
        int micro = ((x & 7) + ((y & 6) << 2)) << L;
        int off = macro + ((micro & ~15) << 1) + (micro & 15) + ((y & 8) << (3 + L)) + ((y & 1) << 4);
        return (((off & ~511) << 3) + ((off & 448) << 2) + (off & 63)
            + ((y & 16) << 7) + (((((y & 8) >> 2) + (x >> 3)) & 3) << 6)) >> L;
    }

    static int Bpb(int fmt) { return fmt == 6 ? 4 : fmt == 18 || fmt == 60 ? 8 : 16; }

    // One block's bytes with the endian swap undone.
    byte[] Read(Tex2D t, int at)
    {
        byte[] b = new byte[Bpb(t.Format)];
        Array.Copy(Pix, at, b, 0, b.Length);
        Swap(b, t.Endian);
        return b;
    }

    // Endian modes 1 = 8in16, 2 = 8in32, 3 = 16in32; each is its own inverse.
    static readonly int[][] Order = { new[] { 0, 1, 2, 3 }, new[] { 1, 0, 3, 2 }, new[] { 3, 2, 1, 0 }, new[] { 2, 3, 0, 1 } };
    static void Swap(byte[] b, int mode)
    {
        for (int i = 0; i < b.Length; i += 4)
        {
            byte[] w = { b[i], b[i + 1], b[i + 2], b[i + 3] };
            for (int k = 0; k < 4; k++) b[i + k] = w[Order[mode][k]];
        }
    }

    // Block bytes (little-endian after the swap) to its texels as RGBA, texel i = 4y + x.
    static byte[] DecodeBlock(int fmt, byte[] b)
    {
        if (fmt == 6) return new[] { b[2], b[1], b[0], b[3] };   // u32 A R G B
        byte[] px = new byte[64];
        if (fmt == 60)
        {
            // Two-channel normal map: endpoints R0<<8|G0 and R1<<8|G1; blue is rebuilt from x and y.
            byte[] pal = Ctx1Palette(b);
            for (int i = 0; i < 16; i++)
            {
                int k = b[4 + i / 4] >> (i % 4 * 2) & 3;
                double nx = pal[k * 4] / 127.5 - 1, ny = pal[k * 4 + 1] / 127.5 - 1;
                px[i * 4] = pal[k * 4]; px[i * 4 + 1] = pal[k * 4 + 1];
                px[i * 4 + 2] = (byte)(127.5 * (1 + Math.Sqrt(Math.Max(0, 1 - nx * nx - ny * ny))) + 0.5); px[i * 4 + 3] = 255;
            }
            return px;
        }
        int c = fmt == 18 ? 0 : 8;
        byte[] cp = ColorPalette(b[c] | b[c + 1] << 8, b[c + 2] | b[c + 3] << 8, fmt != 18);
        for (int i = 0; i < 16; i++) Array.Copy(cp, (b[c + 4 + i / 4] >> (i % 4 * 2) & 3) * 4, px, i * 4, 4);
        if (fmt == 19) for (int i = 0; i < 16; i++) px[i * 4 + 3] = (byte)((b[i / 2] >> (i % 2 * 4) & 15) * 17);
        if (fmt == 20)
        {
            byte[] ap = AlphaPalette(b[0], b[1]);
            long v = 0;
            for (int k = 7; k >= 2; k--) v = v << 8 | b[k];   // 3-bit indices, 48 bits little-endian
            for (int i = 0; i < 16; i++) px[i * 4 + 3] = ap[v >> (3 * i) & 7];
        }
        return px;
    }

    // RGB565 endpoints to 4 RGBA entries. Three-colour mode (DXT1 with c0 <= c1) ends in transparent black.
    static byte[] ColorPalette(int c0, int c1, bool four)
    {
        four |= c0 > c1;
        byte[] p = new byte[16];
        for (int k = 0; k < 2; k++)
        {
            int c = k == 0 ? c0 : c1, r = c >> 11 & 31, g = c >> 5 & 63, bl = c & 31;
            p[k * 4] = (byte)(r << 3 | r >> 2); p[k * 4 + 1] = (byte)(g << 2 | g >> 4); p[k * 4 + 2] = (byte)(bl << 3 | bl >> 2); p[k * 4 + 3] = 255;
        }
        for (int j = 0; j < 3; j++)
        {
            p[8 + j] = (byte)(four ? (2 * p[j] + p[4 + j]) / 3 : (p[j] + p[4 + j]) / 2);
            p[12 + j] = (byte)(four ? (p[j] + 2 * p[4 + j]) / 3 : 0);
        }
        p[11] = 255; p[15] = (byte)(four ? 255 : 0);
        return p;
    }

    static byte[] Ctx1Palette(byte[] b)
    {
        byte[] p = new byte[16];
        for (int j = 0; j < 2; j++)
        {
            int e0 = b[1 - j], e1 = b[3 - j];   // red is the high byte of each endpoint
            p[j] = (byte)e0; p[4 + j] = (byte)e1; p[8 + j] = (byte)((2 * e0 + e1) / 3); p[12 + j] = (byte)((e0 + 2 * e1) / 3);
        }
        return p;
    }

    static byte[] AlphaPalette(int a0, int a1)
    {
        byte[] p = new byte[8];
        p[0] = (byte)a0; p[1] = (byte)a1;
        if (a0 > a1) for (int k = 1; k < 7; k++) p[k + 1] = (byte)(((7 - k) * a0 + k * a1) / 7);
        else { for (int k = 1; k < 5; k++) p[k + 1] = (byte)(((5 - k) * a0 + k * a1) / 5); p[7] = 255; }
        return p;
    }

    // Texels (RGBA, 16 or 1) to block bytes, little-endian, before the swap.
    static byte[] EncodeBlock(int fmt, byte[] px)
    {
        if (fmt == 6) return new[] { px[2], px[1], px[0], px[3] };
        byte[] b = new byte[Bpb(fmt)];
        if (fmt == 60)
        {
            int e0, e1;
            Farthest(px, 2, i => true, out e0, out e1);
            b[0] = px[e0 * 4 + 1]; b[1] = px[e0 * 4]; b[2] = px[e1 * 4 + 1]; b[3] = px[e1 * 4];
            Indices(px, Ctx1Palette(b), 4, 2, i => false, b, 4);
            return b;
        }
        int c = fmt == 18 ? 0 : 8;
        // DXT1 with a see-through texel uses three-colour mode (c0 <= c1), index 3 for the see-through ones.
        bool three = false;
        for (int i = 0; i < 16; i++) three |= fmt == 18 && px[i * 4 + 3] < 128;
        int a, z;
        Farthest(px, 3, i => !three || px[i * 4 + 3] >= 128, out a, out z);
        int c0 = a < 0 ? 0 : To565(px, a), c1 = a < 0 ? 0 : To565(px, z);
        if (three ? c0 > c1 : c0 < c1) { int s = c0; c0 = c1; c1 = s; }
        b[c] = (byte)c0; b[c + 1] = (byte)(c0 >> 8); b[c + 2] = (byte)c1; b[c + 3] = (byte)(c1 >> 8);
        // Equal endpoints decode as three-colour in DXT1, so index 3 is left out then.
        Indices(px, ColorPalette(c0, c1, fmt != 18), three || c0 == c1 ? 3 : 4, 3, i => three && px[i * 4 + 3] < 128, b, c + 4);
        if (fmt == 19) for (int i = 0; i < 16; i++) b[i / 2] |= (byte)((px[i * 4 + 3] + 8) / 17 << (i % 2 * 4));
        if (fmt == 20)
        {
            int hi = 0, lo = 255;
            for (int i = 0; i < 16; i++) { hi = Math.Max(hi, px[i * 4 + 3]); lo = Math.Min(lo, px[i * 4 + 3]); }
            b[0] = (byte)hi; b[1] = (byte)lo;
            byte[] ap = AlphaPalette(hi, lo);
            long v = 0;
            for (int i = 0; i < 16 && hi > lo; i++)
            {
                int best = 0;
                for (int k = 1; k < 8; k++) if (Math.Abs(ap[k] - px[i * 4 + 3]) < Math.Abs(ap[best] - px[i * 4 + 3])) best = k;
                v |= (long)best << (3 * i);
            }
            for (int k = 0; k < 6; k++) b[2 + k] = (byte)(v >> (8 * k));
        }
        return b;
    }

    static int To565(byte[] px, int i) { return (px[i * 4] * 31 + 127) / 255 << 11 | (px[i * 4 + 1] * 63 + 127) / 255 << 5 | (px[i * 4 + 2] * 31 + 127) / 255; }

    static int Dist(byte[] p, int i, byte[] q, int j, int ch)
    {
        int d = 0;
        for (int c = 0; c < ch; c++) d += (p[i * 4 + c] - q[j * 4 + c]) * (p[i * 4 + c] - q[j * 4 + c]);
        return d;
    }

    // The two texels farthest apart over the first ch channels, among those `use` accepts; -1 if none.
    static void Farthest(byte[] px, int ch, Func<int, bool> use, out int a, out int b)
    {
        a = b = -1;
        int best = -1;
        for (int i = 0; i < 16; i++)
            for (int j = i; j < 16; j++)
                if (use(i) && use(j) && Dist(px, i, px, j, ch) > best) { best = Dist(px, i, px, j, ch); a = i; b = j; }
    }

    // The nearest of the first n palette entries per texel, 2 bits each at b[at..at+3]; `clear` texels take index 3.
    static void Indices(byte[] px, byte[] pal, int n, int ch, Func<int, bool> clear, byte[] b, int at)
    {
        for (int i = 0; i < 16; i++)
        {
            int best = 0;
            for (int k = 1; k < n; k++) if (Dist(pal, k, px, i, ch) < Dist(pal, best, px, i, ch)) best = k;
            b[at + i / 4] |= (byte)((clear(i) ? 3 : best) << (i % 4 * 2));
        }
    }

    // Area average over the source rectangle each output texel covers, colour weighted by alpha.
    static byte[] Scale(byte[] s, int sw, int sh, int dw, int dh)
    {
        byte[] d = new byte[dw * dh * 4];
        for (int y = 0; y < dh; y++)
            for (int x = 0; x < dw; x++)
            {
                double y0 = (double)y * sh / dh, y1 = (double)(y + 1) * sh / dh, x0 = (double)x * sw / dw, x1 = (double)(x + 1) * sw / dw;
                double r = 0, g = 0, bl = 0, a = 0, area = 0;
                for (int sy = (int)y0; sy < y1; sy++)
                    for (int sx = (int)x0; sx < x1; sx++)
                    {
                        double k = (Math.Min(sy + 1, y1) - Math.Max(sy, y0)) * (Math.Min(sx + 1, x1) - Math.Max(sx, x0));
                        int o = (sy * sw + sx) * 4;
                        r += k * s[o + 3] * s[o]; g += k * s[o + 3] * s[o + 1]; bl += k * s[o + 3] * s[o + 2]; a += k * s[o + 3]; area += k;
                    }
                int p = (y * dw + x) * 4;
                if (a > 0) { d[p] = (byte)(r / a + 0.5); d[p + 1] = (byte)(g / a + 0.5); d[p + 2] = (byte)(bl / a + 0.5); }
                d[p + 3] = (byte)(a / area + 0.5);
            }
        return d;
    }
}

public class PackRef { public string Dir, VName, PName; public Pack2D Pack; }
