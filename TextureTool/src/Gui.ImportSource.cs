/*
 * Loads an FBX or Wavefront OBJ model into the import tab, fills its part list and texture grid,
 * builds preview mesh parts and fits the model onto Tight's body. ImpLoadFile clears the shared
 * import state and hands the file to ImpSourceFromFbx or ImpSourceFromObj, which fill impSrcParts,
 * impSrcTex and impSrcJoints in part order. It then calls ImpAlignSource, which loads Tight's
 * reference body through ImpLoadFather and stores the fit in impAlign. ImpPlaced later combines
 * impAlign, the per-part transform strings written by ImpXformChanged and the crotch values from
 * ImpLoadFather to place each part. Game archives are kept by ImpGetCpks and decoded textures by
 * ImpTexImage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;

internal static partial class Gui
{
    static void ImpLoadFile(string fileName)
    {
        impFile.Text = fileName;
        // Builds the default outfit name from the file name: "My Outfit_v2.fbx" is lowercased to
        // "my outfit_v2", each run of other characters becomes "-" giving "my-outfit-v2", and the
        // result is "corpo-my-outfit-v2".
        impName.Text = "corpo-" + Regex.Replace(Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        impMeshes.Items.Clear(); impTex.Rows.Clear(); impInstall.Enabled = false;
        impPreview.Image = null; impAtlas.Image = null;
        // The game-side parts and skeleton are dropped as well, so the preview cannot show a build
        // from the previous model.
        impGameParts = null; impGameSkel = null; impSceneShown = false; impLastMode = -1;
        // The previous model's parts go too, so a file that fails to load shows none of them.
        impSrcParts = new List<MdlFile.MeshPart>();
        impShowGame.Enabled = false; impAnims.Enabled = false; impShowSrc.Checked = true;
        // parts matching the skip pattern start unticked
        var skip = new Regex(kDefaultSkip, RegexOptions.IgnoreCase);
        // The catch puts the cursor back because FBX loading can throw while the wait cursor is
        // showing. Alignment and the scene refresh below still run after a failed load.
        try
        {
            if (fileName.EndsWith(".fbx", StringComparison.OrdinalIgnoreCase))
            {
                FbxModel model;
                form.Cursor = Cursors.WaitCursor;
                model = FbxModel.Load(fileName);
                form.Cursor = Cursors.Default;
                foreach (var m in model.Meshes)
                    impMeshes.Items.Add(new ImpMesh { Name = m.Name, Tris = m.Polys.Sum(p => Math.Max(0, p.Length - 2)) }, !skip.IsMatch(m.Name));
                var auto = Outfit.AutoTextures(model, fileName);
                // FBX texture rows get the key "mesh:" plus the mesh name, while OBJ rows below
                // use the material name as the key.
                foreach (var m in model.Meshes) ImpTexRow(m.Name, "mesh:" + m.Name, auto[m.Name]);
                ImpSourceFromFbx(model, auto);
                // A mesh counts as weighted if at least one of its weight lists is non-null and
                // non-empty.
                int weighted = model.Meshes.Count(m => m.Weights != null && m.Weights.Any(w => w != null && w.Count > 0));
                impInfo.Text = string.Format(E("{0} ossos, {1} partes ({2} com pesos). {3}", "{0} bones, {1} parts ({2} weighted). {3}", "{0} huesos, {1} partes ({2} con pesos). {3}"),
                    model.Bones.Count, model.Meshes.Count, weighted,
                    model.Bones.Count == 0 ? E("Sem esqueleto: será montado um automaticamente.", "No skeleton: one is fitted automatically.", "Sin esqueleto: se ajusta uno automáticamente.") : "");
            }
            else
            {
                // Wavefront OBJ
                var mats = Outfit.ObjMaterials(fileName);
                bool byMat;
                var groups = Outfit.ObjGroups(fileName, mats, out byMat);
                foreach (string nm in groups)
                    impMeshes.Items.Add(new ImpMesh { Name = nm, Tris = -1 }, !skip.IsMatch(nm));
                foreach (var kv in mats) ImpTexRow(kv.Key, kv.Key, kv.Value);
                ImpSourceFromObj(fileName, groups, mats, byMat);
                impInfo.Text = E("OBJ não tem esqueleto: ele é montado automaticamente (fique em pé, braços abertos ajuda).", "OBJ has no skeleton: one is fitted automatically (standing, arms out helps).", "OBJ no tiene esqueleto: se ajusta uno automáticamente (de pie, brazos abiertos ayuda).");
            }
            ImpLogLine(Path.GetFileName(fileName) + ": " + impMeshes.Items.Count + E(" partes", " parts", " partes"));
        }
        catch (Exception ex) { form.Cursor = Cursors.Default; ImpLogLine(T("err", ex.Message)); }
        // This runs even when loading failed. ImpAlignSource catches its own errors.
        form.Cursor = Cursors.WaitCursor;
        ImpAlignSource(fileName);		// fit the model onto Tight's body
        form.Cursor = Cursors.Default;
        ImpShowScene(false);
    }

    /// <summary>
    /// The second column shows "(automatic colour)" for null, "(flat colour)" for a "flat:" value,
    /// and otherwise the bare file name, with the full path in the tooltip. The row Tag holds the
    /// key, and the third column starts empty for an imported texture.
    /// </summary>
    static void ImpTexRow(string label, string key, string now)
    {
        string shown = now == null ? E("(cor automática)", "(automatic colour)", "(color automático)")
                     : now.StartsWith("flat:") ? E("(cor lisa)", "(flat colour)", "(color liso)") : Path.GetFileName(now);
        int r = impTex.Rows.Add(label, shown, null);
        impTex.Rows[r].Tag = key;
        if (now != null && !now.StartsWith("flat:")) impTex.Rows[r].Cells[1].ToolTipText = now;
    }

    static void ImpImportTextures(DataGridViewRow[] rows)
    {
        // Without rows there is nothing to pair files with.
        if (impTex.Rows.Count == 0) { MessageBox.Show(E("Escolha o modelo primeiro.", "Pick the model first.", "Elige el modelo primero."), form.Text); return; }
        using (var d = new OpenFileDialog { Multiselect = true, Filter = E("Imagens", "Images", "Imágenes") + "|*.png;*.dds;*.tga;*.jpg;*.jpeg;*.bmp|*.*|*.*" })
        {
            if (d.ShowDialog() != DialogResult.OK) return;
            string[] files = d.FileNames;

            // One file with selected rows goes to every selected row. Several files, or one file
            // with no selection, are paired by name instead.
            if (files.Length == 1 && rows.Length > 0)
            {
                foreach (var r in rows) r.Cells[2].Value = files[0];
                ImpLogLine(Path.GetFileName(files[0]) + " -> " + string.Join(", ", rows.Select(r => Convert.ToString(r.Cells[0].Value))));
                return;
            }
            // several: match by overlapping name tokens ("sak_engineer_tights" -> "tights_36")
            Func<string, string[]> toks = s => Regex.Split(s.ToLowerInvariant(), "[^a-z]+").Where(w => w.Length >= 3 && w != "png" && w != "dds" && w != "tga").ToArray();
            var unpaired = new List<string>();
            foreach (string file in files)
            {
                var words = toks(Path.GetFileNameWithoutExtension(file));
                DataGridViewRow best = null; int score = 0;
                foreach (DataGridViewRow r in impTex.Rows)
                {
                    var rw = toks(Convert.ToString(r.Cells[0].Value) + " " + Convert.ToString(r.Cells[1].Value));
                    // The score counts file words that contain, or are contained in, some word of
                    // the row's label and shown texture. Because the test is strictly greater, a
                    // tie keeps the earlier row, and a file scoring zero stays unpaired.
                    int sc = words.Count(w => rw.Any(x => x.Contains(w) || w.Contains(x)));
                    if (sc > score) { score = sc; best = r; }
                }
                if (best == null) unpaired.Add(Path.GetFileName(file));
                else { best.Cells[2].Value = file; ImpLogLine(Path.GetFileName(file) + " -> " + best.Cells[0].Value); }
            }
            if (unpaired.Count > 0) MessageBox.Show(E("Sem parte com nome parecido (selecione a parte na lista e importe de novo):", "No part with a similar name (select the part in the list and import again):", "Ninguna parte con nombre parecido (selecciona la parte y vuelve a importar):") + "\n  " + string.Join("\n  ", unpaired), form.Text);
        }
    }

    // the game's archives, reopened only when the media folder changes
    static Cpk[] ImpGetCpks()
    {
        // The archives are reopened only when the media folder text differs from the one they were
        // opened with.
        if (impCpks == null || impCpksMedia != mediaBox.Text)
        {
            impCpks = Program.OpenCpks(mediaBox.Text);
            impCpksMedia = mediaBox.Text;
        }
        return impCpks;
    }
    static void ImpLoadFather()
    {
        // Runs once: a non-null impFatherTris means the reference body is already loaded.
        if (impFatherTris != null || string.IsNullOrEmpty(mediaBox.Text)) return;
        CpkEntry vEntry, pEntry;
        var fatherCpk = Program.FindModel(ImpGetCpks(), "CHARA/NIER030", out vEntry, out pEntry);
        if (fatherCpk == null) return;
        byte[] mdv = fatherCpk.Read(vEntry);
        var fm = MdlFile.Load("NIER030", mdv, fatherCpk.Read(pEntry));
        // Tight's body triangles (the preview outline), minus the giant sword
        var body = fm.Parts().Where(p => p.Tex == null || p.Tex.IndexOf("SWORD", StringComparison.OrdinalIgnoreCase) < 0)
            .GroupBy(p => p.Tex ?? "").Select(g => g.OrderByDescending(p => p.F.Length).First()).ToList();
        // Flattens Tight's body into a triangle soup with 9 floats per triangle, three xyz
        // corners. The i + 2 test drops an incomplete trailing triangle.
        var tri = new List<float>();
        foreach (var p in body)
            for (int i = 0; i + 2 < p.F.Length; i += 3)
                for (int k = 0; k < 3; k++)
                {
                    int v = p.F[i + k];
                    tri.Add(p.V[v * 3]); tri.Add(p.V[v * 3 + 1]); tri.Add(p.V[v * 3 + 2]);
                }
        impFatherTris = tri.ToArray();
        // Tight's skeleton (outline + alignment reference)
        var fs = Anim.Load(mdv, new List<Motion>());
        // Only these main joints are drawn as the skeleton outline.
        var mainJoints = new Regex("^(HIPSBONE|SPINE\\d*|NECK|HEAD|(LEFT|RIGHT)(SHOULDER|ARM|FOREARM|HAND|UPLEG|LEG|FOOT|TOEBASE))$");
        var line = new List<float>();
        for (int i = 0; i < fs.Names.Length; i++)
            if (mainJoints.IsMatch(fs.Names[i]))
            {
                // Climbs past any joints that are not main ones, so each segment joins a main
                // joint to its nearest main ancestor. A joint without one adds no segment.
                int p = fs.Parent[i];
                while (p >= 0 && !mainJoints.IsMatch(fs.Names[p])) p = fs.Parent[p];
                if (p < 0) continue;
                // Elements 12 to 14 of a RestWorld matrix are its translation, so each segment
                // stores 6 floats: the joint position, then the ancestor position.
                line.AddRange(new[] { fs.RestWorld[i][12], fs.RestWorld[i][13], fs.RestWorld[i][14], fs.RestWorld[p][12], fs.RestWorld[p][13], fs.RestWorld[p][14] });
            }
        impFatherLines = line.ToArray();
        // leg span and midline, for the crotch the spread widens
        int hips = Array.IndexOf(fs.Names, "HIPSBONE"), lu = Array.IndexOf(fs.Names, "LEFTUPLEG"), ru = Array.IndexOf(fs.Names, "RIGHTUPLEG");
        // If any of these joints is missing, impHaveCrotch stays false and ImpPlaced applies no
        // leg spread. The outline arrays are already set at this point.
        if (hips < 0 || lu < 0 || ru < 0) return;
        impCx = fs.RestWorld[hips][12];
        // The crotch height is the mean Y of the two upper-leg joints. The spread is centred on
        // the hips' X.
        impCrotch = (fs.RestWorld[lu][13] + fs.RestWorld[ru][13]) / 2f;
        impHaveCrotch = true;
    }
    // fit the imported source onto Tight's body
    static void ImpAlignSource(string file)
    {
        // Cleared first, so a failed fit leaves null and ImpPlaced returns the raw source
        // vertices.
        impAlign = null;
        try
        {
            ImpLoadFather();
            var opt = new Dictionary<string, string>();
            opt["alignonly"] = "1";
            // Reset before the build, so a result left over from an earlier build cannot be taken
            // for this file's fit.
            Outfit.LastAlign = null;
            // With "alignonly" set, the build is asked only to produce the fit in
            // Outfit.LastAlign. Its progress messages are discarded.
            Outfit.Build(ImpGetCpks(), "NIER030", file, Path.Combine(exeDir, "IMPORTAR-PREVIA-alinhar"), s => { }, opt);
            impAlign = Outfit.LastAlign;
        }
        catch (Exception ex) { ImpLogLine(E("alinhamento: ", "alignment: ", "alineación: ") + ex.Message); }
    }

    // "dx dy dz rx ry rz s" -> float[7] with identity defaults
    static float[] ImpParseXform(string spec)
    {
        // The defaults are the identity transform: no shift, no rotation, scale 1. Fields past the
        // seventh are ignored, and a field that fails to parse is set to 0 by TryParse, not left
        // at its default.
        var x = new float[] { 0, 0, 0, 0, 0, 0, 1 };
        if (spec == null) return x;
        var v = spec.Split(' ');
        for (int i = 0; i < 7 && i < v.Length; i++)
            float.TryParse(v[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x[i]);
        return x;
    }

    // apply the spinners to every selected mesh
    static void ImpXformChanged()
    {
        // The method sets impXformSetting around its own list updates below, so those updates
        // don't re-enter it.
        if (impXformSetting) return;
        var sel = impMeshes.SelectedIndices.Cast<int>().ToList();
        if (sel.Count == 0) return;
        var v = new float[7];
        for (int i = 0; i < 7; i++) v[i] = (float)impXform[i].Value;
        // The shift and scale spinners are in hundredths and the rotation spinners are used as
        // they are. A scale spinner at 150 gives 1.5.
        v[0] /= 100f; v[1] /= 100f; v[2] /= 100f; v[6] /= 100f;
        bool ident = v[0] == 0 && v[1] == 0 && v[2] == 0 && v[3] == 0 && v[4] == 0 && v[5] == 0 && v[6] == 1;
        // The identity is stored as null, so ImpPlaced skips PartXform for that part. Other values
        // become invariant text such as "0.1 0 0 0 90 0 1".
        string spec = ident ? null : string.Join(" ", v.Select(x => x.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)));
        foreach (int i in sel)
        {
            var m = (ImpMesh)impMeshes.Items[i];
            m.Xform = spec;
            bool chk = impMeshes.GetItemChecked(i);
            // Writing the item back makes the list show its new state. The tick is saved and
            // restored around the replacement.
            impXformSetting = true; impMeshes.Items[i] = m; impMeshes.SetItemChecked(i, chk); impXformSetting = false;
        }
        if (!impShowGame.Checked) ImpShowScene(true);	// repaint the source-model picture
    }

    // a source part's vertices, fitted onto Tight's body, with its own transform and the leg spread
    static float[] ImpPlaced(int i)
    {
        var sp = impSrcParts[i];
        // Without a fit, the source vertex array itself is returned.
        if (impAlign == null) return sp.V;
        var pts = new List<float[]>();
        for (int v = 0; v < sp.N; v++)
            pts.Add(impAlign.Apply(new[] { sp.V[v * 3], sp.V[v * 3 + 1], sp.V[v * 3 + 2] }));
        // The part list may hold fewer items than there are source parts, so an index past its end
        // gets no per-part transform.
        var im = (i < impMeshes.Items.Count) ? impMeshes.Items[i] as ImpMesh : null;
        if (im != null && im.Xform != null) pts = Outfit.PartXform(pts, im.Xform);
        // The spread spinner is a percentage. It moves only X, by an offset that depends on each
        // point's X and Y relative to impCx and impCrotch.
        float spread = (float)impSpread.Value / 100f;
        if (spread != 0 && impHaveCrotch)
            foreach (var p in pts) p[0] += Outfit.SpreadOffset(p[0], p[1], impCx, impCrotch, spread);
        var o = new float[sp.N * 3];
        for (int v = 0; v < sp.N; v++)
        {
            o[v * 3] = pts[v][0]; o[v * 3 + 1] = pts[v][1]; o[v * 3 + 2] = pts[v][2];
        }
        return o;
    }

    /// <summary>
    /// Builds an opaque 4x4 RGBA image filled with one colour.
    /// </summary>
    static MdlFile.Img ImpSolid(int r, int g, int b)
    {
        // 4x4 is the smallest BC1 block
        var px = new byte[4 * 4 * 4];
        for (int i = 0; i < 16; i++)
        { px[i * 4] = (byte)r; px[i * 4 + 1] = (byte)g; px[i * 4 + 2] = (byte)b; px[i * 4 + 3] = 255; }
        return MdlFile.Img.Make(px, 4, 4);
    }

    static Color ImpPartColour(int i)	// golden-angle hues
    {
        // Stepping by the golden angle spreads neighbouring parts' hues apart: parts 1, 2 and 3
        // get about 137.5°, 275.0° and 52.5°.
        double h = (i * 137.508) % 360;
        double s = 0.55, v = 0.95;
        int sector = (int)(h / 60) % 6;
        double fr = h / 60 - Math.Floor(h / 60);
        // This is the standard HSV to RGB conversion. For part 1, sector 2 and fraction 0.2918
        // give p=0.4275, v=0.95 and t≈0.580, which produce RGB (109, 242, 147).
        double p = v * (1 - s), q = v * (1 - fr * s), t = v * (1 - (1 - fr) * s), r = 0, g = 0, b = 0;
        switch (sector)
        { case 0: r = v; g = t; b = p; break; case 1: r = q; g = v; b = p; break; case 2: r = p; g = v; b = t; break;
          case 3: r = p; g = q; b = v; break; case 4: r = t; g = p; b = v; break; default: r = v; g = p; b = q; break; }
        return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
    }

    // FBX straight into the viewers, no .mdl round trip
    static void ImpSourceFromFbx(FbxModel fbx, Dictionary<string, string> auto)
    {
        impSrcParts = new List<MdlFile.MeshPart>();
        impSrcTex = new List<string>();
        foreach (var m in fbx.Meshes)
        {
            var v = new List<float>(); var t = new List<float>(); var f = new List<int>();
            for (int pi = 0; pi < m.Polys.Count; pi++)
            {
                var idx = m.Polys[pi];
                var uv = pi < m.PolyUv.Count ? m.PolyUv[pi] : null;
                // Each polygon gets its own copy of every corner, with its own UV, so b is the
                // index of its first new vertex. A corner without a UV gets (0,0).
                int b = v.Count / 3;
                for (int j = 0; j < idx.Length; j++)
                {
                    int i = idx[j];
                    v.Add((float)m.Pos[i * 3]); v.Add((float)m.Pos[i * 3 + 1]); v.Add((float)m.Pos[i * 3 + 2]);
                    t.Add(uv != null && uv.Length > j * 2 + 1 ? (float)uv[j * 2] : 0f);
                    t.Add(uv != null && uv.Length > j * 2 + 1 ? 1f - (float)uv[j * 2 + 1] : 0f);	// FBX V is up: flipped
                }
                // Fan split: a pentagon at b..b+4 gives (b,b+1,b+2), (b,b+2,b+3) and (b,b+3,b+4).
                for (int k = 1; k + 1 < idx.Length; k++) { f.Add(b); f.Add(b + k); f.Add(b + k + 1); }
            }
            impSrcParts.Add(new MdlFile.MeshPart { V = v.ToArray(), UV = t.ToArray(), F = f.ToArray(), N = v.Count / 3 });
            // impSrcTex stays parallel to impSrcParts, with null where the auto-texture map has no
            // entry for the mesh.
            string tex; impSrcTex.Add(auto.TryGetValue(m.Name, out tex) ? tex : null);
        }
        // the fitter needs the source skeleton, as world vertices
        impSrcJoints = fbx.Bones.Count > 1 ? fbx.Bones.SelectMany(b => new[] { (float)b.World[3], (float)b.World[7], (float)b.World[11] }).ToArray() : null;
    }

    // 'o'/'g' groups (or one per material when single-object), per-material textures
    static void ImpSourceFromObj(string file, List<string> groups, Dictionary<string, string> mats, bool byMat)
    {
        List<string> partMat;
        impSrcParts = Outfit.ObjParts(file, groups, byMat, out partMat);
        // partMat is parallel to the parts. A null or unknown material gives a null texture.
        impSrcTex = partMat.Select(m => { string tex; return m != null && mats.TryGetValue(m, out tex) ? tex : null; }).ToList();
        impSrcJoints = null;	// no skeleton
    }

    // texture picture for the preview and the atlas, cached per file
    static MdlFile.Img ImpTexImage(string file)
    {
        // Flat colours and missing files return null without being cached.
        if (file == null || file.StartsWith("flat:") || !File.Exists(file)) return null;
        MdlFile.Img cached;
        if (impTexCache.TryGetValue(file, out cached)) return cached;
        MdlFile.Img img;
        try { int w, h; var px = PngIo.Load(file, out w, out h); img = MdlFile.Img.Make(px, w, h); }
        catch { img = null; }
        // A failed decode is cached as null too, so a file is not read again while its entry stays
        // in the cache, even if it changes on disk.
        impTexCache[file] = img;
        return img;
    }
}
