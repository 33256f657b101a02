/*
 * Builds the map tab of the 3D editor and runs its map tools: picking the model point under the
 * cursor, sculpting heights with a brush, adding plane or box primitives, and merging vertices to
 * reduce polygons. A sculpt stroke begins with EdSculptDrag(first = true), which records an XZ
 * bounding box for each visible piece in edStrokeBox. Each drag then calls EdSculptAt, which
 * snapshots a piece into edStroke the first time the stroke touches it. EdSculptEnd pushes those
 * snapshots as one undo step. OpenEditor loads a pack into edModel and fills the piece list;
 * EdRefresh(bool) rebuilds the whole scene, while EdRefreshChanged re-uploads only the buffers in
 * edDirtyBufs plus the active one. EdPoints then redraws the point and selection overlays from
 * edSel, edFaces and edSelMode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal static partial class Gui
{
    // ===== mapa: objetos, relevo e geometria =====
    static void BuildMapTab()
    {
        var tm = new TabPage { AutoScroll = true };
        // Caption updates go into edTextUpdates, so ApplyEditorText can run them again whenever
        // the text language is reapplied.
        edTextUpdates.Add(delegate { tm.Text = E("Mapa", "Map", "Mapa"); });
        edTabs.TabPages.Add(tm);
        var p = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(2) };
        tm.Controls.Add(p);

        EdLbl(p, delegate { return E("Objetos", "Objects", "Objetos"); }, true);
        EdLbl(p, delegate { return E("Modo Peça: Shift+clique soma/tira peças. Mover, girar, escalar, duplicar e apagar valem para todas.",
            "Piece mode: Shift+click adds/removes pieces. Move, rotate, scale, duplicate and delete act on all of them.",
            "Modo Pieza: Shift+clic suma/quita piezas. Mover, girar, escalar, duplicar y borrar valen para todas."); }).MaximumSize = new Size(290, 0);
        var r = EdRow(p);
        // Distance handed to EdSelectNearby when the button is pressed.
        var near = EdNum(r, 5, 0.1M, 10000, 1, 1M, 70);
        EdBtn(r, delegate { return E("Selecionar próximos", "Select nearby", "Seleccionar cercanos"); },
            delegate { EdSelectNearby((double)near.Value); });
        EdBtn(r, delegate { return E("Limpar", "Clear", "Limpiar"); },
            delegate { edPieces.Clear(); if (edActive >= 0) edPieces.Add(edActive); EdPoints(); });

        EdLbl(p, delegate { return E("Relevo (montanhas e crateras)", "Relief (mountains and craters)",
            "Relieve (montañas y cráteres)"); }, true);
        EdChk(p, delegate { return E("Esculpir (botão esquerdo pinta)", "Sculpt (left button paints)", "Esculpir (botón izquierdo pinta)"); }, delegate(bool v) { edSculpt = v; EdStatus(); });
        EdLbl(p, delegate { return E("Câmera: botão direito, roda, WASD.", "Camera: right button, wheel, WASD.",
            "Cámara: botón derecho, rueda, WASD."); });
        r = EdRow(p);
        var smode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(2) };
        r.Controls.Add(smode);
        // Items are rebuilt on every text refresh, so the chosen index is saved first and restored
        // afterwards. Math.Max turns the -1 of an empty box into 0, which makes Raise the first
        // choice.
        edTextUpdates.Add(delegate { int si = Math.Max(0, smode.SelectedIndex); smode.Items.Clear();
            smode.Items.Add(E("Subir", "Raise", "Subir")); smode.Items.Add(E("Descer", "Lower", "Bajar"));
            smode.Items.Add(E("Alisar", "Smooth", "Suavizar")); smode.Items.Add(E("Nivelar", "Flatten", "Nivelar"));
            smode.SelectedIndex = si; });
        // Index 0..3 maps to the letters that EdSculptAt tests; an index of -1 clamps to 'U'.
        smode.SelectedIndexChanged += delegate { edSculptMode = "UDSF"[Math.Max(0, smode.SelectedIndex)]; }; // U subir D descer S alisar F nivelar
        r = EdRow(p);
        r.Controls.Add(new Label { Text = E("Raio", "Radius", "Radio"), AutoSize = true, Margin = new Padding(2, 6, 0, 0) });
        // The radius and strength fields reach the brush only through ValueChanged, and EdSculptAt
        // reads them on every dab.
        var srad = EdNum(r, 3, 0.05M, 1000, 2, 0.5M, 65); srad.ValueChanged += delegate { edSculptRadius = (double)srad.Value; };
        r.Controls.Add(new Label { Text = E("Força", "Strength", "Fuerza"), AutoSize = true, Margin = new Padding(2, 6, 0, 0) });
        var sstr = EdNum(r, 0.1M, 0.001M, 100, 3, 0.05M, 65); sstr.ValueChanged += delegate { edSculptStrength = (double)sstr.Value; };

        EdLbl(p, delegate { return E("Criar polígono (na peça ativa)", "Create polygon (in the active piece)",
            "Crear polígono (en la pieza activa)"); }, true);
        r = EdRow(p);
        var prim = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Margin = new Padding(2) };
        r.Controls.Add(prim);
        // Same save-and-restore of the selected index as the sculpt mode box, so the chosen
        // primitive survives a language change.
        edTextUpdates.Add(delegate { int si = Math.Max(0, prim.SelectedIndex); prim.Items.Clear();
            prim.Items.Add(E("Plano", "Plane", "Plano")); prim.Items.Add(E("Caixa", "Box", "Caja")); prim.SelectedIndex = si; });
        var psize = EdNum(r, 2, 0.01M, 10000, 2, 0.5M, 65);
        EdBtn(r, delegate { return E("Criar", "Create", "Crear"); },
            delegate { EdCreatePrimitive(prim.SelectedIndex == 1 ? "box" : "plane", (float)psize.Value); });

        EdLbl(p, delegate { return E("Redução de polígonos (LOD local)", "Polygon reduction (local LOD)",
            "Reducción de polígonos (LOD local)"); }, true);
        EdLbl(p, delegate { return E("Junta os vértices da seleção (ou da peça) em células do tamanho escolhido. Desfazer com Ctrl+Z.",
            "Merges the selection's (or the piece's) vertices in cells of the chosen size. Undo with Ctrl+Z.",
            "Junta los vértices de la selección (o de la pieza) en celdas del tamaño elegido. Deshacer con Ctrl+Z."); })
            .MaximumSize = new Size(290, 0);
        r = EdRow(p);
        r.Controls.Add(new Label { Text = E("Célula", "Cell", "Celda"), AutoSize = true, Margin = new Padding(2, 6, 0, 0) });
        var cell = EdNum(r, 0.5M, 0.001M, 1000, 3, 0.1M, 70);
        // The cell size goes to EdDecimate, which merges the vertices that fall in each cell.
        EdBtn(r, delegate { return E("Reduzir", "Reduce", "Reducir"); }, delegate { EdDecimate((float)cell.Value); });
    }

    // ponto do modelo sob o cursor: o triângulo visível mais perto do olho
    static float[] EdPickPoint(Point at)
    {
        // Stays null when no visible triangle covers the point, so callers must handle a miss.
        float[] best = null;
        float bestZ = float.MaxValue;
        for (int b = 0; b < edModel.Buffers.Count; b++)
        {
            // Only pieces ticked in the piece list can be hit; buffers without a list row are
            // skipped too.
            if (b >= edParts.Items.Count || !edParts.GetItemChecked(b)) continue;
            var buf = edModel.Buffers[b];
            var tris = edModel.Tris(buf);
            // Each vertex is projected once, and every triangle that shares it reuses the result.
            var sx = new float[buf.Count]; var sy = new float[buf.Count]; var sz = new float[buf.Count];
            var onScreen = new bool[buf.Count];
            for (int i = 0; i < buf.Count; i++)
            {
                var v = edModel.Pos(buf, i);
                // Project returns false for a vertex it cannot place on screen. Any triangle that
                // has such a corner is skipped below.
                onScreen[i] = edView.Project(v[0], v[1], v[2], out sx[i], out sy[i], out sz[i]);
            }
            for (int t = 0; t < tris.Count / 3; t++)
            {
                int i0 = tris[t * 3], i1 = tris[t * 3 + 1], i2 = tris[t * 3 + 2];
                if (!onScreen[i0] || !onScreen[i1] || !onScreen[i2]) continue;
                // den is twice the signed screen area of the triangle. A triangle seen edge-on
                // gives almost zero and is skipped, so the division below stays finite.
                float den = (sy[i1] - sy[i2]) * (sx[i0] - sx[i2]) + (sx[i2] - sx[i1]) * (sy[i0] - sy[i2]);
                if (Math.Abs(den) < 1e-6f) continue;
                // u, v and w are the barycentric weights of the cursor for corners i0, i1 and i2.
                // With the cursor exactly on i0, the numerator of u equals den, so u = 1, v = 0
                // and w = 0.
                float u = ((sy[i1] - sy[i2]) * (at.X - sx[i2]) + (sx[i2] - sx[i1]) * (at.Y - sy[i2])) / den;
                float v = ((sy[i2] - sy[i0]) * (at.X - sx[i2]) + (sx[i0] - sx[i2]) * (at.Y - sy[i2])) / den;
                float w = 1 - u - v;
                // A negative weight puts the cursor outside the triangle; points on an edge still
                // count.
                if (u < 0 || v < 0 || w < 0) continue;
                // Depth is interpolated with the same screen weights, and the smallest z wins.
                float z = u * sz[i0] + v * sz[i1] + w * sz[i2];
                if (z >= bestZ) continue; // o mais perto do olho
                bestZ = z;
                var pa = edModel.Pos(buf, i0); var pb = edModel.Pos(buf, i1); var pc = edModel.Pos(buf, i2);
                // The winning weights applied to the model-space corners give the 3D point on the
                // surface.
                best = new[] { u * pa[0] + v * pb[0] + w * pc[0], u * pa[1] + v * pb[1] + w * pc[1], u * pa[2] + v * pb[2] + w * pc[2] };
            }
        }
        return best;
    }

    // uma pincelada: na primeira passada guarda a caixa de cada peça visível, depois desloca o que ficou dentro do raio
    static bool EdSculptDrag(Point at, bool first)
    {
        // Returns false and changes nothing unless sculpting is on, a model is loaded and edMode
        // is zero.
        if (!edSculpt || edModel == null || edMode != 0) return false;
        var center = EdPickPoint(at);
        if (first)
        {
            // Each stroke starts with fresh maps keyed by buffer index: snapshots for undo, and XZ
            // boxes for culling.
            edStroke = new Dictionary<int, Tuple<int, byte[], List<List<int>>>>();
            edStrokeBox = new Dictionary<int, float[]>();
            for (int b = 0; b < edModel.Buffers.Count; b++)
            {
                if (b >= edParts.Items.Count || !edParts.GetItemChecked(b)) continue;
                var buf = edModel.Buffers[b];
                // Empty buffers get no box, so EdSculptAt never visits them.
                if (buf.Count == 0) continue;
                // The box holds minX, minZ, maxX and maxZ. Sculpting changes only Y, so a box
                // taken once stays valid for the whole stroke.
                var bb = new float[] { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
                for (int i = 0; i < buf.Count; i++)
                {
                    var p = edModel.Pos(buf, i);
                    bb[0] = Math.Min(bb[0], p[0]); bb[1] = Math.Min(bb[1], p[2]);
                    bb[2] = Math.Max(bb[2], p[0]); bb[3] = Math.Max(bb[3], p[2]);
                }
                edStrokeBox[b] = bb;
            }
            // Flatten levels toward the height under the cursor when the stroke starts. If that
            // first pick misses, edFlatY keeps its previous value.
            if (center != null) edFlatY = center[1];
        }
        // Drags whose cursor misses the model change nothing, but they still take part in the
        // refresh timing.
        if (center != null) EdSculptAt(center);
        // Vertices move on every call, but the redraw runs at most once every 40 ms. EdSculptEnd
        // does the final refresh.
        if (edApplyClock.ElapsedMilliseconds >= 40) { edApplyClock.Restart(); EdRefresh(); }
        return true;
    }

    static void EdSculptAt(float[] at)
    {
        // r is a horizontal radius in XZ; the brush acts on a vertical column, whatever the
        // height.
        double r = edSculptRadius, k = edSculptStrength;
        var affected = new List<Tuple<int, int, double>>();
        double weightedSum = 0, totalWeight = 0;
        foreach (var kv in edStrokeBox)
        {
            var bb = kv.Value;
            // Skips any piece whose XZ box does not overlap the square around the brush, before
            // any per-vertex work.
            if (at[0] + r < bb[0] || at[0] - r > bb[2] || at[2] + r < bb[1] || at[2] - r > bb[3]) continue;
            var buf = edModel.Buffers[kv.Key];
            for (int i = 0; i < buf.Count; i++)
            {
                var p = edModel.Pos(buf, i);
                double dx = p[0] - at[0], dz = p[2] - at[2];
                double d2 = dx * dx + dz * dz;
                // Circle test on squared distances avoids a square root for the vertices it
                // rejects.
                if (d2 > r * r) continue;
                // Linear falloff, 1 at the centre and 0 at the rim, reshaped by smoothstep. At
                // half the radius t = 0.5 gives 0.25 × 2 = 0.5; at a quarter of the radius t =
                // 0.75 gives 0.5625 × 1.5 ≈ 0.84.
                double t = 1 - Math.Sqrt(d2) / r;
                t = t * t * (3 - 2 * t); // suave na borda
                affected.Add(Tuple.Create(kv.Key, i, t));
                // Weighted mean height of the vertices under the brush, which Smooth pulls toward.
                weightedSum += p[1] * t; totalWeight += t;
            }
        }
        // Returning here keeps the mean from dividing by an empty total when nothing was inside
        // the brush.
        if (affected.Count == 0) return;
        double mean = weightedSum / totalWeight;
        foreach (var a in affected)
        {
            // A piece is snapshotted just before the stroke first changes it, so undo restores its
            // state from before the stroke. Later dabs reuse that same snapshot.
            if (!edStroke.ContainsKey(a.Item1)) edStroke[a.Item1] = (Tuple<int, byte[], List<List<int>>>)edModel.Snapshot(a.Item1);
            var buf = edModel.Buffers[a.Item1];
            var p = edModel.Pos(buf, a.Item2);
            double y = p[1];
            // Example: with strength 0.1 and t = 0.5, Raise adds 0.05 per dab. Smooth and Flatten
            // close the fraction min(1, 4 × 0.05) = 0.2 of the gap, and the cap at 1 stops them
            // overshooting. Any mode other than U, D or S flattens.
            double strength = k * a.Item3;
            if (edSculptMode == 'U') y += strength;
            else if (edSculptMode == 'D') y -= strength;
            else if (edSculptMode == 'S') y += (mean - y) * Math.Min(1, strength * 4);
            else y += (edFlatY - y) * Math.Min(1, strength * 4);
            edModel.SetPos(buf, a.Item2, p[0], (float)y, p[2]);
            // Marks the buffer for EdRefreshChanged to re-upload.
            edDirtyBufs.Add(a.Item1);
        }
    }

    static void EdSculptEnd()
    {
        // A stroke that changed no vertex adds no undo step.
        if (edStroke != null && edStroke.Count > 0)
        {
            // All pieces touched by the stroke are undone together as one step.
            edUndoStack.Add(edStroke.Values.ToList());
            long total = edUndoStack.Sum(x => EditModel.SnapshotBytes(x));
            // Drops the oldest steps while there are more than 40 or they total over 400 MiB. The
            // newest step is always kept, even if it alone exceeds the limit.
            while (edUndoStack.Count > 1 && (edUndoStack.Count > 40 || total > 400L * 1024 * 1024))
            {
                total -= EditModel.SnapshotBytes(edUndoStack[0]);
                edUndoStack.RemoveAt(0);
            }
            // A new edit makes the redo history invalid.
            edRedoStack.Clear();
            edDirty = true;
        }
        // With both maps cleared, the next stroke must start through EdSculptDrag with first set
        // to true, which creates them again.
        edStroke = null; edStrokeBox = null;
        EdRefresh();
    }

    // um polígono novo, plano ou caixa, no centro do que se vê
    static void EdCreatePrimitive(string kind, float size)
    {
        var buf = EdBuf();
        if (buf == null) { MessageBox.Show(E("Escolha uma peça primeiro.", "Pick a piece first.", "Elige una pieza primero."), form.Text); return; }
        // Placement falls back in order: the surface point at the view centre, then EdCenter, then
        // the centre of the active buffer.
        var c = EdPickPoint(new Point(edView.ClientSize.Width / 2, edView.ClientSize.Height / 2)) ?? EdCenter() ?? EdBufCenter(edActive);
        // A box is lifted by half its size; a plane stays at the found point.
        if (kind == "box") c = new[] { c[0], c[1] + size / 2, c[2] };
        // The undo snapshot is taken before the buffer changes.
        EdPush();
        var made = edModel.AddPrimitive(buf, kind, c, size);
        // Piece mode is swapped for vertex mode, so the new vertices appear as the current
        // selection.
        if (edSelMode == 'P') edSelMode = 'V';
        edSel = new HashSet<int>(made);
        edFaces = edModel.FacesOfVerts(buf, edSel, true);
        EdRefresh();
    }

    // reduz e mostra quantos polígonos sobraram
    static void EdDecimate(float cell)
    {
        var buf = EdBuf();
        if (buf == null) return;
        var targets = EdTargets();
        // With nothing selected, the whole active piece is selected and the targets are read
        // again.
        if (targets.Count == 0) { EdSelectPiece(); targets = EdTargets(); }
        if (targets.Count == 0) return;
        // Every target buffer is saved before any of them is changed.
        EdPushMany(targets.Keys);
        int facesBefore = 0, facesAfter = 0;
        foreach (var pair in targets)
        {
            var b = edModel.Buffers[pair.Key];
            var f = edModel.FacesOfVerts(b, pair.Value, true);
            var r = edModel.Decimate(b, f, cell);
            // Decimate returns the face counts before and after, and these are summed over all
            // pieces.
            facesBefore += r.Item1; facesAfter += r.Item2;
            edDirtyBufs.Add(pair.Key);
        }
        // Merging renumbers vertices and faces, so the old selection indices are cleared.
        edSel.Clear(); edFaces.Clear(); EdRefresh();
        // The face counts replace every line of the info text except the last one, which is kept.
        edInfo.Text = E("Faces: ", "Faces: ", "Caras: ") + facesBefore + " → " + facesAfter + "\n"
            + edInfo.Text.Split('\n').Last();
    }

    // abre a aba do mapa, esculpe, seleciona tudo perto, move, reduz, cria uma caixa e desfaz. Grava tempos em nt-maptest.txt
    static void EdMapSelfTest()
    {
        var log = new System.Text.StringBuilder();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Each log line shows the time since the previous step, because the stopwatch restarts
        // after every entry.
        Action<string> logStep = delegate(string s) { log.AppendLine(sw.ElapsedMilliseconds + " ms  " + s); sw.Restart(); };
        // Switches to tab 3, lets pending window messages run and renders one frame before
        // ClientSize and projection are used below.
        edTabs.SelectedIndex = 3; Application.DoEvents(); edView.Snapshot().Dispose();
        int cx = edView.ClientSize.Width, cy = edView.ClientSize.Height;
        // Picks at the middle of the lower third of the view.
        var hit = EdPickPoint(new Point(cx / 2, cy * 2 / 3));
        logStep("pick " + (hit == null ? "none" : string.Join(",", hit.Select(x => x.ToString("0.00")).ToArray())));
        edSculpt = true; edSculptMode = 'U'; edSculptRadius = 8; edSculptStrength = 1.5;
        EdSculptDrag(new Point(cx / 3, cy * 2 / 3), true);
        // Eleven drags, each cx/30 further right, sweep a third of the view width in a single
        // stroke.
        for (int i = 0; i <= 10; i++) EdSculptDrag(new Point(cx / 3 + i * cx / 30, cy * 2 / 3), false);
        int strokePieces = edStroke == null ? 0 : edStroke.Count;
        EdSculptEnd(); logStep("sculpt stroke: " + strokePieces + " pieces, undo " + edUndoStack.Count);
        edSculpt = false;
        EdSetMode('P'); edPieces.Clear();
        // Uses the first drawn piece that has more than 100 vertices; a is -1 when there is none.
        int a = edModel.Buffers.FindIndex(b => b.Drawn && b.Count > 100);
        edActive = a; edParts.SelectedIndex = a;
        EdSelectNearby(20);
        logStep("nearby: " + edPieces.Count + " pieces");
        // Moves every selected piece up by 3.
        EdTransform(p => new double[] { p[0], p[1] + 3, p[2] });
        logStep("multi move up 3");
        EdSetMode('V'); EdSelectPiece();
        var bf = EdBuf();
        int before = edModel.FaceCount(bf); EdDecimate(1f); logStep("reduce piece " + edActive + ": " + before + " -> " + edModel.FaceCount(bf) + " faces");
        int n0 = EdBuf().Count; EdCreatePrimitive("box", 4); logStep("box: vertices " + n0 + " -> " + EdBuf().Count);
        // The undo should take away the box just added, and the log records the vertex count
        // afterwards.
        EdUndo(); logStep("undo box: vertices " + EdBuf().Count);
        // Shifting right by 20 turns bytes into MiB.
        long mb = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 >> 20;
        logStep("memory " + mb + " MB, undo steps " + edUndoStack.Count);
        // A failed write is ignored; the file goes in the folder of TestShot.
        try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(TestShot), "nt-maptest.txt"), log.ToString()); } catch { }
        EdSetMode('P');
    }

    static void ApplyEditorText()
    {
        // Does nothing until the editor view exists, since the closures refer to editor controls.
        if (edView == null) return;
        foreach (var f in edTextUpdates) f();
        if (openEditor != null) openEditor.Text = E("Editar modelo...", "Edit model...", "Editar modelo...");
        if (edPage != null) edPage.Text = E("Editor 3D", "3D Editor", "Editor 3D");
        EdStatus();
    }

    static void OpenEditor()
    {
        var p = modelList.SelectedItem as PackInfo;
        if (p == null || curModel == null)
        {
            MessageBox.Show(T("mdlhint"), form.Text);
            return;
        }
        // Map packs open only while MapEditing is on.
        if (IsMap(p) && !MapEditing) return;
        // With unsaved changes, choosing Cancel keeps the current model untouched.
        if (edDirty && edPack != null && MessageBox.Show(E("Descartar as mudanças em " + edPack.Name + "?",
            "Discard the changes to " + edPack.Name + "?", "¿Descartar los cambios en " + edPack.Name + "?"),
            form.Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        try
        {
            form.Cursor = Cursors.WaitCursor;
            edModel = EditModel.Load(p.Name, p.Cpk.Read(p.V), p.Cpk.Read(p.P));
            edPack = p;
            // A new model makes every selection index and every undo snapshot meaningless, so all
            // of them are cleared.
            edSel.Clear(); edFaces.Clear(); edUndoStack.Clear(); edRedoStack.Clear();
            edDirty = false; edMode = '\0';
            // The page is shown before its piece list is filled: Mono's list box fails to paint
            // a list filled while its page was never shown.
            tabs.SelectedTab = edPage;
            // edLoading marks the list changes as made by code, so the tick handlers do not sync
            // them back.
            edLoading = true;
            edParts.BeginUpdate(); edParts.Items.Clear();
            // Each row starts ticked when its buffer is drawn.
            foreach (var b in edModel.Buffers) edParts.Items.Add(EdLabel(b), b.Drawn);
            edParts.EndUpdate();
            // The first drawn buffer becomes active; the result is -1 when none is drawn.
            edActive = edModel.Buffers.FindIndex(b => b.Drawn);
            if (edActive >= 0) edParts.SelectedIndex = edActive;
            edLoading = false;
            edView.Fly = IsMap(p);
            if (edPlayBtn != null) edPlayBtn.Visible = !IsMap(p) && EdIsCharacter(p);
            // With the cache gone, EdRefreshChanged falls back to a full rebuild until EdRefresh
            // fills the cache again.
            edImgCache = null;
            edPieces.Clear();
            EdRefresh(false);
            EdSetMode(IsMap(p) ? 'P' : 'V');
            edView.Focus();
        }
        catch (Exception ex) { MessageBox.Show(T("err", ex.Message), form.Text); }
        // Runs after both success and failure, because the catch above handles the error.
        form.Cursor = Cursors.Default;
    }

    static bool EdIsCharacter(PackInfo p)
    {
        return p != null && p.Dir.Equals("CHARA", StringComparison.OrdinalIgnoreCase);
    }

    static string EdLabel(EditModel.VBuf b)
    {
        // Example: buffer index 0 with texture "rock", 120 vertices and 180 triangle indices gives
        // "1. rock  120v 60f".
        return (b.Index + 1) + ". " + (b.Tex ?? (b.Drawn ? E("(sem textura)", "(no texture)", "(sin textura)") : E("(sombra)", "(shadow)", "(sombra)")))
            + "  " + b.Count + "v " + edModel.Tris(b).Count / 3 + "f";
    }

    static Dictionary<string, MdlFile.Img> EdImages()
    {
        var imgs = new Dictionary<string, MdlFile.Img>(StringComparer.OrdinalIgnoreCase);
        // Solid mode draws without textures, so it returns an empty map.
        if (edSolid) return imgs;
        // Library images are added first. When the edited pack is the one on show, its own
        // textures replace entries with the same name, ignoring case.
        foreach (var k in curLib) imgs[k.Key] = k.Value;
        if (curModelTex != null && current == edPack)
            foreach (var t in curModelTex.Textures)
                if (t.Supported) { var o = OwnImg(t); if (o != null) imgs[t.Name] = o; }
        return imgs;
    }

    /// <summary>
    /// The overload without arguments is the incremental path, not a full rebuild.
    /// </summary>
    static void EdRefresh() { EdRefreshChanged(); }

    static void EdRefresh(bool keepCamera)
    {
        if (edModel == null) return;
        edImgCache = EdImages();
        var parts = new List<MdlFile.MeshPart>();
        var norm = new List<int>();
        for (int b = 0; b < edModel.Buffers.Count; b++) { parts.Add(edModel.Part(edModel.Buffers[b])); norm.Add(b); }
        edView.SetScene(parts, edImgCache, keepCamera, norm, keepCamera);
        // A full rebuild uploaded every buffer, so pending dirty marks are cleared.
        edDirtyBufs.Clear();
        EdSyncVisibility();
        EdLabels();
        EdPoints();
    }

    // atualiza só os buffers marcados em edDirtyBufs e o ativo, sem recarregar o resto
    static void EdRefreshChanged()
    {
        if (edModel == null) return;
        // Without an image cache no full scene has been built yet, so a full rebuild runs and
        // keeps the camera.
        if (edImgCache == null) { EdRefresh(true); return; }
        // The active buffer is always re-uploaded, so selection edits on it show even if it was
        // not marked.
        if (edActive >= 0) edDirtyBufs.Add(edActive);
        foreach (int i in edDirtyBufs)
            if (i >= 0 && i < edModel.Buffers.Count)
                edView.ReplacePart(i, edModel.Part(edModel.Buffers[i]), edImgCache);
        edDirtyBufs.Clear();
        EdLabels();
        EdPoints();
    }

    // só as linhas que mudaram, a lista não pisca
    static void EdLabels()
    {
        edParts.BeginUpdate();
        // Bounded by both counts, so a list shorter than the buffer list is never overrun.
        for (int i = 0; i < edModel.Buffers.Count && i < edParts.Items.Count; i++)
        {
            string l = EdLabel(edModel.Buffers[i]);
            // Only changed rows are replaced, so the list does not flicker. Mono drops a replaced
            // row's tick (Windows keeps it): it is set back under edLoading, so nothing syncs.
            if ((string)edParts.Items[i] != l) { bool on = edParts.GetItemChecked(i); edLoading = true; edParts.Items[i] = l; edParts.SetItemChecked(i, on); edLoading = false; }
        }
        edParts.EndUpdate();
    }

    static void EdSyncVisibility()
    {
        if (edModel == null) return;
        for (int i = 0; i < edModel.Buffers.Count; i++)
            edView.SetHidden(i, i >= edParts.Items.Count || !edParts.GetItemChecked(i));
    }

    static EditModel.VBuf EdBuf()
    {
        // Null when no model is loaded or edActive is out of range; callers treat that as having
        // no piece.
        return edModel == null || edActive < 0 || edActive >= edModel.Buffers.Count ? null : edModel.Buffers[edActive];
    }

    static HashSet<int> EdVerts()
    {
        var b = EdBuf();
        if (b == null) return new HashSet<int>();
        // Indices beyond the current face or vertex count are dropped, which guards against
        // indices left over after a buffer shrinks.
        if (edSelMode == 'F') return edModel.VertsOfFaces(b, edFaces.Where(f => f < edModel.FaceCount(b)));
        return new HashSet<int>(edSel.Where(v => v < b.Count));
    }

    // polígonos da seleção, seja pelo vértice ou pelo polígono marcado
    static HashSet<int> EdFaceSet()
    {
        var b = EdBuf();
        if (b == null) return new HashSet<int>();
        if (edSelMode == 'F') return new HashSet<int>(edFaces.Where(f => f < edModel.FaceCount(b)));
        return edModel.FacesOfVerts(b, EdVerts(), true);
    }

    static void EdPoints()
    {
        var b = EdBuf();
        if (b == null || edView == null)
        {
            // With no active piece, every overlay is cleared so nothing stale stays on screen.
            if (edView != null) { edView.Points = edView.SelPoints = edView.SelTris = null; edView.Invalidate(); }
            EdStatus();
            return;
        }
        // Loose vertex points show only when enabled and not in face mode.
        if (edShowVerts && edSelMode != 'F')
        {
            var all = new float[b.Count * 3];
            for (int i = 0; i < b.Count; i++)
            {
                var p = edModel.Pos(b, i);
                all[i * 3] = p[0]; all[i * 3 + 1] = p[1]; all[i * 3 + 2] = p[2];
            }
            edView.Points = all;
        }
        else edView.Points = null;
        var sel = new List<float>();
        // Selected vertex markers are drawn outside face mode only.
        if (edSelMode != 'F') foreach (var v in edSel) if (v < b.Count) sel.AddRange(edModel.Pos(b, v));
        edView.SelPoints = sel.ToArray();
        var tri = new List<float>();
        var ts = edModel.Tris(b);
        // Each selected face adds its three corner positions, nine floats per face, taken from the
        // triangle index list.
        foreach (var f in EdFaceSet())
            for (int k = 0; k < 3; k++) tri.AddRange(edModel.Pos(b, ts[f * 3 + k]));
        EdPiecesTris(tri);
        edView.SelTris = tri.ToArray();
        edView.Invalidate();
        EdStatus();
    }
}
