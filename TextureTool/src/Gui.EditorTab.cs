/*
 * Builds the Editor tab: a 3D viewport filling the page, an info label below it, a toolbar above
 * it, and a side TabControl with Pieces, Edit and Import tabs. Every button and checkbox only
 * forwards to an Ed* method or flips a flag such as edSolid or edView.Wire, so the editing itself
 * runs elsewhere on shared static state like edModel, edActive, edPieces, edSel and edFaces. Each
 * caption is given to E as three strings, and the tab titles and pivot items are stored as actions
 * in edTextUpdates. The viewport's click, box, drag, key and mouse hooks are connected last.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/* The Editor tab: a 3D view of the model, with its pieces toggled from a list, where you can
   select, move, rotate, scale, flip faces and weld vertices. */
static partial class Gui {
    /// <summary>
    /// Indices of the pieces selected together. Because it is a HashSet, adding an index twice
    /// leaves it once. The Pieces list handler keeps it only when the newly active piece is already
    /// part of a set of two or more; otherwise it is reset to just that piece.
    /// </summary>
    static readonly HashSet<int> edPieces = new HashSet<int>();   // pieces selected together
    /// <summary>
    /// Sets edPage, edView, edInfo, edToolbar, edTabs, edParts, edPanel and edOtherBox, which the
    /// handlers below read, so this must run before any of them can fire.
    /// </summary>
    static void BuildEditorTab(TabPage page) {
        edPage = page;
        edView = new GlView { Dock = DockStyle.Fill, BackColor = Color.FromArgb(30, 30, 34) };
        edInfo = new Label {
            Dock = DockStyle.Bottom, Height = 40, ForeColor = Color.Silver, BackColor = Color.FromArgb(24, 24, 28),
            Padding = new Padding(6, 4, 6, 4)
        };
        edToolbar = new FlowLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(2),
            BackColor = Color.FromArgb(40, 40, 46), ForeColor = Color.White
        };
        // the movement panel: on the left, beside the viewport
        Panel side = new Panel { Dock = DockStyle.Left, Width = 320 };
        edTabs = new TabControl { Dock = DockStyle.Fill };
        side.Controls.Add(edTabs);
        // WinForms docks the most recently added control first, so the side panel claims the left
        // edge, then the toolbar and info label take the top and bottom of what remains, and the
        // Fill viewport, added first, gets the leftover centre.
        page.Controls.Add(edView); page.Controls.Add(edInfo); page.Controls.Add(edToolbar); page.Controls.Add(side);

