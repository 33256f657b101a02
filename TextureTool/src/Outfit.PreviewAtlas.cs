/*
 * Helpers for outfit previews and atlases: bone-name tables, an alignment transform for FBX
 * points, a mesh decimator that clusters vertices on a grid, a software rasterizer, texture
 * classification and a shelf packer for material rectangles. PreviewFiles loads the atlas and
 * calls Preview. Preview builds a rest-pose set of parts, adds a skinned set when a skeleton and a
 * motion exist, and has Raster draw each set front and side into side-by-side panels of one image.
 * TextureKind caches its verdicts in a static dictionary shared by every call, and ColourOf relies
 * on it. Pack writes X and Y into the Mat objects it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static partial class Outfit
{
    /// <summary>
    /// Twenty-two skeleton bone names; FollowGroups reuses the same names.
    /// </summary>
    internal static readonly string[] RigNames = { "HIPSBONE", "SPINE", "SPINE1", "SPINE2", "NECK", "HEAD",
        "LEFTSHOULDER", "LEFTARM", "LEFTFOREARM", "LEFTHAND", "RIGHTSHOULDER", "RIGHTARM", "RIGHTFOREARM", "RIGHTHAND",
        "LEFTUPLEG", "LEFTLEG", "LEFTFOOT", "LEFTTOEBASE", "RIGHTUPLEG", "RIGHTLEG", "RIGHTFOOT", "RIGHTTOEBASE" };

    /// <summary>
    /// Pack sets X and Y; W and H scaled by the pack factor give the footprint it reserves.
    /// </summary>
    class Mat { public string Name, File; public byte[] Px; public int W, H, X, Y, SW, SH; public float MinU, MinV; public bool Cut; }

    // leva um ponto do FBX para o espaço do modelo: põe de pé, espelha se preciso, escala e desloca
    public class Alignment
    {
        /// <summary>
        /// Up picks the source up axis (1 Y, 2 Z, anything else X); From is subtracted in the
        /// rotated space before scaling, then To is added.
        /// </summary>
        public int Up; public float UpSign, Scale; public bool Flip; public float[] From, To;
        /// <summary>
        /// Example: Up=2, p=(1,2,3) gives (1,3,-2); with From at zero, Scale 2 and To=(0,1,0) the
        /// result is (2,7,-4).
        /// </summary>
        public float[] Apply(float[] p)
        {
            float x, y, z;
            if (Up == 1) { x = p[0]; y = p[1]; z = p[2]; }      // Y acima
            else if (Up == 2) { x = p[0]; y = p[2]; z = -p[1]; } // Z acima
            else { x = -p[1]; y = p[0]; z = p[2]; }              // X acima
            // Negating y and z together turns the model upside down about the X axis without
            // mirroring it.
            if (UpSign < 0) { y = -y; z = -z; }
            if (Flip) { x = -x; z = -z; }
            return new float[] { (x - From[0]) * Scale + To[0], (y - From[1]) * Scale + To[1], (z - From[2]) * Scale + To[2] };
        }
    }

    /// <summary>
    /// Vertex clustering: p holds xyz triples, uv holds uv pairs, t holds triangle indices, src
    /// holds a per-vertex id passed to limbOf, and target is the wanted triangle count.
    /// </summary>
    static void Decimate(float[] p, float[] uv, int[] t, int[] src, int target, out float[] op, out float[] ouv, out int[] ot, out int[] osrc, Func<int, int> limbOf = null)
    {
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        for (int i = 0; i + 2 < p.Length; i += 3)
        { minX = Math.Min(minX, p[i]); maxX = Math.Max(maxX, p[i]); minY = Math.Min(minY, p[i + 1]); maxY = Math.Max(maxY, p[i + 1]); minZ = Math.Min(minZ, p[i + 2]); maxZ = Math.Max(maxZ, p[i + 2]); }
        // The largest extent sets the scale, and the first cell edge is 1/400 of it.
        var size = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
        var cell = size / 400f; int n = p.Length / 3;
        // Each pass grows the cell by 25% until the triangles fit the target or the cell exceeds
        // the whole model, which ends the loop.
        for (int attempt = 0; ; attempt++)
        {
            // só junta vértices do mesmo membro, quando se sabe o membro de cada um
            var grid = new Dictionary<long, int>(); var map = new int[n]; var reps = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // With cells no smaller than size/400 each coordinate stays within the 20 bits the
                // key gives it.
                long gx = (long)((p[i * 3] - minX) / cell), gy = (long)((p[i * 3 + 1] - minY) / cell), gz = (long)((p[i * 3 + 2] - minZ) / cell);
                // The limb id sits at bit 60, so vertices of different limbs never share a cell;
                // the first vertex to reach a cell becomes its representative.
                long key = (gx << 40) | (gy << 20) | gz | ((long)(limbOf == null ? 0 : limbOf(src[i])) << 60);
                int c;
                if (!grid.TryGetValue(key, out c)) { c = reps.Count; grid[key] = c; reps.Add(i); }
                map[i] = c;
            }
            var nt = new List<int>(); var seen = new HashSet<long>();
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                int a = map[t[i]], b = map[t[i + 1]], c = map[t[i + 2]];
                // Triangles whose corners landed in fewer than three cells collapse and are
                // dropped.
                if (a == b || b == c || a == c) continue;
                // The sorted cluster triple is packed into 21-bit fields, so the same three
                // clusters in any order are kept once, with the winding of the first. Example:
                // (5,2,9) gives lo 2, mid 5, hi 9.
                int lo = Math.Min(a, Math.Min(b, c)), hi = Math.Max(a, Math.Max(b, c)), mid = a + b + c - lo - hi;
                if (!seen.Add(((long)lo << 42) | ((long)mid << 21) | hi)) continue;
                nt.Add(a); nt.Add(b); nt.Add(c);
            }
            // The output copies each representative's own position, uv and src; nothing is
            // averaged.
            if (nt.Count / 3 <= target || cell > size)
            {
                op = new float[reps.Count * 3]; ouv = uv != null ? new float[reps.Count * 2] : null; osrc = new int[reps.Count];
                for (int k = 0; k < reps.Count; k++)
                {
                    int i = reps[k]; op[k * 3] = p[i * 3]; op[k * 3 + 1] = p[i * 3 + 1]; op[k * 3 + 2] = p[i * 3 + 2];
                    if (uv != null) { ouv[k * 2] = uv[i * 2]; ouv[k * 2 + 1] = uv[i * 2 + 1]; }
                    osrc[k] = src[i];
                }
                ot = nt.ToArray();
                return;
            }
            cell *= 1.25f;
        }
    }

    // prévia em PNG: o modelo parado e na animação, de frente e de lado
    public static void PreviewFiles(string mdv, string mdp, string atlasPng, string png)
    {
        int AW, AH;
        var atlas = PngIo.Load(atlasPng, out AW, out AH);
        Preview(File.ReadAllBytes(mdv), File.ReadAllBytes(mdp), png, atlas, AW, AH, s => Console.WriteLine(s));
    }

    static void Preview(byte[] mdv, byte[] mdp, string png, byte[] atlas, int AW, int AH, Action<string> log)
    {
        var motions = new List<Motion>();
        var sk = Anim.Load(mdv, motions);
        var parts = MdlFile.Load("x", mdv, mdp).Parts();
        // NT_PREVIEW_PART restricts drawing to one part index; int.Parse throws on text that is
        // not a number.
        var onlyPart = Environment.GetEnvironmentVariable("NT_PREVIEW_PART");
        if (onlyPart != null) { int si = int.Parse(onlyPart); log("parte " + si + " de " + parts.Count + ": " + (parts[si].F.Length / 3) + " triangulos, textura " + parts[si].Tex); parts = new List<MdlFile.MeshPart> { parts[si] }; }
        var wantAnim = Environment.GetEnvironmentVariable("NT_PREVIEW_ANIM");
        // a corrida, se não pedirem outra animação
        var run = wantAnim != null ? motions.FirstOrDefault(m => m.Name.IndexOf(wantAnim, StringComparison.OrdinalIgnoreCase) >= 0) : null;
        // The fallback order is a name ending in _run_01, then any name containing _run, then the
        // first motion, and null when there are none.
        run = run ?? motions.FirstOrDefault(m => m.Name.EndsWith("_run_01", StringComparison.OrdinalIgnoreCase))
            ?? motions.FirstOrDefault(m => m.Name.IndexOf("_run", StringComparison.OrdinalIgnoreCase) >= 0) ?? motions.FirstOrDefault();
        // S is the side of each square panel: 400 by default, or NT_PREVIEW_SIZE when it lies in
        // 100 to 2000.
        int S = 400; int size;
        if (int.TryParse(Environment.GetEnvironmentVariable("NT_PREVIEW_SIZE") ?? "", out size) && size >= 100 && size <= 2000) S = size;
        // Four panels sit side by side, so the image is S*4 wide and S tall at 4 bytes a pixel,
        // filled opaque with (60,64,72).
        var img = new byte[S * 4 * S * 4];
        for (int i = 0; i < img.Length; i += 4) { img[i] = 60; img[i + 1] = 64; img[i + 2] = 72; img[i + 3] = 255; }
        var sets = new List<List<MdlFile.MeshPart>> { parts };
        if (run != null && sk != null)
        {
            // a pose a um terço da animação
            float[][] mats = Anim.SkinMatrices(sk, Anim.World(sk, run, run.Frames / 3f, false));
            sets.Add(parts.Select(p => Anim.Skin(p, mats)).ToList());
            log("previa: animacao " + run.Name);
        }
        // Panel k*2+view puts rest front at 0, rest side at S, posed front at 2S and posed side at
        // 3S; without a posed set the last two panels stay background.
        for (int k = 0; k < sets.Count; k++)
            for (int view = 0; view < 2; view++)
                Raster(sets[k], img, S * 4, (k * 2 + view) * S, S, view, atlas, AW, AH);
        PngIo.Save(png, img, S * 4, S); log("previa: " + png);
    }

    static void Raster(List<MdlFile.MeshPart> parts, byte[] img, int IW, int ox, int S, int view, byte[] atlas, int AW, int AH)
    {
        // Parts with no vertices or faces are skipped.
        var use = parts.Where(p => p.V != null && p.F != null && p.F.Length > 0).ToList(); if (use.Count == 0) return;
        float minY = float.MaxValue, maxY = float.MinValue;
        foreach (var p in use) for (int i = 1; i < p.V.Length; i += 3) { minY = Math.Min(minY, p.V[i]); maxY = Math.Max(maxY, p.V[i]); }
        // Only the vertical extent sets the scale, so the model fills 90% of the panel height; for
        // S=400 and a height of 2, sc is 180.
        float sc = S * 0.9f / Math.Max(0.01f, maxY - minY);
        // Larger depth wins, so the highest pz is treated as nearest.
        var depth = new float[S * S]; for (int i = 0; i < depth.Length; i++) depth[i] = float.MinValue;
        foreach (var part in use)
        {
            // Only parts whose texture name contains ALL sample the atlas; the rest get flat
            // (150,150,160).
            bool tex = part.Tex != null && part.Tex.IndexOf("ALL", StringComparison.OrdinalIgnoreCase) >= 0;
            for (int t = 0; t + 2 < part.F.Length; t += 3)
            {
                var sx = new float[3]; var sy = new float[3]; var dz = new float[3]; var su = new float[3]; var sv = new float[3];
                for (int k = 0; k < 3; k++)
                {
                    int v = part.F[t + k]; float x = part.V[v * 3], y = part.V[v * 3 + 1], z = part.V[v * 3 + 2];
                    // The front view projects x and uses z as depth; the side view projects z and
                    // uses -x as depth.
                    float px = view == 0 ? x : z, pz = view == 0 ? z : -x;
                    // X is centred on the panel, and the lowest point sits at 95% of the height
                    // because image rows grow downward.
                    sx[k] = S / 2 + px * sc; sy[k] = S * 0.95f - (y - minY) * sc; dz[k] = pz;
                    su[k] = part.UV != null ? part.UV[v * 2] : 0; sv[k] = part.UV != null ? part.UV[v * 2 + 1] : 0;
                }
                float ex1 = sx[1] - sx[0], ey1 = sy[1] - sy[0], ex2 = sx[2] - sx[0], ey2 = sy[2] - sy[0];
                // d is twice the signed screen area. Near-zero triangles are skipped, and dividing
                // by d makes the weight tests pass for either winding, so nothing is back-face
                // culled.
                float d = ex1 * ey2 - ey1 * ex2; if (Math.Abs(d) < 1e-6f) continue;
                int x0 = (int)Math.Max(0, Math.Floor(sx.Min())), x1 = (int)Math.Min(S - 1, Math.Ceiling(sx.Max())), y0 = (int)Math.Max(0, Math.Floor(sy.Min())), y1 = (int)Math.Min(S - 1, Math.Ceiling(sy.Max()));
                for (int yy = y0; yy <= y1; yy++) for (int xx = x0; xx <= x1; xx++)
                    {
                        // Coverage is tested at pixel centres.
                        float px = xx + 0.5f - sx[0], py = yy + 0.5f - sy[0];
                        float w1 = (px * ey2 - py * ex2) / d, w2 = (ex1 * py - ey1 * px) / d, w0 = 1 - w1 - w2;
                        if (w0 < 0 || w1 < 0 || w2 < 0) continue; float depth2 = w0 * dz[0] + w1 * dz[1] + w2 * dz[2];
                        if (depth2 <= depth[yy * S + xx]) continue; depth[yy * S + xx] = depth2;
                        byte r = 150, g = 150, b = 160;
                        if (tex)
                        {
                            float u = w0 * su[0] + w1 * su[1] + w2 * su[2], v = w0 * sv[0] + w1 * sv[1] + w2 * sv[2];
                            // Nearest-pixel lookup clamped to the atlas; v is not flipped, so v=0
                            // reads the top row.
                            int px2 = Math.Min(AW - 1, Math.Max(0, (int)(u * AW))), py2 = Math.Min(AH - 1, Math.Max(0, (int)(v * AH)));
                            int a = (py2 * AW + px2) * 4; r = atlas[a]; g = atlas[a + 1]; b = atlas[a + 2];
                        }
                        // ox shifts the write into this panel of the wide image; alpha stays 255.
                        int o = (yy * IW + ox + xx) * 4; img[o] = r; img[o + 1] = g; img[o + 2] = b;
                    }
            }
        }
    }

    // os tipos de material
    public static readonly string[] ShadeKinds = { "nulo", "tecido", "pele", "couro", "metal" };

    /// <summary>
    /// CAPE also lists CLOTH names that RigNames does not contain.
    /// </summary>
    static readonly Dictionary<string, string[]> FollowGroups = new Dictionary<string, string[]>
    {
        { "TORSO", new[] { "HIPSBONE", "SPINE", "SPINE1", "SPINE2" } },
        { "CHEST", new[] { "SPINE1", "SPINE2" } },
        { "HIPS",  new[] { "HIPSBONE" } },
        { "HEAD",  new[] { "NECK", "HEAD" } },
        { "LARM",  new[] { "LEFTSHOULDER", "LEFTARM", "LEFTFOREARM", "LEFTHAND" } },
        { "RARM",  new[] { "RIGHTSHOULDER", "RIGHTARM", "RIGHTFOREARM", "RIGHTHAND" } },
        { "LLEG",  new[] { "LEFTUPLEG", "LEFTLEG", "LEFTFOOT", "LEFTTOEBASE" } },
        { "RLEG",  new[] { "RIGHTUPLEG", "RIGHTLEG", "RIGHTFOOT", "RIGHTTOEBASE" } },
        { "CAPE",  new[] { "SPINE2", "CLOTH", "CLOTH1", "CLOTH2", "CLOTH3", "CLOTH4", "CLOTH5" } },
    };

    /// <summary>
    /// Entries are keyed case-insensitively by path and never removed here, so a file's first
    /// verdict sticks.
    /// </summary>
    static readonly Dictionary<string, int> kindCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    // o tipo da textura: 0 cor lisa, 1 saturada ou azulada, 2 normal map, 3 ilegível
    static int TextureKind(string file)
    {
        int got;
        if (kindCache.TryGetValue(file, out got)) return got;
        try
        {
            int W, H; var px = PngIo.Load(file, out W, out H);
            double r = 0, g = 0, b = 0, sat = 0; int n = 0;
            // The step W*H/20000 samples about 20000 pixels; a 1024×1024 image steps by 52 and
            // takes 20165 samples.
            for (int i = 0; i < W * H; i += Math.Max(1, W * H / 20000))
            {
                int R = px[i * 4], G = px[i * 4 + 1], B = px[i * 4 + 2];
                r += R; g += G; b += B; sat += Math.Max(R, Math.Max(G, B)) - Math.Min(R, Math.Min(G, B)); n++;
            }
            r /= n; g /= n; b /= n; sat /= n;
            // Mean blue above 190 with red and green near 128 gives 2; otherwise mean saturation
            // above 110 or blue exceeding red by 40 gives 1. Any exception is cached as 3, and
            // with no samples the NaN means fail every test, giving 0.
            kindCache[file] = (b > 190 && Math.Abs(r - 128) < 45 && Math.Abs(g - 128) < 45) ? 2 : // normal map
                (sat > 110 || b > r + 40) ? 1 : 0;
        }
        catch { kindCache[file] = 3; }
        return kindCache[file];
    }

    static string AverageColour(string file)
    {
        int W, H; var px = PngIo.Load(file, out W, out H);
        long r = 0, g = 0, b = 0, n = 0;
        // About 40000 samples; pixels with alpha under 128 are ignored, and if none remain the
        // result is grey 808080.
        for (int i = 0; i < W * H; i += Math.Max(1, W * H / 40000))
        {
            if (px[i * 4 + 3] < 128) continue;
            r += px[i * 4]; g += px[i * 4 + 1]; b += px[i * 4 + 2]; n++;
        }
        if (n == 0) return "808080";
        // Integer channel means become six hex digits in RRGGBB order.
        return (r / n).ToString("X2") + (g / n).ToString("X2") + (b / n).ToString("X2");
    }

    // a textura de cor: a ligada, se for de cor lisa; senão a maior das da malha que o for,
    // procuradas também pela pasta quando o caminho não existe
    static string ColourOf(List<string> files, string linked, string dir)
    {
        // A path resolves as given, or else to the first file of the same name anywhere under dir,
        // or else to null.
        Func<string, string> hit = f =>
        {
            if (f == null) return null;
            if (File.Exists(f)) return f;
            return Directory.GetFiles(dir, Path.GetFileName(f), SearchOption.AllDirectories).FirstOrDefault();
        };
        var cand = files.Select(hit).Where(f => f != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var direct = hit(linked);
        // The linked texture wins when it is a flat colour; otherwise the largest such file is
        // chosen by byte size, or null if there is none.
        if (direct != null && TextureKind(direct) == 0) return direct;
        return cand.Where(f => TextureKind(f) == 0).OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
    }

    static bool Pack(List<Mat> mats, int AW, int AH, float f, int gap)
    {
        int x = gap, y = gap, rowH = 0;
        // as que usam a mesma textura vão juntas
        foreach (var g in mats.GroupBy(q => q.File != null && !q.File.StartsWith("flat:") ? q.File.ToLowerInvariant() : "\0" + mats.IndexOf(q)).OrderByDescending(q => q.First().H).ThenByDescending(q => q.First().W))
        {
            var m = g.First();
            int sw = (int)(m.W * f), sh = (int)(m.H * f);
            // Rectangles sit 2*gap apart on a row, and a new row starts rowH + 2*gap lower; the
            // atlas keeps a gap margin at its edges.
            if (x + sw + gap > AW) { x = gap; y += rowH + gap * 2; rowH = 0; }
            // Groups placed before a false return keep the X and Y already written.
            if (sw + gap * 2 > AW || y + sh + gap > AH) return false;
            foreach (var q in g) { q.X = x; q.Y = y; }
            x += sw + gap * 2; rowH = Math.Max(rowH, sh);
        }
        return true;
    }
}
