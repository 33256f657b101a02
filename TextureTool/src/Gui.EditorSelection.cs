/*
 * Handles selection and editing in the 3D model editor. It keeps the status text in step with the
 * current mode, picks pieces, faces or vertices from clicks and rectangles, grows, inverts or
 * clears selections, and runs duplicate, delete, mirror, face-creation and numeric-transform
 * edits. Selection lives in shared static fields: edSel holds vertex indices and edFaces holds
 * face indices of the active buffer edActive, while edPieces holds buffer indices in piece mode.
 * edSelMode ('P', 'F' or vertex level) decides which of these sets counts. Edits snapshot with
 * EdPush or EdPushMany, change the buffers, mark them dirty, prune the selection and then call
 * EdRefresh. Undo and redo move snapshots between the two stacks in the same way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal static partial class Gui
{
    /// <summary>
    /// Rebuilds the two-line status label. The first line names the open model, with " *" when
    /// unsaved, then the selection level, the selected count and any transform in progress. The
    /// second line lists the keys that apply right now. Nothing is built while the label does not
    /// exist yet.
    /// </summary>
    static void EdStatus()
    {
        if (edInfo == null) return;
        // edMode 'G', 'S' or 'R' means an interactive transform is running. Any other value leaves
        // mode null, which later picks the idle key help.
        string mode = edMode == 'G' ? E("MOVER", "MOVE", "MOVER") : edMode == 'S' ? E("ESCALAR", "SCALE", "ESCALAR") :
            edMode == 'R' ? E("GIRAR", "ROTATE", "GIRAR") : null;
        // edAxis 0..2 indexes "XYZ", so edAxis 1 gives " (Y)". A negative value means no axis lock
        // and adds nothing.
        string axis = edAxis < 0 ? "" : " (" + "XYZ"[edAxis] + ")";
        string seln = edSelMode == 'P' ? E("peças", "pieces", "piezas") : edSelMode == 'F' ? E("faces", "faces", "caras") : E("vértices", "vertices", "vértices");
        // Face level counts edFaces. The other levels count edSel, so in piece mode this is the
        // number of vertices in the active buffer.
        int selc = edSelMode == 'F' ? edFaces.Count : edSel.Count;
        string line = edModel == null ? E("Abra um modelo na aba Modelos 3D e clique em \"Editar modelo...\".",
                "Open a model in the 3D Models tab and click \"Edit model...\".", "Abre un modelo en la pestaña Modelos 3D y pulsa \"Editar modelo...\".")
            : edPack.Key + (edDirty ? " *" : "") + "  —  " + E("modo: ", "mode: ", "modo: ") + seln +
              "  —  " + E("selecionados: ", "selected: ", "seleccionados: ") + selc +
              (mode != null ? "  —  " + mode + axis : "");
        // In piece mode this appends either how many pieces are picked or the label of the single
        // active buffer.
        if (edModel != null && edSelMode == 'P' && EdBuf() != null)
            line += "  —  " + (edPieces.Count > 1 ? edPieces.Count + E(" peças", " pieces", " piezas") : EdLabel(EdBuf()));
        // The fly-camera help is shown only when idle. While a transform runs, the confirm/cancel
        // help is shown even in fly mode.
        if (edModel != null && mode == null && edView.Fly)
            edInfo.Text = line + "\n" + E("T: selecionar objeto (clique nele) | G mover | R girar | B escalar | Delete apagar | Shift+D duplicar | Ctrl+A tudo | Ctrl+Z/Y | WASD/Q/E + arrastar: câmera",
                "T: select object (click it) | G move | R rotate | B scale | Delete | Shift+D duplicate | Ctrl+A all | Ctrl+Z/Y | WASD/Q/E + drag: camera",
                "T: seleccionar objeto (clic en él) | G mover | R girar | B escalar | Supr borrar | Shift+D duplicar | Ctrl+A todo | Ctrl+Z/Y | WASD/Q/E + arrastrar: cámara");
        else
            edInfo.Text = line + "\n" + (mode != null ? E("mouse: ajustar | X/Y/Z: um eixo | clique ou Enter: confirmar | Esc: cancelar",
                "mouse: adjust | X/Y/Z: one axis | click or Enter: confirm | Esc: cancel", "ratón: ajustar | X/Y/Z: un eje | clic o Intro: confirmar | Esc: cancelar") :
                E("clique: selecionar (Shift soma) | Ctrl+arrastar: retângulo | G mover | S escalar | R girar | Delete apagar | Shift+D duplicar | F face | A tudo | Ctrl+Z/Y | arrastar: câmera",
                "click: select (Shift adds) | Ctrl+drag: rectangle | G move | S scale | R rotate | Delete | Shift+D duplicate | F face | A all | Ctrl+Z/Y | drag: camera",
                "clic: seleccionar (Shift suma) | Ctrl+arrastrar: rectángulo | G mover | S escalar | R girar | Supr borrar | Shift+D duplicar | F cara | A todo | Ctrl+Z/Y | arrastrar: cámara"));
    }

    /// <summary>
    /// Toggles piece level on and off. Leaving it returns to the level remembered in
    /// edModeBeforeObj, or to vertex level if that was also 'P', so the toggle can always get out
    /// of piece mode.
    /// </summary>
    static void EdToggleObjectSelect()
    {
        if (edSelMode == 'P') EdSetMode(edModeBeforeObj == 'P' ? 'V' : edModeBeforeObj);
        else { edModeBeforeObj = edSelMode; EdSetMode('P'); }
    }

    // Change selection level. Objects select whole pieces rather than
    // vertices or faces.
    static void EdSetMode(char m)
    {
        // The object button is highlighted exactly when piece level is on. A missing button is
        // skipped.
        if (edObjBtn != null)
        {
            edObjBtn.BackColor = m == 'P' ? Color.FromArgb(40, 110, 200) : SystemColors.Control;
            edObjBtn.ForeColor = m == 'P' ? Color.White : SystemColors.ControlText;
        }
        var b = EdBuf();
        // This runs while edSelMode still holds the old level. Entering face level fills edFaces
        // from EdFaceSet, and leaving face level refills edSel from EdVerts, so switching levels
        // keeps the same geometry selected.
        if (b != null && m != edSelMode)
        {
            if (m == 'F') edFaces = EdFaceSet();
            else if (edSelMode == 'F') edSel = EdVerts();
        }
        edSelMode = m;
        // Piece level always selects the whole active buffer.
        if (m == 'P') EdSelectPiece();
        EdPoints();
    }

    // Select the whole of the active model buffer.
    static void EdSelectPiece()
    {
        var b = EdBuf();
        if (b == null) return;
        // Both sets cover the full index ranges. For example, a buffer with 300 vertices and 100
        // faces gives edSel 0..299 and edFaces 0..99.
        edSel = new HashSet<int>(Enumerable.Range(0, b.Count));
        edFaces = new HashSet<int>(Enumerable.Range(0, edModel.FaceCount(b)));
    }

    // Pick the triangle of any ticked model buffer under the cursor; the
    // nearest face wins.
    static Tuple<int, int> EdPickFace(Point at, bool activeOnly)
    {
        // The result is (buffer index, triangle index), or null when no eligible triangle lies
        // under the point.
        Tuple<int, int> best = null;
        float bz = float.MaxValue;
        for (int p = 0; p < edModel.Buffers.Count; p++)
        {
            if (activeOnly && p != edActive) continue;
            // Unticked buffers in the parts list, and indices the list doesn't cover, can never be
            // picked.
            if (p >= edParts.Items.Count || !edParts.GetItemChecked(p)) continue;
            EditModel.VBuf b = edModel.Buffers[p];
            List<int> idx = edModel.Tris(b);
            // Each vertex is projected once per buffer, and triangles reuse the results. When
            // Project fails, ok[v] is false and every triangle using that vertex is skipped.
            float[] sx = new float[b.Count], sy = new float[b.Count], sz = new float[b.Count];
            bool[] ok = new bool[b.Count];
            for (int v = 0; v < b.Count; v++)
            {
                float[] ps = edModel.Pos(b, v);
                ok[v] = edView.Project(ps[0], ps[1], ps[2], out sx[v], out sy[v], out sz[v]);
            }
            // The condition t*3+2 < idx.Count stops before a trailing incomplete triple.
            for (int t = 0; t * 3 + 2 < idx.Count; t++)
            {
                int i1 = idx[t * 3], i2 = idx[t * 3 + 1], i3 = idx[t * 3 + 2];
                if (!ok[i1] || !ok[i2] || !ok[i3]) continue;
                // Each d is a 2D edge-side test, and the point is inside when no two signs differ.
                // Zeros are allowed, so a point on an edge counts as inside. Example: for triangle
                // (0,0),(10,0),(0,10) and point (2,2), d1=20, d2=60 and d3=20, so it is inside.
                // For point (20,20), d1=200 and d2=-300, so it is outside.
                float d1 = (at.X - sx[i2]) * (sy[i1] - sy[i2]) - (sx[i1] - sx[i2]) * (at.Y - sy[i2]);
                float d2 = (at.X - sx[i3]) * (sy[i2] - sy[i3]) - (sx[i2] - sx[i3]) * (at.Y - sy[i3]);
                float d3 = (at.X - sx[i1]) * (sy[i3] - sy[i1]) - (sx[i3] - sx[i1]) * (at.Y - sy[i1]);
                bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
                if (neg && pos) continue; // outside this triangle
                // The triangle's depth is the mean of its three projected z values, and the
                // smallest mean across all buffers wins.
                float dz = (sz[i1] + sz[i2] + sz[i3]) / 3f;
                if (dz < bz) { bz = dz; best = Tuple.Create(p, t); }
            }
        }
        return best;
    }

    // Click selects a piece, a face or a vertex depending on the mode;
    // Shift adds to the selection or takes a selected item out of it.
    static void EdClick(Point at)
    {
        // While a transform runs, a click confirms it instead of selecting.
        if (edMode != 0) { EdConfirm(); return; }
        if (edModel == null) return;
        // Shift is read from the global modifier state at the moment of the click.
        bool add = (Control.ModifierKeys & Keys.Shift) != 0;
        if (edSelMode == 'P')
        {
            Tuple<int, int> h = EdPickFace(at, false);
            // A click on empty space clears pieces, vertices and faces, unless Shift is held.
            if (h == null)
            {
                if (!add)
                {
                    edPieces.Clear(); edSel.Clear(); edFaces.Clear(); EdPoints();
                }
                return;
            }
            if (!add) edPieces.Clear();
            // A Shift-click on a piece that is already picked removes it, but only while another
            // piece stays picked. If the removed piece was active, the first remaining entry of
            // edPieces becomes active.
            if (add && edPieces.Contains(h.Item1) && edPieces.Count > 1)
            {
                edPieces.Remove(h.Item1);
                if (h.Item1 == edActive) { edActive = edPieces.First(); edParts.SelectedIndex = edActive; }
            }
            else
            {
                // In a Shift-built group, the previously active buffer is added first, so it stays
                // part of the group even if edPieces did not hold it.
                if (add && edActive >= 0) edPieces.Add(edActive);
                edPieces.Add(h.Item1);
                edActive = h.Item1; edParts.SelectedIndex = edActive;
            }
            // The newly active buffer then has all its vertices and faces selected.
            EdSelectPiece(); EdPoints();
        }
        else if (edSelMode == 'F')
        {
            // At face level, only triangles of the active buffer can be hit.
            Tuple<int, int> h = EdPickFace(at, true);
            if (!add) edFaces.Clear();
            if (h != null)
            {
                var ring = EdRing(EdBuf(), null, h.Item2);
                // Whether to add or remove is decided by the hit face alone, and that choice is
                // then applied to the whole brush ring.
                bool rem = add && edFaces.Contains(h.Item2);
                foreach (int f in ring) { if (rem) edFaces.Remove(f); else edFaces.Add(f); }
            }
            EdPoints();
        }
        else
        {
            var b = EdBuf();
            if (b == null) return;
            int best = -1;
            // The pick radius is 12 pixels; r2 starts at 144, the squared limit.
            float r2 = 12 * 12, bz = float.MaxValue;
            for (int i = 0; i < b.Count; i++)
            {
                var p = edModel.Pos(b, i);
                float sx, sy, z;
                if (!edView.Project(p[0], p[1], p[2], out sx, out sy, out z)) continue;
                float d = (sx - at.X) * (sx - at.X) + (sy - at.Y) * (sy - at.Y);
                if (d > 12 * 12) continue;
                // A candidate replaces the best one when it is more than 9 squared pixels closer
                // on screen. When both are within 9 of each other, the smaller depth wins.
                // Example: best d=20, z=5. A new vertex with d=25, z=3 wins on depth, and one with
                // d=10 wins on distance.
                if (best < 0 || d < r2 - 9 || (Math.Abs(d - r2) <= 9 && z < bz))
                {
                    r2 = d; bz = z; best = i;
                }
            }
            if (!add) edSel.Clear();
            if (best >= 0)
            {
                // The ring starts from the hit vertex, so coincident copies and brush growth come
                // along.
                var ring = EdRing(b, best, -1);
                bool rem = add && edSel.Contains(best);
                foreach (int v in ring) { if (rem) edSel.Remove(v); else edSel.Add(v); }
            }
            EdPoints();
        }
    }

    // Neighbours grown `edBrush` times: the same-place vertices of the hit,
    // or, for a face hit, the faces of those vertices.
    static HashSet<int> EdRing(EditModel.VBuf b, int? vertex, int face)
    {
        // With no buffer the result is an empty set.
        if (b == null) return new HashSet<int>();
        if (vertex != null)
        {
            HashSet<int> sel = edModel.SamePlace(b, new HashSet<int> { vertex.Value });
            // A brush of 1 or less keeps only the coincident vertices of the hit. Each extra step
            // calls Grow once, so edBrush 3 grows twice.
            for (int r = 1; r < edBrush; r++) sel = edModel.Grow(b, sel);
            return sel;
        }
        HashSet<int> faces = new HashSet<int> { face };
        for (int r = 1; r < edBrush; r++)
            faces = edModel.FacesOfVerts(b, edModel.SamePlace(b, edModel.VertsOfFaces(b, faces)), false);
        return faces;
    }

    /// <summary>
    /// Rectangle selection in screen space over the active buffer. Vertices that fail to project
    /// never count, and projected coordinates are truncated to int before the containment test.
    /// </summary>
    static void EdBox(Rectangle r, bool add)
    {
        var b = EdBuf();
        if (b == null) return;
        var inside = new HashSet<int>();
        for (int i = 0; i < b.Count; i++)
        {
            var p = edModel.Pos(b, i);
            float sx, sy, z;
            if (edView.Project(p[0], p[1], p[2], out sx, out sy, out z) && r.Contains((int)sx, (int)sy))
                inside.Add(i);
        }
        if (edSelMode == 'F')
        {
            if (!add) edFaces.Clear();
            // At face level the enclosed vertices are turned into faces through FacesOfVerts with
            // its flag set to true.
            foreach (int f in edModel.FacesOfVerts(b, inside, true)) edFaces.Add(f);
        }
        else
        {
            if (!add) edSel.Clear();
            foreach (int v in inside) edSel.Add(v);
        }
        EdPoints();
    }

    // "Select all" toggles: where something is selected it deselects,
    // otherwise it selects.
    static void EdSelectAll(bool all)
    {
        var b = EdBuf();
        if (b == null) return;
        // The old selection is measured before the sets are cleared. With all=false, 5 selected
        // vertices end up empty, while an empty selection becomes the full buffer. all=true always
        // selects everything.
        bool some = edSelMode == 'F' ? edFaces.Count > 0 : edSel.Count > 0;
        edSel.Clear(); edFaces.Clear();
        if (all || !some) EdSelectPiece();
        // EdSelectPiece fills both sets, so only the set for the current level is kept. Piece
        // level keeps both.
        if (edSelMode == 'F') edSel.Clear(); else if (edSelMode == 'V') edFaces.Clear();
        EdPoints();
    }

    // Everything not currently selected, at the active level.
    static void EdInvert()
    {
        var b = EdBuf();
        if (b == null) return;
        if (edSelMode == 'F')
            edFaces = new HashSet<int>(Enumerable.Range(0, edModel.FaceCount(b)).Where(f => !edFaces.Contains(f)));
        else
            edSel = new HashSet<int>(Enumerable.Range(0, b.Count).Where(v => !edSel.Contains(v)));
        EdPoints();
    }

    // Grow the selection along the mesh (op 1), or extend it to everything
    // linked to it.
    static void EdSelOp(int op)
    {
        var b = EdBuf();
        if (b == null) return;
        // The work is done on vertices even at face level, and the result is converted back to
        // faces. Any op other than 1 uses Linked. An empty selection does nothing.
        var sel = EdVerts();
        if (sel.Count == 0) return;
        var grown = op == 1 ? edModel.Grow(b, sel) : edModel.Linked(b, sel);
        if (edSelMode == 'F') edFaces = edModel.FacesOfVerts(b, grown, true);
        else edSel = grown;
        EdPoints();
    }

    /// <summary>
    /// Returns the per-vertex average position over every target buffer, summed in double, or null
    /// when nothing is targeted. Vertices at x=0 and x=4 give x=2.
    /// </summary>
    static float[] EdCenter()
    {
        var targets = EdTargets();
        if (targets.Count == 0) return null;
        double[] sum = new double[3]; long n = 0;
        foreach (var kv in targets)
        {
            EditModel.VBuf b = edModel.Buffers[kv.Key];
            foreach (int v in kv.Value)
            {
                float[] p = edModel.Pos(b, v);
                sum[0] += p[0]; sum[1] += p[1]; sum[2] += p[2]; n++;
            }
        }
        // n can still be 0 when every target set is empty.
        if (n == 0) return null;
        return new[] { (float)(sum[0] / n), (float)(sum[1] / n), (float)(sum[2] / n) };
    }

    // The active pivot, as a point: world origin, or the centre of the
    // selection when centred on itself.
    static float[] EdPivotPoint()
    {
        // "world" gives the origin. Any other setting uses the selection centre, falling back to
        // the origin when nothing is targeted.
        return edPivot == "world" ? new float[] { 0, 0, 0 } : (EdCenter() ?? new float[] { 0, 0, 0 });
    }

    // Fit the camera to the selection, or to the whole object when there's
    // nothing selected.
    static void EdFrameSel()
    {
        var b = EdBuf();
        var sel = EdVerts();
        if (b == null) return;
        // With nothing selected, the whole active buffer is framed. The min/max seeds let the
        // first vertex set both bounds.
        if (sel.Count == 0) sel = new HashSet<int>(Enumerable.Range(0, b.Count));
        float[] mn = { float.MaxValue, float.MaxValue, float.MaxValue },
                mx = { float.MinValue, float.MinValue, float.MinValue };
        foreach (int v in sel)
        {
            float[] p = edModel.Pos(b, v);
            for (int i = 0; i < 3; i++) { mn[i] = Math.Min(mn[i], p[i]); mx[i] = Math.Max(mx[i], p[i]); }
        }
        edView.Frame(mn, mx);
    }

    // A snapshot of the active buffer only -- or, for a multi-piece
    // selection, of every piece it touches, so undo restores all of them.
    static void EdPush()
    {
        // Keep at most 40 snapshots and about 400 MB; the oldest are dropped.
        edUndoStack.Add(edActive >= 0 ? edModel.Snapshot(edActive) : edModel.Snapshot());
        // The total size is recomputed over every snapshot on each push. The trimming loop removes
        // from index 0 and keeps at least one entry, so the snapshot just added is never dropped.
        long bytes = edUndoStack.Sum(s => EditModel.SnapshotBytes(s));
        while (edUndoStack.Count > 1 && (edUndoStack.Count > 40 || bytes > 400L * 1024 * 1024))
        {
            bytes -= EditModel.SnapshotBytes(edUndoStack[0]);
            edUndoStack.RemoveAt(0);
        }
        // A new edit makes the redo history invalid.
        edRedoStack.Clear();
        // edDirty drives the " *" mark in the status line.
        edDirty = true;
    }
    /// <summary>
    /// Snapshots several buffers as one undo step, using the same trimming limits as EdPush. With
    /// one buffer or none it falls back to EdPush.
    /// </summary>
    static void EdPushMany(IEnumerable<int> buffers)
    {
        var list = buffers.ToList();
        if (list.Count <= 1) { EdPush(); return; }
        edUndoStack.Add(edModel.Snapshot(list));
        long bytes = edUndoStack.Sum(s => EditModel.SnapshotBytes(s));
        while (edUndoStack.Count > 1 && (edUndoStack.Count > 40 || bytes > 400L * 1024 * 1024))
        {
            bytes -= EditModel.SnapshotBytes(edUndoStack[0]);
            edUndoStack.RemoveAt(0);
        }
        edRedoStack.Clear();
        edDirty = true;
    }

    /// <summary>
    /// Captures the current state of exactly the buffers another snapshot covers, so undo and redo
    /// swap like for like. When the snapshot covers no list of buffers, the whole model is
    /// captured.
    /// </summary>
    static object EdSnapshotLike(object other)
    {
        var ids = EditModel.SnapshotBuffers(other);
        if (ids != null) return ids.Count == 1 ? edModel.Snapshot(ids[0]) : edModel.Snapshot(ids);
        return edModel.Snapshot();
    }

    // Mark the buffers a snapshot covers as needing a save.
    static void EdMarkDirty(object snap)
    {
        var ids = EditModel.SnapshotBuffers(snap);
        // A snapshot without a buffer list marks every buffer.
        if (ids != null) foreach (int i in ids) edDirtyBufs.Add(i);
        else for (int i = 0; i < edModel.Buffers.Count; i++) edDirtyBufs.Add(i);
    }

    // The buffers an edit applies to, each with the vertices that move: the
    // whole of every piece when several are selected (so all of them move
    // together), otherwise the active one and its selection.
    static Dictionary<int, HashSet<int>> EdTargets()
    {
        var t = new Dictionary<int, HashSet<int>>();
        if (edModel == null) return t;
        // Several pieces are only targeted at piece level. Out-of-range indices are skipped, and
        // each piece moves whole.
        if (edSelMode == 'P' && edPieces.Count > 1)
        {
            foreach (int p in edPieces)
            {
                if (p >= 0 && p < edModel.Buffers.Count)
                    t[p] = new HashSet<int>(Enumerable.Range(0, edModel.Buffers[p].Count));
            }
            return t;
        }
        var b = EdBuf();
        if (b == null) return t;
        var sel = EdVerts();
        // An empty selection yields an empty dictionary, which callers treat as nothing to do.
        if (sel.Count > 0) t[edActive] = sel;
        return t;
    }

    // The bounding-box centre of one buffer.
    static float[] EdBufCenter(int i)
    {
        EditModel.VBuf b = edModel.Buffers[i];
        var mid = new float[3];
        // An empty buffer returns the origin.
        if (b.Count == 0) return mid;
        float[] mn = { float.MaxValue, float.MaxValue, float.MaxValue },
                mx = { float.MinValue, float.MinValue, float.MinValue };
        for (int v = 0; v < b.Count; v++)
        {
            float[] p = edModel.Pos(b, v);
            for (int j = 0; j < 3; j++) { mn[j] = Math.Min(mn[j], p[j]); mx[j] = Math.Max(mx[j], p[j]); }
        }
        // For example, an x range of -2..6 gives a centre of 2.
        for (int j = 0; j < 3; j++) mid[j] = (mn[j] + mx[j]) / 2f;
        return mid;
    }

    // Add to the selection every ticked buffer whose centre is within
    // `radius` of the active one, measured straight-line.
    static void EdSelectNearby(double radius)
    {
        if (edModel == null || edActive < 0) return;
        float[] c = EdBufCenter(edActive);
        // Piece level is set directly rather than through EdSetMode.
        if (edSelMode != 'P') edSelMode = 'P';
        // The active buffer is always included, even when it is unticked.
        edPieces.Add(edActive);
        for (int i = 0; i < edModel.Buffers.Count; i++)
        {
            if (i >= edParts.Items.Count || !edParts.GetItemChecked(i)) continue;
            float[] d = EdBufCenter(i);
            double dx = d[0] - c[0], dy = d[1] - c[1], dz = d[2] - c[2];
            // Squared distances are compared, so radius 2 means a squared distance of 4 or less.
            // The active buffer passes at distance 0.
            if (dx * dx + dy * dy + dz * dz <= radius * radius) edPieces.Add(i);
        }
        EdSelectPiece();
        EdPoints();
    }

    // Triangles of every selected buffer except the active one, which is
    // drawn from its own indices.
    static void EdPiecesTris(List<float> tris)
    {
        // This only applies at piece level with two or more pieces.
        if (edSelMode != 'P' || edPieces.Count <= 1) return;
        foreach (int p in edPieces)
        {
            if (p == edActive || p >= edModel.Buffers.Count) continue;
            EditModel.VBuf b = edModel.Buffers[p];
            var idx = edModel.Tris(b);
            // Each triangle's three corner positions are appended in index order, and any
            // incomplete trailing triple is skipped.
            for (int t = 0; t + 2 < idx.Count; t += 3)
                for (int c = 0; c < 3; c++)
                    tris.AddRange(edModel.Pos(b, idx[t + c]));
        }
    }

    static void EdAfterTopology()
    {
        var b = EdBuf();
        if (b == null) return;
        // Drops indices past the new ends, so after an undo or deletion the selection never points
        // outside the active buffer.
        edSel.RemoveWhere(v => v >= b.Count);
        edFaces.RemoveWhere(f => f >= edModel.FaceCount(b));
    }

    static void EdUndo()
    {
        if (edModel == null || edUndoStack.Count == 0) return;
        object snap = edUndoStack[edUndoStack.Count - 1];
        // The current state of the same buffers is saved to redo before Restore overwrites them.
        edRedoStack.Add(EdSnapshotLike(snap));
        edModel.Restore(snap);
        EdMarkDirty(snap);
        edUndoStack.RemoveAt(edUndoStack.Count - 1);
        EdAfterTopology(); EdRefresh();
    }
    static void EdRedo()
    {
        if (edModel == null || edRedoStack.Count == 0) return;
        object snap = edRedoStack[edRedoStack.Count - 1];
        // Unlike EdPush, this refills the undo stack without clearing redo.
        edUndoStack.Add(EdSnapshotLike(snap));
        edModel.Restore(snap);
        EdMarkDirty(snap);
        edRedoStack.RemoveAt(edRedoStack.Count - 1);
        EdAfterTopology(); EdRefresh();
    }
    // `topology` marks operations that can change how many vertices a buffer
    // holds, which drops both kinds of selection over it afterwards.
    static void EdMesh(Action<EditModel.VBuf> op, bool topology)
    {
        var b = EdBuf();
        if (b == null) return;
        // Edits need a non-empty selection; otherwise a message box titled with the form text is
        // shown.
        if (EdVerts().Count == 0) { MessageBox.Show(E("Selecione algo primeiro.", "Select something first.", "Selecciona algo primero."), form.Text); return; }
        // The snapshot comes before op, so undo returns to the state before the operation.
        EdPush();
        op(b);
        if (topology) { edSel.Clear(); edFaces.Clear(); }
        EdAfterTopology(); EdRefresh();
    }

    // Shift+D: duplicate what is selected and carry the duplicate with the mouse.
    static void EdDuplicate()
    {
        // With several pieces, every piece is duplicated whole as one undo step. The copies then
        // become the starting positions of a move: the active buffer's go in edStart and the
        // others in edStartOthers. The move is begun by hand in 'G' mode with no axis and zero
        // offset.
        if (edSelMode == 'P' && edPieces.Count > 1)
        {
            var jobs = EdTargets();
            EdPushMany(jobs.Keys);
            var made = new Dictionary<int, HashSet<int>>();
            foreach (var kv in jobs)
            {
                made[kv.Key] = new HashSet<int>(edModel.Duplicate(edModel.Buffers[kv.Key], kv.Value));
                edDirtyBufs.Add(kv.Key);
            }
            EdRefresh();
            edMode = 'G'; edAxis = -1; edDx = edDy = 0;
            edStart = new Dictionary<int, float[]>();
            edStartOthers = new Dictionary<int, Dictionary<int, float[]>>();
            foreach (var kv in made)
            {
                var bb = edModel.Buffers[kv.Key];
                var start = kv.Value.ToDictionary(v => v, v => edModel.Pos(bb, v));
                if (kv.Key == edActive) edStart = start; else edStartOthers[kv.Key] = start;
            }
            // The pivot is fixed once here for the whole move.
            edPivotAt = EdPivotPoint();
            EdStatus();
            return;
        }
        var b = EdBuf();
        var sel = EdVerts();
        if (b == null || sel.Count == 0) return;
        EdPush();
        var copies = edModel.Duplicate(b, sel);
        // The copies replace the selection, so only they move. Face level reselects faces from the
        // copies, and piece level drops to vertex level.
        edSel = new HashSet<int>(copies);
        if (edSelMode == 'F') edFaces = edModel.FacesOfVerts(b, edSel, true);
        else if (edSelMode == 'P') edSelMode = 'V';
        EdRefresh();
        EdBegin('G');
    }

    static void EdFace()
    {
        var b = EdBuf();
        if (b == null) return;
        // Requires vertex level with exactly three vertices selected.
        if (edSelMode != 'V' || edSel.Count != 3) { MessageBox.Show(E("No modo Vértice, selecione exatamente 3 vértices.",
                "In Vertex mode, select exactly 3 vertices.", "En modo Vértice, selecciona exactamente 3 vértices."), form.Text); return; }
        EdPush();
        var v = edSel.ToList();
        var a = edModel.Pos(b, v[0]); var bb = edModel.Pos(b, v[1]); var c = edModel.Pos(b, v[2]);
        float ax, ay, bx, by, cx, cy, z;
        edView.Project(a[0], a[1], a[2], out ax, out ay, out z);
        edView.Project(bb[0], bb[1], bb[2], out bx, out by, out z);
        edView.Project(c[0], c[1], c[2], out cx, out cy, out z);
        // The sign of the 2D cross product of the projected corners sets the winding. The order is
        // kept when it is negative and the last two are swapped otherwise. Example:
        // (0,0),(10,0),(0,10) give 100, so the order used is v0, v2, v1.
        float cross = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        if (cross < 0) edModel.AddTriangle(b, v[0], v[1], v[2]); else edModel.AddTriangle(b, v[0], v[2], v[1]);
        EdRefresh();
    }
    static void EdDelete(bool facesOnly)
    {
        if (edSelMode == 'P' && edPieces.Count > 1)
        {
            var jobs = EdTargets();
            EdPushMany(jobs.Keys);
            foreach (var kv in jobs)
            {
                var bb = edModel.Buffers[kv.Key];
                // With facesOnly, every face of each piece is removed but its vertices remain.
                // Otherwise every vertex of each piece is deleted.
                if (facesOnly) edModel.DeleteFaceSet(bb, new HashSet<int>(Enumerable.Range(0, edModel.FaceCount(bb))));
                else edModel.DeleteVertices(bb, kv.Value);
                edDirtyBufs.Add(kv.Key);
            }
            edSel.Clear(); edFaces.Clear();
            EdRefresh();
            return;
        }
        var b = EdBuf();
        var sel = EdVerts();
        if (b == null || sel.Count == 0) return;
        EdPush();
        // At face level, or with facesOnly at any level, the faces from EdFaceSet are deleted
        // first.
        if (edSelMode == 'F' || facesOnly)
        {
            edModel.DeleteFaceSet(b, EdFaceSet());
            // Unless only faces are removed, also drop the selected vertices
            // that no face uses anymore.
            if (!facesOnly)
            {
                // used is read after the faces are deleted, so it reflects the remaining
                // triangles.
                var used = new HashSet<int>(edModel.Tris(b));
                edModel.DeleteVertices(b, new HashSet<int>(sel.Where(v => !used.Contains(v))));
            }
        }
        else edModel.DeleteVertices(b, sel);
        edSel.Clear(); edFaces.Clear();
        EdRefresh();
    }
    // Mirror the selection of the active buffer along an axis through the
    // pivot. With `copy`, a duplicate is mirrored about the world origin
    // instead, selecting the whole piece first when nothing is selected.
    static void EdMirror(int axis, bool copy)
    {
        var b = EdBuf();
        if (b == null) return;
        if (copy)
        {
            // A copy with nothing selected duplicates the whole active buffer.
            if (EdVerts().Count == 0) EdSelectPiece();
            EdPush();
            edSel = new HashSet<int>(edModel.Duplicate(b, EdVerts()));
            edFaces = edModel.FacesOfVerts(b, edSel, true);
        }
        else
        {
            if (EdVerts().Count == 0) return;
            EdPush();
        }
        // The plane coordinate is 0 for a world pivot or a copy, and otherwise the pivot on that
        // axis. For example, axis 0 with a centre x of 3 mirrors about x=3.
        edModel.Mirror(b, EdVerts(), axis, edPivot == "world" || copy ? 0 : EdPivotPoint()[axis]);
        EdRefresh();
    }

    // A direct numeric transform applied right now (from the Transform menu).
    static void EdTransform(Func<double[], double[]> f)
    {
        var targets = EdTargets();
        if (targets.Count == 0) return;
        EdPushMany(targets.Keys);
        foreach (var kv in targets)
        {
            EditModel.VBuf b = edModel.Buffers[kv.Key];
            // Start positions are captured before any change, so f always receives the original
            // coordinates.
            var start = kv.Value.ToDictionary(v => v, v => edModel.Pos(b, v));
            EdApplyTo(b, start, f);
            edDirtyBufs.Add(kv.Key);
        }
        EdRefresh();
    }

    // Applies fn(original position) to every vertex in `start` of buffer b, and
    // with symmetry on also moves each one's mirror image -- but never a
    // vertex that is being moved itself: that one is already placed by what it
    // is doing.
    static void EdApplyTo(EditModel.VBuf b, Dictionary<int, float[]> start, Func<double[], double[]> f)
    {
        Dictionary<string, List<int>> pair = null;
        // With symmetry on, every vertex is indexed by its rounded position before anything moves,
        // so lookups never see positions this call has already changed.
        if (edSym)
        {
            pair = new Dictionary<string, List<int>>();
            for (int i = 0; i < b.Count; i++)
            {
                float[] p = edModel.Pos(b, i);
                string k = Key(p[0], p[1], p[2]);
                List<int> l;
                if (!pair.TryGetValue(k, out l)) pair[k] = l = new List<int>();
                l.Add(i);
            }
        }
        var moved = new Dictionary<int, double[]>();
        foreach (var kv in start)
        {
            float[] s = kv.Value;
            double[] np = f(new double[] { s[0], s[1], s[2] });
            edModel.SetPos(b, kv.Key, (float)np[0], (float)np[1], (float)np[2]);
            // Vertices with |x| at or below 0.00001 lie on the mirror plane and get no partner;
            // otherwise they would find themselves.
            if (pair != null && Math.Abs(s[0]) > 0.00001)
            {
                List<int> l;
                // The partner is looked up at (-x, y, z) and receives (-nx, ny, nz). For example,
                // (1,2,3) moved to (1.5,2,3) sends its partner at (-1,2,3) to (-1.5,2,3).
                if (!pair.TryGetValue(Key(-s[0], s[1], s[2]), out l)) continue;
                foreach (int i in l)
                    if (!start.ContainsKey(i)) moved[i] = new[] { -np[0], np[1], np[2] };
            }
        }
        // Partners are written only after every moved vertex is placed.
        foreach (var kv in moved)
            edModel.SetPos(b, kv.Key, (float)kv.Value[0], (float)kv.Value[1], (float)kv.Value[2]);
    }

    // Key for matching positions across the X mirror; stored values are the
    // exact float32 positions, so rounding groups them reliably.
    static string Key(double x, double y, double z)
    {
        // Rounds to 1/10000 of a unit per axis. For example, (0.12344, 1, -2) gives
        // "1234,10000,-20000".
        return Math.Round(x * 10000) + "," + Math.Round(y * 10000) + "," + Math.Round(z * 10000);
    }
}
