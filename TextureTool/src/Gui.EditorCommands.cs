/*
 * Implements the editor's commands: rotating and scaling selected vertices, mouse-driven grab,
 * scale and rotate, keyboard dispatch, OBJ export and import, copying pieces from another model,
 * and writing mod folders. A mouse operation starts in EdBegin, which pushes one undo snapshot and
 * records the starting position of every target vertex per buffer in edStart and edStartOthers.
 * EdMouse adds to the deltas, and EdApply recomputes every position from those recorded starts
 * through EdMouseTransform, so repeated mouse events never compound. EdConfirm keeps the result,
 * while EdCancel pops the undo snapshot and restores it. EdSave and EdPlayAs turn the edited model
 * into .mdv/.mdp bytes with edModel.Build and pass them to Program's swap routines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Imaging;

internal static partial class Gui
{
    /// <summary>
    /// Rotates p by ang radians around center c about axis ax, turning in the plane of the other
    /// two axes taken cyclically. For ax=0 that plane is (1,2), for ax=1 it is (2,0), and for ax=2
    /// it is (0,1). The ax coordinate stays as copied by Clone. Example: ax=2, c at the origin,
    /// p=(1,0,0), ang=π/2 gives (0,1,0).
    /// </summary>
    static double[] Rot(double[] p, float[] c, int ax, double ang)
    {
        int a = (ax + 1) % 3, b = (ax + 2) % 3;
        var q = (double[])p.Clone();
        q[a] = c[a] + (p[a] - c[a]) * Math.Cos(ang) - (p[b] - c[b]) * Math.Sin(ang);
        q[b] = c[b] + (p[a] - c[a]) * Math.Sin(ang) + (p[b] - c[b]) * Math.Cos(ang);
        return q;
    }
    static void EdRotate(int ax, double ang)
    {
        // The pivot is computed once and captured by the lambda, so every point turns around the
        // same fixed center.
        var pivot = EdPivotPoint();
        EdTransform(p => Rot(p, pivot, ax, ang));
    }


    static void EdScale(double[] s)
    {
        var pivot = EdPivotPoint();
        // Each axis is scaled on its own about the pivot. Example: pivot x=1, p x=3, s[0]=2 gives
        // x=5. A factor of 1 leaves that axis unchanged.
        EdTransform(p => new double[] { pivot[0] + (p[0] - pivot[0]) * s[0], pivot[1] + (p[1] - pivot[1]) * s[1], pivot[2] + (p[2] - pivot[2]) * s[2] });
    }

    // ---------- translação por mouse (modelo Blender) ----------
    // Captura as posições atuais, e o mouse passa a mover uma delta.
    static void EdBegin(char mode)
    {
        // targets maps a buffer index to the vertices of that buffer that will move; with none, no
        // operation starts.
        var targets = EdTargets();
        if (targets.Count == 0) return;
        // Undo is pushed only when no operation is running, so there is exactly one entry for
        // EdCancel to pop.
        if (edMode == 0) EdPushMany(targets.Keys);
        // Clears the axis constraint and the accumulated mouse deltas, so each operation measures
        // movement from its own start.
        edMode = mode; edAxis = -1; edDx = edDy = 0; edStart = null;
        edStartOthers = new Dictionary<int, Dictionary<int, float[]>>();
        foreach (var kv in targets)
        {
            var b = edModel.Buffers[kv.Key];
            // Records the starting position of each vertex; EdApply always transforms these
            // recorded values, never the current ones.
            var positions = kv.Value.ToDictionary(v => v, v => edModel.Pos(b, v));
            if (kv.Key == edActive) edStart = positions; else edStartOthers[kv.Key] = positions;
        }
        // Keeps edStart non-null even when the active buffer has no targets, because EdApply
        // returns early when it is null.
        if (edStart == null) edStart = new Dictionary<int, float[]>();
        // Freezes the pivot at the start of the operation, so scale and rotate stay centered while
        // vertices move.
        edPivotAt = EdPivotPoint();
        EdStatus();
    }


    static void EdApply()
    {
        var b = EdBuf();
        // Does nothing when there is no active buffer or no operation in progress.
        if (b == null || edStart == null) return;
        // The transform is rebuilt from the total deltas, so the same function is applied to the
        // starts of every buffer.
        var f = EdMouseTransform();
        EdApplyTo(b, edStart, f);
        if (edStartOthers != null)
            foreach (var kv in edStartOthers)
            {
                EdApplyTo(edModel.Buffers[kv.Key], kv.Value, f);
                // Marks each other buffer as dirty so its changed positions are picked up.
                edDirtyBufs.Add(kv.Key);
            }
        // refresh de valores limitado a uma vez por frame: reatribuir o
        // caption de um controle recalcula a árvore a cada chamada
        if (edApplyClock.ElapsedMilliseconds >= 33) { edApplyClock.Restart(); EdRefresh(); }
    }

    // delta do mouse convertida para o eixo da tela da câmera atual.
    // mesma matemática para todos os buffers: o pivô é um valor, não é
    // amarrado ao buffer principal
    static Func<double[], double[]> EdMouseTransform()
    {
        // right and up are the camera's screen directions in model space, and per scales pixel
        // deltas into movement.
        double[] right, up; double per; edView.Axes(out right, out up, out per);
        if (edMode == 'G')
        {
            // Free grab moves along the screen plane. edDy is subtracted, so moving the mouse down
            // moves the vertices along minus up.
            var d = new double[]
                { (right[0] * edDx - up[0] * edDy) * per,
                  (right[1] * edDx - up[1] * edDy) * per,
                  (right[2] * edDx - up[2] * edDy) * per };
            // With an axis chosen, the mouse motion is projected onto that world axis as it
            // appears on screen (rr, ru). When the axis points almost straight into the screen,
            // den falls below 1e-6 and no movement happens. Example: right=(1,0,0), up=(0,1,0),
            // edAxis=0 gives den=1 and amt=edDx*per.
            if (edAxis >= 0)
                { double rr = right[edAxis], ru = up[edAxis];
                    double den = rr * rr + ru * ru;
                    double amt = den > 1e-6 ? (edDx * rr - edDy * ru) * per / Math.Sqrt(den) : 0;
                    d = new double[] { 0, 0, 0 }; d[edAxis] = amt; }
            return p => new double[] { p[0] + d[0], p[1] + d[1], p[2] + d[2] };
        }
        if (edMode == 'S')
        {
            // Adds 0.5% per horizontal pixel. edDx=100 gives 1.5, and edDx=-200 would give 0, so
            // the factor is clamped to 0.001 to stop the vertices collapsing or flipping.
            double f = Math.Max(0.001, 1.0 + edDx * 0.005);
            var pivot = edPivotAt;
            return p =>
            {
                var q = (double[])p.Clone();
                for (int i = 0; i < 3; i++)
                    if (edAxis < 0 || edAxis == i) q[i] = pivot[i] + (p[i] - pivot[i]) * f;
                return q;
            };
        }
        // Uses 0.01 radian per horizontal pixel, so 100 px turns about 57 degrees.
        double ang = edDx * 0.01;
        // With no axis constraint, rotation is about axis 1.
        int ax = edAxis < 0 ? 1 : edAxis;
        var c = edPivotAt;
        return p => Rot(p, c, ax, ang);
    }

    static void EdConfirm()
    {
        // o estado já é o resultado; só encerra a operação
        edMode = (char)0; edStart = null; edStartOthers = null;
        EdRefresh(); EdStatus();
    }

    // Esc: desfaz a operação inteira recolocando o snapshot do undo stack
    static void EdCancel()
    {
        var b = EdBuf();
        // Restores and pops the snapshot pushed by EdBegin, then marks the buffers it covers as
        // dirty so the restored positions are used.
        if (b != null && edUndoStack.Count > 0) { var snap = edUndoStack[edUndoStack.Count - 1]; edModel.Restore(snap); EdMarkDirty(snap); edUndoStack.RemoveAt(edUndoStack.Count - 1); }
        edMode = (char)0; edStart = null; edStartOthers = null;
        EdRefresh();
    }

    // chamado pelo GlView a cada movimento e a cada botão de mouse
    static bool EdMouse(int dx, int dy)
    {
        // Returning false lets the caller use the event for the camera when no operation is
        // running.
        if (edMode == (char)0) return false;
        // The deltas add up over the whole operation, and EdApply uses the total since EdBegin.
        edDx += dx; edDy += dy;
        EdApply();
        return true;   // consome o evento (não roda a órbita da câmera)
    }



    /// <summary>
    /// Returns true when the key was used by the editor and false when it should pass on to other
    /// handlers.
    /// </summary>
    static bool EdKey(KeyEventArgs e)
    {
        if (edModel == null) return false;
        var k = e.KeyCode;
        // durante uma operação G/S/R só valem Esc, Enter e os eixos
        if (edMode != (char)0)
        {
            if (k == Keys.Escape) { EdCancel(); return true; }
            if (k == Keys.Enter) { EdConfirm(); return true; }
            if (k == Keys.X || k == Keys.Y || k == Keys.Z)
            {
                int a = k == Keys.X ? 0 : (k == Keys.Y ? 1 : 2);
                // Pressing the same axis key again clears the constraint: X then X returns to free
                // movement.
                edAxis = edAxis == a ? -1 : a;
                EdApply(); EdStatus(); return true;
            }
            return true;   // as outras teclas são ignoradas durante a operação
        }
        // Ctrl and Shift combinations are checked before the fly test, so they work even during
        // fly mode.
        if (e.Control && k == Keys.Z) { EdUndo(); return true; }
        if (e.Control && k == Keys.Y) { EdRedo(); return true; }
        if (e.Control && k == Keys.A) { EdSelectAll(false); return true; }
        if (e.Shift && k == Keys.D) { EdDuplicate(); return true; }
        if (k == Keys.T) { EdToggleObjectSelect(); return true; }
        // em voo (wasd com o botão direito) estas teclas são da câmera
        if (edView.Fly && (k == Keys.W || k == Keys.A || k == Keys.S
            || k == Keys.D || k == Keys.Q || k == Keys.E)) return false;
        if (k == Keys.B) { EdBegin('S'); return true; }
        if (k == Keys.G || k == Keys.S || k == Keys.R)
            { EdBegin(k == Keys.S ? 'S' : (k == Keys.G ? 'G' : 'R')); return true; }
        if (k == Keys.A) { EdSelectAll(false); return true; }
        if (k == Keys.F) { EdFace(); return true; }
        // Number keys 1, 2 and 3 switch the selection mode to 'V', 'F' and 'P'.
        if (k == Keys.D1) { EdSetMode('V'); return true; }
        if (k == Keys.D2) { EdSetMode('F'); return true; }
        if (k == Keys.D3) { EdSetMode('P'); return true; }
        if (k == Keys.Delete) { EdDelete(e.Shift); return true; }
        if (k == Keys.Home) { edView.ResetCamera(); return true; }
        return false;
    }

    /// <summary>
    /// Writes all buffers, or only the active one, as OBJ; a single-piece export adds the 1-based
    /// piece number to the file name.
    /// </summary>
    static void EdExportObj(bool all)
    {
        if (edModel == null) return;
        using (var dlg = new SaveFileDialog { Filter = "Wavefront OBJ|*.obj",
            FileName = edModel.Name + (all ? "" : "_" + (edActive + 1)) + ".obj" })
        {
            if (dlg.ShowDialog(form) != DialogResult.OK) return;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // o OBJ é um formato de texto, aberto em Blender/3ds Max/MeshLab
            sb.AppendLine("# " + edPack.Key + " (NieR), NierTextureTool 3D Editor");
            // OBJ indices are 1-based and global across all "o" groups, so baseIdx is the base for
            // the current buffer. If part0 has 10 vertices, part1's vertex 0 is written as 11.
            int baseIdx = 1;
            for (int i = 0; i < edModel.Buffers.Count; i++)
            {
                if (!all && i != edActive) continue;
                var b = edModel.Buffers[i];
                sb.AppendLine("o part" + i);
                for (int v = 0; v < b.Count; v++)
                {
                    var p = edModel.Pos(b, v);
                    // Invariant culture keeps the dot as the decimal separator whatever the system
                    // locale is; positions get up to six decimals.
                    sb.AppendLine("v " + p[0].ToString("0.######", inv) + " " + p[1].ToString("0.######", inv) + " " + p[2].ToString("0.######", inv));
                }
                for (int v = 0; v < b.Count; v++)
                {
                    var uv = edModel.Uv(b, v);
                    // OBJ manda o V de cima, o buffer guarda de baixo
                    sb.AppendLine("vt " + uv[0].ToString("0.#####", inv) + " " + (1f - uv[1]).ToString("0.#####", inv));
                }
                var tris = edModel.Tris(b);
                // t + 2 < Count skips a trailing incomplete triangle.
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    // Each vertex writes exactly one vt, so the same index serves for both v and
                    // vt.
                    int a = tris[t] + baseIdx, c = tris[t + 1] + baseIdx, d = tris[t + 2] + baseIdx;
                    sb.AppendLine("f " + a + "/" + a + " " + c + "/" + c + " " + d + "/" + d);
                }
                baseIdx += b.Count;
            }
            File.WriteAllText(dlg.FileName, sb.ToString());
            status.Text = T("exported", dlg.FileName);
        }
    }

    // OBJ trianguliza (quads, ngons); vt pode vir em outro grid que v, normais
    // e linhas desconhecidas são ignoradas. Coordenada de modelo -> jogo
    static void ParseObj(string file, float scale, bool zUp, bool flip, float[] d,
        out float[] pos, out float[] uv, out int[] tris)
    {
        // rv and rt hold the raw v and vt lines. map merges identical v/vt pairs into one output
        // vertex, keyed by the pair.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var rv = new List<float[]>(); var rt = new List<float[]>();
        var map = new Dictionary<string, int>();
        var pos2 = new List<float>(); var uv2 = new List<float>(); var idx = new List<int>();
        foreach (var raw in File.ReadLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Lines with too few fields, and any other keywords such as vn, fall through and are
            // ignored.
            if (f[0] == "v" && f.Length >= 4)
                rv.Add(new[] { float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv) });
            else if (f[0] == "vt" && f.Length >= 3)
                rt.Add(new[] { float.Parse(f[1], inv), float.Parse(f[2], inv) });
            else if (f[0] == "f" && f.Length >= 4)
            {
                var face = new List<int>();
                for (int i = 1; i < f.Length; i++)
                {
                    var parts = f[i].Split('/');
                    // Positive indices are 1-based; negative ones count back from the end of the
                    // list, so -1 is the last vertex read so far.
                    int vi = int.Parse(parts[0]); vi = vi < 0 ? rv.Count + vi : vi - 1;
                    // A missing or empty texture index, as in "5//2", becomes -1, which later
                    // gives the UV (0,0).
                    int ti = parts.Length > 1 && parts[1] != "" ? int.Parse(parts[1]) : 0;
                    ti = ti < 0 ? rt.Count + ti : ti - 1;
                    // The same position with different texture coordinates becomes separate
                    // vertices, because the key includes both.
                    string key = vi + "/" + ti;
                    int id;
                    if (!map.TryGetValue(key, out id))
                    {
                        // The new id is the number of vertices emitted so far, which keeps it
                        // aligned with pos2 and uv2.
                        id = pos2.Count / 3; map[key] = id;
                        var p = rv[vi];
                        float px = p[0], py = p[1], pz = p[2];
                        // zUp maps (x,y,z) to (x,z,-y). Example: (0,0,1) becomes (0,1,0).
                        if (zUp) { float t = pz; pz = -py; py = t; }
                        // Each position is scaled first and then offset by d.
                        pos2.Add(px * scale + d[0]);
                        pos2.Add(py * scale + d[1]);
                        pos2.Add(pz * scale + d[2]);
                        // V is stored flipped, the inverse of the export.
                        if (ti >= 0 && ti < rt.Count) { uv2.Add(rt[ti][0]); uv2.Add(1f - rt[ti][1]); }
                        else { uv2.Add(0); uv2.Add(0); }
                    }
                    face.Add(id);
                }
                // fan a partir do primeiro vértice (fica errado em face côncava)
                for (int i = 1; i + 1 < face.Count; i++)
                {
                    // flip swaps the last two indices of each triangle, reversing the winding.
                    if (flip) { idx.Add(face[0]); idx.Add(face[i + 1]); idx.Add(face[i]); }
                    else { idx.Add(face[0]); idx.Add(face[i]); idx.Add(face[i + 1]); }
                }
            }
        }
        pos = pos2.ToArray(); uv = uv2.ToArray(); tris = idx.ToArray();
    }


    static void EdImportObj(float scale, bool zUp, bool flip, float[] d)
    {
        var b = EdBuf();
        if (b == null) { MessageBox.Show(E("Escolha a peça de destino na aba Peças.", "Pick the target piece in the Pieces tab.", "Elige la pieza de destino en la pestaña Piezas."), form.Text); return; }
        string file;
        using (var dlg = new OpenFileDialog { Filter = "Wavefront OBJ|*.obj" })
        {
            if (dlg.ShowDialog(form) != DialogResult.OK) return;
            file = dlg.FileName;
        }
        float[] pos, uv; int[] tris;
        ParseObj(file, scale, zUp, flip, d, out pos, out uv, out tris);
        // A file that yields no triangles is rejected before anything changes.
        if (tris.Length == 0)
        { MessageBox.Show(E("O OBJ não tem faces.", "The OBJ has no faces.", "El OBJ no tiene caras."), form.Text); return; }
        // The piece's current count plus the new vertices must stay at or below 65534. Example:
        // 60000 + 5535 = 65535 is rejected.
        if (b.Count + pos.Length / 3 >= 65535)
        { MessageBox.Show(E("Vértices demais para uma peça (máximo 65534).", "Too many vertices for one piece (65534 at most).", "Demasiados vértices para una pieza (máximo 65534)."), form.Text); return; }
        // Undo is pushed before the geometry is added, so one Ctrl+Z removes the whole import.
        EdPush();
        var ids = edModel.AddGeometry(b, pos, uv, tris);
        // Switches to vertex mode and selects only the added vertices, so they can be moved right
        // away with G, S or R.
        edSelMode = 'V'; edSel = new HashSet<int>(ids); edFaces.Clear();
        EdRefresh();
        edInfo.Text = ids.Count + E(" vértices e ", " vertices and ", " vértices y ") + (tris.Length / 3) + E(" faces importados.", " faces imported.", " caras importadas.");
    }

    static void EdOpenOther()
    {
        string key = edOtherBox.Text.Trim();
        // An exact key match, ignoring case, wins; otherwise the first key that contains the text
        // is used.
        var pk = allModels.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase))
                 ?? allModels.FirstOrDefault(m => m.Key.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
        if (pk == null) { MessageBox.Show(E("Modelo não encontrado.", "Model not found.", "Modelo no encontrado."), form.Text); return; }
        form.Cursor = Cursors.WaitCursor;
        try
        {
            edOther = EditModel.Load(pk.Name, pk.Cpk.Read(pk.V), pk.Cpk.Read(pk.P));
            edOtherPack = pk;
            edOtherParts.Items.Clear();
            foreach (var b in edOther.Buffers)
                if (b.Drawn) edOtherParts.Items.Add(b.Index + 1 + ". " + (b.Tex ?? "?") + "  " + (edOther.Tris(b).Count / 3) + "f");
            // Puts the full matched key back into the box.
            edOtherBox.Text = pk.Key;
        }
        finally { form.Cursor = Cursors.Default; }
    }

    static void EdImportOther(float scale, float[] d)
    {
        var target = EdBuf();
        if (target == null || edOther == null) return;
        // itens marcados na lista
        List<int> picks = new List<int>();
        // Checklist rows follow the same order of drawn buffers that EdOpenOther used to fill the
        // list.
        var otherDrawn = edOther.Buffers.Where(x => x.Drawn).ToList();
        for (int i = 0; i < edOtherParts.Items.Count && i < otherDrawn.Count; i++)
            if (edOtherParts.GetItemChecked(i)) picks.Add(i);
        int total = 0;
        EdPush();
        var newIds = new HashSet<int>();
        foreach (int i in picks)
        {
            var src = otherDrawn[i];
            int vc = src.Count;
            // If a piece would go past the limit, the remaining picks are skipped; pieces already
            // added stay.
            if (target.Count + vc >= 65535)
            { MessageBox.Show(E("Vértices demais para uma peça (máximo 65534).", "Too many vertices for one piece (65534 at most).", "Demasiados vértices para una pieza (máximo 65534)."), form.Text); break; }
            var pos = new float[vc * 3]; var uv = new float[vc * 2];
            for (int v = 0; v < vc; v++)
            {
                var p = edOther.Pos(src, v);
                var t = edOther.Uv(src, v);
                pos[v * 3] = p[0] * scale + d[0];
                pos[v * 3 + 1] = p[1] * scale + d[1];
                pos[v * 3 + 2] = p[2] * scale + d[2];
                // UVs are copied without flipping, since both models store them the same way.
                uv[v * 2] = t[0]; uv[v * 2 + 1] = t[1];
            }
            foreach (int added in edModel.AddGeometry(target, pos, uv, edOther.Tris(src).ToArray())) newIds.Add(added);
            total += vc;
        }
        // If nothing was added, the undo entry just pushed is removed, so no empty step is left.
        if (total == 0) { edUndoStack.RemoveAt(edUndoStack.Count - 1); return; }
        edSelMode = 'V'; edSel = newIds; edFaces.Clear();
        EdRefresh();
    }

    static void EdPlayAs()
    {
        if (edModel == null || edPack == null) return;
        // Only models from the CHARA directory can be used this way.
        if (!edPack.Dir.Equals("CHARA", StringComparison.OrdinalIgnoreCase))
        { MessageBox.Show(T("playasno"), form.Text); return; }
        string mod = "corpo-" + edPack.Name.ToLowerInvariant();
        string dir = Path.Combine(exeDir, "MODS", mod);
        if (MessageBox.Show(T("playasask", mod, edPack.Name) + "\n\n" + E("Usa a versão editada (o que está no editor agora).", "Uses the edited version (what is in the editor now).", "Usa la versión editada (lo que está en el editor ahora)."),
            form.Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        form.Cursor = Cursors.WaitCursor;
        try
        {
            // Builds the edited .mdv/.mdp bytes; the build log is thrown away here.
            var built = edModel.Build(0, _ => { });
            // o Swap usa o .mdv/.mdp editados no lugar dos do pacote
            Program.SwapSource.Clear();
            // Keys are the upper-cased package paths, so the swap reads these bytes in place of
            // the packed files.
            Program.SwapSource[edPack.V.Path.ToUpperInvariant()] = built.Item1;
            Program.SwapSource[edPack.P.Path.ToUpperInvariant()] = built.Item2;
            // Any earlier folder with this mod name is deleted and made again.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // Maps every other player model name to this one, in the form "A=X,B=X" separated by
            // commas.
            string map = string.Join(",",
                kPlayerModels.Where(m => !m.Equals(edPack.Name, StringComparison.OrdinalIgnoreCase))
                             .Select(m => m + "=" + edPack.Name));
            // The swap runs over the archives opened from the path in mediaBox into the new mod
            // folder.
            Program.Swap(Program.OpenCpks(mediaBox.Text), map, dir, "CHARA");
            form.Cursor = Cursors.Default;
            MessageBox.Show(T("playasdone", dir), form.Text);
        }
        catch (Exception ex)
        {
            form.Cursor = Cursors.Default;
            MessageBox.Show(T("err", ex.Message), form.Text);
        }
        finally
        {
            // a fonte editada só vale para este Swap
            Program.SwapSource.Clear();
        }
    }

    static void EdSave()
    {
        if (edModel == null || edPack == null) return;
        string mod = "editado-" + edPack.Name.ToLowerInvariant();
        string dir = Path.Combine(exeDir, "MODS", mod);
        if (MessageBox.Show(E("Criar o mod \"" + mod + "\" na pasta MODS com este modelo editado?\n\nFeche o jogo antes. Para voltar ao normal, apague essa pasta.",
                              "Create the mod \"" + mod + "\" in the MODS folder with this edited model?\n\nClose the game first. To undo, delete that folder.",
                              "¿Crear el mod \"" + mod + "\" en la carpeta MODS con este modelo editado?\n\nCierra el juego antes. Para deshacerlo, borra esa carpeta."), form.Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        try
        {
            form.Cursor = Cursors.WaitCursor;
            var log = new StringBuilder();
            var origP = edPack.Cpk.Read(edPack.P);
            // For an LZO container, the big-endian 32-bit value at offset 16 is used; otherwise it
            // is the byte length. Either value is passed to Build.
            int origMdp = Lzo.IsContainer(origP) ? (int)Be.U32(origP, 16) : origP.Length;
            var res = edModel.Build(origMdp, s => log.AppendLine(s));

            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // The rebuilt files go into a SWAP subfolder, and swap.txt at the mod root lists the
            // entries that ServeFile collected.
            Directory.CreateDirectory(Path.Combine(dir, "SWAP"));
            var entries = new List<string>();
            var pathSizes = new Dictionary<string, long>();
            string relV = "SWAP\\" + edPack.Name + "-EDIT.MDV";
            string relP = "SWAP\\" + edPack.Name + "-EDIT.MDP";
            File.WriteAllBytes(Path.Combine(dir, relV), res.Item1);
            File.WriteAllBytes(Path.Combine(dir, relP), res.Item2);
            Program.ServeFile(edPack.Cpk, edPack.V, res.Item1.Length, res.Item1.Length, relV, entries, pathSizes, s => log.AppendLine(s));
            Program.ServeFile(edPack.Cpk, edPack.P, res.Item2.Length, res.Item2.Length, relP, entries, pathSizes, s => log.AppendLine(s));
            File.WriteAllLines(Path.Combine(dir, "swap.txt"), entries);
            // The dirty flag is cleared only after every file has been written; any exception
            // skips this line and shows the error.
            edDirty = false;
            form.Cursor = Cursors.Default;
            EdStatus();
            MessageBox.Show(E("Mod criado em ", "Mod created in ", "Mod creado en ") + dir +
                (log.Length > 0 ? "\n\n" + log.ToString() : ""), form.Text);
        }
        catch (Exception ex)
        {
            form.Cursor = Cursors.Default;
            MessageBox.Show(T("err", ex.Message), form.Text);
        }
    }

    // opções do import: o tipo de iluminação da peça
    static string[][] ImpShadeOptions()
    {
        // Each entry is a pair of a stored key and a display label; the empty key means automatic
        // shading.
        return new[]
        {
            new[] { "", E("shading: auto", "shading: auto", "sombreado: auto") },
            new[] { "nulo", E("nulo (fosco)", "none (matte)", "nulo (mate)") },
            new[] { "tecido", E("tecido", "cloth", "tela") },
            new[] { "pele", E("pele", "skin", "piel") },
            new[] { "couro", E("couro", "leather", "cuero") },
            new[] { "metal", E("metal", "metal", "metal") }
        };
    }
    // qual osso segura a peça; o automático usa o osso mais perto
    static string[][] ImpFollowOptions()
    {
        // Same pair layout as the shading options; keys name bone groups, and the empty key picks
        // the nearest bone.
        return new[]
        {
            new[] { "", E("automático (osso mais perto)", "automatic (nearest bone)", "automático (hueso más cercano)") },
            new[] { "CAPE", E("capa (balança como o pano do pai)", "cape (swings like the father's cloth)", "capa (se mueve como la tela del padre)") },
            new[] { "TORSO", E("tronco (casaco)", "torso (coat)", "tronco (abrigo)") },
            new[] { "CHEST", E("peito", "chest", "pecho") },
            new[] { "HIPS", E("quadril (saia, aba)", "hips (skirt, flap)", "cadera (falda, faldón)") },
            new[] { "HEAD", E("cabeça (cabelo, chapéu)", "head (hair, hat)", "cabeza (pelo, sombrero)") },
            new[] { "LARM", E("braço esquerdo", "left arm", "brazo izquierdo") },
            new[] { "RARM", E("braço direito", "right arm", "brazo derecho") },
            new[] { "LLEG", E("perna esquerda", "left leg", "pierna izquierda") },
            new[] { "RLEG", E("perna direita", "right leg", "pierna derecha") }
        };
    }
}
