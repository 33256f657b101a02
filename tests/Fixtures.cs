using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// Small synthetic game files, laid out the way the project's parsers read them. Big-endian unless
// noted; ParserTests checks each builder against the real parser.
static class Fixtures
{
    static int Al(int n, int a) { return (n + a - 1) / a * a; }
    internal static void P16(byte[] d, int o, int v) { d[o] = (byte)(v >> 8); d[o + 1] = (byte)v; }
    internal static void P32(byte[] d, int o, long v) { Be.Put32(d, o, (uint)v); }
    internal static void PF(byte[] d, int o, float f) { Be.Put32(d, o, Bits(f)); }
    static void PS(byte[] d, int o, string s) { Encoding.ASCII.GetBytes(s).CopyTo(d, o); }
    static void Le(byte[] d, int o, int v) { BitConverter.GetBytes(v).CopyTo(d, o); }
    static uint Bits(float f) { return BitConverter.ToUInt32(BitConverter.GetBytes(f), 0); }
    static void A16(List<byte> o, int v) { o.Add((byte)(v >> 8)); o.Add((byte)v); }
    static void A32(List<byte> o, long v) { A16(o, (int)(v >> 16)); A16(o, (int)v); }
    internal static byte[] W(params uint[] words) { var o = new List<byte>(); foreach (uint w in words) A32(o, w); return o.ToArray(); }
    static byte[] Cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "tt" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // ---- CPK ----

    // Header table (constant TocOffset) and a TOC whose DirName, FileName, FileSize, ExtractSize and
    // FileOffset are all per row (u32), so every entry gets SizeAt/ExtractAt/OffsetAt. Data follows
    // the TOC, 16-aligned. Pass Crilayla(x) as the data to store x packed (ExtractSize = x.Length).
    public static byte[] Cpk(bool encryptToc, params (string dir, string name, byte[] data)[] files)
    {
        Func<int, byte[]> head = toc => Chunk("CPK ", Utf(new[] { "TocOffset" }, new byte[] { 0x35 }, new[] { new object[] { toc } }), false);
        Func<int[], byte[]> tocChunk = at => Chunk("TOC ", Utf(new[] { "DirName", "FileName", "FileSize", "ExtractSize", "FileOffset" },
            new byte[] { 0x5A, 0x5A, 0x55, 0x55, 0x55 },
            files.Select((f, i) => new object[] { f.dir, f.name, f.data.Length, Extracted(f.data), at[i] }).ToArray()), encryptToc);
        int tocAt = Al(head(0).Length, 16);
        var offs = new int[files.Length];
        // FileOffset counts from the TOC (no ContentOffset column).
        int p = Al(tocChunk(offs).Length, 16);
        for (int i = 0; i < files.Length; i++) { offs[i] = p; p = Al(p + files[i].data.Length, 16); }
        var o = new byte[tocAt + p];
        head(tocAt).CopyTo(o, 0);
        tocChunk(offs).CopyTo(o, tocAt);
        for (int i = 0; i < files.Length; i++) files[i].data.CopyTo(o, tocAt + offs[i]);
        return o;
    }

    static int Extracted(byte[] d)
    {
        return d.Length >= 16 && Encoding.ASCII.GetString(d, 0, 8) == "CRILAYLA" ? BitConverter.ToInt32(d, 8) + 0x100 : d.Length;
    }

    // 16-byte chunk header (tag, int64 LE table size at +8), then the table, XOR-ed with Cpk.Key if asked.
    static byte[] Chunk(string tag, byte[] t, bool encrypt)
    {
        uint key = 25951;
        if (encrypt) for (int i = 0; i < t.Length; i++) { t[i] ^= (byte)key; key *= 16661; }
        var c = new byte[16 + t.Length];
        PS(c, 0, tag);
        BitConverter.GetBytes((long)t.Length).CopyTo(c, 8);
        t.CopyTo(c, 16);
        return c;
    }

