/*
 * Loads one model's mesh from a descriptor byte array and a data byte array (unpacked first when
 * `Lzo.IsContainer` says so), edits it in memory and writes both arrays back. `Load` walks the
 * VXST records of the first heap and links each index list (`IBuf`) to the vertex buffer (`VBuf`)
 * it draws from. Several index lists can share one `VBuf` through `Users`, so edits either change
 * every list or change `Users[0]` and copy the result to lists that matched it (`Sync`). Vertices
 * stay as raw bytes, `Stride` each, read and written through `Pos`/`SetPos` and `Uv`/`SetUv`.
 * `Snapshot` and `Restore` keep undo copies. `Build` lays the lists and buffers out again and
 * rewrites offsets in a copy of the descriptor; every other method relies on `md` and `heap`,
 * which only `Load` sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Text.RegularExpressions;

// Edicao dos modelos: carrega as partes do HEAP, move e apaga vertices e salva de volta.
public class EditModel {
    /// <summary>
    /// One vertex buffer, keyed in Load by its data position C, so two VXBF records pointing at the
    /// same bytes share one VBuf and both offsets end up in Hdrs for Build to rewrite.
    /// </summary>
    public class VBuf {
        public int Hdr;            // offset do cabecalho no .MDV
        public int C;              // inicio dos dados no .MDP
        /// <summary>
        /// Bytes per vertex, derived in Load and never below 12, so the three position floats at
        /// the start of each vertex always fit.
        /// </summary>
        public int Stride;
        /// <summary>
        /// Every method that adds or removes vertices replaces Data with a new array of the new
        /// size, because Count is derived from its length.
        /// </summary>
        public byte[] Data;
        public string Tex;
        /// <summary>
        /// Set in Load when at least one part using this buffer has a zero second part-info value;
        /// only such parts give Tex.
        /// </summary>
        public bool Drawn;
        public int Index;          // parte a que este buffer pertence
        public List<int> Hdrs = new List<int>();
        /// <summary>
        /// Byte offset of the UV pair inside a vertex; while it stays -1, Uv returns 0,0 and SetUv
        /// writes nothing.
        /// </summary>
        public int UvOffset = -1;
        public List<MdlFile.VAttr> Layout;   // campos no formato da parte
        /// <summary>
        /// Built from Layout as "Usage.Index@OffsetfFormat" entries joined by ';', so two buffers
        /// with the same fields in the same places get equal strings.
        /// </summary>
        public string Sig;                   // assinatura, para comparar entre modelos
        public int Mat = -1;       // material da parte (indice do record MATE)
        public List<IBuf> Users = new List<IBuf>();   // indice usando este buffer de vertices
        /// <summary>
        /// Integer division, so trailing bytes shorter than one stride are not counted as a vertex.
        /// </summary>
        public int Count { get { return Data.Length / Stride; } }
    }
    /// <summary>
    /// One index list at data position C; Tris holds triangles as three vertex indices each, while
    /// Orig and OrigBytes keep the loaded triangles and raw bytes so Build can write the original
    /// bytes when Tris still equals Orig.
    /// </summary>
    public class IBuf {
        public int Hdr;
        public int C;
        public List<int> Hdrs = new List<int>();
        public List<int> Tris = new List<int>();
        public List<int> Streams = new List<int>();   // cabecalhos com a quantidade de indices, um por parte
        public List<int> Orig;
        public byte[] OrigBytes;
        /// <summary>
        /// The vertex buffer these indices point into; this list is also in V.Users.
        /// </summary>
        public VBuf V;
    }
    /// <summary>
    /// Sorted by data position at Load, and each VBuf.Index equals its position here; Snapshot and
    /// Restore address buffers by that position.
    /// </summary>
    public List<VBuf> Buffers = new List<VBuf>();
    public List<IBuf> Indices = new List<IBuf>();
    /// <summary>
    /// Private copy of the descriptor; Build clones it again before writing, while PaintTexture
    /// writes into it directly.
    /// </summary>
    public byte[] Mdv;
    /// <summary>
    /// Unpacked data as loaded; mesh edits never write here, and Build reads the untouched bytes
    /// from it.
    /// </summary>
    public byte[] Pix;
    public string Name;
    MdlFile md;
    Heap heap;

    /// <summary>
    /// Short reader for 32-bit header values, used on the descriptor throughout Load.
    /// </summary>
    static uint U(byte[] d, int o) { return Be.U32(d, o); }

    // carrega o modelo com as partes de malha reconstruidas: cada buffer guarda os indices ORIGINAIS
    // e, ao salvar, usa o que voce editou

    public static EditModel Load(string name, byte[] mdv, byte[] mdp) {
        // Both inputs are cloned, so edits never reach the caller's arrays.
        var m = new EditModel();
        m.Name = name; m.Mdv = (byte[])mdv.Clone();
        // The data is kept unpacked; Build writes it back unpacked as well.
        m.Pix = Lzo.IsContainer(mdp) ? Lzo.Unpack(mdp) : (byte[])mdp.Clone();
        m.md = MdlFile.Load(name, m.Mdv, m.Pix);
        // Only the first heap is used; a model without one cannot be edited.
        if (m.md.Heaps.Count == 0) throw new Exception("modelo sem HEAP");
        m.heap = m.md.Heaps[0];
        var heap = m.heap;
        var byOff = new Dictionary<uint, HeapRec>();
        // Maps a record offset to the first record found there; later duplicates are ignored.
        foreach (HeapRec r in heap.Recs) if (!byOff.ContainsKey(r.Off)) byOff[r.Off] = r;
        var bufs = new Dictionary<uint, VBuf>();
        var idxs = new Dictionary<uint, IBuf>();
        // One texture list per MATE record, indexed by material number taken from the part info.
        var mtex = m.md.MaterialTextures();   // ordem dos records MATE = ordem que o jogo usa
        var pinfo = m.md.PartInfo();
        // Both lists keep record order; the position of an IXBF inside ix is the index used into
        // pinfo below.
        var vx = heap.Recs.Where(r=>r.Tag=="VXST").ToList();
        var ix = heap.Recs.Where(r=>r.Tag=="IXBF").ToList();
        for (int i = 0; i < vx.Count; i++) {
            // no HEAP o cabecalho do VXST traz os offsets da lista de indice (+24), do
            // layout dos vertices (+28) e do buffer de vertices (+44)
            int b = heap.HeaderBase + (int)vx[i].Off;
            // These values are record offsets, resolved through byOff rather than used as data
            // positions.
            uint ixOff = U(m.Mdv, b + 24), arOff = U(m.Mdv, b + 28), vxOff = U(m.Mdv, b + 44);
            HeapRec ixRec, vb, vxar;
            // A VXST whose offsets do not resolve to an IXBF and a VXBF record is skipped
            // entirely; no buffer is created for it.
            if (!byOff.TryGetValue(ixOff, out ixRec) || ixRec.Tag != "IXBF") continue;
            if (!byOff.TryGetValue(vxOff, out vb) || vb.Tag != "VXBF") continue;
            // The layout record is optional; when missing, vxar stays null and UvOffset, Layout
            // and Sig are left unset.
            byOff.TryGetValue(arOff, out vxar);
            VBuf buf;
            // Buffers are keyed by data position, not by record, so parts sharing the same vertex
            // bytes share one VBuf.
            if (!bufs.TryGetValue(vb.C, out buf)) {
                buf = new VBuf { Hdr = (int)vxOff, C = (int)vb.C };
                bufs[vb.C] = buf;
            }
            if (!buf.Hdrs.Contains((int)vxOff)) buf.Hdrs.Add((int)vxOff);
            IBuf ibuf;
            // Index lists are keyed the same way, so the strip decoding below runs once per
            // distinct list even when several VXST records use it.
            if (!idxs.TryGetValue(ixRec.C, out ibuf)) {
                ibuf = new IBuf { Hdr = (int)ixOff, C = (int)ixRec.C, V = buf };
                // indices: faixas; 65535 reinicia o contador e a ordem dos vertices alterna
                int n = (int)ixRec.D / 2;
                int p = (int)ixRec.C;
                var idx = new int[n];
                for (int k = 0; k < n; k++) idx[k] = Be.U16(m.Pix, p + k * 2);
                // Strip decoding trace: indices 0,1,2,3 give (0,1,2) when run is 2 (even), then
                // (2,1,3) when run is 3 (odd), because swapping p0 and p1 keeps the winding.
                // Triangles with a repeated corner are skipped but still advance run, so parity
                // stays right; 65535 only resets run, and the run >= 2 test stops stale p0/p1 from
                // forming a triangle.
                int p0 = -1, p1 = -1, run = 0;
                foreach (int id in idx) {
                    if (id == 65535) { run = 0; continue; }
                    if (run >= 2 && p0 != p1 && p1 != id && p0 != id) {
                        if ((run & 1) == 0) { ibuf.Tris.Add(p0); ibuf.Tris.Add(p1); ibuf.Tris.Add(id); }
                        else { ibuf.Tris.Add(p1); ibuf.Tris.Add(p0); ibuf.Tris.Add(id); }
                    }
                    p0 = p1; p1 = id; run++;
                }
                // Orig and OrigBytes are the reference Build compares against to decide whether to
                // re-encode.
                ibuf.Orig = new List<int>(ibuf.Tris);
                ibuf.OrigBytes = new byte[n * 2];
                Array.Copy(m.Pix, p, ibuf.OrigBytes, 0, ibuf.OrigBytes.Length);
                idxs[ixRec.C] = ibuf; buf.Users.Add(ibuf);
            }
            // quantidade de indices guardada no cabecalho: sera ajustada ao salvar se os indices mudarem
            ibuf.Streams.Add(b);
            if (!ibuf.Hdrs.Contains((int)ixOff)) ibuf.Hdrs.Add((int)ixOff);
            // Only the first layout seen sets UvOffset; the attribute taken as UV is the first
            // with Usage 5, Index 0 and Format 31 or 32.
            if (vxar != null && buf.UvOffset < 0) {
                var l = m.md.Layout(heap, vxar);
                var uv = l.FirstOrDefault(a => a.Usage == 5 && a.Index == 0 && (a.Format == 31 || a.Format == 32));
                if (uv != null) buf.UvOffset = uv.Offset;
            }
            // Layout and Sig likewise come only from the first VXST that has a layout record for
            // this buffer.
            if (vxar != null && buf.Layout == null) {
                buf.Layout = m.md.Layout(heap, vxar);
                buf.Sig = string.Join(";", buf.Layout.Select(a => a.Usage + "." + a.Index + "@" + a.Offset + "f" + a.Format));
            }
            // material da parte: pelo indice do IXBF na lista de partes
            int vi = ix.IndexOf(ixRec);
            if (buf.Mat < 0 && vi >= 0 && vi < pinfo.Count) buf.Mat = pinfo[vi].Item1;
            // Parts with a nonzero second part-info value neither mark the buffer drawn nor choose
            // its texture; the first qualifying part sets Tex, later ones leave it.
            bool laterVariation = vi >= 0 && vi < pinfo.Count && pinfo[vi].Item2 != 0;
            if (!laterVariation) {
                buf.Drawn = true;
                if (buf.Tex == null && vi >= 0 && vi < pinfo.Count && pinfo[vi].Item1 >= 0 && pinfo[vi].Item1 < mtex.Count && mtex[pinfo[vi].Item1].Count > 0)
                    buf.Tex = MdlFile.ColorTexture(mtex[pinfo[vi].Item1]);
            }
        }
        // stride: maior tamanho de bloco de vertices dividido pela quantidade de vertices usada nos indices
        foreach (VBuf buf in bufs.Values) {
            // Stride trace: a VXBF size of 3200 bytes with highest used index 99 gives count 100
            // and stride 32. With no triangles, count is 1, so the stride becomes the whole block
            // size. The largest size among the buffer's VXBF records is used.
            int maxBytes = buf.Hdrs.Max(a => (int)byOff[(uint)a].D);
            int maxi = 0;
            foreach (IBuf ib in buf.Users) foreach (int t in ib.Tris) if (t > maxi) maxi = t;
            int count = maxi + 1;
            buf.Stride = Math.Max(12, maxBytes / Math.Max(1, count));
            // Data holds exactly count vertices; bytes past the highest index any list uses are
            // not kept, and the copy stops at the end of Pix, leaving the rest zero.
            buf.Data = new byte[count * buf.Stride];
            Array.Copy(m.Pix, buf.C, buf.Data, 0, Math.Min(buf.Data.Length, m.Pix.Length - buf.C));
        }
        // Sorting by data position makes Buffers and Indices follow the file's layout, which is
        // the order Build writes them in.
        m.Buffers = bufs.Values.OrderBy(v => v.C).ToList();
        for (int i = 0; i < m.Buffers.Count; i++) m.Buffers[i].Index = i;
        m.Indices = idxs.Values.OrderBy(v => v.C).ToList();
        return m;
    }

    // float big endian
    static float F(byte[] d, int o) { return BitConverter.ToSingle(new byte[] { d[o + 3], d[o + 2], d[o + 1], d[o] }, 0); }
    /// <summary>
    /// Writes the four bytes of the float in the reverse of BitConverter's order, mirroring how F
    /// reads them.
    /// </summary>
    static void PutF(byte[] d, int o, float v) {
        byte[] b = BitConverter.GetBytes(v);
        d[o] = b[3]; d[o + 1] = b[2]; d[o + 2] = b[1]; d[o + 3] = b[0];
    }

    // meio-float (16 bits) para float
    static float Half(int h) {
        // Exponent 0 is the subnormal case, with mantissa scaled by 2^-14; exponent 31 (infinity
        // or NaN) is mapped to 0 here, unlike the byte-array Half below. Example: 0x3C00 has e=15,
        // f=0, giving 1.0.
        int s = (h >> 15) & 1, e = (h >> 10) & 31, f = h & 1023;
        double v = e == 0 ? f / 1024.0 * Math.Pow(2, -14) : e == 31 ? 0 : (1 + f / 1024.0) * Math.Pow(2, e - 15);
        return (float)(s == 1 ? -v : v);
    }

    /// <summary>
    /// The position is always the first twelve bytes of a vertex, three floats at offsets 0, 4 and
    /// 8.
    /// </summary>
    public float[] Pos(VBuf b, int v) { int o = v * b.Stride; return new float[] { F(b.Data, o), F(b.Data, o + 4), F(b.Data, o + 8) }; }
    public void SetPos(VBuf b, int v, float x, float y, float z) { int o = v * b.Stride; PutF(b.Data, o, x); PutF(b.Data, o + 4, y); PutF(b.Data, o + 8, z); }
    /// <summary>
    /// Returns 0,0 when the buffer has no UV attribute or the two 16-bit values would run past the
    /// stride.
    /// </summary>
    public float[] Uv(VBuf b, int v) {
        if (b.UvOffset < 0 || b.UvOffset + 4 > b.Stride) return new float[] { 0, 0 };
        int o = v * b.Stride + b.UvOffset;
        return new float[] { Half(Be.U16(b.Data, o)), Half(Be.U16(b.Data, o + 2)) };
    }
    // lista de indices de uma camada (todos partilham o mesmo conjunto de vertices)
    public List<int> Tris(VBuf b) { return b.Users.Count > 0 ? b.Users[0].Tris : new List<int>(); }

    /// <summary>
    /// Copies positions and UVs into float arrays for display, with faces from the first index list
    /// only; later edits do not change the returned arrays.
    /// </summary>
    public MdlFile.MeshPart Part(VBuf b) {
        int n = b.Count;
        var p = new MdlFile.MeshPart { Tex = b.Tex, N = n, V = new float[n * 3], UV = new float[n * 2],
            VOff = b.C, Stride = b.Stride };
        for (int i = 0; i < n; i++) {
            float[] q = Pos(b, i); p.V[i * 3] = q[0]; p.V[i * 3 + 1] = q[1]; p.V[i * 3 + 2] = q[2];
            float[] u = Uv(b, i); p.UV[i * 2] = u[0]; p.UV[i * 2 + 1] = u[1];
        }
        p.F = Tris(b).ToArray();
        return p;
    }

    /// <summary>
    /// An empty set returns before anything is reallocated.
    /// </summary>
    public void DeleteVertices(VBuf b, HashSet<int> gone) {
        if (gone.Count == 0) return;
        // map gives each kept vertex its new compact index and -1 for removed ones; with four
        // vertices and gone {1} it is 0,-1,1,2.
        var map = new int[b.Count]; int n = 0;
        for (int i = 0; i < b.Count; i++) map[i] = gone.Contains(i) ? -1 : n++;
        var nd = new byte[n * b.Stride];
        for (int i = 0; i < b.Count; i++) if (map[i] >= 0) Array.Copy(b.Data, i * b.Stride, nd, map[i] * b.Stride, b.Stride);
        b.Data = nd;
        // Any triangle touching a removed vertex is dropped from every list, and the rest are
        // renumbered through map.
        foreach (IBuf l in b.Users) {   // a toda camada vale o mesmo conjunto de vertices
            var nt = new List<int>(l.Tris.Count);
            for (int i = 0; i + 2 < l.Tris.Count; i += 3) {
                int x = map[l.Tris[i]], y = map[l.Tris[i + 1]], z = map[l.Tris[i + 2]];
                if (x >= 0 && y >= 0 && z >= 0) { nt.Add(x); nt.Add(y); nt.Add(z); }
            }
            l.Tris = nt;
        }
    }

    // duplica os vertices escolhidos (e os triangulos entre eles) na propria parte
    public List<int> Duplicate(VBuf b, HashSet<int> sel) {
        // Copies are appended in ascending index order, so the copy of the k-th smallest selected
        // vertex gets index Count+k.
        var order = sel.OrderBy(x => x).ToList();
        var map = new Dictionary<int, int>();
        int n = b.Count;
        var d = new byte[(n + order.Count) * b.Stride];
        Array.Copy(b.Data, d, b.Data.Length);
        for (int k = 0; k < order.Count; k++) {
            Array.Copy(b.Data, order[k] * b.Stride, d, (n + k) * b.Stride, b.Stride);
            map[order[k]] = n + k;
        }
        b.Data = d;
        foreach (IBuf l in b.Users) {
            // The loop stops at the triangle count taken before it started, so triangles added
            // here are not scanned again; only triangles with all three corners selected are
            // copied onto the new vertices.
            int t = l.Tris.Count;
            for (int i = 0; i + 2 < t; i += 3)
                if (map.ContainsKey(l.Tris[i]) && map.ContainsKey(l.Tris[i + 1]) && map.ContainsKey(l.Tris[i + 2])) {
                    l.Tris.Add(map[l.Tris[i]]); l.Tris.Add(map[l.Tris[i + 1]]); l.Tris.Add(map[l.Tris[i + 2]]);
                }
        }
        // Returns the new vertex indices in ascending order.
        return map.Values.OrderBy(x => x).ToList();
    }

    // cria um triangulo novo com tres vertices existentes em todo conjunto de uma parte
    public void AddTriangle(VBuf b, int a, int c, int d) {
        // Indices are not checked against Count; the triangle goes into every list so all lists
        // keep the same shape.
        foreach (IBuf l in b.Users) { l.Tris.Add(a); l.Tris.Add(c); l.Tris.Add(d); }
    }

    /// <summary>
    /// Removes triangles whose three corners are all in sel from every list; the returned count
    /// comes from the first list only.
    /// </summary>
    public int DeleteFaces(VBuf b, HashSet<int> sel) {
        int removed = 0;
        foreach (IBuf l in b.Users) {
            var nt = new List<int>(l.Tris.Count);
            for (int i = 0; i + 2 < l.Tris.Count; i += 3) {
                if (sel.Contains(l.Tris[i]) && sel.Contains(l.Tris[i + 1]) && sel.Contains(l.Tris[i + 2])) { if (l == b.Users[0]) removed++; continue; }
                nt.Add(l.Tris[i]); nt.Add(l.Tris[i + 1]); nt.Add(l.Tris[i + 2]);
            }
            l.Tris = nt;
        }
        return removed;
    }

    // copia a lista editada para as outras camadas que eram iguais a primeira
    void Sync(VBuf b, List<List<int>> before) {
        // before must be taken with Before ahead of the edit to list 0. A list is overwritten with
        // a copy of the edited list 0 only if it matched list 0 at that point; lists that differed
        // keep their own triangles.
        for (int i = 1; i < b.Users.Count; i++)
            if (before != null && i < before.Count && before[i].SequenceEqual(before[0]))
                b.Users[i].Tris = new List<int>(b.Users[0].Tris);
    }
    /// <summary>
    /// Deep copy of every list, so later in-place edits of Tris do not change it.
    /// </summary>
    List<List<int>> Before(VBuf b) { return b.Users.Select(u => new List<int>(u.Tris)).ToList(); }

    /// <summary>
    /// Returns (faces before, faces after), both counted on the first list; when cell is not
    /// positive or no faces are chosen, nothing changes and both values are equal.
    /// </summary>
    public Tuple<int, int> Decimate(VBuf b, HashSet<int> faces, float cell) {
        var before = Before(b);
        var tris = Tris(b);
        int oldTris = tris.Count / 3;
        if (cell <= 0 || faces.Count == 0) return Tuple.Create(oldTris, oldTris);
        // Face numbers index triples of the first list; only vertices used by the chosen faces are
        // clustered.
        HashSet<int> verts = VertsOfFaces(b, faces);
        var cells = new Dictionary<string, List<int>>();
        foreach (int v in verts) {
            float[] p = Pos(b, v), t = Uv(b, v);
            // The cell key joins grid cells of size cell with UV cells of a quarter. Example: cell
            // 0.5, position (1.2,-0.1,0.3) and UV (0.3,0.9) give "2,-1,0|1,3"; vertices on
            // different UV quarters never merge.
            string key = Math.Floor(p[0] / cell) + "," + Math.Floor(p[1] / cell) + "," + Math.Floor(p[2] / cell) + "|" + Math.Floor(t[0] * 4) + "," + Math.Floor(t[1] * 4);
            List<int> c;
            if (!cells.TryGetValue(key, out c)) cells[key] = c = new List<int>();
            c.Add(v);
        }
        var into = new Dictionary<int, int>();
        foreach (List<int> ce in cells.Values) {
            float sx = 0, sy = 0, sz = 0;
            foreach (int v in ce) { float[] p = Pos(b, v); sx += p[0]; sy += p[1]; sz += p[2]; }
            sx /= ce.Count; sy /= ce.Count; sz /= ce.Count;
            // The survivor is the existing vertex nearest the cell mean, so its other attributes
            // are kept, and its position is then moved to that mean.
            int best = ce[0]; float bd = float.MaxValue;
            foreach (int v in ce) {
                float[] p = Pos(b, v);
                float d = (p[0] - sx) * (p[0] - sx) + (p[1] - sy) * (p[1] - sy) + (p[2] - sz) * (p[2] - sz);
                if (d < bd) { bd = d; best = v; }
            }
            SetPos(b, best, sx, sy, sz);
            // Every member, the survivor included, maps to the survivor.
            foreach (int v in ce) into[v] = best;
        }
        var nt = new List<int>(tris.Count);
        for (int f = 0; f * 3 + 2 < tris.Count; f++) {
            int x = tris[f * 3], y = tris[f * 3 + 1], z = tris[f * 3 + 2];
            // Only chosen faces are remapped here, and any that collapse to a repeated corner are
            // dropped.
            if (faces.Contains(f)) {
                if (into.ContainsKey(x)) x = into[x];
                if (into.ContainsKey(y)) y = into[y];
                if (into.ContainsKey(z)) z = into[z];
                if (x == y || y == z || x == z) continue;
            }
            nt.Add(x); nt.Add(y); nt.Add(z);
        }
        // toda referencia do vertice que sumiu vira o que ficou no lugar dele
        for (int i = 0; i < nt.Count; i++) { int to; if (into.TryGetValue(nt[i], out to)) nt[i] = to; }
        b.Users[0].Tris = nt;
        Sync(b, before);
        var used = new HashSet<int>(b.Users.SelectMany(u => u.Tris));
        // This runs after Sync, so DeleteVertices renumbers the copied lists as well. Only
        // vertices of the chosen faces that no face of any list uses any more are removed.
        DeleteVertices(b, new HashSet<int>(verts.Where(v => !used.Contains(v))));
        // Count taken after DeleteVertices, from the first list.
        return Tuple.Create(oldTris, Tris(b).Count / 3);
    }

    // acrescenta um plano ou um cubo de lado s centrado em c
    public List<int> AddPrimitive(VBuf b, string kind, float[] c, float s) {
        // k is half the side. quad appends four corners offset by c, plus the triangles (0,1,2)
        // and (0,2,3) of those corners. Any kind other than "plane" gives a cube whose six faces
        // each have their own four vertices, 24 vertices and 12 triangles in all; AddGeometry then
        // offsets the indices to the end of the part.
        float k = s / 2;
        var pos = new List<float>();
        var uv = new List<float>();
        var tris = new List<int>();
        Action<float[][], float[][]> quad = (co, uvs) => {
            int q0 = pos.Count / 3;
            for (int i = 0; i < 4; i++) { pos.Add(c[0] + co[i][0]); pos.Add(c[1] + co[i][1]); pos.Add(c[2] + co[i][2]); uv.Add(uvs[i][0]); uv.Add(uvs[i][1]); }
            tris.AddRange(new[] { q0, q0 + 1, q0 + 2, q0, q0 + 2, q0 + 3 });
        };
        var sq = new[] { new[]{0f,0f}, new[]{1f,0f}, new[]{1f,1f}, new[]{0f,1f} };
        if (kind == "plane") {
            // The plane lies in the XZ plane at the height of c.
            quad(new[] { new[]{-k,0f,-k}, new[]{-k,0f,k}, new[]{k,0f,k}, new[]{k,0f,-k} }, sq);
        } else {
            quad(new[] { new[]{-k,k,-k}, new[]{-k,k,k}, new[]{k,k,k}, new[]{k,k,-k} }, sq);
            quad(new[] { new[]{-k,-k,-k}, new[]{k,-k,-k}, new[]{k,-k,k}, new[]{-k,-k,k} }, sq);
            quad(new[] { new[]{-k,-k,k}, new[]{k,-k,k}, new[]{k,k,k}, new[]{-k,k,k} }, sq);
            quad(new[] { new[]{k,-k,-k}, new[]{-k,-k,-k}, new[]{-k,k,-k}, new[]{k,k,-k} }, sq);
            quad(new[] { new[]{k,-k,k}, new[]{k,-k,-k}, new[]{k,k,-k}, new[]{k,k,k} }, sq);
            quad(new[] { new[]{-k,-k,-k}, new[]{-k,-k,k}, new[]{-k,k,k}, new[]{-k,k,-k} }, sq);
        }
        return AddGeometry(b, pos.ToArray(), uv.ToArray(), tris.ToArray());
    }

    /// <summary>
    /// Counted on the first list.
    /// </summary>
    public int FaceCount(VBuf b) { return Tris(b).Count / 3; }
    public HashSet<int> VertsOfFaces(VBuf b, IEnumerable<int> faces) {
        var tris = Tris(b); var set = new HashSet<int>();
        // Face f's corners are the triple starting at 3*f in the first list; indices are not
        // checked.
        foreach (int f in faces) { set.Add(tris[f * 3]); set.Add(tris[f * 3 + 1]); set.Add(tris[f * 3 + 2]); }
        return set;
    }
    public HashSet<int> FacesOfVerts(VBuf b, HashSet<int> verts, bool all) {
        var tris = Tris(b); var set = new HashSet<int>();
        for (int f = 0; f * 3 + 2 < tris.Count; f++) {
            // cont counts how many corners are in verts; all requires 3, otherwise any one corner
            // suffices.
            int cont = (verts.Contains(tris[f * 3]) ? 1 : 0) + (verts.Contains(tris[f * 3 + 1]) ? 1 : 0) + (verts.Contains(tris[f * 3 + 2]) ? 1 : 0);
            if (all ? cont == 3 : cont > 0) set.Add(f);
        }
        return set;
    }
    // apaga as faces escolhidas, mesmo as que ligam vertices que ficarao sozinhos
    public void DeleteFaceSet(VBuf b, HashSet<int> faces) {
        // Vertices left without faces are kept in Data.
        var before = Before(b);
        var tris = Tris(b);
        var nt = new List<int>(tris.Count);
        for (int f = 0; f * 3 + 2 < tris.Count; f++)
            if (!faces.Contains(f)) { nt.Add(tris[f * 3]); nt.Add(tris[f * 3 + 1]); nt.Add(tris[f * 3 + 2]); }
        b.Users[0].Tris = nt;
        Sync(b, before);
    }
    /// <summary>
    /// faces null means every face.
    /// </summary>
    public void FlipFaces(VBuf b, HashSet<int> faces) {
        var before = Before(b);
        var tris = Tris(b);
        for (int f = 0; f * 3 + 2 < tris.Count; f++) {
            if (faces != null && !faces.Contains(f)) continue;
            // Swapping the second and third corners reverses the winding. tris is list 0 itself,
            // so the swap is done in place before Sync copies the result.
            int t = tris[f * 3 + 1]; tris[f * 3 + 1] = tris[f * 3 + 2]; tris[f * 3 + 2] = t;
        }
        Sync(b, before);
    }
    public void Mirror(VBuf b, HashSet<int> verts, int axis, float pivot) {
        // Reflects one axis (0, 1 or 2) about pivot: with pivot 1, x=3 becomes -1. Only faces
        // whose three corners all moved are flipped, so their winding stays consistent after the
        // reflection.
        foreach (int v in verts) { float[] p = Pos(b, v); p[axis] = 2 * pivot - p[axis]; SetPos(b, v, p[0], p[1], p[2]); }
        FlipFaces(b, FacesOfVerts(b, verts, true));
    }
    /// <summary>
    /// Appends a copy of v with all its attributes, then overwrites position and, if uv is given,
    /// UV; returns the new index, which is the old Count. Each call reallocates Data.
    /// </summary>
    int CloneVertex(VBuf b, int v, float[] pos, float[] uv) {
        int n = b.Count;
        var d = new byte[(n + 1) * b.Stride];
        Array.Copy(b.Data, d, b.Data.Length);
        Array.Copy(b.Data, v * b.Stride, d, n * b.Stride, b.Stride);
        b.Data = d;
        SetPos(b, n, pos[0], pos[1], pos[2]);
        if (uv != null) SetUv(b, n, uv[0], uv[1]);
        return n;
    }
    /// <summary>
    /// The extra vertices start as zero bytes; callers overwrite them.
    /// </summary>
    void GrowData(VBuf b, int extra) {
        var d = new byte[(b.Count + extra) * b.Stride];
        Array.Copy(b.Data, d, b.Data.Length);
        b.Data = d;
    }
    // converte float para meio-float (16 bits)
    static ushort ToHalf(float f) {
        // Re-biases the exponent from 127 to 15. Example: 1.0f has exponent 127, giving 15 and
        // 0x3C00. Results that would be subnormal become signed zero, larger ones clamp to the
        // largest finite value 0x7bff, infinity and NaN included, and the mantissa is truncated,
        // not rounded.
        int bits = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
        int sign = (bits >> 16) & 0x8000;
        int exp = ((bits >> 23) & 0xff) - 127 + 15;
        int mant = bits & 0x7fffff;
        if (exp <= 0) return (ushort)sign;
        if (exp >= 31) return (ushort)(sign | 0x7bff);
        return (ushort)(sign | (exp << 10) | (mant >> 13));
    }
    /// <summary>
    /// Writes each half high byte first, matching how Uv reads them; does nothing without a usable
    /// UV attribute.
    /// </summary>
    public void SetUv(VBuf b, int v, float u, float w) {
        if (b.UvOffset < 0 || b.UvOffset + 4 > b.Stride) return;
        int o = v * b.Stride + b.UvOffset;
        ushort hu = ToHalf(u), hw = ToHalf(w);
        b.Data[o] = (byte)(hu >> 8); b.Data[o + 1] = (byte)hu;
        b.Data[o + 2] = (byte)(hw >> 8); b.Data[o + 3] = (byte)hw;
    }
    /// <summary>
    /// Each chosen face (all when faces is null) becomes four: three corner triangles and a centre
    /// one made of the edge midpoints.
    /// </summary>
    public void Subdivide(VBuf b, HashSet<int> faces) {
        var before = Before(b);
        var tris = Tris(b);
        var mid = new Dictionary<long, int>();
        var nt = new List<int>(tris.Count * 2);
        Func<int, int, int> middle = (x, y) => {
            // The key is the unordered edge, smaller index in the high 32 bits, so edge (7,3) and
            // edge (3,7) share one midpoint; two chosen faces sharing an edge reuse the same new
            // vertex.
            long key = x < y ? ((long)x << 32) | (uint)y : ((long)y << 32) | (uint)x;
            int m;
            if (mid.TryGetValue(key, out m)) return m;
            float[] p1 = Pos(b, x), p2 = Pos(b, y), t1 = Uv(b, x), t2 = Uv(b, y);
            // The midpoint is a clone of the first endpoint, keeping its other attributes, with
            // position and UV averaged.
            m = CloneVertex(b, x, new[] { (p1[0] + p2[0]) / 2, (p1[1] + p2[1]) / 2, (p1[2] + p2[2]) / 2 },
                new[] { (t1[0] + t2[0]) / 2, (t1[1] + t2[1]) / 2 });
            mid[key] = m;
            return m;
        };
        for (int f = 0; f * 3 + 2 < tris.Count; f++) {
            int a = tris[f * 3], bi = tris[f * 3 + 1], c = tris[f * 3 + 2];
            if (faces != null && !faces.Contains(f)) { nt.Add(a); nt.Add(bi); nt.Add(c); continue; }
            int ab = middle(a, bi), bc = middle(bi, c), ca = middle(c, a);
            nt.AddRange(new[] { a, ab, ca, ab, bi, bc, ca, bc, c, ab, bc, ca });
        }
        b.Users[0].Tris = nt;
        Sync(b, before);
    }
    // destaca as faces selecionadas com vertices proprios
    public void Detach(VBuf b, HashSet<int> faces) {
        // keep collects corners of unchosen faces and take those of chosen faces.
        var before = Before(b);
        var tris = Tris(b);
        var keep = new HashSet<int>(); var take = new HashSet<int>();
        for (int f = 0; f * 3 + 2 < tris.Count; f++)
            for (int k = 0; k < 3; k++) (faces.Contains(f) ? take : keep).Add(tris[f * 3 + k]);
        var map = new Dictionary<int, int>();
        // Only vertices in both sets are cloned; chosen faces are then pointed at the clones in
        // list 0 in place, so chosen and unchosen faces stop sharing vertices.
        foreach (int v in take.Where(keep.Contains).ToList()) map[v] = CloneVertex(b, v, Pos(b, v), Uv(b, v));
        foreach (int f in faces) for (int k = 0; k < 3; k++) { int to; if (map.TryGetValue(tris[f * 3 + k], out to)) tris[f * 3 + k] = to; }
        Sync(b, before);
    }

    // une vertices a menos de tol. uma da outra (mesma posicao e mesma coordenada na
    // textura, para nao romper o encaixe do tecido)
    public int Weld(VBuf b, float tol) {
        // Tolerance is floored at 1e-6. Positions are rounded to multiples of tol and UV to
        // thousandths; with tol 0.01, x 0.123 gives key part 12. The first vertex with a key keeps
        // it and later ones map to it, counted in merged.
        double inv = 1 / Math.Max(tol, 1e-6);
        var at = new Dictionary<string, int>();
        var map = new int[b.Count];
        int merged = 0;
        for (int i = 0; i < b.Count; i++) {
            float[] p = Pos(b, i), t = Uv(b, i);
            string key = Math.Round(p[0] * inv) + "," + Math.Round(p[1] * inv) + "," + Math.Round(p[2] * inv)
                + "," + Math.Round(t[0] * 1000) + "," + Math.Round(t[1] * 1000);
            int k;
            if (at.TryGetValue(key, out k)) { map[i] = k; merged++; } else { at[key] = i; map[i] = i; }
        }
        // Remapped in every list; triangles left with a repeated corner are dropped.
        foreach (IBuf l in b.Users) {   // toda camada usa o mesmo conjunto de vertices
            var nt = new List<int>(l.Tris.Count);
            for (int i = 0; i + 2 < l.Tris.Count; i += 3) {
                int x = map[l.Tris[i]], y = map[l.Tris[i + 1]], z = map[l.Tris[i + 2]];
                if (x != y && y != z && x != z) { nt.Add(x); nt.Add(y); nt.Add(z); }
            }
            l.Tris = nt;
        }
        // Afterwards any vertex no list uses, merged ones and ones that had no faces before, is
        // removed and the rest renumbered.
        var used = new HashSet<int>();
        foreach (IBuf l in b.Users) foreach (int v in l.Tris) used.Add(v);
        DeleteVertices(b, new HashSet<int>(Enumerable.Range(0, b.Count).Where(v => !used.Contains(v))));
        return merged;
    }
    // agrupa os vertices na mesma posicao (arredondada a 1e-5)
    Dictionary<string, List<int>> Groups(VBuf b, out int[] gid, out List<List<int>> lists) {
        // Vertices whose positions round to the same 1e-5 grid point form a group; gid gives each
        // vertex its group number in first-seen order and lists holds the members.
        var map = new Dictionary<string, List<int>>(); gid = new int[b.Count]; lists = new List<List<int>>();
        for (int v = 0; v < b.Count; v++) {
            float[] p = Pos(b, v);
            string key = Math.Round(p[0] * 1e5) + "," + Math.Round(p[1] * 1e5) + "," + Math.Round(p[2] * 1e5);
            List<int> l;
            if (!map.TryGetValue(key, out l)) { map[key] = l = new List<int>(); lists.Add(l); }
            l.Add(v);
        }
        for (int i = 0; i < lists.Count; i++) foreach (int v in lists[i]) gid[v] = i;
        return map;
    }
    public void Smooth(VBuf b, HashSet<int> verts, int iter, float factor) {
        // Work is per position group, so vertices split only by UV move together.
        int[] gid; List<List<int>> lists; Groups(b, out gid, out lists);
        var nb = new HashSet<int>[lists.Count];
        for (int i = 0; i < nb.Length; i++) nb[i] = new HashSet<int>();
        var tris = Tris(b);
        // Neighbour groups come from the edges of the first list's triangles.
        for (int f = 0; f * 3 + 2 < tris.Count; f++) for (int k = 0; k < 3; k++) {
            int a = gid[tris[f * 3 + k]], c = gid[tris[f * 3 + (k + 1) % 3]];
            if (a != c) { nb[a].Add(c); nb[c].Add(a); }
        }
        var act = new HashSet<int>(verts.Select(v => gid[v]));   // suaviza por grupo de posicao
        for (int it = 0; it < iter; it++) {
            var newp = new Dictionary<int, float[]>();
            foreach (int i in act) {
                // Groups with no neighbours are left in place.
                if (nb[i].Count == 0) continue;
                float[] p = Pos(b, lists[i][0]);
                float sx = 0, sy = 0, sz = 0;
                foreach (int n in nb[i]) { float[] q = Pos(b, lists[n][0]); sx += q[0]; sy += q[1]; sz += q[2]; }
                int cn = nb[i].Count;
                // Moves factor of the way towards the neighbours' average: p 0, average 2 and
                // factor 0.5 give 1. All new positions come from the previous iteration's
                // positions and are written afterwards.
                newp[i] = new[] { p[0] + (sx / cn - p[0]) * factor, p[1] + (sy / cn - p[1]) * factor, p[2] + (sz / cn - p[2]) * factor };
            }
            foreach (var kv in newp) foreach (int v in lists[kv.Key]) SetPos(b, v, kv.Value[0], kv.Value[1], kv.Value[2]);
        }
    }
    // normal por vertice a partir das faces, somada por grupo de posicao; vertices sem face ficam 0 0 0
    public float[] FaceNormals(VBuf b) {
        // Face cross products are not normalised, so larger faces weigh more, and sums are kept
        // per position group so all vertices at one point share a normal.
        int[] gid; List<List<int>> lists; Groups(b, out gid, out lists);
        var acc = new double[lists.Count * 3];
        var tris = Tris(b);
        for (int f = 0; f * 3 + 2 < tris.Count; f++) {
            float[] p0 = Pos(b, tris[f * 3]), p1 = Pos(b, tris[f * 3 + 1]), p2 = Pos(b, tris[f * 3 + 2]);
            double ax = p1[0] - p0[0], ay = p1[1] - p0[1], az = p1[2] - p0[2];
            double bx = p2[0] - p0[0], by = p2[1] - p0[1], bz = p2[2] - p0[2];
            double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
            for (int k = 0; k < 3; k++) { int g = gid[tris[f * 3 + k]]; acc[g * 3] += cx; acc[g * 3 + 1] += cy; acc[g * 3 + 2] += cz; }
        }
        var n = new float[b.Count * 3];
        for (int v = 0; v < b.Count; v++) {
            int g = gid[v];
            double l = Math.Sqrt(acc[g * 3] * acc[g * 3] + acc[g * 3 + 1] * acc[g * 3 + 1] + acc[g * 3 + 2] * acc[g * 3 + 2]);
            // Only the normalised sum is stored; groups whose sum has length near zero keep 0,0,0.
            if (l > 1e-12) { n[v * 3] = (float)(acc[g * 3] / l); n[v * 3 + 1] = (float)(acc[g * 3 + 1] / l); n[v * 3 + 2] = (float)(acc[g * 3 + 2] / l); }
        }
        return n;
    }

    // larguras de bits dos canais da normal packada; a escolhida fica em NormalLayout
    public static readonly int[][] NormalLayouts = { new[] { 11, 11, 10 }, new[] { 10, 11, 11 } };
    /// <summary>
    /// Static, so the values are shared by every EditModel; NormalCheck overwrites both settings.
    /// </summary>
    public static int NormalLayout = 0;        // ordem de canal da normal packada
    public static bool NormalHighFirst = false; // ordem dos campos na palavra (false = primeiro canal nos bits baixos)
    /// <summary>
    /// Format 7 always uses 10/10/10. Format 16 uses the chosen layout and any other format the
    /// other one; with NormalLayout 0, format 16 gives 11/11/10 and format 17 gives 10/11/11.
    /// </summary>
    static int[] Widths(int format) {
        if (format == 7) return new[] { 10, 10, 10 };
        return NormalLayouts[format == 16 ? NormalLayout : 1 - NormalLayout];
    }
    /// <summary>
    /// Tries both layouts in both field orders. For each it averages the cosine between the stored
    /// normal and the normal computed from the faces, skipping vertices without faces or with a
    /// near-zero stored value. It then leaves the best-scoring combination in the static settings
    /// that Unpack3, Pack3 and SetNormals use, and returns the scores as text.
    /// </summary>
    public string NormalCheck(VBuf b) {
        MdlFile.VAttr at = b.Layout == null ? null : b.Layout.FirstOrDefault(a => a.Usage == 3);
        if (at == null) return "sem normal";
        float[] fn = FaceNormals(b);
        var txt = new StringBuilder("normal formato " + at.Format + " em +" + at.Offset + ":");
        double best = -2; int bestk = 0; bool bestH = false;
        foreach (bool high in new[] { false, true })
            for (int k = 0; k < NormalLayouts.Length; k++) {
                NormalLayout = k; NormalHighFirst = high;
                double sum = 0; int n = 0;
                for (int v = 0; v < b.Count; v++) {
                    float l = fn[v*3]*fn[v*3]+fn[v*3+1]*fn[v*3+1]+fn[v*3+2]*fn[v*3+2];
                    if (l < 0.5f) continue;
                    float[] q = Unpack3(Be.U32(b.Data, v * b.Stride + at.Offset), at.Format);
                    double m = Math.Sqrt(q[0]*q[0]+q[1]*q[1]+q[2]*q[2]);
                    if (m < 0.001) continue;
                    sum += (q[0]*fn[v*3]+q[1]*fn[v*3+1]+q[2]*fn[v*3+2]) / m;
                    n++;
                }
                double s = n > 0 ? sum / n : 0;
                txt.Append(string.Format(" [{0}{1}] {2:F2}", string.Join("/", NormalLayouts[k]), high ? " alto" : "", s));
                if (s > best) { best = s; bestk = k; bestH = high; }
            }
        NormalLayout = bestk; NormalHighFirst = bestH;
        return txt.ToString();
    }
    /// <summary>
    /// Fields are taken from the low bits upward. With NormalHighFirst, channel 2 is read first, so
    /// it sits in the low bits.
    /// </summary>
    public static float[] Unpack3(uint w, int format) {
        int[] widths = Widths(format);
        var n = new float[3];
        int pos = 0;
        for (int i = 0; i < 3; i++) {
            int k = NormalHighFirst ? 2 - i : i;
            int b = widths[k];
            uint raw = (w >> pos) & ((1u << b) - 1);
            pos += b;
            int s = (int)(raw << (32 - b)) >> (32 - b);   // campo assinado: complemento de dois
            // Sign-extends by shifting, then divides by the largest positive value: with 10 bits,
            // raw 0x200 gives -512/511, clamped to -1.
            n[k] = Math.Max(-1f, s / (float)((1 << (b - 1)) - 1));
        }
        return n;
    }
    /// <summary>
    /// Inverse of Unpack3: each channel is clamped to -1..1, scaled by 2^(b-1)-1, rounded and
    /// masked into place; with 11 bits, 0.5 gives 511.5, which Math.Round turns into 512.
    /// </summary>
    public static uint Pack3(float[] n, int format, uint keepHigh = 0) {
        int[] widths = Widths(format);
        uint w = 0;
        int pos = 0;
        for (int i = 0; i < 3; i++) {
            int k = NormalHighFirst ? 2 - i : i;
            int b = widths[k];
            int m = (1 << (b - 1)) - 1;
            int q = (int)Math.Round(Math.Max(-1, Math.Min(1, n[k])) * m);
            w |= ((uint)q & ((1u << b) - 1)) << pos;
            pos += b;
        }
        // For format 7 the three fields fill 30 bits, and the top two bits are taken from
        // keepHigh, so a rewrite keeps the bits already stored.
        if (format == 7) w |= keepHigh & 0xC0000000;
        return w;
    }
    // grava a normal e, quando a parte tem tangente (formato 7), a tangente ortonormalizada
    public int SetNormals(VBuf b, ICollection<int> verts) {
        // Only normals in format 16 or 17 are written; any other case returns 0 with nothing
        // changed.
        MdlFile.VAttr nat = b.Layout == null ? null : b.Layout.FirstOrDefault(a => a.Usage == 3);
        if (nat == null || (nat.Format != 16 && nat.Format != 17)) return 0;
        MdlFile.VAttr tat = b.Layout == null ? null : b.Layout.FirstOrDefault(a => a.Usage == 6 && a.Format == 7);
        float[] fn = FaceNormals(b);
        // tangente por vertice, pelo UV
        float[] tg = null;
        // Tangents come from UV gradients per triangle and are summed per vertex, not per position
        // group. den is the determinant of the two UV edge vectors; triangles whose UVs are
        // degenerate add nothing.
        if (tat != null && b.UvOffset >= 0) {
            tg = new float[b.Count * 3];
            var tris = Tris(b);
            for (int f = 0; f * 3 + 2 < tris.Count; f++) {
                int ia = tris[f*3], ib = tris[f*3+1], ic = tris[f*3+2];
                float[] p1 = Pos(b,ia), p2 = Pos(b,ib), p3 = Pos(b,ic);
                float[] u1 = Uv(b,ia), u2 = Uv(b,ib), u3 = Uv(b,ic);
                float d1 = u2[0]-u1[0], d2 = u2[1]-u1[1], d3 = u3[0]-u1[0], d4 = u3[1]-u1[1];
                float den = d1*d4 - d3*d2;
                if (Math.Abs(den) < 1e-12f) continue;
                den = 1f / den;
                for (int p = 0; p < 3; p++) {
                    float e1 = p2[p]-p1[p], e2 = p3[p]-p1[p];
                    float t = (e1*d4 - e2*d2) * den;
                    tg[ia*3+p] += t; tg[ib*3+p] += t; tg[ic*3+p] += t;
                }
            }
        }
        // Counts written vertices; vertices whose face normal is zero are skipped and not counted.
        int done = 0;
        foreach (int v in verts) {
            var n = new[] { fn[v*3], fn[v*3+1], fn[v*3+2] };
            if (n[0]*n[0]+n[1]*n[1]+n[2]*n[2] < 0.5f) continue;   // vertice sem normal confiavel
            int o = v * b.Stride;
            Be.Put32(b.Data, o + nat.Offset, Pack3(n, nat.Format));
            if (tg != null) {
                float gx = tg[v*3], gy = tg[v*3+1], gz = tg[v*3+2];
                // ortonormaliza em relacao a normal nova
                float dot = gx*n[0] + gy*n[1] + gz*n[2];
                gx -= n[0]*dot; gy -= n[1]*dot; gz -= n[2]*dot;
                float l = (float)Math.Sqrt(gx*gx + gy*gy + gz*gz);
                // The tangent is written only when it keeps some length after removing the
                // normal's part, and it keeps the top two bits of the old word.
                if (l > 1e-6f)
                    Be.Put32(b.Data, o + tat.Offset, Pack3(new[] { gx/l, gy/l, gz/l }, 7, Be.U32(b.Data, o + tat.Offset)));
            }
            done++;
        }
        return done;
    }
    public string UvExtraReport(VBuf b) {
        // Only format 32 has the extra values read here: the two halves at +4 and +6 of the UV
        // attribute.
        MdlFile.VAttr at = b.Layout == null ? null : b.Layout.FirstOrDefault(a => a.Usage == 5 && a.Index == 0);
        if (at == null) return "sem UV";
        if (at.Format != 32) return "UV formato " + at.Format + " (sem 3o/4o valor)";
        float[] mn = { float.MaxValue, float.MaxValue }, mx = { float.MinValue, float.MinValue };
        double[] sum = new double[2];
        var vals = new Dictionary<string, int>();
        for (int v = 0; v < b.Count; v++) {
            for (int p = 0; p < 2; p++) {
                float val = Half(b.Data, v*b.Stride + at.Offset + 4 + p*2);
                mn[p] = Math.Min(mn[p], val); mx[p] = Math.Max(mx[p], val); sum[p] += val;
                if (p == 0) {
                    // Pairs are counted after rounding both values to two decimals; the report
                    // lists the five most frequent.
                    string key = val.ToString("F2") + "," + Half(b.Data, v*b.Stride + at.Offset + 6).ToString("F2");
                    int c; vals.TryGetValue(key, out c); vals[key] = c + 1;
                }
            }
        }
        return string.Format("UV 3o/4o valor: z {0:F3}..{1:F3} media {2:F3}; w {3:F3}..{4:F3} media {5:F3}; mais comuns {6}",
            mn[0], mx[0], sum[0]/b.Count, mn[1], mx[1], sum[1]/b.Count,
            string.Join(" ", vals.OrderByDescending(kv => kv.Value).Take(5).Select(kv => kv.Key + "x" + kv.Value)));
    }
    /// <summary>
    /// Reads the high byte first; exponent 31 gives infinity here for any mantissa, whereas
    /// Half(int) gives 0.
    /// </summary>
    public static float Half(byte[] d, int o) {
        int h = (d[o] << 8) | d[o + 1];
        int s = (h >> 15) & 1, e = (h >> 10) & 31, f = h & 1023;
        float m = e == 0 ? f / 1024f * (float)Math.Pow(2, -14) : e == 31 ? float.PositiveInfinity : (1 + f / 1024f) * (float)Math.Pow(2, e - 15);
        return s == 1 ? -m : m;
    }

    // infla os vertices escolhidos ao longo da normal deles
    public void Inflate(VBuf b, HashSet<int> verts, float d) {
        // Normals are all computed before any vertex moves; vertices without faces have a zero
        // normal and stay put.
        float[] fn = FaceNormals(b);
        foreach (int v in verts) { float[] p = Pos(b, v); SetPos(b, v, p[0] + fn[v*3] * d, p[1] + fn[v*3+1] * d, p[2] + fn[v*3+2] * d); }
    }

    // vertices do mesmo lugar que os escolhidos
    public HashSet<int> SamePlace(VBuf b, HashSet<int> verts) {
        // Widens the selection to every vertex in the same position group.
        int[] gid; List<List<int>> lists; Groups(b, out gid, out lists);
        var res = new HashSet<int>();
        foreach (int g in verts.Select(v => gid[v]).Distinct())
            foreach (int v in lists[g]) res.Add(v);
        return res;
    }
    public HashSet<int> Grow(VBuf b, HashSet<int> verts) {
        // Takes every face with any corner at the selected positions and returns all their
        // corners.
        HashSet<int> all = SamePlace(b, verts);
        return VertsOfFaces(b, FacesOfVerts(b, all, false));
    }
    public HashSet<int> Linked(VBuf b, HashSet<int> verts) {
        int[] gid; List<List<int>> lists; Groups(b, out gid, out lists);
        // Union-find over position groups, with path halving in find, so pieces joined only by
        // vertices at the same position still count as linked.
        var par = Enumerable.Range(0, lists.Count).ToArray();
        Func<int, int> find = null;
        find = a => { while (par[a] != a) { par[a] = par[par[a]]; a = par[a]; } return a; };
        var tris = Tris(b);
        for (int f = 0; f * 3 + 2 < tris.Count; f++) {
            int a = find(gid[tris[f * 3]]);
            // a is a root when assigned, so each triangle's three groups end up under one root.
            par[find(gid[tris[f*3+1]])] = a;
            par[find(gid[tris[f*3+2]])] = a;
        }
        var roots = new HashSet<int>(verts.Select(v => find(gid[v])));
        // Returns every vertex whose group shares a root with a selected vertex's group.
        return new HashSet<int>(Enumerable.Range(0, b.Count).Where(v => roots.Contains(find(gid[v]))));
    }
    // acrescenta faces (posicoes, UV, indices) ao final da parte escolhida; os novos vertices
    // copiam os atributos (peso, tangente...) do vertice existente mais proximo
    public List<int> AddGeometry(VBuf b, float[] pos, float[] uv, int[] tris) {
        // An empty part throws, because new vertices copy their attributes from an existing one.
        int baseN = b.Count, nv = pos.Length / 3;
        if (baseN == 0) throw new Exception("parte vazia");
        var old = new float[baseN * 3];
        // Positions are saved before GrowData, so only original vertices serve as attribute
        // sources, never ones added in this call.
        for (int i = 0; i < baseN; i++) { float[] q = Pos(b, i); old[i*3]=q[0]; old[i*3+1]=q[1]; old[i*3+2]=q[2]; }
        GrowData(b, nv);
        var added = new List<int>(nv);
        // Brute-force nearest search over all original vertices for each new one; the copy takes
        // all Stride bytes, then position and UV are replaced.
        for (int k = 0; k < nv; k++) {
            float bx = pos[k*3], by = pos[k*3+1], bz = pos[k*3+2];
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < baseN; i++) {
                float dx = old[i*3]-bx, dy = old[i*3+1]-by, dz = old[i*3+2]-bz;
                float d = dx*dx+dy*dy+dz*dz;
                if (d < bd) { bd = d; best = i; }
            }
            int nvp = baseN + k;
            Array.Copy(b.Data, best*b.Stride, b.Data, nvp*b.Stride, b.Stride);
            SetPos(b, nvp, bx, by, bz);
            if (uv != null) SetUv(b, nvp, uv[k*2], uv[k*2+1]);
            added.Add(nvp);
        }
        // tris uses indices local to pos, 0 to nv-1, offset by the old count and appended to every
        // list.
        foreach (IBuf l in b.Users)
            for (int i = 0; i + 2 < tris.Length; i += 3) {
                l.Tris.Add(baseN + tris[i]); l.Tris.Add(baseN + tris[i+1]); l.Tris.Add(baseN + tris[i+2]);
            }
        return added;
    }

    // mesma copia de atributos, mas tomando o vertice mais proximo entre as partes de origem
    public List<int> AddSkinned(VBuf b, List<VBuf> sources, float[] pos, float[] uv, int[] tris, Func<VBuf, int, bool> usable = null) {
        // Candidates are every vertex of every source that usable accepts; with none, the call
        // throws before b is touched.
        var probe = new List<Tuple<VBuf, int, float, float, float>>();
        foreach (VBuf s in sources) for (int i = 0; i < s.Count; i++) {
            if (usable != null && !usable(s, i)) continue;
            float[] q = Pos(s, i);
            probe.Add(Tuple.Create(s, i, q[0], q[1], q[2]));
        }
        if (probe.Count == 0) throw new Exception("sem vertices de origem");
        int baseN = b.Count, nv = pos.Length / 3;
        GrowData(b, nv);
        var added = new List<int>(nv);
        for (int k = 0; k < nv; k++) {
            float bx = pos[k*3], by = pos[k*3+1], bz = pos[k*3+2];
            Tuple<VBuf, int, float, float, float> best = null; float bd = float.MaxValue;
            foreach (var t in probe) {
                float dx = t.Item3-bx, dy = t.Item4-by, dz = t.Item5-bz;
                float d = dx*dx+dy*dy+dz*dz;
                if (d < bd) { bd = d; best = t; }
            }
            int nvp = baseN + k;
            // Copies b.Stride bytes starting at the source vertex, whatever that vertex's own
            // stride is.
            Array.Copy(best.Item1.Data, best.Item2*best.Item1.Stride, b.Data, nvp*b.Stride, b.Stride);
            SetPos(b, nvp, bx, by, bz);
            if (uv != null) SetUv(b, nvp, uv[k*2], uv[k*2+1]);
            added.Add(nvp);
        }
        foreach (IBuf l in b.Users)
            for (int i = 0; i + 2 < tris.Length; i += 3) {
                l.Tris.Add(baseN + tris[i]); l.Tris.Add(baseN + tris[i+1]); l.Tris.Add(baseN + tris[i+2]);
            }
        return added;
    }

    // grava pesos (4 x u8, somando 255) e indices de osso (4 x u8, joints 1-based gravados a partir de 0)
    public void SetBones(VBuf b, int v, int[] joints, float[] w) {
        // Needs both a weight and a joint attribute; otherwise nothing is written. Only the first
        // four joints are used, and w must hold a weight for each of them.
        MdlFile.VAttr weightAttr = b.Layout == null ? null : b.Layout.FirstOrDefault(a => a.Usage == 1);
        MdlFile.VAttr jointAttr = b.Layout == null ? null : b.Layout.FirstOrDefault(a => a.Usage == 2);
        if (weightAttr == null || jointAttr == null) return;
        float sum = 0; for (int i = 0; i < joints.Length && i < 4; i++) sum += w[i];
        var bytes = new int[4]; int total = 0, big = 0;
        for (int i = 0; i < 4; i++) {
            // Weights are scaled to sum 255. Example: 0.5, 0.25, 0.25 give 128 (127.5 rounds to
            // even), 64 and 64, 256 in total; the heaviest slot then loses 1 and becomes 127.
            bytes[i] = i < joints.Length && sum > 0 ? (int)Math.Round(w[i] / sum * 255) : 0;
            total += bytes[i];
            // Strict comparison, so ties go to the earliest slot.
            if (bytes[i] > bytes[big]) big = i;
        }
        bytes[big] += 255 - total;   // o que arredondou de menos/a mais vai no slot mais pesado
        int o = v * b.Stride;
        for (int i = 0; i < 4; i++) {
            b.Data[o + weightAttr.Offset + i] = (byte)bytes[i];
            // Slots with zero weight get joint byte 0.
            b.Data[o + jointAttr.Offset + i] = (byte)(i < joints.Length && bytes[i] > 0 ? joints[i] - 1 : 0);
        }
    }

    // nome do material da parte (3o valor do record MATE)
    public string MaterialName(VBuf b) {
        // The material number is a position among MATE records, and F[2] is an index into
        // md.Strings; any value out of range gives an empty name.
        var mats = md.Records.Where(r => r.Tag == "MATE").ToList();
        if (b.Mat < 0 || b.Mat >= mats.Count || mats[b.Mat].F.Length < 3) return "";
        int n = (int)mats[b.Mat].F[2];
        return n >= 0 && n < md.Strings.Count ? md.Strings[n] : "";
    }
    public int MaxWeights(VBuf b) {
        // Reads the digit just before "weight", clamped to 1..4: "skin_2weight" gives 2, a name
        // without it gives 4.
        Match m = Regex.Match(MaterialName(b), @"(\d)weight");
        return m.Success ? Math.Max(1, Math.Min(4, int.Parse(m.Groups[1].Value))) : 4;
    }

    // descarta os triangulos do buffer
    public void ClearTris(VBuf b) {
        // Vertices stay in Data; only the triangle lists are emptied.
        foreach (IBuf l in b.Users) l.Tris.Clear();
    }

    // ---- textura
    public Tex2D Texture(string name) {
        // First texture whose name matches ignoring case, or null.
        return md.Textures().Textures.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }
    // grava de volta e reporta o que mudou nos bytes, para conferir o caminho de escrita
    public string TextureCheck(string name) {
        // Throws when no texture has the name. Decodes and re-encodes the texture into pack.Pix,
        // counts the bytes that changed (first stays -1 when none did), shows 32 bytes at the data
        // offset before and after, then copies the saved bytes back into pack.Pix.
        Pack2D pack = md.Textures();
        Tex2D t = pack.Textures.First(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        byte[] before = (byte[])pack.Pix.Clone();
        pack.Encode(t, pack.Decode(t));
        int diff = 0, first = -1;
        for (int i = 0; i < before.Length; i++) if (before[i] != pack.Pix[i]) { diff++; if (first < 0) first = i; }
        string a = BitConverter.ToString(before, t.DataOffset, 32);
        string b = BitConverter.ToString(pack.Pix, t.DataOffset, 32);
        Array.Copy(before, pack.Pix, before.Length);
        return $"off 0x{t.DataOffset:X} size 0x{t.DataSize:X} pix 0x{pack.Pix.Length:X} tiled {t.Tiled} endian {t.Endian} pitch {t.Pitch} F4 0x{t.F4:X8} F5 0x{t.F5:X8} mudou {diff} bytes (primeiro 0x{first:X})\n    antes  {a}\n    depois {b}";
    }

    // textura decodificada
    public byte[] TexturePixels(string name) {
        // Throws when no texture has the name.
        Pack2D pack = md.Textures();
        return pack.Decode(pack.Textures.First(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)));
    }

    public void PaintTexture(string name, byte[] rgba) {
        Pack2D pack = md.Textures();
        Tex2D t = pack.Textures.First(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        // Encodes the new pixels, then clears bits 6 to 9 of the word 44 bytes after the texture's
        // header in Mdv, unless NT_KEEPMIP is set to "1".
        pack.Encode(t, rgba);
        int a = t.HeaderOffset + 28 + 16;
        if (Environment.GetEnvironmentVariable("NT_KEEPMIP") != "1") Be.Put32(Mdv, a, Be.U32(Mdv, a) & 0xFFFFFC3Fu);
    }

    // copia de trabalho de toda a malha, para desfazer/refazer
    public object Snapshot() {
        // Whole-model form: per buffer in Buffers order, a copy of Data and of every list, with no
        // index stored; Restore matches them by position.
        return Buffers.Select(b => Tuple.Create((byte[])b.Data.Clone(), b.Users.Select(u => new List<int>(u.Tris)).ToList())).ToList();
    }
    // so a parte em edicao
    public object Snapshot(int only) {
        var b = Buffers[only];
        // Single-part form carries the buffer index, so it can be restored even if other parts
        // changed.
        return Tuple.Create(only, (byte[])b.Data.Clone(), b.Users.Select(u => new List<int>(u.Tris)).ToList());
    }
    // so as partes indicadas
    public object Snapshot(IEnumerable<int> buffers) {
        // Duplicate and out-of-range indices are dropped; a list of single-part tuples is a type
        // distinct from the whole-model form, which is how the helpers below tell the three forms
        // apart.
        return buffers.Distinct().Where(i => i >= 0 && i < Buffers.Count).Select(i => (Tuple<int, byte[], List<List<int>>>)Snapshot(i)).ToList();
    }
    public static List<int> SnapshotBuffers(object snap) {
        var one = snap as Tuple<int, byte[], List<List<int>>>;
        if (one != null) return new List<int> { one.Item1 };
        var list = snap as List<Tuple<int, byte[], List<List<int>>>>;
        // Null for a whole-model snapshot or any other object.
        return list == null ? null : list.Select(t => t.Item1).ToList();
    }
    // tamanho de um rascunho, para limitar a pilha
    public static long SnapshotBytes(object snap) {
        // Approximate size: data bytes plus four per stored index; unknown objects count as 0.
        var list = snap as List<Tuple<int, byte[], List<List<int>>>>;
        if (list != null) return list.Sum(t => SnapshotBytes(t));
        var one = snap as Tuple<int, byte[], List<List<int>>>;
        if (one != null) return one.Item2.Length + one.Item3.Sum(l => l.Count * 4L);
        var all = snap as List<Tuple<byte[], List<List<int>>>>;
        if (all != null) return all.Sum(t => t.Item1.Length + t.Item2.Sum(l => l.Count * 4L));
        return 0;
    }
    // parte de um rascunho de parte unica; -1 nos demais
    public static int SnapshotBuffer(object snap) {
        var one = snap as Tuple<int, byte[], List<List<int>>>;
        return one == null ? -1 : one.Item1;
    }
    /// <summary>
    /// Stored arrays and lists are assigned without copying, so later in-place edits, such as
    /// SetPos or FlipFaces, also change what the snapshot holds.
    /// </summary>
    public void Restore(object snap) {
        var list = snap as List<Tuple<int, byte[], List<List<int>>>>;
        if (list != null) { foreach (var t in list) Restore(t); return; }
        var one = snap as Tuple<int, byte[], List<List<int>>>;
        if (one != null) {
            // A part index past the current buffer count is ignored.
            if (one.Item1 >= Buffers.Count) return;
            VBuf b = Buffers[one.Item1];
            b.Data = one.Item2;
            for (int i = 0; i < b.Users.Count && i < one.Item3.Count; i++) b.Users[i].Tris = one.Item3[i];
            return;
        }
        // Anything else is cast to the whole-model form, and an object of another type throws
        // here.
        var all = (List<Tuple<byte[], List<List<int>>>>)snap;
        // Extra entries on either side are ignored.
        for (int b = 0; b < Buffers.Count && b < all.Count; b++) {
            Buffers[b].Data = all[b].Item1;
            for (int i = 0; i < Buffers[b].Users.Count && i < all[b].Item2.Count; i++) Buffers[b].Users[i].Tris = all[b].Item2[i];
        }
    }

    // grava o modelo de volta: indices e depois vertices no inicio do .MDP (alinhados a 128),
    // o resto copiado atras, texturas alinhadas a 4096, e os cabecalhos do .MDV apontados
    // para as novas posicoes. Devolve o MDV e o MDP
    public Tuple<byte[], byte[]> Build(int limit, Action<string> log) {
        // Works on a copy of Mdv and on a new output list; Mdv, Pix and the in-memory mesh are not
        // changed.
        byte[] mdv = (byte[])Mdv.Clone();
        Heap heap = this.heap;
        // 65535 is the strip restart marker, so no vertex may have that index.
        foreach (VBuf b in Buffers) if (b.Count >= 65535) throw new Exception("parte com " + b.Count + " vertices (maximo 65534)");
        // menor posicao usada por textura
        var texs = md.Textures().Textures.OrderBy(t => t.DataOffset).ToList();
        // Everything from the first texture's data to the end of Pix is later moved as one block.
        int texStart = texs.Count > 0 ? texs[0].DataOffset : Pix.Length;
        var outp = new List<byte>(Pix.Length);
        // Pads with zeros to a multiple of a and returns the new position: with 300 bytes written,
        // align(128) pads to 384.
        Func<int, int> align = a => { while (outp.Count % a != 0) outp.Add(0); return outp.Count; };
        // Keyed by record offset, the values collected in Hdrs at Load.
        var placed = new Dictionary<int, Tuple<int, int>>();   // cabecalho -> (posicao, tamanho)
        // Setting NT_EDITDBG only adds a size summary to the log.
        if (Environment.GetEnvironmentVariable("NT_EDITDBG") != null) {
            long ixOld = 0, ixNew = 0, vxOld = 0, vxNew = 0;
            foreach (HeapRec r in heap.Recs) { if (r.Tag == "IXBF") ixOld += r.D; if (r.Tag == "VXBF") vxOld += r.D; }
            foreach (IBuf ib in Indices) ixNew += Strips(ib.Tris).Count * 2;
            foreach (VBuf vb in Buffers) vxNew += vb.Data.Length;
            log("   indices " + ixOld + " -> " + ixNew + ", vertices " + vxOld + " -> " + vxNew + ", texturas em " + texStart + " de " + Pix.Length);
        }
        // Index lists first, each on a 128-byte boundary; unchanged lists get their loaded bytes
        // back, edited ones are re-stripped and written high byte first.
        foreach (IBuf ib in Indices) {
            int start = align(128);
            if (ib.Tris.SequenceEqual(ib.Orig)) outp.AddRange(ib.OrigBytes);
            else foreach (int s in Strips(ib.Tris)) { outp.Add((byte)(s >> 8)); outp.Add((byte)s); }
            foreach (int h in ib.Hdrs) placed[h] = Tuple.Create(start, outp.Count - start);
        }
        // Vertex buffers follow, each also 128-aligned, written whole.
        foreach (VBuf vb in Buffers) {
            int start = align(128);
            outp.AddRange(vb.Data);
            foreach (int h in vb.Hdrs) placed[h] = Tuple.Create(start, vb.Data.Length);
        }
        // fim dos dados de malha originais; o que houver entre ele e as texturas vai junto
        int oldEnd = 0;
        // oldEnd is the end of the furthest index or vertex data in the old layout.
        foreach (HeapRec r in heap.Recs)
            if ((r.Tag == "IXBF" || r.Tag == "VXBF") && r.C != uint.MaxValue && r.C + r.D > oldEnd) oldEnd = (int)(r.C + r.D);
        // Data before the old mesh end that no loaded part rewrote (an index or vertex list no part
        // links, or another record's data) is copied after the new mesh data, once per position.
        var kept = new Dictionary<uint, int>();
        // Skips texture records, records with no position or size, and positions already copied;
        // the copy stops at the end of Pix.
        foreach (HeapRec r in heap.Recs)
            if (r.Tag != "TX2D" && r.C != uint.MaxValue && r.D != 0 && r.C < oldEnd && !kept.ContainsKey(r.C)
                && !((r.Tag == "IXBF" || r.Tag == "VXBF") && placed.ContainsKey((int)r.Off))) {
                kept[r.C] = align(128);
                for (long i = r.C; i < r.C + r.D && i < Pix.Length; i++) outp.Add(Pix[i]);
            }
        // Bytes between the old mesh end and the textures move as one block; midShift is its new
        // minus old start, so a block moving from 0x5000 to 0x6000 shifts by 0x1000.
        int midShift = 0;
        if (oldEnd < texStart) {
            midShift = align(128) - oldEnd;
            for (int i = oldEnd; i < texStart; i++) outp.Add(Pix[i]);
        }
        // Texture data starts on a 4096-byte boundary, and texShift moves every texture offset by
        // the same amount.
        align(4096);
        int texNew = outp.Count;
        for (int i = texStart; i < Pix.Length; i++) outp.Add(Pix[i]);
        byte[] mdp = outp.ToArray();
        int texShift = texNew - texStart;
        foreach (HeapRec r in heap.Recs) {
            Tuple<int, int> to;
            // Placed records get the new position at +20 and size at +24. The heap header at +28
            // gets the byte size for IXBF; for VXBF it gets the size rounded down to a multiple of
            // 4, into the bits inside 0x03FFFFFC, keeping the others (3202 writes 3200).
            if ((r.Tag == "IXBF" || r.Tag == "VXBF") && placed.TryGetValue((int)r.Off, out to)) {
                Be.Put32(mdv, r.Pos + 20, (uint)to.Item1);
                Be.Put32(mdv, r.Pos + 24, (uint)to.Item2);
                int hb = heap.HeaderBase + (int)r.Off;
                if (r.Tag == "IXBF") Be.Put32(mdv, hb + 28, (uint)to.Item2);
                else Be.Put32(mdv, hb + 28, (Be.U32(mdv, hb + 28) & 0xFC000003u) | (uint)(to.Item2 / 4 << 2));
                continue;
            }
            int at;
            // Other records are moved by texShift, by midShift, or to their kept position; records
            // in none of these ranges keep their offsets.
            if (r.Tag == "TX2D" || (r.C != uint.MaxValue && r.D != 0 && r.C >= texStart))
                Be.Put32(mdv, r.Pos + 20, (uint)(r.C + texShift));
            else if (r.C != uint.MaxValue && r.D != 0 && r.C >= oldEnd && r.C < texStart)
                Be.Put32(mdv, r.Pos + 20, (uint)(r.C + midShift));
            else if (r.D != 0 && kept.TryGetValue(r.C, out at))
                Be.Put32(mdv, r.Pos + 20, (uint)at);
        }
        // quantidade de indices por parte e esfera de contorno
        foreach (IBuf ib in Indices) {
            // Unchanged lists report their loaded index count; edited ones the length of the
            // strips Build wrote, restart markers included.
            int count = ib.Tris.SequenceEqual(ib.Orig) ? ib.OrigBytes.Length / 2 : Strips(ib.Tris).Count;
            foreach (int s in ib.Streams) {
                Be.Put32(mdv, s + 16, (uint)count);
                // The word at +4 of each VXST header gives, relative to the heap header base,
                // where the part's bounding sphere lies.
                GrowBounds(mdv, heap.HeaderBase + (int)Be.U32(mdv, s + 4), ib.V);
            }
        }
        // When a positive limit is exceeded, the output goes to Program.FitMdp together with that
        // limit.
        if (limit > 0 && mdp.Length > limit) mdp = Program.FitMdp(mdv, mdp, limit, log);
        return Tuple.Create(mdv, mdp);
    }

    // converte triangulos em tiras; 65535 reinicia a tira
    static List<int> Strips(List<int> tris) {
        // Greedy: each triangle extends the current strip when its first two corners match the
        // strip's last two in the order that strip parity requires; otherwise a 65535 starts a new
        // strip of three.
        var outp = new List<int>(tris.Count + tris.Count / 3);
        int start = 0;
        for (int t = 0; t + 2 < tris.Count; t += 3) {
            int a = tris[t], b = tris[t+1], c = tris[t+2];
            // n is the position of the last index inside the current strip. Trace: after (0,1,2),
            // n is 2, so the next triangle needs a=2 and b=1; (2,1,3) appends just 3, the inverse
            // of the decoding in Load.
            int n = outp.Count - start - 1;
            if (outp.Count > 0 && n >= 2) {
                int pa = outp[outp.Count-2], pb = outp[outp.Count-1];
                bool odd = (n + 1) % 2 == 0;
                if (odd ? a == pa && b == pb : a == pb && b == pa) { outp.Add(c); continue; }
            }
            if (outp.Count > 0) outp.Add(65535);
            start = outp.Count;
            outp.Add(a); outp.Add(b); outp.Add(c);
        }
        return outp;
    }

    // aumenta o raio da esfera de contorno (centro e raio no .MDV) para abranger os vertices da parte
    void GrowBounds(byte[] mdv, int at, VBuf b) {
        // Only the radius grows; the centre is kept. Radii that are NaN, not positive or above
        // 100000 are left alone, as are positions outside the array.
        if (at < 0 || at + 16 > mdv.Length) return;
        float cx = F(mdv, at), cy = F(mdv, at + 4), cz = F(mdv, at + 8), r = F(mdv, at + 12);
        if (float.IsNaN(r) || r <= 0 || r > 100000) return;
        float R = r;
        for (int i = 0; i < b.Count; i++) {
            float[] q = Pos(b, i);
            float dx = q[0]-cx, dy = q[1]-cy, dz = q[2]-cz;
            float d = (float)Math.Sqrt(dx*dx+dy*dy+dz*dz);
            if (d > R) R = d;
        }
        // Written only when some vertex lies outside, as the largest distance plus one percent.
        if (R > r) PutF(mdv, at + 12, R * 1.01f);
    }
}
