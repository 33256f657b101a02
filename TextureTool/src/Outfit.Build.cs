// Roupa: monta a peca importada (FBX ou OBJ) no corpo do pai e grava o mod: troca, atlas e previa.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

static partial class Outfit
{
    // One part of the imported model: its points, one UV per corner, faces {p0, uv0, p1, uv1, p2, uv2},
    // the texture key of the import tab (Slot) and the texture found in the file.
    class Piece
    {
        public string Name, Mtl, Slot, Tex, Cand;
        public List<float[]> P = new List<float[]>(), UV = new List<float[]>();
        public List<int[]> F = new List<int[]>();
        public List<Dictionary<int, double>> VW;
        public Mat Mt;
    }

    // monta a roupa no pai: encaixe, ossos, atlas, geometria no modelo do pai, troca e previa
    internal static string Build(Cpk[] cpks, string baseName, string file, string outDir, Action<string> log, Dictionary<string, string> texMap)
    {
        // Nothing of an earlier build may leak into this one.
        LastAlign = null; Places = null; Program.AnimHookDone.Clear();
        Func<string, string> opt = k => { string s; return texMap.TryGetValue(k, out s) ? s : null; };

        // 1. The father: model, skeleton and body without the sword, as the import tab shows it.
        CpkEntry mdvE, mdpE;
        Cpk fc = Program.FindModel(cpks, "CHARA/" + baseName, out mdvE, out mdpE);
        if (fc == null) throw new Exception(baseName + " nao encontrado nos arquivos do jogo");
        byte[] mdv = fc.Read(mdvE), mdp = fc.Read(mdpE);
        Skeleton sk = Anim.Load(mdv, new List<Motion>());
        if (sk == null) throw new Exception(baseName + " sem esqueleto");
        Func<string, float[]> at = n => { float[] w = sk.RestWorld[Array.IndexOf(sk.Names, n)]; return new[] { w[12], w[13], w[14] }; };
        float cx = at("HIPSBONE")[0], crotch = (at("LEFTUPLEG")[1] + at("RIGHTUPLEG")[1]) / 2f;
        var baseBody = MdlFile.Load(baseName, mdv, mdp).Parts()
            .Where(p => p.Tex == null || p.Tex.IndexOf("SWORD", StringComparison.OrdinalIgnoreCase) < 0)
            .GroupBy(p => p.Tex ?? "").Select(g => g.OrderByDescending(p => p.F.Length).First())
            .SelectMany(p => Enumerable.Range(0, p.N).Select(v => new[] { p.V[v * 3], p.V[v * 3 + 1], p.V[v * 3 + 2] })).ToList();
        float lo = baseBody.Min(q => q[1]), hi = baseBody.Max(q => q[1]);

        // 2. The source, in the parts the import tab lists.
        var parts = new List<Piece>();
        FbxModel fbx = null;
        if (file.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
        {
            fbx = FbxModel.Load(file);
            var auto = AutoTextures(fbx, file);
            foreach (var m in fbx.Meshes)
            {
                // Cand is a readable texture of the mesh whose average colour stands in when none is plain colour.
                var pc = new Piece { Name = m.Name, Slot = "mesh:" + m.Name, Tex = auto[m.Name], VW = m.Weights,
                    Cand = m.MatTexAll.SelectMany(t => t).FirstOrDefault(t => File.Exists(t) && TextureKind(t) != 3) };
                for (int i = 0; i + 2 < m.Pos.Length; i += 3) pc.P.Add(new[] { (float)m.Pos[i], (float)m.Pos[i + 1], (float)m.Pos[i + 2] });
                for (int q = 0; q < m.Polys.Count; q++)
                {
                    int[] idx = m.Polys[q]; double[] uv = q < m.PolyUv.Count ? m.PolyUv[q] : null; int b = pc.UV.Count;
                    // FBX V is up: flipped, as the import tab shows it. Polygons are fanned from their first corner.
                    for (int j = 0; j < idx.Length; j++) pc.UV.Add(uv != null && uv.Length > j * 2 + 1 ? new[] { (float)uv[j * 2], 1f - (float)uv[j * 2 + 1] } : new[] { 0f, 0f });
                    for (int k = 1; k + 1 < idx.Length; k++) pc.F.Add(new[] { idx[0], b, idx[k], b + k, idx[k + 1], b + k + 1 });
                }
                parts.Add(pc);
            }
        }
        else
        {
            var mats = ObjMaterials(file); bool byMat; List<string> partMat;
            var groups = ObjGroups(file, mats, out byMat);
            var obj = ObjParts(file, groups, byMat, out partMat);
            for (int i = 0; i < obj.Count; i++)
            {
                string tex; var o = obj[i];
                // With no groups the reader makes one part, which the import tab calls "obj".
                var pc = new Piece { Name = i < groups.Count ? groups[i] : "obj", Mtl = partMat[i], Slot = partMat[i],
                    Tex = partMat[i] != null && mats.TryGetValue(partMat[i], out tex) ? tex : null };
                // The reader gives every corner its own vertex; corners at one position become one point.
                var seen = new Dictionary<Tuple<float, float, float>, int>(); var pt = new int[o.N];
                for (int v = 0; v < o.N; v++)
                {
                    var key = Tuple.Create(o.V[v * 3], o.V[v * 3 + 1], o.V[v * 3 + 2]);
                    if (!seen.TryGetValue(key, out pt[v])) { seen[key] = pt[v] = pc.P.Count; pc.P.Add(new[] { key.Item1, key.Item2, key.Item3 }); }
                    pc.UV.Add(new[] { o.UV[v * 2], o.UV[v * 2 + 1] });
                }
                for (int t = 0; t + 2 < o.F.Length; t += 3) pc.F.Add(new[] { pt[o.F[t]], o.F[t], pt[o.F[t + 1]], o.F[t + 1], pt[o.F[t + 2]], o.F[t + 2] });
                parts.Add(pc);
            }
        }

        // 3. The fit onto the father, from every part. With a skeleton the head and feet give the up
        // axis, the scale and the floor, and the hands the facing; without one the longest side
        // stands up and the bounds meet the father's body.
        var all = parts.SelectMany(q => q.P).ToList();
        if (all.Count == 0) throw new Exception("modelo sem vertices: " + Path.GetFileName(file));
        var al = new Alignment { Up = 1, UpSign = 1, Scale = 1, From = new float[3], To = new float[3] };
        Func<string, int, float[]> bone = (slot, side) => fbx.Bones.Where(b => { int s; return Slot(b.Name, out s) == slot && s == side; })
            .Select(b => new[] { (float)b.World[3], (float)b.World[7], (float)b.World[11] }).FirstOrDefault();
        float[] head = fbx != null ? bone("HEAD", 0) : null, lf = fbx != null ? bone("FOOT", 1) : null, rf = fbx != null ? bone("FOOT", -1) : null;
        List<float[]> src = all, dst = baseBody;
        if (head != null && lf != null && rf != null)
        {
            float[] d = Sub(head, new[] { (lf[0] + rf[0]) / 2, (lf[1] + rf[1]) / 2, (lf[2] + rf[2]) / 2 });
            int ax = Math.Abs(d[0]) > Math.Abs(d[1]) ? (Math.Abs(d[0]) > Math.Abs(d[2]) ? 0 : 2) : (Math.Abs(d[1]) > Math.Abs(d[2]) ? 1 : 2);
            al.Up = ax; al.UpSign = Math.Sign(d[ax]);
            float[] lh = bone("HAND", 1), rh = bone("HAND", -1);
            // turned around: the source's left hand would land on the father's right
            if (lh != null && rh != null) al.Flip = (al.Apply(lh)[0] - al.Apply(rh)[0]) * (at("LEFTHAND")[0] - at("RIGHTHAND")[0]) < 0;
            src = new List<float[]> { head, lf, rf }; dst = new List<float[]> { at("HEAD"), at("LEFTFOOT"), at("RIGHTFOOT") };
        }
        else
        {
            float[] size = Enumerable.Range(0, 3).Select(k => all.Max(q => q[k]) - all.Min(q => q[k])).ToArray();
            al.Up = Array.IndexOf(size, size.Max());
        }
        // Apply with From = To = 0 and Scale = 1 only turns the points.
        var turned = src.Select(al.Apply).ToList();
        al.Scale = (dst.Max(q => q[1]) - dst.Min(q => q[1])) / (turned.Max(q => q[1]) - turned.Min(q => q[1]));
        Func<List<float[]>, float[]> floor = pts => new[] { (pts.Min(q => q[0]) + pts.Max(q => q[0])) / 2, pts.Min(q => q[1]), (pts.Min(q => q[2]) + pts.Max(q => q[2])) / 2 };
        al.From = floor(turned); al.To = floor(dst);
        LastAlign = al;
        string fit = "alinhamento: eixo " + "XYZ"[al.Up == 1 || al.Up == 2 ? al.Up : 0] + (al.UpSign < 0 ? " invertido" : "") + (al.Flip ? ", virado" : "") + ", escala " + al.Scale.ToString("0.####", CultureInfo.InvariantCulture);
        log(fit);
        if (opt("alignonly") == "1") return fit;

        // 4. Points, faces and labels in the order of the import tab's preview: the fit, the part's
        // own move/turn/scale, then the leg spread, each spread kept for SplitLegs. Unticked parts go.
        Regex sem = opt("sem") != null ? new Regex(opt("sem")) : null;
        parts = parts.Where(q => sem == null || !sem.IsMatch(q.Name)).ToList();
        if (parts.Count == 0) throw new Exception("nenhuma parte marcada");
        float spread; float.TryParse(opt("spreadlegs"), NumberStyles.Float, CultureInfo.InvariantCulture, out spread);
        var P = new List<float[]>(); var UV = new List<float[]>(); var VW = new List<Dictionary<int, double>>();
        var faces = new List<int[]>(); var faceLabel = new Dictionary<int[], string>(); var spreadHave = new Dictionary<int, float>();
        foreach (var pc in parts)
        {
            int p0 = P.Count, u0 = UV.Count;
            var pts = pc.P.Select(al.Apply).ToList();
            if (opt("xform:" + pc.Name) != null) pts = PartXform(pts, opt("xform:" + pc.Name));
            foreach (var q in pts)
            {
                if (spread != 0) { spreadHave[P.Count] = SpreadOffset(q[0], q[1], cx, crotch, spread); q[0] += spreadHave[P.Count]; }
                VW.Add(pc.VW != null && P.Count - p0 < pc.VW.Count ? pc.VW[P.Count - p0] : new Dictionary<int, double>());
                P.Add(q);
            }
            UV.AddRange(pc.UV);
            foreach (var f in pc.F)
            {
                var g = new[] { f[0] + p0, f[1] + u0, f[2] + p0, f[3] + u0, f[4] + p0, f[5] + u0 };
                faces.Add(g); faceLabel[g] = pc.Name + '\x01' + (pc.Mtl ?? "");
            }
        }
        int nMesh = P.Count;

        // 5. Bones: the source's own translated to the father's, else fitted from the shape; then the
        // legs apart and the parts that follow a chosen bone group.
        int[][] J = null; float[][] W = null;
        if (fbx != null) foreach (var b in fbx.Bones) P.Add(al.Apply(new[] { (float)b.World[3], (float)b.World[7], (float)b.World[11] }));
        bool rigged = fbx != null && VW.Any(w => w.Count > 0) && TranslateBones(fbx, P, nMesh, VW, sk, out J, out W, log);
        P.RemoveRange(nMesh, P.Count - nMesh);
        if (!rigged) { log("sem esqueleto: montado um automaticamente"); AutoRig(sk, P, baseBody, lo, hi, out J, out W, log); }
        if (opt("splitlegs") == "1") SplitLegs(faces, P, ref J, ref W, sk, log, spread, cx, crotch, spreadHave);
        Follow(texMap, faces, faceLabel, P, sk, J, W, log);

        // 6. Atlas: every texture in a rectangle of the father's ALL texture, which the outfit's part uses.
        var em = EditModel.Load(baseName, mdv, mdp);
        var target = em.Buffers.Where(b => b.Tex != null && b.Tex.IndexOf("ALL", StringComparison.OrdinalIgnoreCase) >= 0
                && b.Layout != null && b.Layout.Any(a => a.Usage == 1) && b.Layout.Any(a => a.Usage == 2))
            .OrderByDescending(b => em.FaceCount(b)).FirstOrDefault();
        if (target == null) throw new Exception(baseName + " sem parte com pesos e textura ALL");
        Tex2D allTex = em.Texture(target.Tex);
        if (allTex == null) throw new Exception("textura " + target.Tex + " fora do modelo " + baseName);
        int AW = allTex.Width, AH = allTex.Height;
        var slots = new Dictionary<string, Mat>();
        foreach (var pc in parts)
        {
            // The chosen image wins over the file's own; a part with neither gets a flat colour.
            string key = pc.Slot ?? "\0" + pc.Name;
            if (slots.TryGetValue(key, out pc.Mt)) continue;
            var mt = pc.Mt = slots[key] = new Mat { Name = key, File = (pc.Slot != null ? opt(pc.Slot) : null) ?? pc.Tex };
            try { if (mt.File != null && File.Exists(mt.File)) mt.Px = PngIo.Load(mt.File, out mt.W, out mt.H); }
            catch (Exception ex) { log("textura ilegivel " + Path.GetFileName(mt.File) + ": " + ex.Message); }
            if (mt.Px != null) continue;
            mt.File = "flat:" + (pc.Cand != null ? AverageColour(pc.Cand) : "808080");
            int rgb = int.Parse(mt.File.Substring(5), NumberStyles.HexNumber);
            mt.W = mt.H = 8; mt.Px = new byte[8 * 8 * 4];
            for (int i = 0; i < mt.Px.Length; i += 4) { mt.Px[i] = (byte)(rgb >> 16); mt.Px[i + 1] = (byte)(rgb >> 8); mt.Px[i + 2] = (byte)rgb; mt.Px[i + 3] = 255; }
            log("textura de " + pc.Name + ": cor lisa " + mt.File.Substring(5));
        }
        // The image tile the UVs use; UVs beyond one tile are cut at the rectangle's edge.
        foreach (var g in parts.GroupBy(q => q.Mt))
        {
            var us = g.SelectMany(q => q.UV).ToList(); if (us.Count == 0) continue;
            var mt = g.Key;
            mt.MinU = (float)Math.Floor((us.Min(u => u[0]) + us.Max(u => u[0])) / 2); mt.MinV = (float)Math.Floor((us.Min(u => u[1]) + us.Max(u => u[1])) / 2);
            mt.Cut = us.Any(u => u[0] - mt.MinU < -0.01f || u[0] - mt.MinU > 1.01f || u[1] - mt.MinV < -0.01f || u[1] - mt.MinV > 1.01f);
            if (mt.Cut && !mt.File.StartsWith("flat:")) log("textura " + Path.GetFileName(mt.File) + ": coordenadas fora da imagem, cortadas");
        }
        var rects = slots.Values.ToList();
        float f0 = (float)Math.Min(1, Math.Sqrt((double)AW * AH / rects.GroupBy(q => q.File.ToLowerInvariant()).Sum(g => (double)g.First().W * g.First().H)));
        while (!Pack(rects, AW, AH, f0, 2)) f0 *= 0.9f;
        var atlas = new byte[AW * AH * 4];
        for (int i = 0; i < atlas.Length; i++) atlas[i] = (byte)(i % 4 == 3 ? 255 : 128);
        foreach (var mt in rects)
        {
            mt.SW = Math.Max(1, (int)(mt.W * f0)); mt.SH = Math.Max(1, (int)(mt.H * f0));
            for (int y = 0; y < mt.SH; y++)
                for (int x = 0; x < mt.SW; x++)
                    Array.Copy(mt.Px, (y * mt.H / mt.SH * mt.W + x * mt.W / mt.SW) * 4, atlas, ((mt.Y + y) * AW + mt.X + x) * 4, 4);
        }
        // Each UV lands on its pixel centre inside the rectangle; a flat colour uses the middle.
        foreach (var pc in parts)
            foreach (var u in pc.UV)
            {
                bool flat = pc.Mt.File.StartsWith("flat:");
                float tu = flat ? 0.5f : Math.Max(0, Math.Min(1, u[0] - pc.Mt.MinU)), tv = flat ? 0.5f : Math.Max(0, Math.Min(1, u[1] - pc.Mt.MinV));
                u[0] = (pc.Mt.X + 0.5f + tu * (pc.Mt.SW - 1)) / AW; u[1] = (pc.Mt.Y + 0.5f + tv * (pc.Mt.SH - 1)) / AH;
            }
        Directory.CreateDirectory(outDir);
        PngIo.Save(Path.Combine(outDir, "atlas.png"), atlas, AW, AH);
        log("atlas: " + rects.Count + " texturas em " + AW + "x" + AH + " (escala " + f0.ToString("0.##", CultureInfo.InvariantCulture) + ")");

        // 7. Shading per part: worked out and shown; where the game keeps it is not known yet.
        foreach (var pc in parts)
        {
            string kind = opt("shade:" + pc.Name) ?? ShadeByName(pc.Name);
            log("sombreamento: " + pc.Name + " " + kind + " " + string.Join("/", ShadeValues(kind) ?? new int[0]));
        }

        // 8. The geometry into the father's part: one vertex per point and UV, reduced to the part's
        // vertex budget; the father's other parts, but the sword, lose their triangles.
        var vid = new Dictionary<Tuple<int, float, float>, int>();
        var vp = new List<float>(); var vuv = new List<float>(); var vs = new List<int>(); var tri = new List<int>();
        foreach (var fa in faces)
            for (int c = 0; c < 6; c += 2)
            {
                float[] u = UV[fa[c + 1]]; var key = Tuple.Create(fa[c], u[0], u[1]); int v;
                if (!vid.TryGetValue(key, out v)) { vid[key] = v = vs.Count; vs.Add(fa[c]); vp.AddRange(P[fa[c]]); vuv.AddRange(u); }
                tri.Add(v);
            }
        float[] op = vp.ToArray(), ouv = vuv.ToArray(); int[] ot = tri.ToArray(), osrc = vs.ToArray();
        for (int goal = tri.Count / 3; osrc.Length >= 65535; )
        {
            goal = goal * 3 / 4;
            Decimate(vp.ToArray(), vuv.ToArray(), tri.ToArray(), vs.ToArray(), goal, out op, out ouv, out ot, out osrc, s => J[s][0]);
            log("reduzido: " + osrc.Length + " vertices, " + ot.Length / 3 + " triangulos");
        }
        log(em.NormalCheck(target));
        var used = em.Buffers.ToDictionary(b => b, b => new HashSet<int>(em.Tris(b)));
        var sources = em.Buffers.Where(b => b.Sig == target.Sig && b.Stride == target.Stride && used[b].Count > 0
            && (b.Tex == null || b.Tex.IndexOf("SWORD", StringComparison.OrdinalIgnoreCase) < 0)).ToList();
        foreach (var b in em.Buffers) if (b.Tex == null || b.Tex.IndexOf("SWORD", StringComparison.OrdinalIgnoreCase) < 0) em.ClearTris(b);
        // The new vertices take the other fields from the nearest drawn body vertex; the part's old
        // vertices then go, so the outfit has the whole budget.
        int old = target.Count;
        em.AddSkinned(target, sources, op, ouv, ot, (b, v) => used[b].Contains(v));
        em.DeleteVertices(target, new HashSet<int>(Enumerable.Range(0, old)));
        int mw = em.MaxWeights(target);
        for (int v = 0; v < osrc.Length; v++)
        {
            int s = osrc[v];
            var top = Enumerable.Range(0, J[s].Length).OrderByDescending(k => W[s][k]).Take(mw).ToArray();
            em.SetBones(target, v, top.Select(k => J[s][k]).ToArray(), top.Select(k => W[s][k]).ToArray());
        }
        em.SetNormals(target, Enumerable.Range(0, osrc.Length).ToList());
        em.PaintTexture(target.Tex, atlas);
        int limit = Lzo.IsContainer(mdp) ? (int)Be.U32(mdp, 16) : mdp.Length;
        var built = em.Build(limit, log);

        // 9. The swap, fed with the built files, as "play as" does; every player model wears it. The
        // hook puts the outfit's bone places into the game's skeleton before the chosen animations.
        var anims = AnimationsOf(cpks, texMap, log); var place = Places;
        Program.AnimHook = (m, t) => anims(place == null ? m : Program.SetRestPositions(m, place), t);
        try
        {
            Program.SwapSource[mdvE.Path.ToUpperInvariant()] = built.Item1;
            Program.SwapSource[mdpE.Path.ToUpperInvariant()] = built.Item2;
            log(Program.Swap(cpks, baseName + "=" + baseName + ",NIER031=" + baseName + ",NIER040=" + baseName, outDir, "CHARA").TrimEnd());
        }
        finally { Program.SwapSource.Clear(); Program.AnimHook = null; }

        // 10. The preview, from the files the game will read.
        string swMdv = Path.Combine(outDir, "SWAP", baseName + "-EM-" + baseName + ".MDV"), swMdp = Path.Combine(outDir, "SWAP", baseName + ".MDP");
        if (!File.Exists(swMdv) || !File.Exists(swMdp)) throw new Exception("a troca nao gravou " + Path.GetFileName(swMdv) + " e " + Path.GetFileName(swMdp));
        Preview(File.ReadAllBytes(swMdv), File.ReadAllBytes(swMdp), Path.Combine(outDir, "previa.png"), atlas, AW, AH, log);
        return parts.Count + " partes, " + osrc.Length + " vertices, " + ot.Length / 3 + " triangulos, atlas " + AW + "x" + AH + ", em " + outDir;
    }

    // 'o'/'g' group names, or the materials when a single-object export carries several
    internal static List<string> ObjGroups(string file, Dictionary<string, string> mats, out bool byMat)
    {
        var groups = new List<string>();
        foreach (string ln in File.ReadLines(file))
            if (ln.StartsWith("o ") || ln.StartsWith("g "))
            { string nm = ln.Substring(2).Trim(); if(!groups.Contains(nm))groups.Add(nm); }
        byMat = groups.Count <= 1 && mats.Count > 1;	// single-object exports still carry one usemtl per part
        if (byMat) groups = mats.Keys.ToList();
        return groups;
    }

    // texture file per OBJ material name, from the .mtl's map_Kd
    internal static Dictionary<string, string> ObjMaterials(string obj)
    {
        var map = new Dictionary<string, string>();
        string dir = Path.GetDirectoryName(Path.GetFullPath(obj));
        foreach (string ln in File.ReadLines(obj))
        {
            string t = ln.Trim();
            if (t.StartsWith("usemtl "))
            {
                // A material used with no .mtl entry is still listed, with no texture.
                if (!map.ContainsKey(t.Substring(7).Trim())) map[t.Substring(7).Trim()] = null;
            }
            else if (t.StartsWith("mtllib "))
            {
                string mtl = Path.Combine(dir, t.Substring(7).Trim());
                string cur = null;
                // The .mtl is read where mtllib appears. Texture paths are combined with the OBJ's
                // folder, and the split limit of 2 keeps spaces inside a file name.
                if (File.Exists(mtl)) foreach (string ml in File.ReadLines(mtl))
                {
                    var p = ml.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2) continue;
                    // A material named again keeps its texture, and map_Kd before any newmtl is
                    // ignored.
                    if (p[0] == "newmtl") { if (!map.ContainsKey(cur = p[1])) map[cur] = null; }
                    else if (p[0] == "map_Kd" && cur != null) map[cur] = Path.Combine(dir, p[1]);
                }
            }
        }
        return map;
    }

