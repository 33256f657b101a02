/*
 * Handles game model data: it shrinks a model's texture payload to fit a size limit, remaps bone
 * IDs and shifts vertices for a body swap, and exports edited model textures keyed by a hash of
 * the game's original bytes. It also extracts shader blobs, retargets skeletons and animations,
 * rewrites animation tracks through a nested KPK walker, and loads hit windows. Most operations
 * load an MDV/MDP pair through MdlFile and walk its heaps and records. FitMdp writes new offsets
 * into the passed MDV array in place and returns a new MDP buffer, so callers must keep both.
 * Static state shared across calls includes the AnimHookDone cache and the HitWindows table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static partial class Program {
    // Menor ajuste que cabe no heap de video (dados grandes voam e o modelo some).
    internal static byte[] FitMdp(byte[] mdv, byte[] plain, int limit, Action<string> Log)
    {
        // The limit is never below 16 MiB unless NT_MDP_LIMIT is set, which replaces it outright,
        // even with a smaller value; zero or a negative value there disables the limit by using
        // int.MaxValue.
        limit = Math.Max(limit, 16 * 1024 * 1024);
        string ev = Environment.GetEnvironmentVariable("NT_MDP_LIMIT");
        int evLimit;
        if (ev != null && int.TryParse(ev, out evLimit))
            limit = evLimit <= 0 ? int.MaxValue : evLimit;
        // When the data already fits, the same array comes back and the MDV is left untouched.
        if (plain.Length <= limit)
            return plain;
        MdlFile q = MdlFile.Load("x", mdv, plain);
        // Sorting by DataOffset lets the repack lay textures out in their original order;
        // everything before the first texture (front) is copied verbatim.
        List<Tex2D> texs = q.Textures().Textures.OrderBy(t => t.DataOffset).ToList();
        if (texs.Count == 0) return plain;
        int front = texs[0].DataOffset;
        // Dados de vertices/indices depois das texturas nao podem ser movidos.
        foreach (Heap h in q.Heaps)
            foreach (HeapRec r in h.Recs)
                if ((r.Tag == "VXBF" || r.Tag == "IXBF") && r.C != uint.MaxValue && (long)(r.C + r.D) > front)
                { Log("   MDP: dados depois das texturas, nao reduzi"); return plain; }
        // Tamanho alinhado do nivel seguinte, em blocos de 4x4: 8 ou 16 bytes por bloco conforme o formato.
        Func<Tex2D, int> halfSize = t =>
        {
            // Formats 18 and 60 use 8 bytes per block, the others 16. Example: a 512x256 format-18
            // texture gives pw 64, ph 32, so 64*32*8 = 16384 bytes.
            int bpb = t.Format == 18 || t.Format == 60 ? 8 : 16;
            // The halved width is turned into a 4-pixel block count rounded up, then padded to a
            // multiple of 32 blocks; a width of 512 gives (256+3)/4 = 64, which stays 64.
            int pw = ((t.Width / 2 + 3) / 4 + 31) / 32 * 32;
            int ph = ((t.Height / 2 + 3) / 4 + 31) / 32 * 32;
            return pw * ph * bpb;
        };
        // So vale reduzir o que precisa mips suficientes e o tile cabe no nivel seguinte.
        Func<Tex2D, bool> halvable = t => (t.Format == 18 || t.Format == 20 || t.Format == 19 || t.Format == 60)
            && t.Width >= 256 && t.Height >= 256 && t.MaxMip >= 1 && t.Tiled
            && (t.F5 >> 12 << 12) > 0 && (long)(t.F5 >> 12 << 12) < t.DataSize;
        // Dados que ficam apos as texturas tem que continuar apos o reempacote.
        int tailStart = plain.Length;
        // tailStart becomes the lowest start among non-texture records with nonzero D that begin
        // at or after the texture region; if none exist it stays at plain.Length and the tail is
        // empty.
        foreach (Heap h in q.Heaps)
            foreach (HeapRec r in h.Recs)
                if (r.Tag != "TX2D" && r.C != uint.MaxValue && r.D != 0 && (long)r.C >= front && (long)r.C < tailStart)
                    tailStart = (int)r.C;
        int tailSize = plain.Length - tailStart;
        // Rounds the end up to 4 KiB and adds the tail's original offset within its 4 KiB page, so
        // the tail keeps the same alignment; end 0x12345 with tailStart 0x8800 gives 0x13800.
        Func<int, int> tailAt = end => ((end + 0xFFF) & ~0xFFF) + (tailStart & 0xFFF);
        // Textures chosen to lose their top mip level; size() and the copy loop both read this
        // set, so their layouts agree.
        var halve = new HashSet<Tex2D>();
        // Simulates the final layout without copying: each texture starts on a 4 KiB boundary, and
        // a halved texture loses F5 with its low 12 bits cleared.
        Func<int> size = () =>
        {
            int total = front;
            foreach (Tex2D t in texs)
            {
                int ds = halve.Contains(t) ? t.DataSize - (int)(t.F5 >> 12 << 12) : t.DataSize;
                total = (total + 0xFFF) & ~0xFFF;
                total += ds;
            }
            return tailSize <= 0 ? total : tailAt(total) + tailSize;
        };
        // Greedy choice: the largest halvable textures go first, and the size is rechecked before
        // each addition, so no more are halved than needed.
        foreach (Tex2D t in texs.Where(halvable).OrderByDescending(t => t.DataSize))
        {
            if (size() <= limit) break;
            halve.Add(t);
        }
        // Going over the limit only logs a warning; the reduced buffer is still built and
        // returned.
        if (size() > limit)
            Log("   MDP: mesmo reduzindo as texturas fica " + size() + " > " + limit + " bytes (pode nao aparecer)");
        // The buffer is sized by size(), and the copy loop below must follow the same alignment
        // steps or the copies would overrun it.
        byte[] plain2 = new byte[size()];
        Array.Copy(plain, plain2, front);
        int pos = front;
        foreach (Tex2D t in texs)
        {
            pos = (pos + 0xFFF) & ~0xFFF;
            int drop = (int)(t.F5 >> 12 << 12);
            // A halved texture skips its first drop bytes and keeps the rest, so the old second
            // level becomes the first.
            int src = halve.Contains(t) ? t.DataOffset + drop : t.DataOffset;
            int ds2 = halve.Contains(t) ? t.DataSize - drop : t.DataSize;
            Array.Copy(plain, src, plain2, pos, ds2);
            // The texture's entry in the MDV gets its new offset at +20 and size at +24; this
            // mutates the caller's mdv array.
            Be.Put32(mdv, t.EntryOffset + 20, (uint)pos);
            Be.Put32(mdv, t.EntryOffset + 24, (uint)ds2);
            if (halve.Contains(t))
            {
                // The texture header words at +28, +36, +44 and +48 are rewritten to describe the
                // halved image.
                int c = t.HeaderOffset + 28;
                int nw = t.Width / 2, nh = t.Height / 2;
                // Bits 22 to 30 of F0 are read; the new value keeps bit 31 and the low 22 bits and
                // stores half the old value, never below 1.
                int oldPitch = (int)(t.F0 >> 22 & 511);
                uint p0 = (t.F0 & 0x803FFFFFu) | (uint)(Math.Max(1, oldPitch / 2) << 22);
                // The top 6 bits of F2 are kept; width-1 goes into the low 13 bits and height-1
                // from bit 13, so 512x512 becomes 255 and 255<<13.
                uint p2 = (t.F2 & 0xFC000000u) | (uint)(nw - 1) | (uint)((nh - 1) << 13);
                // Bits 6 to 9 receive MaxMip-1, one level fewer than before.
                uint p4 = (t.F4 & 0xFFFFFC3Fu) | (uint)((t.MaxMip - 1) << 6);
                // The low 12 bits of F5 are kept; the upper part becomes halfSize(t) when levels
                // remain and 0 otherwise. halfSize uses the original size halved, so it measures
                // the level that now comes first.
                uint p5 = (t.F5 & 0xFFFu) | (uint)((t.MaxMip - 1) >= 1 ? halfSize(t) : 0);
                Be.Put32(mdv, c, p0);
                Be.Put32(mdv, c + 8, p2);
                Be.Put32(mdv, c + 16, p4);
                Be.Put32(mdv, c + 20, p5);
                Log("   textura " + t.Name + ": " + t.Width + "x" + t.Height + " -> " + nw + "x" + nh);
            }
            pos += ds2;
        }
        if (tailSize > 0)
        {
            // Uses the same placement as size(), so the tail lands exactly where the buffer length
            // was computed.
            int newTail = tailAt(pos);
            Array.Copy(plain, tailStart, plain2, newTail, tailSize);
            // Each non-texture record that started in the tail has its start, stored in the MDV at
            // Pos+20, moved by the same distance as the tail.
            foreach (Heap h in q.Heaps)
                foreach (HeapRec r in h.Recs)
                    if (r.Tag != "TX2D" && r.C != uint.MaxValue && r.D != 0 && (long)r.C >= tailStart)
                        Be.Put32(mdv, r.Pos + 20, (uint)((long)r.C - tailStart + newTail));
        }
        Log("   MDP: " + plain.Length + " -> " + plain2.Length + " bytes (cabe em " + limit + ")");
        return plain2;
    }

    // Troca os ids de osso das partes pelo mapa e desloca os vertices conforme o deslocamento dos ossos.
    static byte[] BodySwapMdp(byte[] sourceMdv, byte[] mdp, int[] map, double[][] shift)
    {
        // The input is either unpacked or cloned, so the caller's mdp array is never modified.
        byte[] plain = Lzo.IsContainer(mdp) ? Lzo.Unpack(mdp) : (byte[])mdp.Clone();
        MdlFile q = MdlFile.Load("x", sourceMdv, plain);
        // Vertex buffers are deduplicated by their C value; a buffer shared by several parts would
        // otherwise have its IDs remapped twice and its positions shifted twice.
        var done = new HashSet<uint>();
        int parts = 0, verts = 0;
        foreach (Heap h in q.Heaps)
        {
            // Index, vertex and declaration records are paired by their position in each heap, and
            // the loop stops at the shortest of the three lists.
            List<HeapRec> idxs = h.Recs.Where(r => r.Tag == "IXBF").ToList();
            List<HeapRec> vbs = h.Recs.Where(r => r.Tag == "VXBF").ToList();
            List<HeapRec> decls = h.Recs.Where(r => r.Tag == "VXAR").ToList();
            for (int k = 0; k < idxs.Count && k < vbs.Count && k < decls.Count; k++)
            {
                List<MdlFile.VAttr> attrs = q.Layout(h, decls[k]);
                // Attribute usage 0 gives positions, 1 weights and 2 bone IDs; parts without bone
                // IDs are skipped.
                MdlFile.VAttr positions = attrs.FirstOrDefault(a => a.Usage == 0);
                MdlFile.VAttr weights = attrs.FirstOrDefault(a => a.Usage == 1);
                MdlFile.VAttr boneIds = attrs.FirstOrDefault(a => a.Usage == 2);
                if (boneIds == null || !done.Add(vbs[k].C)) continue;
                // Indices are 16-bit, so the index count is D/2. The value 65535 is left out of
                // the maximum.
                int indexCount = (int)idxs[k].D / 2;
                int start = (int)idxs[k].C;
                int maxIdx = 0;
                for (int t = 0; t < indexCount; t++)
                {
                    int ix = Be.U16(plain, start + t * 2);
                    if (ix != 65535 && ix > maxIdx) maxIdx = ix;
                }
                // The vertex count is derived from the highest index rather than stored: D 3200
                // with a maximum index of 99 gives 100 vertices and a stride of 32.
                int count = maxIdx + 1;
                int stride = (int)vbs[k].D / count;
                int body = (int)vbs[k].C;
                for (int v = 0; v < count; v++)
                {
                    int baseAt = body + v * stride;
                    double sx = 0, sy = 0, sz = 0, sw = 0;

                    // Media ponderada do deslocamento dos ossos; os ids passam pelo mapa.
                    for (int i = 0; i < 4; i++)
                    {
                        // Each vertex has four single-byte bone IDs. IDs at or beyond map.Length
                        // are left unchanged and add no shift; shift must have an entry for every
                        // ID below map.Length.
                        int id = plain[baseAt + boneIds.Offset + i];
                        if (id >= map.Length) continue;
                        // Byte weights are scaled to 0..1. Without a weight attribute, the first
                        // slot carries the full weight.
                        double wt = weights == null ? (i == 0 ? 1.0 : 0.0) : plain[baseAt + weights.Offset + i] / 255.0;
                        sx += wt * shift[id][0];
                        sy += wt * shift[id][1];
                        sz += wt * shift[id][2];
                        sw += wt;
                        // The ID is replaced only after its shift has been read, so shift is
                        // indexed by the old bone ID.
                        plain[baseAt + boneIds.Offset + i] = (byte)map[id];
                    }
                    // Only format 57 positions are moved: three consecutive floats, each raised by
                    // the weighted sum divided by the weight total. For example, weights 191 and
                    // 64 give about 0.75 and 0.25 of their bones' shifts.
                    if (positions != null && positions.Format == 57 && sw > 0)
                    {
                        PutF(plain, baseAt + positions.Offset, (float)(BeF(plain, baseAt + positions.Offset) + sx / sw));
                        PutF(plain, baseAt + positions.Offset + 4, (float)(BeF(plain, baseAt + positions.Offset + 4) + sy / sw));
                        PutF(plain, baseAt + positions.Offset + 8, (float)(BeF(plain, baseAt + positions.Offset + 8) + sz / sw));
                    }
                }
                parts++;
                verts += count;
            }
        }
        Console.WriteLine("   MDP: " + parts + " partes, " + verts + " vertices no esqueleto novo");
        // A packed input is packed again with Lzo.Pack, which also receives the original
        // container; an unpacked input returns the plain bytes.
        return Lzo.IsContainer(mdp) ? Lzo.Pack(plain, mdp) : plain;
    }

    // Chave da textura: 256 bytes do inicio + largura, altura e formato.
    internal static ulong TexKey(byte[] data, int at, int w, int h, int fmt)
    {
        // 64-bit FNV-1a offset basis and prime. Reads 256 bytes from at, so callers must guarantee
        // that much data; BuildModels checks DataSize >= 256.
        ulong hash = 1469598103934665603UL;
        for (int i = 0; i < 256; i++) { hash ^= data[at + i]; hash *= 1099511628211UL; }
        // Width, height and format are folded into a single extra word and mixed in one step, so
        // equal leading bytes with different dimensions or format give different keys.
        hash ^= (((ulong)(uint)w << 32) | ((ulong)(uint)h << 8) | (uint)fmt);
        hash *= 1099511628211UL;
        return hash;
    }

    /// <summary>
    /// For each MDV with a sibling MDP and a folder of PNGs at pngDir/dir/stem, each supported
    /// texture whose PNG differs from the decoded game image is encoded and written to
    /// TEXMOD/&lt;key&gt;.bin.
    /// </summary>
    internal static string BuildModels(Cpk[] cpks, string pngDir, string outDir)
    {
        int models = 0, textures = 0;
        string modDir = Path.Combine(outDir, "TEXMOD");
        foreach (Cpk cpk in cpks)
        {
            // Building the lookup with ToDictionary throws if two paths differ only in letter
            // case.
            Dictionary<string, CpkEntry> byPath = cpk.Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase);
            foreach (CpkEntry mdv in cpk.Files)
            {
                if (!mdv.Name.EndsWith(".MDV", StringComparison.OrdinalIgnoreCase)) continue;
                string stem = mdv.Name.Substring(0, mdv.Name.Length - 4);
                string dir = Path.Combine(pngDir, mdv.Dir.Replace('/', Path.DirectorySeparatorChar), stem);
                if (!Directory.Exists(dir)) continue;
                CpkEntry mdp;
                if (!byPath.TryGetValue(mdv.Dir + "/" + stem + ".MDP", out mdp)) continue;
                MdlFile m = MdlFile.Load(stem, cpk.Read(mdv), cpk.Read(mdp));
                Pack2D pack = m.Textures();
                int n = 0;
                foreach (Tex2D t in pack.Textures)
                {
                    string png = Path.Combine(dir, Safe(t.Name) + ".png");
                    if (!t.Supported || !File.Exists(png)) continue;
                    int pw, ph;
                    byte[] pngPix = PngIo.Load(png, out pw, out ph);
                    // Skips PNGs whose size differs from the texture and textures whose data is
                    // under 256 bytes or runs past the pixel buffer.
                    if (pw != t.Width || ph != t.Height || t.DataSize < 256 || t.DataOffset + t.DataSize > pack.Pix.Length) continue;
                    byte[] before = pack.Decode(t);
                    bool same = true;
                    // Alpha must match exactly, and colour is compared only where alpha is
                    // nonzero, so recoloured fully transparent pixels still count as unchanged.
                    for (int i = 0; i < before.Length && same; i += 4)
                        if (before[i + 3] != pngPix[i + 3] ||
                            (before[i + 3] != 0 && (before[i] != pngPix[i] || before[i + 1] != pngPix[i + 1] || before[i + 2] != pngPix[i + 2]))) same = false;
                    if (same) continue; // nao mexida: deixa o jogo usar a dele
                    // The key must be taken from the game's bytes before Encode overwrites pack.Pix.
                    ulong key = TexKey(pack.Pix, t.DataOffset, t.Width, t.Height, t.Format);
                    pack.Encode(t, pngPix);
                    byte[] data = new byte[t.DataSize];
                    Array.Copy(pack.Pix, t.DataOffset, data, 0, data.Length);
                    Directory.CreateDirectory(modDir);
                    // The file name is the key as 16 lowercase hex digits, taken from the pre-edit
                    // bytes.
                    File.WriteAllBytes(Path.Combine(modDir, key.ToString("x16") + ".bin"), data);
                    n++;
                }
                // A model counts only if at least one of its textures was written.
                if (n == 0) continue;
                Console.WriteLine(mdv.Dir + "/" + stem + ": " + n + " textura(s) de modelo");
                models++; textures += n;
            }
        }
        return models + " modelo(s), " + textures + " textura(s)";
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Any exception reaching this point is printed and gives exit code 2.
        try
        {
            // teste da interface sem clicar
            if (args.Length == 3 && args[0] == "--gui-test")
            { if (Environment.GetEnvironmentVariable("NT_ANIMSCREEN") != null && Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware(); Gui.TestModel = args[1]; Gui.TestShot = args[2]; return Gui.Run(); }
            if (args.Length == 0) return Gui.Run();      // sem parametros: interface grafica
            // On Windows the process attaches to the parent console so that command-line output is
            // visible.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(-1);   // com parametros: fica no terminal
            return Run(args);
        }
        catch (Exception ex) { Console.WriteLine("erro: " + ex.Message); return 2; }
    }

    // Procura os shaders (cabecalho 0x10FEFF00) de todos os modelos/mapas, descarta os repetidos
    // e grava um .bin por modelo/mapa em outDir. So leitura; nada e reescrito.
    internal static string ExtractShaders(Cpk[] cpks, string outDir)
    {
        // The seen set spans every CPK, so an identical blob (same SHA-1) is written only once in
        // the whole run.
        Directory.CreateDirectory(outDir);
        int writtenFiles = 0, shaders = 0, failed = 0;
        HashSet<string> seen = new HashSet<string>();
        using (SHA1 sha = SHA1.Create())
        foreach (Cpk cpk in cpks)
        {
            Dictionary<string, CpkEntry> byPath = new Dictionary<string, CpkEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (CpkEntry f in cpk.Files) byPath[f.Path] = f;
            foreach (CpkEntry entry in cpk.Files)
            {
                // modelo = dois arquivos V+P com o mesmo nome (lidos pelo V); o resto e varrido direto
                bool isV = entry.Name.EndsWith("V", StringComparison.OrdinalIgnoreCase) && byPath.ContainsKey(entry.Path.Substring(0, entry.Path.Length - 1) + "P");
                if (isV)
                {
                    // A model pair shares a name except for the final V or P; stem drops that last
                    // character.
                    string stem = entry.Name.Substring(0, entry.Name.Length - 1);
                    CpkEntry pEntry;
                    if (!byPath.TryGetValue(entry.Path.Substring(0, entry.Path.Length - 1) + "P", out pEntry)) continue;
                    try
                    {
                        MdlFile q = MdlFile.Load(stem, cpk.Read(entry), cpk.Read(pEntry));
                        MemoryStream parts = new MemoryStream();
                        foreach (Heap h in q.Heaps)
                            foreach (HeapRec r in h.Recs)
                            {
                                // Scans each record's bytes in Vir, starting at HeaderBase+Off, in
                                // 4-byte steps for a word whose top 24 bits match the shader
                                // magic. The scan stops 36 bytes before the end so the header
                                // reads stay in range.
                                int header = -1;
                                int recAt = h.HeaderBase + (int)r.Off;
                                int recEnd = Math.Min(q.Vir.Length - 36, recAt + (int)r.Size);
                                for (int x = Math.Max(0, recAt); x < recEnd; x += 4)
                                    if ((Be.U32(q.Vir, x) & 0xFFFFFF00) == 0x10FEFF00) { header = x; break; }
                                if (header < 0) continue;
                                // The header part (headLen bytes) comes from Vir and the code part
                                // (codeLen bytes) from Pix at the record's C, and the two are
                                // joined into one blob.
                                int headLen = (int)Be.U32(q.Vir, header + 4);
                                int codeLen = (int)Be.U32(q.Vir, header + 8);
                                // Inconsistent lengths count one failure per record, and the rest
                                // of the model is still scanned.
                                if (headLen <= 0 || header + headLen > q.Vir.Length || codeLen < 0 || codeLen > (int)r.D || (long)r.C + codeLen > q.Pix.Length)
                                { failed++; continue; }
                                byte[] blob = new byte[headLen + codeLen];
                                Array.Copy(q.Vir, header, blob, 0, headLen);
                                Array.Copy(q.Pix, (int)r.C, blob, headLen, codeLen);
                                if (seen.Add(Convert.ToBase64String(sha.ComputeHash(blob)))) { parts.Write(blob, 0, blob.Length); shaders++; }
                            }
                        // Models with no new shaders produce no file.
                        if (parts.Length == 0) continue;
                        File.WriteAllBytes(Path.Combine(outDir, (entry.Dir + "_" + stem).Replace('/', '_') + ".bin"), parts.ToArray());
                        writtenFiles++;
                    }
                    catch (Exception) { failed++; }
                    continue;
                }
                bool isP = entry.Name.EndsWith("P", StringComparison.OrdinalIgnoreCase) && byPath.ContainsKey(entry.Path.Substring(0, entry.Path.Length - 1) + "V");
                // The P half of a pair is skipped because its V already handled the pair.
                if (isP) continue;
                try
                {
                    byte[] raw = cpk.Read(entry);
                    if (Lzo.IsContainer(raw)) raw = Lzo.Unpack(raw);
                    MemoryStream all = new MemoryStream();
                    // For loose files, a match needs the magic word and zero words at +28 and +32.
                    // The blob length is the sum of the words at +4 and +8 and must be at least 36
                    // and fit in the file.
                    for (int i = 0; i + 36 <= raw.Length; i += 4)
                    {
                        if ((Be.U32(raw, i) & 0xFFFFFF00) != 0x10FEFF00) continue;
                        if (Be.U32(raw, i + 28) != 0 || Be.U32(raw, i + 32) != 0) continue;
                        long bytecodeLen = (long)Be.U32(raw, i + 4) + Be.U32(raw, i + 8);
                        if (bytecodeLen < 36 || i + bytecodeLen > raw.Length) continue;
                        byte[] blob = new byte[bytecodeLen];
                        Array.Copy(raw, i, blob, 0, bytecodeLen);
                        if (seen.Add(Convert.ToBase64String(sha.ComputeHash(blob)))) { all.Write(blob, 0, blob.Length); shaders++; }
                        // Jumps past the blob; the 4 is taken off because the loop adds it back.
                        i += (int)bytecodeLen - 4;
                    }
                    if (all.Length == 0) continue;
                    string name = (entry.Dir + "_" + entry.Name).Replace('/', '_') + ".bin";
                    File.WriteAllBytes(Path.Combine(outDir, name), all.ToArray());
                    writtenFiles++;
                }
                catch (Exception) { failed++; }
            }
        }
        return shaders + " shaders de " + writtenFiles + " modelos/mapas (" + failed + " ignorados) em " + outDir;
    }

    // Esqueleto e animacoes adaptados; se houver AnimHook, passa por ele uma vez por modelo e tamanho.
    static byte[] Retargeted(byte[] target, byte[] source, string[] pair)
    {
        // The hook result is cached by the first name and the byte length of the result, so the
        // hook runs once per key.
        byte[] done = RetargetedCore(target, source, pair);
        if (AnimHook == null) return done;
        string cacheKey = pair[0] + "|" + done.Length;
        byte[] v;
        if (!AnimHookDone.TryGetValue(cacheKey, out v)) AnimHookDone[cacheKey] = v = AnimHook(done, pair[0]);
        return v;
    }
    static byte[] RetargetedCore(byte[] target, byte[] source, string[] pair)
    {
        // The && binds before ||: the target comes back unchanged when both names match (ignoring
        // case) and NT_SWAP_EXACT is unset, or whenever NT_KEEP_SKELETON is set.
        if (string.Equals(pair[0], pair[1], StringComparison.OrdinalIgnoreCase) && Environment.GetEnvironmentVariable("NT_SWAP_EXACT") == null
            || Environment.GetEnvironmentVariable("NT_KEEP_SKELETON") != null) return target;
        // If RetargetCjf returns null, the original target is used.
        byte[] retargeted = RetargetCjf(target, source) ?? target;
        return Environment.GetEnvironmentVariable("NT_KEEP_ANIMS") == null ? OwnAnimations(retargeted, source, pair[0], pair[1]) : retargeted;
    }

    // Aplica transformacao por animacao dentro de um pack (le KPK de 2o nivel > KPK de animacoes)
    internal static byte[] MapMotions(byte[] mdv, Func<Skeleton, Motion, byte[], byte[]> f, out int changed)
    {
        changed = 0;
        // Needs at least three top-level items; the third holds a second KPK with the skeleton and
        // the animation pack.
        byte[][] top = KpkItems(mdv, 0, mdv.Length);
        if (top == null || top.Length < 3 || top[2] == null) return mdv;
        byte[][] sub = KpkItems(top[2], 0, top[2].Length);
        // The skeleton is the first item over 68 bytes that starts with "CJF"; the animations are
        // the first item starting with "KPKy".
        Skeleton sk = Skeleton.Read(sub.FirstOrDefault(x => x != null && x.Length > 68 && x[0] == 'C' && x[1] == 'J' && x[2] == 'F'));
        int animIdx = Array.FindIndex(sub, x => x != null && x.Length > 8 && Encoding.ASCII.GetString(x, 0, 4) == "KPKy");
        if (sk == null || animIdx < 0) return mdv;
        byte[][] anims = KpkItems(sub[animIdx], 0, sub[animIdx].Length);
        for (int i = 0; i < anims.Length; i++)
        {
            Motion motion = Motion.Read(anims[i]);
            if (motion == null) continue;
            byte[] m = f(sk, motion, anims[i]);
            // A null result, or the same array returned, leaves the animation as it was; only a
            // new array replaces it and is counted.
            if (m != null && !ReferenceEquals(m, anims[i])) { anims[i] = m; changed++; }
        }
        // With no changes the original mdv reference is returned; otherwise the three KPK levels
        // are rebuilt from the inside out.
        if (changed == 0) return mdv;
        sub[animIdx] = Kpk(anims);
        top[2] = Kpk(sub);
        return Kpk(top);
    }

    // Proporcoes proprias: as posicoes animadas de cada junta (achada pelo nome) passam para o tamanho
    // do modelo; o quadril usa a escala da altura do quadril.
    internal static byte[] OwnProportions(byte[] mdv, Skeleton orig, Action<string> log)
    {
        // hipScale is computed on the first callback, because the skeleton read from the pack is
        // only available inside MapMotions.
        float hipScale = 1f; bool first = true;
        var origAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // When a name occurs twice, its first index wins.
        for (int i = 0; i < orig.Names.Length; i++) if (!origAt.ContainsKey(orig.Names[i])) origAt[orig.Names[i]] = i;
        int changed;
        byte[] mdv2 = MapMotions(mdv, (sk, m, file) =>
        {
            if (first)
            {
                first = false;
                float ground = 0;
                int[] uMap = Humanoid.Map(sk), oMap = Humanoid.Map(orig);
                // If either skeleton lacks a mapped entry at index 0, the scale stays 1. A ratio
                // below 0.2 or above 5 is also reset to 1.
                if (uMap[0] >= 0 && oMap[0] >= 0)
                    hipScale = Humanoid.HipHeight(sk, uMap, out ground) / Humanoid.HipHeight(orig, oMap, out ground);
                if (hipScale < 0.2f || hipScale > 5f) hipScale = 1f;
            }
            // Returning the same array means the animation is not counted as changed.
            if (m.Pos.Count == 0) return file;
            Dictionary<int, Motion.Track> newPos = new Dictionary<int, Motion.Track>();
            bool moved = false;
            foreach (KeyValuePair<int, Motion.Track> kv in m.Pos)
            {
                int j = kv.Key;
                string name = j < sk.Names.Length ? sk.Names[j] : "";
                int jo;
                // Tracks stay as they are for joints outside the skeleton, root joints, N_ALL, and
                // names the original skeleton lacks.
                if (j >= sk.Names.Length || sk.Parent[j] < 0 || name.Equals("N_ALL", StringComparison.OrdinalIgnoreCase) || !origAt.TryGetValue(name, out jo)) { newPos[j] = kv.Value; continue; }
                float[] mr = { sk.Local[j][4], sk.Local[j][5], sk.Local[j][6] };
                float[] orr = { orig.Local[jo][4], orig.Local[jo][5], orig.Local[jo][6] };
                // The scale is the ratio of the lengths of the two rest translations (Local
                // entries 4 to 6); HIPSBONE uses hipScale, and a near-zero original length gives
                // 1.
                float mLen = (float)Math.Sqrt(mr[0] * mr[0] + mr[1] * mr[1] + mr[2] * mr[2]);
                float oLen = (float)Math.Sqrt(orr[0] * orr[0] + orr[1] * orr[1] + orr[2] * orr[2]);
                float sc = name.Equals("HIPSBONE", StringComparison.OrdinalIgnoreCase) ? hipScale : oLen > 1e-5f ? mLen / oLen : 1f;
                // Skips joints whose rest translations already match and whose scale is about 1.
                if ((Math.Abs(mr[0] - orr[0]) + Math.Abs(mr[1] - orr[1]) + Math.Abs(mr[2] - orr[2]) < 1e-5f && Math.Abs(sc - 1f) < 1e-4f)) { newPos[j] = kv.Value; continue; }
                // Each key becomes model rest + (key - original rest) * scale; with rest (0,10,0)
                // to (0,12,0), scale 1.2 and key (1,11,0), the result is (1.2,13.2,0).
                var adapted = new Motion.Track { Keys = kv.Value.Keys, Vals = kv.Value.Vals.Select(v => new[] { mr[0] + (v[0] - orr[0]) * sc, mr[1] + (v[1] - orr[1]) * sc, mr[2] + (v[2] - orr[2]) * sc }).ToArray() };
                newPos[j] = adapted; moved = true;
            }
            if (!moved) return file;
            // Rotations are written back unchanged; the joint count is the larger of the skeleton
            // size and the 16-bit value at offset 6 of the file.
            return Anim.WriteCmf(file, Math.Max(sk.Names.Length, Be.U16(file, 6)), m.Rot, newPos);
        }, out changed);
        if (log != null) log("proporcoes proprias: " + changed + " animacoes com posicoes no tamanho do modelo (quadril x" + hipScale.ToString("F2") + ")");
        return mdv2;
    }

    // Postura propria: aplica os desvios de pernas, bracos e juntas escolhidas em todas as animacoes
    internal static byte[] PostureAnimations(byte[] mdv, float legsDeg, float armsDeg, Dictionary<string, float[]> custom, Action<string> log)
    {
        Dictionary<int, float[]> offsets = null;
        int changed;
        byte[] mdv2 = MapMotions(mdv, (sk, m, file) =>
        {
            // Offsets are built once from the first skeleton seen and reused for every animation.
            if (offsets == null) offsets = Anim.Posture(sk, legsDeg, armsDeg, custom);
            // Only the text right after the first underscore is checked: "run_add_lean" is
            // skipped, but "a_b_add_c" is not.
            int un = m.Name.IndexOf('_');
            // animacoes aditivas (*_add_*) ficam como estao
            if (un > 0 && m.Name.Substring(un + 1).StartsWith("add_", StringComparison.OrdinalIgnoreCase)) return file;
            return Anim.Adjust(file, sk, m, offsets);
        }, out changed);
        // If no animation was visited, the offsets stay null and the joint count is reported as 0.
        if (log != null) log("postura propria: " + (offsets == null ? 0 : offsets.Count) + " juntas em " + changed + " animacoes");
        return mdv2;
    }

    // Janelas de acerto (frame inicial, frame final) por nome, lidas da tabela do jogador.
    internal static void LoadHitWindows(Cpk[] cpks)
    {
        // HitWindows is static and filled once; a non-empty table makes later calls return at
        // once.
        if (HitWindows.Count > 0) return;
        foreach (Cpk cpk in cpks)
        {
            CpkEntry e = cpk.Files.FirstOrDefault(f => string.Equals(f.Path, "STRUCT2BIN/PLAYER_TABLE_PACK.BIN", StringComparison.OrdinalIgnoreCase));
            if (e == null) continue;
            byte[] a = cpk.Read(e);
            // Scans 4-byte-aligned positions; each candidate needs 88 bytes: a 32-byte name area
            // and the two values at +80 and +84.
            for (int p = 0; p + 32 + 56 <= a.Length; p += 4)
            {
                if (a[p] != '_' || a[p + 1] != 'A' || a[p + 2] != 'T' || a[p + 3] != '_') continue;
                // The name must end with a zero byte inside its 32 bytes.
                int q = p; while (q < p + 32 && a[q] != 0) q++;
                if (q >= p + 32) continue;
                int s = (int)Be.U32(a, p + 32 + 48), t = (int)Be.U32(a, p + 32 + 52);
                // Only windows with 0 <= start <= end <= 1000 are kept.
                if (s < 0 || t < s || t > 1000) continue;
                // o primeiro encontrado vale
                string name = Encoding.ASCII.GetString(a, p + 1, q - p - 1);
                if (!HitWindows.ContainsKey(name)) HitWindows[name] = Tuple.Create(s, t);
            }
        }
        Console.WriteLine("   tabela de golpes: " + HitWindows.Count + " janelas de acerto");
    }
}
