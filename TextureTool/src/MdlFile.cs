/*
 * Reads a model made of two banks: the MDV bank is scanned for HEAP blocks of 32-byte records and
 * for a MESH record tree with a string list, and the MDP bank holds the index, vertex and texture
 * bytes those records point at. Load builds the heap list, and ParseMesh fills Records and
 * Strings. MaterialTextures and PartInfo read those two lists to link each mesh part to a material
 * and its texture names. ExportObj, VertexParts and Parts pair IXBF and VXBF records per heap and
 * number parts globally across heaps, so their numbers line up with PartInfo's order. Parts feeds
 * Render, a software rasterizer, while Textures, Summary and DumpMaterials report on the same
 * data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

// Model container: MDV header/heap bank plus MDP vertex, index and texture bank.

public class MdlFile
{
    /// <summary>
    /// Used as the prefix of every exported OBJ and MTL file name and in the summary lines.
    /// </summary>
    public string Name;       // entry name
    /// <summary>
    /// Big-endian throughout; Load, Walk, Layout and Textures read all their offsets into this
    /// array.
    /// </summary>
    public byte[] Vir;        // MDV: heaps
    /// <summary>
    /// Load replaces a compressed container with its unpacked bytes, so readers here index raw
    /// data; the C and D words of IXBF and VXBF records are offsets and byte lengths into it.
    /// </summary>
    public byte[] Pix;        // MDP: vertex/index streams and texture data

    /// <summary>
    /// Compares the four bytes at o with the first four characters of t; the caller must keep o + 3
    /// inside d.
    /// </summary>
    static bool Tag4(byte[] d, int o, string t) { return d[o] == t[0] && d[o + 1] == t[1] && d[o + 2] == t[2] && d[o + 3] == t[3]; }
    static string TagStr(byte[] d, int o) { return Encoding.ASCII.GetString(d, o, 4); }
    /// <summary>
    /// Uses long arithmetic so off + size cannot wrap; Fits(100, 96, 4) is true and Fits(100, 97,
    /// 4) is false.
    /// </summary>
    static bool Fits(int length, long off, long size) { return off >= 0 && size >= 0 && off + size <= length; }

    // The pixel bank may still be wrapped in a compressed container.
    public static MdlFile Load(string name, byte[] vir, byte[] pix)
    {
        // Unpacking happens before the model is built, so every later offset indexes the unpacked
        // bytes.
        if (Lzo.IsContainer(pix)) pix = Lzo.Unpack(pix);
        MdlFile f = new MdlFile { Name = name, Vir = vir, Pix = pix };
        // HEAP blocks are looked for only at 16-byte aligned offsets, and the i + 64 bound keeps
        // the header reads below inside the array.
        for (int i = 0; i + 64 < vir.Length; i += 16)
        {
            if (!Tag4(vir, i, "HEAP")) continue;
            Heap h = new Heap { Start = i };
            // Header words relative to the HEAP tag: +8 record table offset, +12 name table
            // offset, +16 header block offset, +28 record count.
            uint recOff = Be.U32(vir, i + 8), nameOff = Be.U32(vir, i + 12), hdrOff = Be.U32(vir, i + 16), count = Be.U32(vir, i + 28);
            // A heap is skipped unless its record table starts right after the 32-byte header,
            // holds 1 to 16384 records and ends inside the bank; the name and header offsets are
            // not checked here.
            if (recOff != 32 || count == 0 || count > 16384 || i + recOff + count * 32 > vir.Length) continue;
            h.NameBase = i + (int)nameOff; h.HeaderBase = i + (int)hdrOff; h.Count = (int)count;
            for (int j = 0; j < count; j++)
            {
                int r = i + (int)recOff + j * 32;
                // Each 32-byte record is a tag plus seven big-endian words; what A to E mean
                // depends on the tag, as the readers below use them.
                var rec = new HeapRec { Tag = TagStr(vir, r), Pos = r, A = Be.U32(vir, r + 4), B = Be.U32(vir, r + 8), Off = Be.U32(vir, r + 12), Size = Be.U32(vir, r + 16), C = Be.U32(vir, r + 20), D = Be.U32(vir, r + 24), E = Be.U32(vir, r + 28) };
                h.Recs.Add(rec);
            }
            f.Heaps.Add(h);
        }
        return f;
    }

    /// <summary>
    /// Resolves a name offset against the heap's name table; returns empty when the start is
    /// outside the bank, otherwise reads up to the next zero byte or the end of the bank.
    /// </summary>
    public string NameAt(Heap h, uint off)
    {
        int p = h.NameBase + (int)off, e = p;
        if (p < 0 || p >= Vir.Length) return "";
        while (e < Vir.Length && Vir[e] != 0) e++;
        return Encoding.ASCII.GetString(Vir, p, e - p);
    }

    // One texture per TX2D record; its header words start 28 bytes into the record's header block.
    public Pack2D Textures()
    {
        // The returned pack shares this model's name and both banks.
        var arc = new Pack2D { Name = Name, Vir = Vir, Pix = Pix };
        foreach (var h in Heaps)
            foreach (var r in h.Recs)
            {
                if (r.Tag != "TX2D") continue;
                var t = new Tex2D();
                t.Name = NameAt(h, r.A);
                t.EntryOffset = r.Pos;
                // Off is relative to the heap's header block, while C and D are the texture data's
                // offset and size.
                t.HeaderOffset = h.HeaderBase + (int)r.Off;
                t.DataOffset = (int)r.C;
                t.DataSize = (int)r.D;
                // A record whose six header words would run past the bank is dropped rather than
                // added with partial fields.
                if (!Fits(Vir.Length, (long)t.HeaderOffset + 28, 24)) continue;
                int f = t.HeaderOffset + 28;
                t.F0 = Be.U32(Vir, f); t.F1 = Be.U32(Vir, f + 4); t.F2 = Be.U32(Vir, f + 8);
                t.F3 = Be.U32(Vir, f + 12); t.F4 = Be.U32(Vir, f + 16); t.F5 = Be.U32(Vir, f + 20);
                // F1 holds the format in bits 0-5 and the endian mode in bits 6-7.
                t.Format = (int)t.F1 & 0x3F;
                t.Endian = ((int)t.F1 >> 6) & 3;
                t.Tiled = (t.F0 & 0x80000000) != 0;
                // Pitch is a 9-bit count of 32-unit steps in bits 22-30 of F0; bit 31 marks
                // tiling.
                t.Pitch = (((int)t.F0 >> 22) & 511) * 32;
                // Width and height are 13-bit fields stored minus one: F2 = 0x3FE3FF gives width
                // 0x3FF + 1 = 1024 and height 0x1FF + 1 = 512.
                t.Width = ((int)t.F2 & 8191) + 1;
                t.Height = (((int)t.F2 >> 13) & 8191) + 1;
                arc.Textures.Add(t);
            }
        return arc;
    }

    /// <summary>
    /// Reverses the four bytes so BitConverter, on a little-endian host, reads the big-endian float
    /// at o.
    /// </summary>
    static float BeFloat(byte[] d, int o)
    {
        return BitConverter.ToSingle(new byte[] { d[o + 3], d[o + 2], d[o + 1], d[o] }, 0);
    }
    /// <summary>
    /// Decodes a half-precision value: sign in bit 15, 5-bit exponent biased by 15, 10-bit
    /// fraction; 0x3C00 gives e = 15, f = 0 and so 1.0, and exponent 0 gives subnormals scaled by
    /// 2^-14.
    /// </summary>
    static float Half(int h)
    {
        int s = (h >> 15) & 1, e = (h >> 10) & 31, f = h & 1023; double v;
        if (e == 0) v = (f / 1024.0) * Math.Pow(2, -14);
        else if (e == 31) v = f == 0 ? double.PositiveInfinity : double.NaN;
        else v = (1.0 + f / 1024.0) * Math.Pow(2, e - 15);
        return (float)(s == 1 ? -v : v);
    }

    // OBJ export of every mesh part. Parts in the same order as the IXBF/VXBF heaps; each one is a
    // triangle strip restarted at 0xFFFF; float32 positions and half2 texture coordinates at the
    // offsets in the part's VXAR attribute block.
    // Each part is written to its own OBJ; a shared .mtl references "<texture>.png" in the same folder.
    public List<KeyValuePair<string, string>> ExportObj()
    {
        var files = new List<KeyValuePair<string, string>>();
        // ParseMesh runs first so MaterialTextures and PartMaterials, which only parse when
        // Records is empty, read a freshly built record list.
        ParseMesh();
        var mats = MaterialTextures();
        var pmat = PartMaterials();
        var mtl = new StringBuilder();
        // Keeps each texture's newmtl entry to one, however many parts use it.
        var emitted = new HashSet<string>();
        int pi = 0;
        foreach (Heap h in Heaps)
        {
            // Parts are paired by position: the n-th IXBF goes with the n-th VXBF and n-th VXAR of
            // the same heap.
            List<HeapRec> idx = h.Recs.Where(r => r.Tag == "IXBF").ToList(), vtx = h.Recs.Where(r => r.Tag == "VXBF").ToList(), vxar = h.Recs.Where(r => r.Tag == "VXAR").ToList();
            // partBase is the global index of this heap's first part across all heaps, which is how
            // PartInfo numbers parts.
            int partBase = pi;
            pi += Math.Min(idx.Count, vtx.Count);
            for (int pn = 0; pn < idx.Count && pn < vtx.Count; pn++)
            {
                HeapRec ib = idx[pn], vb = vtx[pn];
                // D is the index buffer's byte length, so n counts 16-bit indices; C is its offset
                // in the pixel bank.
                int n = (int)ib.D / 2, ioff = (int)ib.C;
                if (n <= 0 || !Fits(Pix.Length, ioff, n * 2L)) continue;
                int[] indices = new int[n];
                int maxIdx = 0;
                // 0xFFFF is the strip restart marker and is left out of the highest-index search.
                for (int i = 0; i < n; i++) { indices[i] = Be.U16(Pix, ioff + i * 2); if (indices[i] != 65535 && indices[i] > maxIdx) maxIdx = indices[i]; }
                // The vertex count is inferred from the highest index and the stride from the
                // buffer size: 2400 bytes with highest index 99 give 100 vertices of 24 bytes.
                int nv = maxIdx + 1, bytes = (int)vb.D, off = (int)vb.C, stride = bytes / nv;
                // At least 12 bytes are needed for the three position floats at the start of each
                // vertex.
                if (!Fits(Pix.Length, off, bytes) || stride < 12) continue;
                VAttr uv = null;
                if (pn < vxar.Count)
                    uv = Layout(h, vxar[pn]).FirstOrDefault(a => a.Usage == 5 && a.Index == 0 && (a.Format == 31 || a.Format == 32));
                // A UV attribute whose two halves would cross into the next vertex is dropped, and
                // the part is then written without vt lines.
                if (uv != null && (uv.Offset < 0 || uv.Offset + 4 > stride)) uv = null;
                string tex = null;
                // The texture is the first name in the part's material list, not the ColorTexture
                // pick that Parts uses; parts with no material or an empty list get no mtllib
                // line.
                if (partBase + pn < pmat.Count && pmat[partBase + pn] >= 0 && pmat[partBase + pn] < mats.Count && mats[pmat[partBase + pn]].Count > 0)
                    tex = mats[pmat[partBase + pn]][0];
                var fo = new StringBuilder();
                // Invariant culture keeps the decimal point a dot whatever the system locale.
                var inv = CultureInfo.InvariantCulture;
                // The header comment records the derived vertex count, stride, material, texture
                // and the layout as usage.index@offset f format.
                fo.AppendLine("# " + Name + " part " + pn + " (" + nv + " vertices, stride " + stride + ", material " + (partBase + pn < pmat.Count ? pmat[partBase + pn] : -1) + ", texture " + tex + ", layout " + (pn < vxar.Count ? string.Join(";", Layout(h, vxar[pn]).Select(a => a.Usage + "." + a.Index + "@" + a.Offset + "f" + a.Format)) : "none") + ")");
                if (tex != null)
                {
                    fo.AppendLine("mtllib " + Name + ".mtl");
                    fo.AppendLine("usemtl " + tex);
                    if (emitted.Add(tex)) mtl.AppendLine("newmtl " + tex + "\nmap_Kd " + tex + ".png\n");
                }
                for (int i = 0; i < nv; i++)
                {
                    int v = off + i * stride;
                    fo.AppendLine("v " + BeFloat(Pix, v).ToString("0.######", inv) + " " + BeFloat(Pix, v + 4).ToString("0.######", inv) + " " + BeFloat(Pix, v + 8).ToString("0.######", inv));
                }
                if (uv != null)
                    for (int i = 0; i < nv; i++)
                    {
                        int v = off + i * stride + uv.Offset;
                        // V is written as 1 - v; Parts keeps the raw value.
                        fo.AppendLine("vt " + Half(Be.U16(Pix, v)).ToString("0.#####", inv) + " " + (1 - Half(Be.U16(Pix, v + 2))).ToString("0.#####", inv));
                    }
                var run = new List<int>();
                // Unrolls one strip of zero-based indices into OBJ faces, then empties the run for
                // the next strip.
                Action flush = () =>
                {
                    for (int i = 2; i < run.Count; i++)
                    {
                        // OBJ indices are 1-based, so each strip index gets 1 added.
                        int a = run[i - 2] + 1, b = run[i - 1] + 1, c = run[i] + 1;
                        // Triangles with a repeated vertex are degenerate and skipped, but they
                        // still count toward the parity below.
                        if (a == b || b == c || a == c) continue;
                        // Every other triangle of a strip is reversed to keep one winding: run
                        // 0,1,2,3 gives faces 1 2 3 and 3 2 4.
                        if ((i & 1) != 0) { int t = a; a = b; b = t; }
                        // Each vertex's vt shares its v index because both lists are written per
                        // vertex in the same order.
                        if (uv != null) fo.AppendLine("f " + a + "/" + a + " " + b + "/" + b + " " + c + "/" + c);
                        else fo.AppendLine("f " + a + " " + b + " " + c);
                    }
                    run.Clear();
                };
                foreach (int i in indices)
                {
                    // A restart ends the current strip; the next index begins a new one with fresh
                    // parity.
                    if (i == 65535) flush();
                    else run.Add(i);
                }
                // Flushes the last strip, which has no closing restart.
                flush();
                // Named by the global part number, so parts of different heaps get their own files.
                files.Add(new KeyValuePair<string, string>(Name + "_" + (partBase + pn) + ".obj", fo.ToString()));
            }
        }
        // The MTL file is added only when at least one part had a texture.
        if (mtl.Length > 0) files.Add(new KeyValuePair<string, string>(Name + ".mtl", mtl.ToString()));
        return files;
    }

    // Parts whose index and vertex data fit inside the pixel bank: (part, vertex offset, vertex count, stride).
    public List<Tuple<int, int, int, int>> VertexParts()
    {
        var parts = new List<Tuple<int, int, int, int>>();
        int pi = 0;
        foreach (Heap h in Heaps)
        {
            List<HeapRec> idx = h.Recs.Where(r => r.Tag == "IXBF").ToList(), vtx = h.Recs.Where(r => r.Tag == "VXBF").ToList();
            int partBase = pi;
            // The counter advances by the pair count even for parts skipped below, keeping numbers
            // aligned with PartInfo.
            pi += Math.Min(idx.Count, vtx.Count);
            for (int n = 0; n < idx.Count && n < vtx.Count; n++)
            {
                // Uses the same vertex count and stride derivation as ExportObj. The tuple's part
                // number is global across heaps, as in ExportObj's file names.
                int count = (int)idx[n].D / 2, ioff = (int)idx[n].C;
                // Parts failing these checks are left out, so the part numbers in the list can
                // have gaps.
                if (count <= 0 || !Fits(Pix.Length, ioff, count * 2L)) continue;
                int nv = 0;
                for (int k = 0; k < count; k++) { int t = Be.U16(Pix, ioff + k * 2); if (t != 65535 && t > nv) nv = t; }
                nv++;
                int stride = (int)vtx[n].D / nv, off = (int)vtx[n].C;
                if (!Fits(Pix.Length, off, (int)vtx[n].D) || stride < 12) continue;
                parts.Add(Tuple.Create(partBase + n, off, nv, stride));
            }
        }
        return parts;
    }

    // Textured parts of the first variation for the preview: positions, primary texture coordinates,
    // optional byte bone indices/weights, and the strips unrolled into a triangle list.
    public List<MeshPart> Parts()
    {
        var parts = new List<MeshPart>();
        ParseMesh();
        var mats = MaterialTextures();
        // PartInfo gives (material, VARI index) per global part number.
        var info = PartInfo();
        int pi = 0;
        foreach (Heap h in Heaps)
        {
            List<HeapRec> idx = h.Recs.Where(r => r.Tag == "IXBF").ToList(), vtx = h.Recs.Where(r => r.Tag == "VXBF").ToList(), vxar = h.Recs.Where(r => r.Tag == "VXAR").ToList();
            int partBase = pi;
            pi += Math.Min(idx.Count, vtx.Count);
            for (int pn = 0; pn < idx.Count && pn < vtx.Count; pn++)
            {
                int k = partBase + pn;
                // Only parts listed under the first VARI are kept; parts past the end of the list
                // are skipped below for lacking a texture.
                if (k < info.Count && info[k].Item2 != 0) continue;
                string tex = null;
                if (k < info.Count && info[k].Item1 >= 0 && info[k].Item1 < mats.Count && mats[info[k].Item1].Count > 0)
                    tex = ColorTexture(mats[info[k].Item1]);
                // Untextured parts and parts without a VXAR are not previewed.
                if (tex == null || pn >= vxar.Count) continue;
                var attrs = Layout(h, vxar[pn]);
                VAttr uv = attrs.FirstOrDefault(a => a.Usage == 5 && a.Index == 0 && (a.Format == 31 || a.Format == 32));
                if (uv == null) continue;
                // Bone weights and indices are the first usage 1 and usage 2 attributes in format
                // 6, read as four bytes per vertex.
                VAttr bw = attrs.FirstOrDefault(a => a.Usage == 1 && a.Format == 6);
                VAttr bi = attrs.FirstOrDefault(a => a.Usage == 2 && a.Format == 6);
                HeapRec ib = idx[pn], vb = vtx[pn];
                int n = (int)ib.D / 2, ioff = (int)ib.C;
                if (n <= 0 || !Fits(Pix.Length, ioff, n * 2L)) continue;
                int[] indices = new int[n];
                int maxIdx = 0;
                for (int i = 0; i < n; i++) { indices[i] = Be.U16(Pix, ioff + i * 2); if (indices[i] != 65535 && indices[i] > maxIdx) maxIdx = indices[i]; }
                int nv = maxIdx + 1, bytes = (int)vb.D, off = (int)vb.C, stride = bytes / nv;
                // Besides ExportObj's checks, the UV attribute must lie inside one vertex, or the
                // part is dropped.
                if (!Fits(Pix.Length, off, bytes) || stride < 12 || uv.Offset < 0 || uv.Offset + 4 > stride) continue;
                // VOff and Stride let a caller go back to the raw vertex bytes in the pixel bank.
                var mp = new MeshPart { Tex = tex, N = nv, V = new float[nv * 3], UV = new float[nv * 2], VOff = off, Stride = stride };
                for (int i = 0; i < nv; i++)
                {
                    int v = off + i * stride;
                    mp.V[i * 3] = BeFloat(Pix, v);
                    mp.V[i * 3 + 1] = BeFloat(Pix, v + 4);
                    mp.V[i * 3 + 2] = BeFloat(Pix, v + 8);
                    int t = v + uv.Offset;
                    mp.UV[i * 2] = Half(Be.U16(Pix, t));
                    mp.UV[i * 2 + 1] = Half(Be.U16(Pix, t + 2));
                }
                // Bone data is kept only when both attributes exist and fit inside a vertex;
                // otherwise BI and BW stay null.
                if (bw != null && bi != null && bw.Offset >= 0 && bi.Offset >= 0 && bw.Offset + 4 <= stride && bi.Offset + 4 <= stride)
                {
                    mp.BI = new byte[nv * 4];
                    mp.BW = new float[nv * 4];
                    for (int i = 0; i < nv; i++)
                        for (int k2 = 0; k2 < 4; k2++)
                        {
                            int v = off + i * stride;
                            mp.BI[i * 4 + k2] = Pix[v + bi.Offset + k2];
                            // Weights are bytes scaled to 0..1: 255 gives 1.0 and 128 about 0.502.
                            mp.BW[i * 4 + k2] = Pix[v + bw.Offset + k2] / 255f;
                        }
                }
                var tris = new List<int>(n * 3);
                // p0 and p1 are the two previous indices of the current strip; run counts indices
                // since the last restart.
                int p0 = -1, p1 = -1, run = 0;
                foreach (int i in indices)
                {
                    // Resetting run is enough, because p0 and p1 are overwritten before run
                    // reaches 2 again.
                    if (i == 65535) { run = 0; continue; }
                    // As in ExportObj, a triangle needs two prior indices and three distinct
                    // vertices; skipped ones still advance run, so parity is kept.
                    if (run >= 2 && p0 != p1 && p1 != i && p0 != i)
                    {
                        // Even positions keep (p0, p1, i) and odd ones swap the first two: strip
                        // 0,1,2,3 becomes triangles 0 1 2 and 2 1 3.
                        if ((run & 1) == 0) { tris.Add(p0); tris.Add(p1); tris.Add(i); }
                        else { tris.Add(p1); tris.Add(p0); tris.Add(i); }
                    }
                    p0 = p1; p1 = i; run++;
                }
                mp.F = tris.ToArray();
                parts.Add(mp);
            }
        }
        return parts;
    }

    /// <summary>
    /// Preview data for one part; F holds zero-based indices into V and UV, three per triangle.
    /// </summary>
    public class MeshPart
    {
        public string Tex;
        public float[] V;       // interleaved x,y,z
        public float[] UV;      // interleaved u,v per vertex
        public int[] F;         // triangle vertex indices
        public int N;           // vertex count
        public int VOff, Stride;
        public byte[] BI;       // bone indices per vertex, 4 each
        public float[] BW;      // bone weights per vertex, 4 each, 0..1
    }

    /// <summary>
    /// Mip chain of an RGBA8 image built by 2x2 box filtering.
    /// </summary>
    public class Img
    {
        public int Levels;      // level 0 is mip 0
        public byte[][] Px;     // RGBA8 per level
        public int[] W, H;
        public static Img Make(byte[] rgba, int w, int h)
        {
            var lv = new List<byte[]> { rgba };
            var ws = new List<int> { w };
            var hs = new List<int> { h };
            // Halving continues while both sides exceed 1, up to 12 levels: 256x128 yields 8
            // levels ending at 2x1.
            while (w > 1 && h > 1 && lv.Count < 12)
            {
                int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
                byte[] s = lv[lv.Count - 1], d = new byte[nw * nh * 4];
                for (int y = 0; y < nh; y++)
                    for (int x = 0; x < nw; x++)
                        for (int k = 0; k < 4; k++)
                        {
                            int a = ((2 * y) * w + 2 * x) * 4 + k, b = a + 4, c = a + w * 4, e = c + 4;
                            // The +2 rounds the average of four to the nearest value: 10, 11, 11,
                            // 11 give (43 + 2) >> 2 = 11.
                            d[(y * nw + x) * 4 + k] = (byte)((s[a] + s[b] + s[c] + s[e] + 2) >> 2);
                        }
                lv.Add(d); ws.Add(nw); hs.Add(nh); w = nw; h = nh;
            }
            return new Img { Levels = lv.Count, Px = lv.ToArray(), W = ws.ToArray(), H = hs.ToArray() };
        }
    }

    // Preview rasterizer: perspective-free projection, barycentric depth buffer, point-sampled
    // texture with mip selection (UVs are repeat-wrapped).
    public static byte[] Render(List<MeshPart> parts, Dictionary<string, Img> tex, int W, int H, double yaw, double pitch, double zoom, double panX = 0, double panY = 0)
    {
        byte[] rgba = new byte[W * H * 4];
        // The image starts as an opaque dark grey background.
        for (int i = 0; i < rgba.Length; i += 4) { rgba[i] = 30; rgba[i + 1] = 30; rgba[i + 2] = 34; rgba[i + 3] = 255; }
        // With no parts only the background is returned and Extent is not called.
        if (parts.Count == 0) return rgba;
        double[] ctr = new double[3]; double dia;
        Extent(parts, ctr, out dia);
        double cx = ctr[0], cy = ctr[1], cz = ctr[2];
        // Maps the largest side of the bounds to 90% of the height before zoom; the Max keeps a
        // flat or single-point model from dividing by zero.
        double scale = (H * 0.9) / Math.Max(0.001, dia) * zoom;
        double cosy = Math.Cos(yaw), siny = Math.Sin(yaw), cosp = Math.Cos(pitch), sinp = Math.Sin(pitch);
        // Depth holds the nearest z so far; larger is nearer, so it starts very low.
        var depth = new float[W * H]; for (int i = 0; i < depth.Length; i++) depth[i] = -1e9f;
        foreach (var p in parts)
        {
            Img t = null;
            // Parts whose texture is not in the dictionary are drawn flat-shaded grey.
            tex.TryGetValue(p.Tex, out t);
            float[] sx = new float[p.N], sy = new float[p.N], sz = new float[p.N];
            for (int i = 0; i < p.N; i++)
            {
                double x = p.V[i * 3], y = p.V[i * 3 + 1], z = p.V[i * 3 + 2];
                Project(x, y, z, cx, cy, cz, scale, cosy, siny, cosp, sinp, W, H, panX, panY, out sx[i], out sy[i], out sz[i]);
            }
            for (int f = 0; f + 2 < p.F.Length; f += 3)
            {
                int a = p.F[f], b = p.F[f + 1], c = p.F[f + 2];
                float ax = sx[a], ay = sy[a], bx = sx[b], by = sy[b], cx2 = sx[c], cy2 = sy[c];
                // The triangle's bounding box is clipped to the viewport; a box left empty means
                // the triangle is off-screen.
                int rx0 = (int)Math.Max(0, Math.Floor(Math.Min(ax, Math.Min(bx, cx2))));
                int rx1 = (int)Math.Min(W - 1, Math.Ceiling(Math.Max(ax, Math.Max(bx, cx2))));
                int ry0 = (int)Math.Max(0, Math.Floor(Math.Min(ay, Math.Min(by, cy2))));
                int ry1 = (int)Math.Min(H - 1, Math.Ceiling(Math.Max(ay, Math.Max(by, cy2))));
                if (rx0 > rx1 || ry0 > ry1) continue;
                // Twice the signed screen area; dividing by it makes the weights positive inside
                // for either winding, so no face is culled.
                float area = (by - cy2) * (ax - cx2) + (cx2 - bx) * (ay - cy2);
                // Degenerate triangles are skipped, which also keeps the divisions below finite.
                if (Math.Abs(area) < 1e-6f) continue;
                float u0 = p.UV[a * 2], v0 = p.UV[a * 2 + 1], u1 = p.UV[b * 2], v1 = p.UV[b * 2 + 1], u2 = p.UV[c * 2], v2 = p.UV[c * 2 + 1];
                // screen-space texel density, for picking the mip level below
                int lo = 0; byte[] src = null; int srcW = 0, srcH = 0;
                if (t != null)
                {
                    // lod compares texels to pixels: with the UV cross product times W0 * H0 at
                    // 400 and |area| at 200, lod = 400 / 100 = 4 and the level is round(0.5 * log2
                    // 4) = 1; lod up to 1 keeps level 0, and the level is clamped to the last one.
                    double lod = Math.Abs((u1 - u0) * (v2 - v0) - (u2 - u0) * (v1 - v0)) * t.W[0] * t.H[0] / (Math.Abs(area) * 0.5);
                    if (lod > 1) lo = Math.Min(t.Levels - 1, (int)Math.Round(0.5 * Math.Log(lod, 2)));
                    src = t.Px[lo]; srcW = t.W[lo]; srcH = t.H[lo];
                }
                // it and jt are how much w0 and w1 change per pixel step in x, so the inner loop
                // updates them by addition.
                float it = (by - cy2) / area, jt = (cy2 - ay) / area;
                // flat shading from the face normal, so untextured meshes stay readable
                float shade = 1f;
                float e1x = bx - ax, e1y = by - ay, e1z = sz[b] - sz[a];
                float e2x = cx2 - ax, e2y = cy2 - ay, e2z = sz[c] - sz[a];
                float nx = e1y * e2z - e1z * e2y, ny = e1z * e2x - e1x * e2z, nz = e1x * e2y - e1y * e2x;
                float nl = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Shade is 0.3 plus 0.7 times how much the normal faces the viewer, so edge-on
                // faces get 30% brightness and face-on ones full.
                if (nl >= 1e-9f) shade = 0.3f + 0.7f * Math.Abs(nz) / nl;
                float z0 = sz[a], z1 = sz[b], z2 = sz[c];
                for (int y = ry0; y <= ry1; y++)
                {
                    // Weights at the row's first pixel; each step right then adds it and jt.
                    float w0 = ((by - cy2) * (rx0 - cx2) + (cx2 - bx) * (y - cy2)) / area;
                    float w1 = ((cy2 - ay) * (rx0 - cx2) + (ax - cx2) * (y - cy2)) / area;
                    for (int x = rx0; x <= rx1; x++, w0 += it, w1 += jt)
                    {
                        float w2 = 1 - w0 - w1;
                        // A negative weight means the pixel lies outside the triangle.
                        if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                        float z = w0 * z0 + w1 * z1 + w2 * z2;
                        int idx = y * W + x;
                        // Equal depths pass, so a later triangle at the same depth overwrites.
                        if (z < depth[idx]) continue;
                        byte r = (byte)(170 * shade), g = (byte)(170 * shade), bl = (byte)(180 * shade);
                        if (src != null)
                        {
                            double u = w0 * u0 + w1 * u1 + w2 * u2, v = w0 * v0 + w1 * v1 + w2 * v2;
                            // Repeat wrapping keeps the fractional part: u = 1.25 samples at 0.25
                            // of the width, and u = -0.25 at 0.75.
                            int tx = (int)Math.Floor((u - Math.Floor(u)) * srcW), ty = (int)Math.Floor((v - Math.Floor(v)) * srcH);
                            // Clamps the case where float rounding makes the product reach the
                            // full size.
                            if (tx >= srcW) tx = srcW - 1; if (ty >= srcH) ty = srcH - 1;
                            int ti = (ty * srcW + tx) * 4;
                            // Texels with alpha below 64 are discarded, leaving the depth and
                            // colour behind untouched.
                            if (src[ti + 3] < 64) continue;
                            r = src[ti]; g = src[ti + 1]; bl = src[ti + 2];
                        }
                        depth[idx] = z; rgba[idx * 4] = r; rgba[idx * 4 + 1] = g; rgba[idx * 4 + 2] = bl; rgba[idx * 4 + 3] = 255;
                    }
                }
            }
        }
        return rgba;
    }

    // Render's frame of the parts: the centre of their bounds and their largest side. GlView frames
    // with it too.
    internal static void Extent(List<MeshPart> parts, double[] c, out double dia)
    {
        // The ±1e9 starting bounds assume coordinates inside that range; V is read as x, y, z
        // triples by i % 3.
        float[] mn = { 1e9f, 1e9f, 1e9f }, mx = { -1e9f, -1e9f, -1e9f };
        foreach (var p in parts) for (int i = 0; i < p.V.Length; i++) { int a = i % 3; mn[a] = Math.Min(mn[a], p.V[i]); mx[a] = Math.Max(mx[a], p.V[i]); }
        for (int a = 0; a < 3; a++) c[a] = (mn[a] + mx[a]) / 2;
        // The largest side of the box, not its diagonal.
        dia = Math.Max(mx[1] - mn[1], Math.Max(mx[0] - mn[0], mx[2] - mn[2]));
    }

    // Render's camera for one point: centre (cx, cy, cz), scale in pixels per unit, pan as a
    // fraction of the W x H viewport. sz is the depth, larger is nearer. GlView projects with it
    // too, so a point it picks is where Render drew it.
    internal static void Project(double x, double y, double z, double cx, double cy, double cz, double scale,
        double cosy, double siny, double cosp, double sinp, int W, int H, double panX, double panY,
        out float sx, out float sy, out float sz)
    {
        // Rotates by yaw about the vertical axis, then by pitch about the horizontal one; with yaw
        // and pitch 0 and no pan, the centre lands at (W / 2, H / 2).
        x -= cx; z -= cz;
        double rx = x * cosy + z * siny; double rz = -x * siny + z * cosy;
        double ry = y - cy; double ry2 = ry * cosp - rz * sinp; double rz2 = ry * sinp + rz * cosp;
        // Screen y grows downward, so rotated y is subtracted; W / 2 and H / 2 are integer
        // divisions.
        sx = (float)(W / 2 + rx * scale + panX * W); sy = (float)(H / 2 - ry2 * scale + panY * H); sz = (float)rz2;
    }

    /// <summary>
    /// Builds a model from the MDV bank alone with a 64-byte pixel bank of zeros, for callers that
    /// read heap, name and texture header data.
    /// </summary>
    public static MdlFile LoadHeader(string name, byte[] vir) { return Load(name, vir, new byte[64]); }

    // Triangle list (9 floats each) taken from the OBJ export.
    public List<float[]> Triangles()
    {
        var tris = new List<float[]>();
        // Each OBJ starts its own vertex list, so pos is reset per file and face indices resolve
        // within that part.
        foreach (var kv in ExportObj())
        {
            if (!kv.Key.EndsWith(".obj")) continue;
            var pos = new List<float[]>();
            foreach (string line in kv.Value.Split('\n'))
            {
                string s = line.Trim();
                var f = s.Split(' ');
                // vt, mtllib, usemtl and comment lines match neither branch and are ignored.
                if (f[0] == "v") pos.Add(new[] { float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture) });
                else if (f[0] == "f")
                {
                    var t = new float[9];
                    bool ok = true;
                    // Only the part before any '/' is the position index; an out-of-range index
                    // drops the whole face.
                    for (int i = 0; i < 3 && ok; i++) { int v = int.Parse(f[i + 1].Split('/')[0]) - 1; if (v < 0 || v >= pos.Count) { ok = false; break; } float[] p = pos[v]; t[i * 3] = p[0]; t[i * 3 + 1] = p[1]; t[i * 3 + 2] = p[2]; }
                    if (ok) tris.Add(t);
                }
            }
        }
        return tris;
    }

    /// <summary>
    /// Filled by Load, one entry per accepted HEAP block in bank order.
    /// </summary>
    public List<Heap> Heaps = new List<Heap>();
    /// <summary>
    /// Filled by ParseMesh in walk order; MaterialTextures and PartInfo rely on that order.
    /// </summary>
    public List<Rec> Records = new List<Rec>();
    public List<string> Strings = new List<string>();

    /// <summary>
    /// One record of the MESH tree: an 8-byte header of tag and big-endian size, then the payload.
    /// </summary>
    public class Rec
    {
        public string Tag;
        public int Pos;    // absolute offset of the 8-byte header
        public int Size;   // bytes after the header
        /// <summary>
        /// A trailing partial word of the payload is not included.
        /// </summary>
        public uint[] F;   // payload as uint32s
    }

    // MESH and STRB payloads hold nested records, STRL a list of zero-terminated strings.
    // Stop at the first tag that isn't at least three of [A-Z0-9].
    void Walk(int p, int end)
    {
        while (p + 8 <= end && p + 8 <= Vir.Length)
        {
            string tag = TagStr(Vir, p);
            int size = (int)Be.U32(Vir, p + 4);
            // Trailing zero bytes are trimmed before the check, so three uppercase letters or
            // digits followed by a zero byte pass.
            bool ok = tag.TrimEnd('\0').Length >= 3 && tag.TrimEnd('\0').All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'));
            if (!ok || size < 0) break;
            // A record running past its parent ends this level's walk without adding it.
            if ((long)p + 8 + size > end) return;
            var rec = new Rec { Tag = tag.TrimEnd('\0'), Pos = p, Size = size };
            int n = Math.Max(0, size / 4);
            rec.F = new uint[n];
            for (int i = 0; i < n; i++) rec.F[i] = Be.U32(Vir, p + 8 + i * 4);
            Records.Add(rec);
            // Nested records are walked depth-first right after their parent is added, so Records
            // stays in file order.
            if (tag == "MESH") Walk(p + 8, p + 8 + size);
            // STRB children start four bytes into its payload.
            if (tag == "STRB") Walk(p + 12, p + 8 + size);
            if (tag == "STRL")
            {
                // Each string ends at a zero byte or the payload end, and q steps past the
                // terminator.
                int q = p + 8, e = p + 8 + size;
                while (q < e)
                {
                    int z = q;
                    while (z < e && Vir[z] != 0) z++;
                    Strings.Add(Encoding.ASCII.GetString(Vir, q, z - q));
                    q = z + 1;
                }
            }
            // Moves to the next sibling record.
            p += 8 + size;
        }
    }

    public void ParseMesh()
    {
        // Clearing first lets it be called repeatedly, as ExportObj, Parts and DumpMaterials do,
        // without duplicating records.
        Records.Clear(); Strings.Clear();
        // Only the first MESH found at a 16-byte aligned offset is walked, bounded by its declared
        // size and by the bank.
        for (int i = 0; i + 16 < Vir.Length; i += 16)
            if (Tag4(Vir, i, "MESH")) { Walk(i, Math.Min(Vir.Length, i + 8 + (int)Be.U32(Vir, i + 4))); return; }
    }

    /// <summary>
    /// Indices past the string list come back as '#' plus hex, so 26 gives "#1A".
    /// </summary>
    string Str(uint i) { return i < Strings.Count ? Strings[(int)i] : "#" + i.ToString("X"); }

    // Texture names per SAMP record, one list per material, taken from each SSTV entry.
    public List<List<string>> MaterialTextures()
    {
        // Parses only when nothing has been parsed yet.
        if (Records.Count == 0) ParseMesh();
        var ms = new List<List<string>>();
        foreach (var r in Records.Where(r => r.Tag == "SAMP"))
        {
            var ts = new List<string>();
            for (int i = 0; i + 3 < r.F.Length; i++)
                if (r.F[i] == 0x53535456) { ts.Add(Str(r.F[i + 3])); i += 4; }
            ms.Add(ts);
        }
        return ms;
    }

    // Pick the albedo from a material's texture names: prefer an _A (albedo) name, then any name
    // that isn't a UV, normal, G-buffer, noise or shadow map, then fall back to the first one.
    public static string ColorTexture(List<string> tex)
    {
        // For UV_BODY, BODY_N and BODY_D, no _A name matches and the first two count as data, so
        // BODY_D is returned.
        Func<string, bool> isColor = n => {
            string u = n.ToUpperInvariant();
            return u.Contains("_A_") || u.EndsWith("_A") || u.Contains("_A.") || u.EndsWith("_A_DDS") || u.EndsWith("_A_PSD") || u.EndsWith("_A_TGA");
        };
        Func<string, bool> isData = n => {
            string u = n.ToUpperInvariant();
            return u.StartsWith("UV_") || u.Contains("_N_") || u.EndsWith("_N") || u.Contains("_G_") || u.Contains("NOIZ") || u.Contains("SHADOW");
        };
        foreach (string t in tex) if (isColor(t)) return t;
        foreach (string t in tex) if (!isData(t)) return t;
        // Returns null only for an empty list.
        return tex.Count > 0 ? tex[0] : null;
    }

    public List<int> PartMaterials()
    {
        // Material indices per global part number, in PartInfo's order.
        return PartInfo().Select(t => t.Item1).ToList();
    }

    // Each VARI record lists its parts as PRIM entries whose seventh word after the tag is the
    // material index. Returns (material index, VARI index) per part, in the order the parts appear.
    public List<Tuple<int, int>> PartInfo()
    {
        if (Records.Count == 0) ParseMesh();
        var parts = new List<Tuple<int, int>>();
        // mat counts VARI records and becomes each tuple's second item.
        int mat = 0;
        foreach (var v in Records.Where(r => r.Tag == "VARI"))
        {
            for (int i = 0; i + 7 < v.F.Length; i++)
                if (v.F[i] == 0x5052494D)
                {
                    parts.Add(Tuple.Create((int)v.F[i + 7], mat));
                    // i += 8 plus the loop's step skips the nine words of a PRIM entry.
                    i += 8;
                }
            mat++;
        }
        return parts;
    }

    // Attribute list of a VXAR: with the 0x100005 header, attribute count at +24 and 12-byte entries
    // from +56; otherwise scan for plausible 12-byte entries.
    public List<VAttr> Layout(Heap h, HeapRec vxar)
    {
        var attrs = new List<VAttr>();
        // b is the attribute block's start; end is held 12 bytes short of the bank so each
        // three-word read stays inside.
        int b = h.HeaderBase + (int)vxar.Off, end = Math.Min(Vir.Length - 12, b + (int)vxar.Size);
        if (b < 0) return attrs;
        int off = 0;
        if (b + 56 <= end && Be.U32(Vir, b) == 0x100005)
        {
            int n = (int)Be.U32(Vir, b + 24);
            for (int i = 0, p = b + 56; i < n && p + 12 <= end + 12; i++, p += 12)
            {
                uint desc = Be.U32(Vir, p), sem = Be.U32(Vir, p + 4), next = Be.U32(Vir, p + 8);
                // Each attribute's offset is the previous entry's third word, starting at 0: third
                // words 0x18 then 0x1C place the second attribute at 24 and the third at 28. Usage
                // is bits 16-23 and index bits 8-15 of the semantic word.
                attrs.Add(new VAttr { Offset = off, Format = (int)desc & 63, Usage = (int)(sem >> 16) & 255, Index = (int)(sem >> 8) & 255 });
                off = (int)next;
            }
            return attrs;
        }
        // Moves 4 bytes at a time until a triple looks like an entry, then reads consecutive
        // 12-byte entries (p += 8 plus the step) and stops at the first that does not.
        for (int p = b; p < end; p += 4)
        {
            uint desc = Be.U32(Vir, p), sem = Be.U32(Vir, p + 4), next = Be.U32(Vir, p + 8);
            // A plausible entry has a zero top byte in both words, a descriptor byte 2 of 16 to
            // 63, a usage below 16 and a next offset below 256.
            bool ok = (desc & 0xFF000000) == 0 && ((desc >> 16) & 255) >= 16 && ((desc >> 16) & 255) <= 63
                && (sem & 0xFF000000) == 0 && ((sem >> 16) & 255) < 16 && next < 256;
            if (!ok) { if (attrs.Count > 0) break; else continue; }
            attrs.Add(new VAttr { Offset = off, Format = (int)desc & 63, Usage = (int)(sem >> 16) & 255, Index = (int)(sem >> 8) & 255 });
            off = (int)next; p += 8;
        }
        return attrs;
    }

    public string DumpMaterials()
    {
        ParseMesh();
        var sb = new StringBuilder();
        sb.AppendLine(Records.Count + " records, " + Strings.Count + " strings");
        // Adds a histogram of record tags, such as "SAMPx3".
        foreach (var g in Records.GroupBy(r => r.Tag)) sb.Append(g.Key + "x" + g.Count() + " ");
        sb.AppendLine();
        foreach (var r in Records)
        {
            if (r.Tag != "MATE" && r.Tag != "SAMP" && r.Tag != "SSTV" && r.Tag != "PRIM" && r.Tag != "VARI") continue;
            sb.Append(r.Tag + " @" + r.Pos.ToString("X") + ":");
            // Words smaller than the string count are shown as [index]string and others in hex, so
            // small plain numbers also appear with a string.
            foreach (uint v in r.F) sb.Append(" " + (v < Strings.Count ? "[" + v + "]" + Strings[(int)v] : v.ToString("X")));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public string Summary()
    {
        var sb = new StringBuilder();
        sb.AppendLine(Name + ": " + Heaps.Count + " heap(s), MDV " + Vir.Length + " bytes, MDP " + Pix.Length + " bytes");
        foreach (var h in Heaps)
        {
            var counts = h.Recs.GroupBy(r => r.Tag).Select(g => g.Key + "x" + g.Count());
            sb.AppendLine("  heap @" + h.Start.ToString("X") + ": " + string.Join(" ", counts));
            // NT_RECS enables per-record lines: "all" lists every tag, any other value only the
            // buffer and attribute tags.
            if (Environment.GetEnvironmentVariable("NT_RECS") != null)
            foreach (var r in h.Recs.Where(r => Environment.GetEnvironmentVariable("NT_RECS") == "all" || r.Tag == "IXBF" || r.Tag == "VXBF" || r.Tag == "VXST" || r.Tag == "VXAR" || r.Tag == "VXBO"))
            {
                if (r.Tag == "VXBO")
                {
                    int b = h.HeaderBase + (int)r.Off; var sb2 = new StringBuilder();
                    // VXBO blocks are dumped as big-endian words, VXAR blocks below as bytes in
                    // groups of four.
                    for (int k = 0; k < (int)r.Size && b >= 0 && b + k + 4 <= Vir.Length; k += 4) sb2.Append(Be.U32(Vir, b + k).ToString("X") + " ");
                    sb.AppendLine("    VXBODATA " + sb2);
                }
                if (r.Tag == "VXAR")
                {
                    int b = h.HeaderBase + (int)r.Off; var sb2 = new StringBuilder();
                    for (int k = 0; k < (int)r.Size && b >= 0 && b + k < Vir.Length; k++) { sb2.Append(Vir[b + k].ToString("X2")); if ((k & 3) == 3) sb2.Append(' '); }
                    sb.AppendLine("    VXARDATA " + sb2);
                }
                sb.AppendLine("    " + r.Tag + " A=" + r.A.ToString("X") + " B=" + r.B.ToString("X") + " off=" + r.Off.ToString("X") + " size=" + r.Size.ToString("X") + " C=" + r.C.ToString("X") + " D=" + r.D.ToString("X") + " E=" + r.E.ToString("X"));
            }
        }
        // NT_BIDX appends the bone index report.
        if (Environment.GetEnvironmentVariable("NT_BIDX") != null) sb.Append(BoneIndexStats());
        var arc = Textures();
        foreach (var t in arc.Textures)
            sb.AppendLine("  tex " + t.Name + " " + t.Width + "x" + t.Height + " " + t.FormatName);
        return sb.ToString();
    }

    public string BoneIndexStats()
    {
        var sb = new StringBuilder();
        int pi = 0;
        foreach (Heap h in Heaps)
        {
            var idx = h.Recs.Where(r => r.Tag == "IXBF").ToList();
            var vtx = h.Recs.Where(r => r.Tag == "VXBF").ToList();
            var vxar = h.Recs.Where(r => r.Tag == "VXAR").ToList();
            // Parts are visited while IXBF, VXBF and VXAR all have an n-th entry; pi advances once
            // per visited part, whether reported or skipped.
            for (int n = 0; n < idx.Count && n < vtx.Count && n < vxar.Count; n++)
            {
                var attrs = Layout(h, vxar[n]);
                var bi = attrs.FirstOrDefault(a => a.Usage == 2);
                var bw = attrs.FirstOrDefault(a => a.Usage == 1);
                // Parts without a usage 2 attribute are only named in the report.
                if (bi == null) { sb.AppendLine("  part " + pi + ": sem indices"); pi++; continue; }
                int count = (int)idx[n].D / 2, ioff = (int)idx[n].C;
                if (!Fits(Pix.Length, ioff, count * 2L)) { pi++; continue; }
                int nv = 0;
                for (int k = 0; k < count; k++) { int v = Be.U16(Pix, ioff + k * 2); if (v != 65535 && v > nv) nv = v; }
                nv++;
                int stride = (int)vtx[n].D / nv, off = (int)vtx[n].C;
                if (!Fits(Pix.Length, off, (int)vtx[n].D) || stride < 12 || bi.Offset < 0 || bi.Offset + 4 > stride
                    || (bw != null && (bw.Offset < 0 || bw.Offset + 4 > stride))) { pi++; continue; }
                var seen = new SortedSet<int>();
                for (int v = 0; v < nv; v++) for (int k = 0; k < 4; k++)
                {
                    // Without a weight attribute every slot counts; with one, only slots of
                    // nonzero weight add their index.
                    int w = bw == null ? 1 : Pix[off + v * stride + bw.Offset + k];
                    if (w != 0) seen.Add(Pix[off + v * stride + bi.Offset + k]);
                }
                sb.AppendLine("  part " + pi + " (" + nv + " v, stride " + stride + ", fmt " + bi.Format + "/" + (bw != null ? bw.Format : -1) + "): " + string.Join(",", seen));
                if (Environment.GetEnvironmentVariable("NT_BIDX") == "v")
                {
                    sb.AppendLine("    layout: " + string.Join(" ", attrs.Select(a => a.Usage + "." + a.Index + "@" + a.Offset + "/f" + a.Format)));
                    // Samples about four vertices, every nv / 4-th one, or every vertex when nv is
                    // below 4.
                    for (int v = 0; v < nv; v += Math.Max(1, nv / 4))
                    {
                        int vo = off + v * stride;
                        var row = new StringBuilder();
                        for (int k = 0; k < stride; k++) { row.Append(Pix[vo + k].ToString("X2")); if ((k & 3) == 3) row.Append(' '); }
                        sb.AppendLine("    v" + v + ": " + BeFloat(Pix, vo).ToString("F3") + "," + BeFloat(Pix, vo + 4).ToString("F3") + "," + BeFloat(Pix, vo + 8).ToString("F3") + "  " + row);
                    }
                }
                pi++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// One vertex attribute: byte offset within the vertex, format from the descriptor's low 6
    /// bits, usage and index from the semantic word.
    /// </summary>
    public class VAttr { public int Offset; public int Format; public int Usage; public int Index; }
}