    // 'o'/'g' groups (or one per material when single-object); partMat gets each part's material
    internal static List<MdlFile.MeshPart> ObjParts(string file, List<string> groups, bool byMat, out List<string> partMat)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var pos = new List<float[]>(); var uvs = new List<float[]>();
        var parts = groups.Select(g => new { V = new List<float>(), UV = new List<float>(), F = new List<int>(), Mat = new string[1] }).ToList();
        // Faces before the first o/g line go to the first group. With no groups at all, one part
        // named "obj" collects everything.
        int cur = parts.Count > 0 ? 0 : -1; string curMat = null;
        if (cur < 0) { parts.Add(new { V = new List<float>(), UV = new List<float>(), F = new List<int>(), Mat = new string[1] }); groups = new List<string> { "obj" }; cur = 0; }
        foreach (string ln in File.ReadLines(file))
        {
            var t = ln.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            // Parse errors throw out of here and are logged by the caller's catch.
            if (t[0] == "v" && t.Length >= 4) pos.Add(new[] { float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv) });
            else if (t[0] == "vt" && t.Length >= 3) uvs.Add(new[] { float.Parse(t[1], inv), float.Parse(t[2], inv) });
            else if (!byMat && (t[0] == "o" || t[0] == "g") && t.Length > 1)
            { int k = groups.IndexOf(string.Join(" ", t.Skip(1))); if (k >= 0) cur = k; }
            else if (t[0] == "usemtl" && t.Length > 1)
            { curMat = t[1]; if (byMat) { int k = groups.IndexOf(curMat); if (k >= 0) cur = k; } }
            else if (t[0] == "f")
            {
                var p = parts[cur];
                // A part's material is the one active at its first face. Later usemtl lines inside
                // the same group do not change its texture.
                if (p.Mat[0] == null) p.Mat[0] = curMat;
                var verts = new List<int>();
                for (int i = 1; i < t.Length; i++)
                {
                    var c = t[i].Split('/');
                    // OBJ indices are 1-based, and negatives count back from what has been read so
                    // far (-1 is the last vertex). Corners with index 0 or out of range are
                    // dropped.
                    int vi = int.Parse(c[0]); vi = vi < 0 ? pos.Count + vi : vi - 1;
                    // A missing texture index becomes -1, which gives the corner UV (0,0).
                    int ti = c.Length > 1 && c[1] != "" ? int.Parse(c[1]) : 0; ti = ti < 0 ? uvs.Count + ti : ti - 1;
                    if (vi < 0 || vi >= pos.Count) continue;
                    verts.Add(p.V.Count / 3);
                    p.V.AddRange(pos[vi]);
                    if (ti >= 0 && ti < uvs.Count) { p.UV.Add(uvs[ti][0]); p.UV.Add(1f - uvs[ti][1]); }	 // OBJ V is up: flipped
                    else { p.UV.Add(0); p.UV.Add(0); }
                }
                for (int k = 1; k + 1 < verts.Count; k++)
                { p.F.Add(verts[0]); p.F.Add(verts[k]); p.F.Add(verts[k + 1]); }
            }
        }
        partMat = parts.Select(p => p.Mat[0]).ToList();
        return parts.Select(p => new MdlFile.MeshPart { V = p.V.ToArray(), UV = p.UV.ToArray(), F = p.F.ToArray(), N = p.V.Count / 3 }).ToList();
    }
}