    // @UTF table: type 0x3X = constant (value taken from the first row), 0x5X = per row. Every value
    // is 4 bytes (u32 or string offset); the strings come after the rows.
    static byte[] Utf(string[] cols, byte[] types, object[][] rows)
    {
        var strs = new List<byte>(Encoding.ASCII.GetBytes("<NULL>\0"));
        Func<object, long> val = v =>
        {
            if (!(v is string)) return Convert.ToInt64(v);
            int at = strs.Count; strs.AddRange(Encoding.ASCII.GetBytes((string)v + "\0")); return at;
        };
        var sch = new List<byte>(); var body = new List<byte>(); int perRow = 0;
        for (int c = 0; c < cols.Length; c++)
        {
            sch.Add(types[c]); A32(sch, val(cols[c]));
            if ((types[c] & 0xF0) == 0x30) A32(sch, val(rows[0][c])); else perRow++;
        }
        foreach (var r in rows) for (int c = 0; c < cols.Length; c++) if ((types[c] & 0xF0) == 0x50) A32(body, val(r[c]));
        int rowsAt = 32 + sch.Count, strAt = rowsAt + body.Count;
        var t = new byte[Al(strAt + strs.Count, 8)];
        PS(t, 0, "@UTF"); P32(t, 4, t.Length - 8); P32(t, 8, rowsAt - 8); P32(t, 12, strAt - 8); P32(t, 16, t.Length - 8);
        P16(t, 24, cols.Length); P16(t, 26, perRow * 4); P32(t, 28, rows.Length);
        sch.CopyTo(t, 32); body.CopyTo(t, rowsAt); strs.CopyTo(t, strAt);
        return t;
    }

    // CRILAYLA with literals only (data >= 0x100 bytes): the first 0x100 bytes go raw after the
    // stream; the rest, last byte first, as bit 0 + 8 bits, MSB-first, read back from the stream's end.
    public static byte[] Crilayla(byte[] data)
    {
        int n = data.Length - 0x100, len = (9 * n + 7) / 8, bit = 0;
        var o = new byte[0x10 + len + 0x100];
        PS(o, 0, "CRILAYLA"); Le(o, 8, n); Le(o, 12, len);
        Array.Copy(data, 0, o, 0x10 + len, 0x100);
        for (int i = n - 1; i >= 0; i--)
            for (int b = 8; b >= 0; b--, bit++)
                if (b < 8 && (data[0x100 + i] >> b & 1) != 0) o[0x10 + len - 1 - bit / 8] |= (byte)(0x80 >> bit % 8);
        return o;
    }

    // Disc image: volume descriptor at 0x10000 (LE root sector 0, size 0x800), root directory with
    // "media" (sector 1) holding "layer1.cpk" at sector 0x21, just past the descriptor.
    public static byte[] Iso(byte[] cpk)
    {
        var o = new byte[0x10800 + cpk.Length];
        PS(o, 0x10000, "MICROSOFT*XBOX*MEDIA"); Le(o, 0x10018, 0x800);
        DirEntry(o, 0, 1, 0x800, 0x10, "media");
        DirEntry(o, 0x800, 0x21, cpk.Length, 0x20, "layer1.cpk");
        cpk.CopyTo(o, 0x10800);
        return o;
    }

    static void DirEntry(byte[] o, int at, int sector, int size, byte attr, string name)
    {
        Le(o, at + 4, sector); Le(o, at + 8, size); o[at + 12] = attr; o[at + 13] = (byte)name.Length; PS(o, at + 14, name);
    }

    // ---- KPKy: Program's own writer, null = empty slot ----

    public static byte[] Kpk(params byte[][] items) { return Program.Kpk(items); }

    // ---- CJF skeleton and CMF motion ----

    // CJF: 80-byte header, names (36-byte records, name at +4), bone lengths, parents (u16, 0xFFFF root),
    // rest world and inverse 4x4 (row vectors, translation at [12..14], world = local x parent world),
    // locals (quaternion xyzw, translation, scale 1). t: local translations; q: rotations (identity if
    // null). Joints may come in any order (no parent cycles).
    public static byte[] Cjf(string[] names, int[] parents, float[][] t, float[][] q = null)
    {
        int n = names.Length, nm = 80, bl = nm + 36 * n, pa = bl + 4 * n, rw = Al(pa + 2 * n, 16), iv = rw + 64 * n, lo = iv + 64 * n;
        var c = new byte[lo + 48 * n];
        PS(c, 0, "CJF"); P32(c, 36, n); P32(c, 44, nm); P32(c, 48, bl); P32(c, 52, pa); P32(c, 56, rw); P32(c, 60, iv); P32(c, 64, lo);
        var world = new float[n][];
        Func<int, float[]> rotOf = j => q != null ? q[j] : new float[] { 0, 0, 0, 1 };
        float[] World(int j) { return world[j] ?? (world[j] = parents[j] < 0 ? Mat(rotOf(j), t[j]) : Mul(Mat(rotOf(j), t[j]), World(parents[j]))); }
        for (int j = 0; j < n; j++)
        {
            float[] r = rotOf(j), inv = Inv(World(j));
            PS(c, nm + 36 * j + 4, names[j]);
            PF(c, bl + 4 * j, (float)Math.Sqrt(t[j][0] * t[j][0] + t[j][1] * t[j][1] + t[j][2] * t[j][2]));
            P16(c, pa + 2 * j, parents[j]);
            for (int k = 0; k < 16; k++) { PF(c, rw + 64 * j + 4 * k, world[j][k]); PF(c, iv + 64 * j + 4 * k, inv[k]); }
            for (int k = 0; k < 4; k++) PF(c, lo + 48 * j + 4 * k, r[k]);
            for (int k = 0; k < 3; k++) { PF(c, lo + 48 * j + 16 + 4 * k, t[j][k]); PF(c, lo + 48 * j + 32 + 4 * k, 1); }
        }
        return c;
    }

