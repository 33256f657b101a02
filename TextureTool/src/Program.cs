using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;

internal static partial class Program
{
    internal static Func<byte[], string, byte[]> AnimHook;
    internal static int LastOwnAnims;

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int pid);

    /// <summary>Abre layer1.cpk/layer2.cpk de um jogo instalado.</summary>
    internal static Cpk[] OpenCpks(string media)
    {
        List<Cpk> l = new List<Cpk>();
        var iso = XIso.ImageAt(media);
        foreach (var n in new[] { "layer1.cpk", "layer2.cpk" })
        {
            // Inside an image the archives are looked up under "media/". Otherwise they are loose
            // files in the folder.
            if (iso != null) { if (XIso.Find(iso, "media/" + n, out var o, out var len)) l.Add(Cpk.Open(iso, o, len, n)); }
            else { string p = Path.Combine(media, n); if (File.Exists(p)) l.Add(Cpk.Open(p)); }
        }
        if (l.Count == 0) throw new Exception("nao achei layer1.cpk / layer2.cpk em " + media);
        return l.ToArray();
    }

    /// <summary>
    /// Enumera os pacotes embutidos nos CPKs, filtrados por `filter` (null = todos).
    /// </summary>
    internal static IEnumerable<PackRef> Packs(Cpk[] cpks, string filter) { foreach (var cpk in cpks) foreach (var pk in EmbeddedPacks.List(cpk)) if (filter == null || Filter(pk, filter)) yield return pk; }

    internal static string Safe(string s) { foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s; }

    internal static string Build(Cpk[] cpks, string pngDir, string outDir)
    {
        int changed = 0, total = 0;
        foreach (var pk in Packs(cpks, null))
        {
            // Edited PNGs are expected at pngDir/<pack dir>/<pack name>/<safe texture name>.png.
            string dir = Path.Combine(pngDir, pk.Dir.Replace('/', Path.DirectorySeparatorChar), pk.Pack.Name);
            if (!Directory.Exists(dir)) continue;
            int n = 0;
            foreach (Tex2D t in pk.Pack.Textures.ToList())
            {
                string f = Path.Combine(dir, Safe(t.Name) + ".png");
                if (!t.Supported || !File.Exists(f)) continue;
                int w, h; byte[] rgba = PngIo.Load(f, out w, out h);
                if (w == t.Width && h == t.Height)
                {
                    // deixa a textura quieta se o PNG nao foi editado
                    byte[] old = pk.Pack.Decode(t); bool same = true;
                    // Pixels compare equal when alpha matches and either both RGB match or the old
                    // alpha is 0, so recoloring fully transparent pixels does not count as an
                    // edit. A PNG whose size differs from the texture skips this check and is
                    // always replaced.
                    for (int i = 0; i < old.Length && same; i += 4)
                        same = old[i + 3] == rgba[i + 3] && (old[i + 3] == 0 || (old[i] == rgba[i] && old[i + 1] == rgba[i + 1] && old[i + 2] == rgba[i + 2]));
                    if (same) continue;
                }
                pk.Pack.Replace(t, rgba, w, h);
                n++;
            }
            // Packs with no replaced texture are not written.
            if (n == 0) continue;
            string od = Path.Combine(outDir, pk.Dir.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(od);
            File.WriteAllBytes(Path.Combine(od, pk.VName), pk.Pack.Vir);
            File.WriteAllBytes(Path.Combine(od, pk.PName), pk.Pack.Pix);
            Console.WriteLine(pk.Dir + "/" + pk.Pack.Name + ": " + n + " textura(s) trocada(s)");
            changed++; total += n;
        }
        return changed + " pacote(s), " + total + " textura(s)";
    }

    // "KPKy": i32 contagem, posições[N] (relativas ao início do KPK), tamanhos[N], itens alinhados a 128.
    // Devolve os itens (null nos com posição ou tamanho 0 — slot vazio), ou null se `d` não é um KPK.
    internal static byte[][] KpkItems(byte[] d, int at, int size)
    {
        if (size < 8 || at + 8 > d.Length || Encoding.ASCII.GetString(d, at, 4) != "KPKy") return null;
        int n = (int)Be.U32(d, at + 4);
        // Caps the count and checks that both tables fit inside `d` before reading them.
        if (n <= 0 || n > 100000 || at + 8 + 8 * n > d.Length) return null;   // sanidade
        var items = new byte[n][];
        for (int i = 0; i < n; i++)
        {
            int off = (int)Be.U32(d, at + 8 + 4 * i), len = (int)Be.U32(d, at + 8 + 4 * n + 4 * i);
            if (off == 0 || len == 0) continue;
            // One item running past `size` rejects the whole KPK rather than only that slot.
            if (off + len > size) return null;
            items[i] = new byte[len]; Array.Copy(d, at + off, items[i], 0, len);
        }
        return items;
    }
    internal static byte[] Kpk(byte[][] items)
    {
        // The header (tag, count, N offsets, N sizes) is rounded up to 128 bytes. For example, n=3
        // gives 8+24=32, which becomes 128, and n=20 gives 168, which becomes 256. Each item is
        // also padded to 128.
        int n = items.Length, hdr = (8 + 8 * n + 127) & ~127; var offs = new int[n]; int total = hdr;
        for (int i = 0; i < n; i++) if (items[i] != null) { offs[i] = total; total += (items[i].Length + 127) & ~127; }
        var o = new byte[total];
        Encoding.ASCII.GetBytes("KPKy").CopyTo(o, 0); Be.Put32(o, 4, (uint)n);
        // Null slots keep offset and size 0, which KpkItems reads back as an empty slot.
        for (int i = 0; i < n; i++) if (items[i] != null) { Be.Put32(o, 8 + 4 * i, (uint)offs[i]); Be.Put32(o, 8 + 4 * n + 4 * i, (uint)items[i].Length); items[i].CopyTo(o, offs[i]); }
        return o;
    }
    // .mdv -> item "MESH" do .mdl embutido
    static byte[] KpkMesh(byte[] mdv)
    {
        var t1 = KpkItems(mdv, 0, mdv.Length);
        if (t1 == null || t1.Length != 3 || t1[1] == null) return null;
        var t2 = KpkItems(t1[1], 0, t1[1].Length);
        if (t2 == null || t2.Length < 2 || t2[1] == null) return null;
        var t3 = KpkItems(t2[1], 0, t2[1].Length);
        return t3?.FirstOrDefault(x => x != null && x.Length >= 4 && Encoding.ASCII.GetString(x, 0, 4) == "MESH");
    }

    /// <summary>Monta um .mdv com a malha de `source` e o esqueleto de `target`.</summary>
    static byte[] BodySwapMdv(byte[] target, byte[] source)
    {
        var A = KpkItems(target, 0, target.Length); var B = KpkItems(source, 0, source.Length);
        if (A == null || B == null || A.Length != 3 || B.Length != 3 || A[1] == null || B[1] == null) return null;
        var a = KpkItems(A[1], 0, A[1].Length); var b = KpkItems(B[1], 0, B[1].Length);
        if (a == null || b == null || a.Length < 2 || b.Length != a.Length || a[1] == null || b[1] == null) return null;
        var ma = KpkItems(a[1], 0, a[1].Length); var mb = KpkItems(b[1], 0, b[1].Length);
        if (ma == null || mb == null || ma.Length != mb.Length) return null;
        int find(byte[][] items, string tag) => Array.FindIndex(items, x => x != null && x.Length >= 4 && Encoding.ASCII.GetString(x, 0, 4) == tag);
        int iM = find(mb, "MESH"), iN = find(ma, "NODT");
        // MESH and NODT must sit at the same index in both lists, because the source list is
        // cloned and only those two slots are replaced.
        if (iM < 0 || iN < 0 || find(ma, "MESH") != iM || find(mb, "NODT") != iN) return null;
        var mod = (byte[][])mb.Clone();
        // os ossos que a malha usa mas não existem no esqueleto CJF ganham o que tiver
        // mais próximo em vez de nome em branco: cabeça->cabeça, pé->pé, dedo->dedo
        { var cjf = CjfJoints(target); if (cjf != null) mod[iM] = RenameMissingBones(mb[iM],
            new HashSet<string>(cjf.Skip(1).Select(x => x.Item1), StringComparer.OrdinalIgnoreCase)); }
        mod[iN] = MixNodt(ma[iN], mb[iN]); if (mod[iN] == null) return null;   // malha da origem + esqueleto do alvo
        // Slot 3 comes from the target when both have it; the other slots stay the source's.
        var mid = (byte[][])b.Clone(); if (a.Length > 3 && mid.Length > 3) mid[3] = a[3];
        // Rebuilds from the inside out, so every level's offsets and sizes are recomputed by Kpk.
        mid[1] = Kpk(mod); var stage = (byte[][])A.Clone(); stage[1] = Kpk(mid);
        return Kpk(stage);
    }
    // Remonta um .mdl (NODT) com o esqueleto de `target` e a geometria de `source`.
    static byte[] MixNodt(byte[] target, byte[] source)
    {
        List<string> StrNames(byte[] d)
        {
            var r = new List<string>();
            // Chunks start at 8, and each has a 4-byte tag and a 4-byte size that excludes the
            // header.
            for (int p = 8; p + 8 <= d.Length; p += 8 + (int)Be.U32(d, p + 4))
                if (Encoding.ASCII.GetString(d, p, 4) == "STRB" && Encoding.ASCII.GetString(d, p + 12, 4) == "STRL") return StrlNames(d, p);
            return r;
        }
        // Returns the last NODE chunk, or -1 when there is none.
        int FindNode(byte[] d) { int at = -1; for (int p = 8; p + 8 <= d.Length; p += 8 + (int)Be.U32(d, p + 4)) if (Encoding.ASCII.GetString(d, p, 4) == "NODE") at = p; return at; }
        var tStr = StrNames(target); var sStr = StrNames(source);
        int tg = FindNode(target), sg = FindNode(source);
        if (tg < 0 || sg < 0 || tStr.Count == 0) return null;
        // Origem: NODEs seguidos com cabeçalho de mais de 84 bytes formam um vetor de nós de
        // polígonos (um NODE menor recomeça a contagem). NT_NPCSETS monta o vetor todo;
        // sem ela fica só o último NODE.
        var nodes = new List<int>();
        for (int p = 8; p + 8 <= source.Length; p += 8 + (int)Be.U32(source, p + 4))
            if (Encoding.ASCII.GetString(source, p, 4) == "NODE" && Be.U32(source, p + 4) > 84) nodes.Add(p);
            else if (Encoding.ASCII.GetString(source, p, 4) == "NODE") nodes.Clear();
        bool npcSets = Environment.GetEnvironmentVariable("NT_NPCSETS") != null;   // NT_NPCSETS=1 monta o vetor
        // Without the variable, or with no large NODE run, the last NODE alone is used.
        if (nodes.Count == 0 || !npcSets) { nodes.Clear(); nodes.Add(sg); }
        sg = nodes[0];
        // The copy runs from the first polygon node to the end of the source, so chunks after it
        // come along.
        var geom = new byte[source.Length - sg]; Array.Copy(source, sg, geom, 0, geom.Length);
        uint baseStrl = Be.U32(target, tg + 8);
        var starts = nodes.Select(n => n - sg).ToList();   // início de cada nó de polígonos na cópia
        bool ok = true; var extra = new List<string>();
        // Nomes de grupo trocados pelo usuário nas regras de vestir
        // ("NT_GROUPMAP=grupo_a=grupo_b,grupo_c=grupo_d"). Vazio -> fica o nome da origem.
        var groupMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in (Environment.GetEnvironmentVariable("NT_GROUPMAP") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        { var p = kv.Split('=');                       // chave = nome do grupo na origem
          if (p.Length == 2) groupMap[p[0].Trim()] = p[1].Trim(); }   // valor = o nome no alvo

        Action<int, bool> renameAs = (so, mapped) =>
        {
            uint i = Be.U32(geom, so);
            // Indices outside the source list, such as 0xFFFFFFFF, are left unchanged.
            if (i >= (uint)sStr.Count) return;                            // sem nome ou fora da lista da origem
            string name = sStr[(int)i], mappedName;
            if (groupMap.TryGetValue(name, out mappedName)) { name = mappedName; mapped = true; }
            int targetIdx = tStr.FindIndex(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
            // A mapped name the target lacks fails the whole merge at the ok check below.
            if (targetIdx < 0 && mapped) { ok = false; return; }                 // nome pedido que o alvo não tem
            // The new index is the current tStr count. AppendStrings later adds `extra` in this
            // same order after the target's names, so the index stays valid.
            if (targetIdx < 0) { targetIdx = tStr.Count; tStr.Add(name); extra.Add(name); }
            Be.Put32(geom, so, (uint)targetIdx);
        };
        Action<int> rename = so => renameAs(so, false);

        // Reescreve os índices de nome das listas dentro do NODE (nomes de osso do skinning viram índice no STRL do alvo).
        Action<int, int> walk = null; walk = (vr, end) =>
        { 
            // Two list layouts are recognised. In one, 0x20000 sits at vr and the list offset is
            // at vr+4. In the other, a value of at least 16 sits at vr, 0x20000 at vr+4, and the
            // offset at vr+24.
            int list = 0; if (vr + 4 <= end && Be.U32(geom, vr) == 0x20000) list = 4; else if (vr + 24 <= end && Be.U32(geom, vr) >= 16 && Be.U32(geom, vr + 4) == 0x20000) list = 24;
            if (list > 0 && vr + list + 4 <= end) rename((int)Be.U32(geom, vr + list));   // it is the list's own offset at vr+list (4 or 24)
            // Scans byte by byte for PACK/PACH and recurses into a body only if its size fits
            // before `end`; the scan then goes on past that body, which the recursion has walked.
            for (int p = vr + 8; p <= end - 8; p++) if ((Encoding.ASCII.GetString(geom, p, 4) == "PACK" || Encoding.ASCII.GetString(geom, p, 4) == "PACH") && Be.U32(geom, p + 4) < (ulong)(end - p)) { walk(p + 8, p + 8 + (int)Be.U32(geom, p + 4)); p += 7 + (int)Be.U32(geom, p + 4); } };
        for (int i = 0; i < starts.Count; i++)
        {
            int rec = starts[i], recEnd = i + 1 < starts.Count ? starts[i + 1] : geom.Length;
            // Chains the nodes: node i points to STRL baseStrl+i and the next to baseStrl+i+1. The
            // last node gets 0xFFFFFFFF.
            Be.Put32(geom, rec + 8, baseStrl + (uint)i);                   // STRL do nó i
            Be.Put32(geom, rec + 12, i + 1 < starts.Count ? baseStrl + (uint)(i + 1) : 0xFFFFFFFF);
            if (starts.Count == 1) Be.Put32(geom, rec + 20, Be.U32(target, tg + 20));   // só 1 nó: usa o TRAN da destino
            else rename(rec + 20);                                         // vários nós: renomeia o TRAN de cada um
            walk(rec + 8 + 84, recEnd);                                    // 0-83: cabeçalho fixo do nó
        }
        if (starts.Count > 1) Console.WriteLine("   " + starts.Count + " nos de poligonos da origem");
        if (!ok) return null;

        // Junta os corpos dos nós num só NODE, desembrulhando os INST.
        int dropped = 0; Func<int, int, List<byte>> rebuild = null;
        // An INST chunk is replaced by its contents without its 8-byte header. Other chunks are
        // copied whole.
        rebuild = (from, to) => { var L = new List<byte>();
            for (int q = from; q + 8 <= to; q += 8 + (int)Be.U32(geom, q + 4))
            { int qs = (int)Be.U32(geom, q + 4); bool skip = Encoding.ASCII.GetString(geom, q, 4) == "INST";
              if (skip) for (int y = q + 8; y < q + 8 + qs; y++) L.Add(geom[y]);
              else for (int y = q; y < q + 8 + qs; y++) L.Add(geom[y]); } return L; };
        var merged = new List<byte>();
        for (int i = 0; i < starts.Count; i++)
        {
            int rec = starts[i], recEnd = i + 1 < starts.Count ? starts[i + 1] : geom.Length;
            // 92 is the 8-byte chunk header plus the 84-byte fixed node header.
            var body = rebuild(rec + 92, recEnd);
            for (int p = 0; p + 8 <= body.Count; p += 8 + (int)Be.U32(body.ToArray(), p + 4))
                { var arr = body.ToArray(); int qs = (int)Be.U32(arr, p + 4);
                  // A second unwrapping pass, so INST chunks nested one level inside an INST are
                  // flattened too.
                  if (Encoding.ASCII.GetString(arr, p, 4) == "INST")
                      for (int y = p + 8; y < p + 8 + qs; y++) merged.Add(arr[y]);
                  else for (int y = p; y < p + 8 + qs; y++) merged.Add(arr[y]); }
        }
        var head = new byte[92]; Array.Copy(geom, starts[0], head, 0, 92);
        Be.Put32(head, 8, baseStrl); Be.Put32(head, 12, 0xFFFFFFFF);
        Be.Put32(head, 20, Be.U32(target, tg + 20));                 // skinning TRAN completo
        var instHeader = new byte[8]; Encoding.ASCII.GetBytes("INST").CopyTo(instHeader, 0);
        // The NODE size is 84 header bytes + 8 for the INST header + merged, which gives 92 +
        // merged.Count.
        Be.Put32(instHeader, 4, (uint)merged.Count); Be.Put32(head, 4, (uint)(92 + merged.Count));
        var geomNew = new List<byte>(head); geomNew.AddRange(instHeader); geomNew.AddRange(merged);
        if (dropped > 0) Console.WriteLine("   " + dropped + " grupo(s) de pecas que o alvo nao conhece removidos (pecas sempre desenhadas)");
        // With a single node, geom keeps its original layout and only the renamed indices change.
        if (dropped > 0 || starts.Count > 1) geom = geomNew.ToArray();
        // Growing the STRL shifts everything after it, so the target's NODE offset must be found
        // again.
        if (extra.Count > 0) { target = AppendStrings(target, extra); tg = FindNode(target); }
        // The output is the target up to its NODE followed by the new geometry; anything after the
        // target's NODE is dropped.
        var outp = new byte[tg + geom.Length];                       // tg = início do NODE do alvo
        Array.Copy(target, 0, outp, 0, tg); geom.CopyTo(outp, tg);
        // The top-level size excludes the file's own 8-byte header.
        Be.Put32(outp, 4, (uint)(outp.Length - 8));
        return outp;
    }

    /// <summary>Appends the given strings to the STRL list so they exist by name in the host (e.g. NECK_R3) if the donor did not have them.</summary>
    static byte[] AppendStrings(byte[] m, List<string> add)
    {
        for (int p = 8; p + 8 <= m.Length; p += 8 + (int)Be.U32(m, p + 4))
        {
            if (Encoding.ASCII.GetString(m, p, 4) != "STRB" || Encoding.ASCII.GetString(m, p + 12, 4) != "STRL") continue;
            int size = (int)Be.U32(m, p + 4), sq = (int)Be.U32(m, p + 16), q = p + 20, end = q + sq; int cnt = (int)Be.U32(m, p + 8);
            // Stops just past the cnt-th terminator, so padding after the last name is discarded
            // and rebuilt.
            int r = q, z = 0; for (; r < end && z < cnt; r++) if (m[r] == 0) z++;
            if (z < cnt) { Console.WriteLine("   lista de nomes: contagem " + cnt + " > " + z); return m; }
            var sb = new List<byte>(); for (int i = q; i < r; i++) sb.Add(m[i]);
            foreach (var x in add) { sb.AddRange(Encoding.ASCII.GetBytes(x)); sb.Add(0); }
            while ((sb.Count & 3) != 0) sb.Add(0);
            int delta = sb.Count - sq;
            var o = new byte[m.Length + delta];
            Array.Copy(m, 0, o, 0, q); sb.CopyTo(o, q); Array.Copy(m, end, o, q + sb.Count, m.Length - end);
            // The blob size, chunk size and name count must all grow together, or the walkers
            // above read garbage.
            Be.Put32(o, p + 16, (uint)sb.Count); Be.Put32(o, p + 4, (uint)(size + delta)); Be.Put32(o, p + 8, (uint)(cnt + add.Count));
            Be.Put32(o, 4, (uint)(o.Length - 8));
            return o;
        }
        return m;
    }
    // Lê a lista de nomes de um chunk STRB: contagem + blob de strings terminadas em zero.
    static List<string> StrlNames(byte[] d, int p)
    {
        var r = new List<string>(); int cnt = (int)Be.U32(d, p + 8), q = p + 20, end = q + (int)Be.U32(d, p + 16);
        // Stops at `cnt` names or at the end of the blob, whichever comes first.
        while (q < end && r.Count < cnt) { int e = q; while (e < end && d[e] != 0) e++; r.Add(Encoding.ASCII.GetString(d, q, e - q)); q = e + 1; }
        return r;
    }

    // Rebatiza na malha os ossos que ela usa mas não existem no esqueleto do alvo:
    // cada um vira o que tiver nome mais próximo (cabeça->cabeça, pé->pé, dedo->dedo),
    // que o jogo sabe animar. Nomes que a string-list da malha ainda não tem são acrescentados.
    static byte[] RenameMissingBones(byte[] m, HashSet<string> known)
    {
        var strs = MeshStrings(m); var nearestNames = new List<string>();
        // Bones with no name are skipped. Only the nearest replacement names are collected here.
        foreach (var b in MeshBones(m)) { if (b.Item2 == "") continue; if (!known.Contains(b.Item2)) { nearestNames.Add(Nearest(b.Item2, known)); } }
        if (nearestNames.Count == 0) return m;
        // acrescenta na string-list os nomes que ela ainda não tem
        var add = nearestNames.Distinct(StringComparer.OrdinalIgnoreCase).Where(w => !strs.Any(s => string.Equals(s, w, StringComparison.OrdinalIgnoreCase))).ToList();
        // Re-read after appending so the index lookups below include the new names.
        if (add.Count > 0) { m = AppendStrings(m, add); strs = MeshStrings(m); }
        // reescreve os índices dos ossos faltando
        int changed = 0;
        foreach (var b in MeshBones(m))
        { if (b.Item2 == "" || known.Contains(b.Item2)) continue; string nearest = Nearest(b.Item2, known);
          int gi = strs.FindIndex(s => string.Equals(s, nearest, StringComparison.OrdinalIgnoreCase)); if (gi < 0) continue;
          Be.Put32(m, b.Item1, (uint)gi); changed++; }
        Console.WriteLine("   ossos sem par no esqueleto renomeados para o mais proximo: " + changed);
        return m;
    }
    static List<string> MeshStrings(byte[] m)
    {
        var r = new List<string>(); int p = 8;
        while (p + 8 <= m.Length)
        {
            string tag = Encoding.ASCII.GetString(m, p, 4).TrimEnd('\0'); int sz = (int)Be.U32(m, p + 4);
            if (tag == "STRB" && Encoding.ASCII.GetString(m, p + 12, 4) == "STRL") return StrlNames(m, p);
            p += 8 + sz;
        }
        return r;
    }
}