        FlowLayoutPanel tb = edToolbar;
        // edObjBtn is kept in a field rather than discarded like most buttons, and is shown bold.
        edObjBtn = EdBtn(tb, () => E("Selecionar objeto (T)", "Select object (T)", "Seleccionar objeto (T)"), EdToggleObjectSelect);
        edObjBtn.Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold);
        // EdBegin takes the same letter as the keyboard shortcut shown in the caption: G, R or S.
        EdBtn(tb, () => E("Mover (G)", "Move (G)", "Mover (G)"), () => EdBegin('G'));
        EdBtn(tb, () => E("Girar (R)", "Rotate (R)", "Girar (R)"), () => EdBegin('R'));
        EdBtn(tb, () => E("Escalar (S/B)", "Scale (S/B)", "Escalar (S/B)"), () => EdBegin('S'));
        // The selection mode is a char; the Pieces list handler below tests for 'P'.
        EdBtn(tb, () => E("Peça", "Piece", "Pieza"), () => EdSetMode('P'));
        EdBtn(tb, () => E("Vértice", "Vertex", "Vértice"), () => EdSetMode('V'));
        EdBtn(tb, () => E("Face", "Face", "Cara"), () => EdSetMode('F'));
        EdBtn(tb, () => E("Desfazer", "Undo", "Deshacer"), EdUndo);
        EdBtn(tb, () => E("Refazer", "Redo", "Rehacer"), EdRedo);
        EdChk(tb, () => E("Aramado", "Wireframe", "Alambre"), v => { edView.Wire = v; edView.Invalidate(); }, false);
        EdChk(tb, () => E("Sólido", "Solid", "Sólido"), v => { edSolid = v; EdRefresh(true); }, false);
        EdChk(tb, () => E("Através", "X-ray", "A través"), v => { edView.XRay = v; edView.Invalidate(); }, false);
        EdChk(tb, () => E("Vértices", "Vertices", "Vértices"), v => { edShowVerts = v; EdPoints(); }, true);
        // LMB+RMB brush size
        EdLbl(tb, () => E("Tamanho da seleção", "Selection size", "Tamaño de selección"), false).ForeColor = Color.White;
        // Sizes for the brush used with both mouse buttons held; the first entry, 1, is selected
        // by default.
        ComboBox brush = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 55, Margin = new Padding(2, 3, 2, 2) };
        foreach (int s in new[] { 1, 2, 3, 5, 10, 20, 50 }) brush.Items.Add(s);
        brush.SelectedIndex = 0;
        // The items are boxed ints, so SelectedItem unboxes straight to edBrush. Focus then
        // returns to the viewport so keyboard shortcuts keep reaching it.
        brush.SelectedIndexChanged += (s, e) => { edBrush = (int)brush.SelectedItem; edView.Focus(); };
        tb.Controls.Add(brush);
        // Front, Back and Side differ only in the first argument (π, 0 and π/2) and share -0.05 as
        // the second. Top keeps π and uses -1.5.
        EdBtn(tb, () => E("Frente", "Front", "Frente"), () => edView.SetView(Math.PI, -0.05));
        EdBtn(tb, () => E("Costas", "Back", "Espalda"), () => edView.SetView(0, -0.05));
        EdBtn(tb, () => E("Lado", "Side", "Lado"), () => edView.SetView(Math.PI / 2, -0.05));
        EdBtn(tb, () => E("Topo", "Top", "Arriba"), () => edView.SetView(Math.PI, -1.5));
        EdBtn(tb, () => E("Ver tudo", "View all", "Ver todo"), () => edView.ResetCamera());
        EdBtn(tb, () => E("Ver seleção", "View selection", "Ver selección"), EdFrameSel);
        Button saveBtn = EdBtn(tb, () => E("Salvar no jogo (mod)...", "Save to the game (mod)...", "Guardar en el juego (mod)..."), EdSave);
        saveBtn.Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold);
        edPlayBtn = EdBtn(tb, () => E("Jogar com este corpo...", "Play with this body...", "Jugar con este cuerpo..."), EdPlayAs);
        edPlayBtn.Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold);
        // the parts tab
        var parts = new TabPage(); edTextUpdates.Add(() => parts.Text = E("Peças", "Pieces", "Piezas")); edTabs.TabPages.Add(parts);
        FlowLayoutPanel partBtns = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(2)
        };
        // With CheckOnClick off, a single click only makes a piece active. The check box, which
        // controls visibility, is toggled by double-click or by the buttons below.
        edParts = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = false, IntegralHeight = false };
        parts.Controls.Add(edParts); parts.Controls.Add(partBtns);
        EdBtn(partBtns, () => E("Mostrar tudo", "Show all", "Mostrar todo"), () => { for (int i = 0; i < edParts.Items.Count; i++) edParts.SetItemChecked(i, true); });
        // Leaves only the active piece checked. If edActive is -1, every piece ends up unchecked.
        EdBtn(partBtns, () => E("Isolar", "Isolate", "Aislar"), () => { for (int i = 0; i < edParts.Items.Count; i++) edParts.SetItemChecked(i, i == edActive); });
        EdBtn(partBtns, () => E("Ocultar", "Hide", "Ocultar"), () => { if (edActive >= 0) edParts.SetItemChecked(edActive, false); });
        EdBtn(partBtns, () => E("Duplicar peça", "Duplicate piece", "Duplicar pieza"), () => { EdSelectPiece(); EdDuplicate(); });
        EdBtn(partBtns, () => E("Apagar peça", "Delete piece", "Borrar pieza"), () => { EdSelectPiece(); EdDelete(false); });
        // foreach gives each iteration its own a, so each lambda sees 0, 1 or 2. The for loops
        // further down need an explicit copy (ax) for the same reason.
        foreach (int a in new[] { 0, 1, 2 })
            { EdBtn(partBtns, () => E("Espelhar ", "Mirror ", "Espejar ") + "XYZ"[a], () => { EdSelectPiece(); EdMirror(a, false); }); }
        EdBtn(partBtns, () => E("Cópia espelhada X", "Mirrored copy X", "Copia espejada X"), () => EdMirror(0, true));
        // ItemCheck fires before the new check state is stored, so EdSyncVisibility is deferred
        // with BeginInvoke to read the committed states. edVisPending collapses a burst of events,
        // such as the many checks from Show all or Isolate, into one sync. edLoading suppresses
        // the handler while the list is being filled.
        edParts.ItemCheck += (s, e) => {
            if (edLoading || edVisPending) return;
            edVisPending = true;  // applied after the check state is committed
            form.BeginInvoke(new Action(() => { edVisPending = false; EdSyncVisibility(); }));
        };
        edParts.SelectedIndexChanged += (s, e) => {
            int i = edParts.SelectedIndex;
            // Example: if pieces {2,5} are selected and piece 5 is clicked, keep is true and the
            // pair survives. Clicking piece 7 instead replaces the set with {7}. Vertex and face
            // selections are cleared either way, because they belong to the previous active piece.
            if (i != edActive) { bool keep = edPieces.Count > 1 && edPieces.Contains(i);
                edActive = i; edSel.Clear(); edFaces.Clear();
                if (!keep) { edPieces.Clear(); if (i >= 0) edPieces.Add(i); }
                if (edSelMode == 'P') EdSelectPiece();
                EdPoints(); }
        };
        edParts.DoubleClick += (s, e) => { int i = edParts.SelectedIndex; if (i >= 0) edParts.SetItemChecked(i, !edParts.GetItemChecked(i)); };
        // the edit tab (scrollable: there are many rows)
        var edit = new TabPage { AutoScroll = true }; edTextUpdates.Add(() => edit.Text = E("Editar", "Edit", "Editar")); edTabs.TabPages.Add(edit);
        edPanel = new FlowLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(2)
        };
        edit.Controls.Add(edPanel);
        FlowLayoutPanel p = edPanel;
        var pivotRow = EdRow(p);
        EdLbl(pivotRow, () => E("Pivô", "Pivot", "Pivote"));
        ComboBox piv = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        pivotRow.Controls.Add(piv);
        // Rebuilds the items in the current language while preserving the chosen index. Math.Max
        // turns the -1 of an empty combo into 0, so the first run selects "selection centre".
        // Setting SelectedIndex also fires the handler below.
        edTextUpdates.Add(() => { int si = Math.Max(0, piv.SelectedIndex); piv.Items.Clear();
            piv.Items.Add(E("Centro da seleção", "Selection centre", "Centro de la selección"));
            piv.Items.Add(E("Origem (0,0,0)", "Origin (0,0,0)", "Origen (0,0,0)")); piv.SelectedIndex = si; });
        // Index 1 maps to "world" and anything else, including -1, maps to "sel".
        piv.SelectedIndexChanged += (s, e) => edPivot = piv.SelectedIndex == 1 ? "world" : "sel";
        var stepRow = EdRow(p);
        EdLbl(stepRow, () => E("Passo", "Step", "Paso"));
        ComboBox stp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
        stepRow.Controls.Add(stp);
        foreach (string n in new[] { "0.005", "0.01", "0.05", "0.1", "0.5", "1" }) stp.Items.Add(n);
        stp.SelectedIndex = 2;
        // The step strings use '.' as separator, so they are parsed with the invariant culture to
        // stay locale-independent. The handler is attached after the default index 2 ("0.05") is
        // set, so edStep changes only on a later pick.
        stp.SelectedIndexChanged += (s, e) => edStep = double.Parse((string)stp.SelectedItem, CultureInfo.InvariantCulture);
        EdChk(stepRow, () => E("Simetria X", "X symmetry", "Simetría X"), v => edSym = v, false);
        // selection
        EdLbl(p, () => E("Seleção", "Selection", "Selección"), true);
        var selRow = EdRow(p);
        EdBtn(selRow, () => E("Tudo", "All", "Todo"), () => EdSelectAll(true));
        EdBtn(selRow, () => E("Nada", "None", "Nada"), () => { edSel.Clear(); edFaces.Clear(); EdPoints(); });
        EdBtn(selRow, () => E("Inverter", "Invert", "Invertir"), EdInvert);
        // The Grow and Linked buttons both go through EdSelOp, told apart only by the number 1 or
        // 2.
        EdBtn(selRow, () => E("Expandir", "Grow", "Expandir"), () => EdSelOp(1));
        EdBtn(selRow, () => E("Ligado", "Linked", "Conectado"), () => EdSelOp(2));
        // positional numeric entry, with exact values (1 mm)
        EdLbl(p, () => E("Posição (centro da seleção)", "Position (selection centre)", "Posición (centro de la selección)"), true);
        var posRow = EdRow(p);
        NumericUpDown[] pos = new NumericUpDown[3];
        for (int i = 0; i < 3; i++) {
            posRow.Controls.Add(new Label { Text = "XYZ"[i].ToString(), AutoSize = true, Margin = new Padding(2, 6, 0, 0) });
            pos[i] = EdNum(posRow, 0, -1000, 1000, 3, 0.001M, 72);
        }
        // Moves the selection so that its centre lands on the entered position: d = target −
        // centre. Example: centre x 0.2 and entered X 0.5 give d[0] = 0.3, added to every
        // transformed vertex. Nothing happens when EdCenter returns null.
        EdBtn(posRow, () => E("Aplicar", "Apply", "Aplicar"), () => {
            float[] c = EdCenter(); if (c == null) return;
            double[] d = new[] { (double)pos[0].Value - c[0], (double)pos[1].Value - c[1], (double)pos[2].Value - c[2] };
            EdTransform(v => new[] { v[0] + d[0], v[1] + d[1], v[2] + d[2] });
        });
        EdBtn(posRow, () => E("Ler", "Read", "Leer"), () => { float[] c = EdCenter(); if (c == null) return;
            // The centre is rounded to 3 decimals and clamped to ±1000 to fit the NumericUpDown
            // range, because assigning an out-of-range Value throws ArgumentOutOfRangeException.
            for (int i = 0; i < 3; i++) pos[i].Value = (decimal)Math.Max(-1000, Math.Min(1000, Math.Round(c[i], 3))); });
        // nudge buttons (in steps)
        var nudge = EdRow(p);
        for (int a = 0; a < 3; a++) foreach (int d in new[] { -1, 1 })
            { int ax = a;
              // The vertex array is cloned so the input is not modified, and only one axis moves
              // by d·edStep. Example: with step 0.05, "X−" subtracts 0.05 from x.
              EdBtn(nudge, () => "XYZ"[ax] + (d < 0 ? "−" : "+"), () => EdTransform(v => { var w = (double[])v.Clone(); w[ax] += d * edStep; return w; }), 38); }
        // rotate / scale
        EdLbl(p, () => E("Girar", "Rotate", "Girar"), true);
        var rotRow = EdRow(p);
        NumericUpDown ang = EdNum(rotRow, 15, -360, 360, 1, 1, 60);
        for (int a = 0; a < 3; a++) foreach (int d in new[] { 1, -1 })
            { int ax = a; EdBtn(rotRow, () => (d > 0 ? "↻" : "↺") + "XYZ"[ax], () => EdRotate(ax, d * (double)ang.Value * Math.PI / 180), 40); }
        EdLbl(p, () => E("Escalar (%)", "Scale (%)", "Escalar (%)"), true);
        var scaRow = EdRow(p);
        NumericUpDown[] sc = new NumericUpDown[3];
        for (int i = 0; i < 3; i++) { scaRow.Controls.Add(new Label { Text = "XYZ"[i].ToString(), AutoSize = true, Margin = new Padding(2, 6, 0, 0) }); sc[i] = EdNum(scaRow, 100, -1000, 1000, 1, 5, 62); }
        // The percentages become factors: 100 gives 1.0 (no change) and 50 halves that axis.
        // Negative entries, down to −1000, give negative factors.
        EdBtn(scaRow, () => E("Aplicar", "Apply", "Aplicar"), () => EdScale(new[] { (double)sc[0].Value / 100, (double)sc[1].Value / 100, (double)sc[2].Value / 100 }));
        var scaleRow2 = EdRow(p);
        EdBtn(scaleRow2, () => "×0,9", () => EdScale(new[] { 0.9, 0.9, 0.9 }));
        EdBtn(scaleRow2, () => "×1,1", () => EdScale(new[] { 1.1, 1.1, 1.1 }));
        // A zero factor on one axis collapses the selection onto a plane through the pivot along
        // that axis.
        for (int a = 0; a < 3; a++) { int ax = a; EdBtn(scaleRow2, () => E("Achatar ", "Flatten ", "Aplanar ") + "XYZ"[ax],
            () => { var f = new double[] { 1, 1, 1 }; f[ax] = 0; EdScale(f); }); }
        // mesh edits
        EdLbl(p, () => E("Malha", "Mesh", "Malla"), true);
        var meshRow = EdRow(p);
        EdBtn(meshRow, () => E("Apagar", "Delete", "Borrar"), () => EdDelete(false));
        EdBtn(meshRow, () => E("Apagar só faces", "Delete faces only", "Borrar solo caras"), () => EdDelete(true));
        EdBtn(meshRow, () => E("Duplicar", "Duplicate", "Duplicar"), EdDuplicate);
        EdBtn(meshRow, () => E("Face de 3 vértices", "Face of 3 vertices", "Cara de 3 vértices"), EdFace);
        // EdMesh gets true as its second argument for Subdivide, Detach and Weld, and false for
        // Flip, Smooth and Inflate.
        EdBtn(meshRow, () => E("Inverter faces", "Flip faces", "Invertir caras"), () => EdMesh(b => edModel.FlipFaces(b, EdFaceSet()), false));
        EdBtn(meshRow, () => E("Subdividir", "Subdivide", "Subdividir"), () => EdMesh(b => edModel.Subdivide(b, EdFaceSet()), true));
        EdBtn(meshRow, () => E("Desconectar", "Detach", "Desconectar"), () => EdMesh(b => edModel.Detach(b, EdFaceSet()), true));
        var smoothRow = EdRow(p);
        NumericUpDown passes = EdNum(smoothRow, 3, 1, 50, 0, 1, 45);
        NumericUpDown strength = EdNum(smoothRow, 0.5M, 0, 1, 2, 0.1M, 52);
        // passes is an integer from 1 to 50, and strength is a float from 0 to 1 with 2 decimals,
        // both read when the button is clicked.
        EdBtn(smoothRow, () => E("Alisar (passos, força)", "Smooth (steps, strength)", "Suavizar (pasos, fuerza)"), () => EdMesh(b => edModel.Smooth(b, EdVerts(), (int)passes.Value, (float)strength.Value), false));
        var inflRow = EdRow(p);
        NumericUpDown inf = EdNum(inflRow, 0.01M, -1, 1, 3, 0.005M, 62);
        EdBtn(inflRow, () => E("Inflar (− encolhe)", "Inflate (− shrinks)", "Inflar (− encoge)"), () => EdMesh(b => edModel.Inflate(b, EdVerts(), (float)inf.Value), false));
        var weldRow = EdRow(p);
        NumericUpDown tol = EdNum(weldRow, 0.0001M, 0.00001M, 1, 5, 0.0001M, 75);
        // Weld returns a count, which replaces the info label text, for example "12 vertices
        // welded".
        EdBtn(weldRow, () => E("Soldar vértices iguais", "Weld equal vertices", "Soldar vértices iguales"), () => EdMesh(b => { int c = edModel.Weld(b, (float)tol.Value); edInfo.Text = c + E(" vértices soldados", " vertices welded", " vértices soldados"); }, true));
        // import and export (scale, Z-up, offset, and merging)
        var imp = new TabPage { AutoScroll = true };
        edTextUpdates.Add(() => imp.Text = E("Importar", "Import", "Importar"));
        edTabs.TabPages.Add(imp);
        FlowLayoutPanel ip = new FlowLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(2)
        };
        imp.Controls.Add(ip);
        EdLbl(ip, () => E("Exportar", "Export", "Exportar"), true);
        var expRow = EdRow(ip);
        EdBtn(expRow, () => E("OBJ da peça", "OBJ of the piece", "OBJ de la pieza"), () => EdExportObj(false));
        EdBtn(expRow, () => E("OBJ de tudo", "OBJ of everything", "OBJ de todo"), () => EdExportObj(true));
        EdLbl(ip, () => E("Importar OBJ (Blender etc.) na peça", "Import OBJ (Blender...) into the piece", "Importar OBJ (Blender...) en la pieza"), true);
        var objRow = EdRow(ip);
        var osl = new Label { AutoSize = true, Margin = new Padding(2, 6, 0, 0) };
        edTextUpdates.Add(() => osl.Text = E("Escala", "Scale", "Escala")); objRow.Controls.Add(osl);
        NumericUpDown objScale = EdNum(objRow, 1, 0.0001M, 1000, 4, 0.1M, 70);
        // These checkboxes do nothing when toggled; their Checked state is only read when the
        // import button is pressed.
        CheckBox objZUp = EdChk(objRow, () => E("Z para cima", "Z up", "Z arriba"), v => { }, false);
        CheckBox objFlip = EdChk(objRow, () => E("Inverter faces", "Flip faces", "Invertir caras"), v => { }, false);
        var offsetRow = EdRow(ip);
        NumericUpDown[] objOffset = new NumericUpDown[3];
        for (int i = 0; i < 3; i++) { offsetRow.Controls.Add(new Label { Text = "Δ" + "XYZ"[i], AutoSize = true, Margin = new Padding(2, 6, 0, 0) }); objOffset[i] = EdNum(offsetRow, 0, -100, 100, 3, 0.005M, 62); }
        var importRow = EdRow(ip);
        // Scale, Z-up, flip and the three offsets are all read at click time, so changes made
        // after a previous import still apply.
        EdBtn(importRow, () => E("Escolher .obj e importar...", "Pick .obj and import...", "Elegir .obj e importar..."),
            () => EdImportObj((float)objScale.Value, objZUp.Checked, objFlip.Checked, new[] { (float)objOffset[0].Value, (float)objOffset[1].Value, (float)objOffset[2].Value }));
        // pieces of another NieR model, brought into the selected piece
        EdLbl(ip, () => E("Peças de outro modelo do NieR", "Pieces of another NieR model", "Piezas de otro modelo de NieR"), true);
        edOtherBox = new ComboBox { Width = 290, DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
        ip.Controls.Add(edOtherBox);
        var openRow = EdRow(ip);
        EdBtn(openRow, () => E("Abrir modelo", "Open model", "Abrir modelo"), EdOpenOther);
        edOtherParts = new CheckedListBox { Width = 290, Height = 170, CheckOnClick = true, IntegralHeight = false };
        ip.Controls.Add(edOtherParts);
        var bringRow = EdRow(ip);
        // The imported pieces from another model reuse the OBJ scale and offset fields; the Z-up
        // and flip boxes are not passed.
        EdBtn(bringRow, () => E("Trazer marcadas para a peça", "Bring the ticked into the piece", "Traer las marcadas a la pieza"),
            () => EdImportOther((float)objScale.Value, new[] { (float)objOffset[0].Value, (float)objOffset[1].Value, (float)objOffset[2].Value }));
        EdLbl(ip, () => E("As peças trazidas ficam na peça selecionada: seguem os ossos mais próximos dela e usam a textura dela (ajuste as UVs ou troque a textura na aba Imagens).",
            "Brought pieces go into the selected piece: they follow its nearest bones and use its texture.",
            "Las piezas traídas quedan en la pieza seleccionada: siguen sus huesos más cercanos y usan su textura."), false).MaximumSize = new Size(290, 0);
        // Fills the model list the first time tab index 2 is opened, which is the Import tab added
        // third above. Once filled, the count is non-zero and it is not filled again. If allModels
        // is empty, the check simply repeats on each visit.
        edTabs.SelectedIndexChanged += (s, e) => { if (edTabs.SelectedIndex == 2 && edOtherBox.Items.Count == 0)
            foreach (PackInfo pi in allModels) edOtherBox.Items.Add(pi.Key); };
        // The map tab is added only when MapEditing is set, after the three fixed tabs.
        if (MapEditing) BuildMapTab();
        // These hooks route viewport input to the editor: clicks and box drags for selection,
        // drags and stroke end for sculpting, and key and mouse-move events for shortcuts and
        // interactive transforms.
        edView.Clicked = EdClick;
        edView.Boxed = EdBox;
        edView.DragHook = EdSculptDrag;
        edView.StrokeEnd = EdSculptEnd;
        edView.KeyHook = EdKey;
        edView.MoveHook = EdMouse;
    }
}