    // Row-vector matrix of quaternion q (xyzw) and translation t.
    static float[] Mat(float[] q, float[] t)
    {
        float x = q[0], y = q[1], z = q[2], w = q[3];
        return new[] { 1 - 2 * (y * y + z * z), 2 * (x * y + z * w), 2 * (x * z - y * w), 0,
            2 * (x * y - z * w), 1 - 2 * (x * x + z * z), 2 * (y * z + x * w), 0,
            2 * (x * z + y * w), 2 * (y * z - x * w), 1 - 2 * (x * x + y * y), 0, t[0], t[1], t[2], 1 };
    }

    static float[] Mul(float[] a, float[] b)
    {
        var r = new float[16];
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
        return r;
    }

    // Inverse of a rotation + translation: transposed rotation, translation -t x R^T.
    static float[] Inv(float[] m)
    {
        var r = new float[16];
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) r[i * 4 + j] = m[j * 4 + i];
        for (int j = 0; j < 3; j++) r[12 + j] = -(m[12] * m[j * 4] + m[13] * m[j * 4 + 1] + m[14] * m[j * 4 + 2]);
        r[15] = 1;
        return r;
    }

    // CMF: 160-byte header (frames at 4, joints at 6, name at 12), then the rotation table and tracks,
    // then the position table and tracks; entries are offsets from the table start, 0 = no track.
    // Rotations are stored as 4 x s16/32767, positions as 3 x f32; a null dictionary = no table.
    public static byte[] Cmf(string name, int frames, int joints, Dictionary<int, Motion.Track> rot, Dictionary<int, Motion.Track> pos)
    {
        var o = new List<byte>(new byte[160]);
        int rt = Tracks(o, joints, rot, 4), pt = Tracks(o, joints, pos, 3);
        var d = o.ToArray();
        PS(d, 0, "CMF"); P16(d, 4, frames); P16(d, 6, joints); PS(d, 12, name); P32(d, 148, rt); P32(d, 152, pt);
        return d;
    }

    static int Tracks(List<byte> o, int joints, Dictionary<int, Motion.Track> tracks, int width)
    {
        if (tracks == null) return 0;
        int table = o.Count;
        o.AddRange(new byte[4 * joints]);
        foreach (var kv in tracks)
        {
            int rel = o.Count - table;
            for (int k = 0; k < 4; k++) o[table + 4 * kv.Key + k] = (byte)(rel >> (24 - 8 * k));
            A16(o, kv.Value.Keys.Length);
            foreach (int key in kv.Value.Keys) A16(o, key);
            while (o.Count % 4 != 0) o.Add(0);
            foreach (float[] v in kv.Value.Vals)
                for (int k = 0; k < width; k++) if (width == 4) A16(o, (int)Math.Round(v[k] * 32767)); else A32(o, Bits(v[k]));
        }
        return table;
    }

    // A humanoid skeleton with the game's joint names: N_ALL, then the rig joints in Outfit.RigNames
    // order; Y up, hips 1 unit high, left = +X.
    public static readonly string[] RigNames = { "N_ALL", "HIPSBONE", "SPINE", "SPINE1", "SPINE2", "NECK", "HEAD",
        "LEFTSHOULDER", "LEFTARM", "LEFTFOREARM", "LEFTHAND", "RIGHTSHOULDER", "RIGHTARM", "RIGHTFOREARM", "RIGHTHAND",
        "LEFTUPLEG", "LEFTLEG", "LEFTFOOT", "LEFTTOEBASE", "RIGHTUPLEG", "RIGHTLEG", "RIGHTFOOT", "RIGHTTOEBASE" };
    public static readonly int[] RigParents = { -1, 0, 1, 2, 3, 4, 5, 4, 7, 8, 9, 4, 11, 12, 13, 1, 15, 16, 17, 1, 19, 20, 21 };

    public static byte[] Rig()
    {
        float[] v = { 0, 0, 0, 0, 1, 0, 0, .1f, 0, 0, .1f, 0, 0, .1f, 0, 0, .2f, 0, 0, .1f, 0,
            .05f, .15f, 0, .1f, 0, 0, .25f, 0, 0, .25f, 0, 0, -.05f, .15f, 0, -.1f, 0, 0, -.25f, 0, 0, -.25f, 0, 0,
            .1f, -.05f, 0, 0, -.45f, 0, 0, -.45f, 0, 0, -.05f, .1f, -.1f, -.05f, 0, 0, -.45f, 0, 0, -.45f, 0, 0, -.05f, .1f };
        return Cjf(RigNames, RigParents, Enumerable.Range(0, RigNames.Length).Select(j => new[] { v[3 * j], v[3 * j + 1], v[3 * j + 2] }).ToArray());
    }

    // ---- MDV/MDP models and 2D texture packs ----

    // One textured triangle: MDV = HEAP (VXST, IXBF, VXAR, VXBF, TX2D "TEX_A") + MESH (STRB/STRL,
    // SAMP, VARI); MDP = strip indices 0 1 2, vertices at 16 (BE float xyz (0,0,0) (1,0,0) (0,1,0), half2
    // UV; with bones also 4 weight bytes at +16 and 4 bone bytes at +20, bone byte = CJF joint - 1),
    // texture data at 4096. Returns { mdv, mdp }.
    public static byte[][] Model(int format = 18, int w = 4, int h = 4, bool tiled = false, byte[] tex = null, byte[] bones = null, byte[] weights = null)
    {
        var p = ModelParts(format, w, h, tiled, tex, bones, weights);
        return new[] { Cat(p[0], p[1]), p[2] };
    }

    // A character: MDV = KPKy[HEAP, KPKy[empty, KPKy[MESH]], KPKy[cjf, KPKy[cmfs]]] (give at least one
    // motion), the triangle skinned by bones/weights (4 bytes per vertex each). Returns { mdv, mdp }.
    public static byte[][] Character(byte[] cjf, byte[] bones, byte[] weights, params byte[][] cmfs)
    {
        var p = ModelParts(18, 4, 4, false, null, bones, weights);
        return new[] { Kpk(p[0], Kpk(null, Kpk(p[1])), Kpk(cjf, Kpk(cmfs))), p[2] };
    }

    internal static byte[][] ModelParts(int format, int w, int h, bool tiled, byte[] tex, byte[] bones, byte[] weights)
    {
        bool sk = bones != null;
        int stride = sk ? 24 : 16, na = sk ? 4 : 2;
        if (tex == null) tex = new byte[TexSize(format, w, h, tiled)];
        var pix = new byte[4096 + tex.Length];
        P16(pix, 2, 1); P16(pix, 4, 2);
        for (int v = 0; v < 3; v++)
        {
            int at = 16 + v * stride;
            PF(pix, at, v == 1 ? 1 : 0); PF(pix, at + 4, v == 2 ? 1 : 0);
            P16(pix, at + 12, v == 1 ? 0x3C00 : 0); P16(pix, at + 14, v == 2 ? 0x3C00 : 0);
            if (sk) { Array.Copy(weights, 4 * v, pix, at + 16, 4); Array.Copy(bones, 4 * v, pix, at + 20, 4); }
        }
        tex.CopyTo(pix, 4096);
        // Header block: VXST at 0 (bounding sphere at 48), IXBF 64, VXAR 96, VXBF, TX2D.
        int va = 56 + 12 * na, vb = 96 + Al(va, 16), tx = vb + 32;
        var hd = new byte[tx + 64];
        P32(hd, 4, 48); P32(hd, 16, 3); P32(hd, 24, 64); P32(hd, 28, 96); P32(hd, 44, vb);
        PF(hd, 60, 2);
        P32(hd, 64 + 28, 6);
        P32(hd, 96, 0x100005); P32(hd, 96 + 24, na);
        int[] fmt = { 57, 32, 6, 6 }, use = { 0, 5, 1, 2 }, off = { 0, 12, 16, 20, stride };
        for (int a = 0; a < na; a++) { P32(hd, 152 + 12 * a, fmt[a]); P32(hd, 156 + 12 * a, use[a] << 16); P32(hd, 160 + 12 * a, a + 1 < na ? off[a + 1] : stride); }
        P32(hd, vb + 28, 3 * stride / 4 << 2);
        TexWords(hd, tx, format, w, h, tiled);
        byte[] heap = Heap("\0TEX_A\0", hd, ("VXST", 0, 0, 48, uint.MaxValue, 0), ("IXBF", 0, 64, 32, 0, 6),
            ("VXAR", 0, 96, va, uint.MaxValue, 0), ("VXBF", 0, vb, 32, 16, 3 * stride), ("TX2D", 1, tx, 52, 4096, tex.Length));
        byte[] mesh = Ch("MESH", Ch("STRB", W(0), Ch("STRL", Encoding.ASCII.GetBytes("TEX_A\0\0\0"))),
            Ch("SAMP", W(0x53535456, 0, 0, 0)), Ch("VARI", W(0x5052494D, 0, 0, 0, 0, 0, 0, 0)));
        return new[] { heap, mesh, pix };
    }

    // .2DV/.2DP: a HEAP with one TX2D "TEX" whose data is the whole .2DP (zeros if data is null).
    // Returns { vir, pix } for Pack2D.Load.
    public static byte[][] TexPack(int format, int w, int h, bool tiled, byte[] data)
    {
        if (data == null) data = new byte[TexSize(format, w, h, tiled)];
        var hd = new byte[64];
        TexWords(hd, 0, format, w, h, tiled);
        return new[] { Heap("\0TEX\0", hd, ("TX2D", 1, 0, 52, 0u, data.Length)), data };
    }

    // TX2D words from +28: F0 = tiled bit | pitch/32 (ceil(w/32) when tiled, 0 = the width otherwise),
    // F1 = format | endian << 6 (the usual: 2 = 8in32 for 8888 (6), 1 = 8in16 otherwise), F2 = w-1 | h-1 << 13.
    static void TexWords(byte[] hd, int at, int format, int w, int h, bool tiled)
    {
        P32(hd, at + 28, tiled ? 0x80000000u | (uint)((w + 31) / 32) << 22 : 0);
        P32(hd, at + 32, format | (format == 6 ? 2 : 1) << 6);
        P32(hd, at + 36, (w - 1) | (h - 1) << 13);
    }

    // Base level bytes: blocks (4x4, or texels for 8888) x bytes per block, blocks aligned to 32 x 32 when tiled.
    public static int TexSize(int format, int w, int h, bool tiled)
    {
        int b = format == 6 ? 1 : 4, bw = (w + b - 1) / b, bh = (h + b - 1) / b;
        if (tiled) { bw = Al(bw, 32); bh = Al(bh, 32); }
        return bw * bh * (format == 6 ? 4 : format == 18 || format == 60 ? 8 : 16);
    }

    // HEAP: 32-byte header, 32-byte records (tag, name, -, header offset, header size, C, D, -), the
    // names, then the header block; 16-aligned.
    internal static byte[] Heap(string names, byte[] hd, params (string tag, int name, int off, int size, uint c, int d)[] recs)
    {
        int na = 32 + 32 * recs.Length, ha = Al(na + names.Length, 16);
        var o = new byte[Al(ha + hd.Length, 16)];
        PS(o, 0, "HEAP"); P32(o, 8, 32); P32(o, 12, na); P32(o, 16, ha); P32(o, 28, recs.Length);
        for (int i = 0; i < recs.Length; i++)
        {
            int r = 32 + 32 * i;
            PS(o, r, recs[i].tag); P32(o, r + 4, recs[i].name); P32(o, r + 12, recs[i].off); P32(o, r + 16, recs[i].size);
            P32(o, r + 20, recs[i].c); P32(o, r + 24, recs[i].d);
        }
        PS(o, na, names);
        hd.CopyTo(o, ha);
        return o;
    }

    // A chunk: tag, BE payload size, payload.
    internal static byte[] Ch(string tag, params byte[][] payload)
    {
        byte[] p = Cat(payload), o = new byte[8 + p.Length];
        PS(o, 0, tag); P32(o, 4, p.Length); p.CopyTo(o, 8);
        return o;
    }

    // ---- FBX ----

    // Binary FBX 7400: header, version, Objects (holding a Geometry mesh "Body" with Vertices and
    // PolygonVertexIndex when vertices are given; the last index of each polygon stored as ~i), null record.
    public static byte[] Fbx(double[] vertices = null, int[] polygons = null)
    {
        var o = new List<byte>(Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0\u001a\0"));
        o.AddRange(BitConverter.GetBytes(7400));
        Node(o, "Objects", new object[0], vertices == null ? null : new Action(() =>
            Node(o, "Geometry", new object[] { 1L, "Body\0\u0001Geometry", "Mesh" }, () =>
            {
                Node(o, "Vertices", new object[] { vertices }, null);
                Node(o, "PolygonVertexIndex", new object[] { polygons }, null);
            })));
        o.AddRange(new byte[13]);
        return o.ToArray();
    }

    // Node: u32 LE end offset, property count, property bytes, name; properties L, S, d[] or i[]
    // (raw arrays); children closed by a 13-byte null record.
    static void Node(List<byte> o, string name, object[] props, Action kids)
    {
        int start = o.Count;
        o.AddRange(new byte[12]); o.Add((byte)name.Length); o.AddRange(Encoding.ASCII.GetBytes(name));
        int p0 = o.Count;
        foreach (object p in props)
        {
            byte[] b;
            if (p is long) { o.Add((byte)'L'); b = BitConverter.GetBytes((long)p); }
            else if (p is string) { o.Add((byte)'S'); b = Encoding.UTF8.GetBytes((string)p); o.AddRange(BitConverter.GetBytes(b.Length)); }
            else
            {
                var d = p as double[]; var n = p as int[];
                b = d != null ? d.SelectMany(BitConverter.GetBytes).ToArray() : n.SelectMany(BitConverter.GetBytes).ToArray();
                o.Add((byte)(d != null ? 'd' : 'i'));
                o.AddRange(BitConverter.GetBytes(d != null ? d.Length : n.Length)); o.AddRange(new byte[4]); o.AddRange(BitConverter.GetBytes(b.Length));
            }
            o.AddRange(b);
        }
        int plen = o.Count - p0;
        if (kids != null) { kids(); o.AddRange(new byte[13]); }
        var h = BitConverter.GetBytes(o.Count).Concat(BitConverter.GetBytes(props.Length)).Concat(BitConverter.GetBytes(plen)).ToArray();
        for (int i = 0; i < 12; i++) o[start + i] = h[i];
    }

    // ---- a game folder for the GUI ----

    // <dir>/media/layer1.cpk holding CHARA/NIER030.MDV/.MDP (a Character on Rig() with the motion
    // "nier030_idle_01": 10 frames, SPINE turning 45 degrees about Y, HIPSBONE moving 0.5 along Z; the
    // triangle skinned to HIPSBONE) and COMMON/COMMON_X.2DV/.2DP (one 4x4 DXT1 texture, opaque red).
    // Returns the media folder.
    public static string GameFolder(string dir)
    {
        var rot = new Dictionary<int, Motion.Track> { { 2, new Motion.Track { Keys = new[] { 0, 9 }, Vals = new[] { new float[] { 0, 0, 0, 1 }, new float[] { 0, 0.38268343f, 0, 0.9238795f } } } } };
        var pos = new Dictionary<int, Motion.Track> { { 1, new Motion.Track { Keys = new[] { 0, 9 }, Vals = new[] { new float[] { 0, 1, 0 }, new float[] { 0, 1, 0.5f } } } } };
        var chr = Character(Rig(), new byte[12], new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0 },
            Cmf("nier030_idle_01", 10, RigNames.Length, rot, pos));
        var tp = TexPack(18, 4, 4, false, new byte[] { 0xF8, 0, 0, 0, 0, 0, 0, 0 });
        string media = Path.Combine(dir, "media");
        Directory.CreateDirectory(media);
        File.WriteAllBytes(Path.Combine(media, "layer1.cpk"), Cpk(false, ("CHARA", "NIER030.MDV", chr[0]), ("CHARA", "NIER030.MDP", chr[1]),
            ("COMMON", "COMMON_X.2DV", tp[0]), ("COMMON", "COMMON_X.2DP", tp[1])));
        return media;
    }
}
