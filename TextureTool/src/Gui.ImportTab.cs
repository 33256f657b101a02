/*
 * Builds the model-import tab: a left column of numbered steps (model file, part list with
 * per-part options, leg split, texture grid, target character, mod name, build and install
 * buttons) and a right area with a 3D view, an atlas picture and a log. Every control is kept in a
 * static field of the partial Gui class, and the handlers route into ImpShowScene,
 * ImpXformChanged, ImpImportTextures, ImpLoadFile, ImpBuild and ImpInstall. While the part list
 * copies a part's settings into the option boxes and transform spinners, the flags
 * impOptionSetting and impXformSetting are held true. A 33 ms timer steps the animation frame.
 * ImpLogLine appends to the log from any thread, and ImpPick hands a chosen file to ImpLoadFile.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

static partial class Gui
{
    static void BuildImportTab(TabPage page)
    {
        page.BackColor = Color.FromArgb(34, 34, 38);
        var left = new Panel { Dock = DockStyle.Left, Width = 430, Padding = new Padding(8), BackColor = SystemColors.Control };
        // Running top coordinate for the left column; the lbl helper captures it, and each block
        // below adds its own height to it.
        int y = 8;
        // Each call places a bold label at the current y in the left panel and moves y down 18 px,
        // so labels and the controls under them stack in call order.
        Func<string, Label> lbl = (t) => { var l = new Label { Left = 8, Top = y, AutoSize = true, Text = t, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) }; left.Controls.Add(l); y += 18; return l; };

        lbl(E("1. Modelo (FBX com esqueleto, ou OBJ):", "1. Model (FBX with a skeleton, or OBJ):", "1. Modelo (FBX con esqueleto, u OBJ):"));
        impFile = new TextBox { Left = 8, Top = y, Width = 310, ReadOnly = true };
        impPick = new Button { Left = 324, Top = y - 1, Width = 90, Height = 24, Text = E("Procurar…", "Browse…", "Buscar…") };
        left.Controls.Add(impFile); left.Controls.Add(impPick); y += 32;

        lbl(E("2. Partes do modelo (desmarque roupas rasgadas, rostos extras, LODs):", "2. Model parts (untick torn clothes, extra faces, LODs):", "2. Partes del modelo (desmarca ropa rota, caras extra, LODs):"));
        // CheckOnClick ticks an entry with a single click, and IntegralHeight false keeps the box
        // exactly 104 px tall instead of snapping to whole rows.
        impMeshes = new CheckedListBox { Left = 8, Top = y, Width = 406, Height = 104, CheckOnClick = true, IntegralHeight = false };
        left.Controls.Add(impMeshes); y += 108;

        left.Controls.Add(new Label { Left = 8, Top = y + 4, AutoSize = true, Text = E("A parte selecionada segue:", "The selected part follows:", "La parte seleccionada sigue:") });
        impFollowBox = new ComboBox { Left = 170, Top = y, Width = 128, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 260 };
        impShadeBox = new ComboBox { Left = 302, Top = y, Width = 112, DropDownStyle = ComboBoxStyle.DropDownList };
        // ImpShadeOptions gives pairs of [stored key, display text]; items are added in array
        // order, so a SelectedIndex maps straight back to the same entry's key.
        foreach (string[] o in ImpShadeOptions()) impShadeBox.Items.Add(o[1]);
        impShadeBox.SelectedIndex = 0;
        // Writes the chosen shade into each selected part; the index list is copied with ToList
        // first because the loop reassigns Items, which can change the selection being enumerated.
        impShadeBox.SelectedIndexChanged += (s, e) =>
        {
            // Set while the list's SelectedIndexChanged fills this box from the selected part, so
            // that sync doesn't write the value straight back into it.
            if (impOptionSetting) return;
            string shade = ImpShadeOptions()[impShadeBox.SelectedIndex][0];
            foreach (int idx in impMeshes.SelectedIndices.Cast<int>().ToList())
            {
                ImpMesh m = (ImpMesh)impMeshes.Items[idx];
                // An empty key means no shade, stored as null rather than "".
                m.Shade = shade == "" ? null : shade;
                bool c = impMeshes.GetItemChecked(idx);
                // Putting the same object back refreshes the entry's displayed text; the saved
                // check state is then restored, as in the follow handler below.
                impMeshes.Items[idx] = m; impMeshes.SetItemChecked(idx, c);
            }
        };
        left.Controls.Add(impShadeBox);
        foreach (string[] o in ImpFollowOptions()) impFollowBox.Items.Add(o[1]);
        impFollowBox.SelectedIndex = 0;
        impFollowBox.SelectedIndexChanged += (s, e) =>
        {
            if (impOptionSetting) return;
            // Same index-to-key lookup as for shade; the empty key clears Follow to null.
            string name = ImpFollowOptions()[impFollowBox.SelectedIndex][0];
            foreach (int idx in impMeshes.SelectedIndices.Cast<int>().ToList())
            {
                ImpMesh m = (ImpMesh)impMeshes.Items[idx];
                m.Follow = name == "" ? null : name;
                bool c = impMeshes.GetItemChecked(idx); // assigning Items[] resets the check
                impMeshes.Items[idx] = m; impMeshes.SetItemChecked(idx, c);
            }
        };
        left.Controls.Add(impFollowBox);
        y += 28;

        impSplitLegs = new CheckBox { Left = 8, Top = y, Width = 250, AutoSize = false, Height = 20,
            Text = E("Separar as pernas (calça ou roupa que liga as duas pernas)",
                "Separate the legs (trousers or clothes joining both legs)",
                "Separar las piernas (pantalón o ropa que une las dos piernas)") };
        left.Controls.Add(impSplitLegs);
        left.Controls.Add(new Label { Left = 262, Top = y + 2, AutoSize = true, Text = E("afastar (cm):", "spread (cm):", "separar (cm):") });
        // Spread runs from -20 to 40 cm in 0.5 steps; a change only redraws when the game-result
        // view is not the one shown.
        impSpread = new NumericUpDown { Left = 350, Top = y - 1, Width = 64, DecimalPlaces = 1, Increment = 0.5m, Minimum = -20, Maximum = 40, Value = 0 };
        impSpread.ValueChanged += (s, e) => { if (!impShowGame.Checked) ImpShowScene(true); };
        left.Controls.Add(impSpread);
        y += 24;

        left.Controls.Add(new Label { Left = 8, Top = y + 3, AutoSize = true, Text = E("Movimento de:", "Movement of:", "Movimiento de:") });
        impMoveOf = new ComboBox { Left = 100, Top = y, Width = 110, DropDownStyle = ComboBoxStyle.DropDown };
        // The first entry is localized text and the rest are fixed names; DropDown style also lets
        // the user type a name not in the list.
        impMoveOf.Items.AddRange(new object[] { E("pai", "father", "padre"), "KAINE010", "NIER010", "EMIL010" });
        impMoveOf.SelectedIndex = 0;
        left.Controls.Add(impMoveOf);
        left.Controls.Add(new Label { Left = 216, Top = y + 3, AutoSize = true, Text = E("pernas°:", "legs°:", "piernas°:") });
        impLegs = new NumericUpDown { Left = 270, Top = y, Width = 50, Minimum = -30, Maximum = 30, Value = 0 };
        left.Controls.Add(impLegs);
        left.Controls.Add(new Label { Left = 324, Top = y + 3, AutoSize = true, Text = E("braços°:", "arms°:", "brazos°:") });
        impArms = new NumericUpDown { Left = 376, Top = y, Width = 44, Minimum = -30, Maximum = 30, Value = 0 };
        left.Controls.Add(impArms);
        y += 26;

        impMeshes.SelectedIndexChanged += (s, e) =>
        {
            ImpMesh sm = impMeshes.SelectedItem as ImpMesh;
            impOptionSetting = true;
            // A null Follow or Shade is compared as ""; FindIndex returns -1 for a key missing
            // from the option list, and Math.Max turns that into 0, the first option.
            impFollowBox.SelectedIndex = sm == null ? 0 : Math.Max(0, Array.FindIndex(ImpFollowOptions(), o => o[0] == (sm.Follow ?? "")));
            impShadeBox.SelectedIndex = sm == null ? 0 : Math.Max(0, Array.FindIndex(ImpShadeOptions(), o => o[0] == (sm.Shade ?? "")));
            impOptionSetting = false;
            impXformSetting = true;
            // ImpParseXform yields at least seven values: 0–2 move, 3–5 turn, 6 scale. Move and
            // scale are shown ×100, so t[6]=1.0 becomes 100 % and t[0]=0.25 becomes 25.0; turns
            // are copied as they are.
            float[] t = ImpParseXform(sm == null ? null : sm.Xform);
            // Each value is clamped to its spinner's range before assignment, since a
            // NumericUpDown rejects an out-of-range Value; t[0]=3 gives 300, which is clamped to
            // 200.
            for (int i = 0; i < 7; i++)
                impXform[i].Value = (decimal)Math.Max((double)impXform[i].Minimum,
                    Math.Min((double)impXform[i].Maximum, i < 3 ? t[i] * 100f : (i == 6 ? t[i] * 100f : t[i])));
            impXformSetting = false;
            if (!impShowGame.Checked) ImpShowScene(true);
        };
        // ItemCheck fires before the new check state is stored, so the redraw is queued with
        // BeginInvoke to run after the list has updated.
        impMeshes.ItemCheck += (s, e) => form.BeginInvoke(new Action(() => { if (!impShowGame.Checked) ImpShowScene(true); }));
        impInfo = new Label { Left = 8, Top = y, Width = 406, Height = 32, ForeColor = Color.DimGray };
        left.Controls.Add(impInfo); y += 34;

        lbl(E("3. Texturas (cada parte e a imagem dela; troque com o botão ou dois cliques):",
            "3. Textures (each part and its image; change with the button or a double click):",
            "3. Texturas (cada parte y su imagen; cámbiala con el botón o doble clic):"));
        // The grid is read-only to the user; its three columns (part, current texture, new image)
        // are filled and changed by code.
        impTex = new DataGridView { Left = 8, Top = y, Width = 406, Height = 130, AllowUserToAddRows = false, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = SystemColors.Window,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, ReadOnly = true };
        impTex.Columns.Add("part", E("Parte / material", "Part / material", "Parte / material"));
        impTex.Columns.Add("now", E("Textura do arquivo", "File's texture", "Textura del archivo"));
        impTex.Columns.Add("new", E("Nova imagem", "New image", "Imagen nueva"));
        // RowIndex is -1 for a header double-click, which is ignored; otherwise only that one row
        // is passed on.
        impTex.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) ImpImportTextures(new[] { impTex.Rows[e.RowIndex] }); };
        left.Controls.Add(impTex);
        y += 134;
        var impImport = new Button { Left = 8, Top = y, Width = 250, Height = 26, Text = E("Importar texturas…", "Import textures…", "Importar texturas…") };
        var impRevert = new Button { Left = 264, Top = y, Width = 150, Height = 26, Text = E("Desfazer troca", "Undo change", "Deshacer cambio") };
        impImport.Click += (s, e) => ImpImportTextures(impTex.SelectedRows.Cast<DataGridViewRow>().ToArray());
        // Undo clears the third, "new image" column of each selected row.
        impRevert.Click += (s, e) => { foreach (DataGridViewRow r in impTex.SelectedRows) r.Cells[2].Value = null; };
        left.Controls.Add(impImport); left.Controls.Add(impRevert); y += 32;

        lbl(E("4. Personagem que recebe o modelo:", "4. Character that gets the model:", "4. Personaje que recibe el modelo:"));
        impBase = new ComboBox { Left = 8, Top = y, Width = 406, DropDownStyle = ComboBoxStyle.DropDownList };
        impBase.Items.Add(E("NIER030 — o pai (todas as roupas e idades)", "NIER030 — the father (every outfit and age)", "NIER030 — el padre (todos los trajes y edades)"));
        impBase.SelectedIndex = 0;
        left.Controls.Add(impBase); y += 32;

        lbl(E("5. Nome do mod:", "5. Mod name:", "5. Nombre del mod:"));
        impName = new TextBox { Left = 8, Top = y, Width = 406, Text = "corpo-novo" };
        left.Controls.Add(impName); y += 34;

        impBuild = new Button { Left = 8, Top = y, Width = 200, Height = 30, Text = E("Gerar prévia", "Build preview", "Generar vista previa"), Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        // Install starts disabled and nothing in this method enables it.
        impInstall = new Button { Left = 214, Top = y, Width = 200, Height = 30, Text = E("Instalar no jogo (MODS)", "Install in the game (MODS)", "Instalar en el juego (MODS)"), Enabled = false, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        left.Controls.Add(impBuild); left.Controls.Add(impInstall);
        y += 36;
        impOpen = new Button { Left = 8, Top = y, Width = 406, Height = 26, Text = E("Abrir pasta MODS", "Open MODS folder", "Abrir carpeta MODS") };
        left.Controls.Add(impOpen);
        y += 32;

        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        impLog = new TextBox { Dock = DockStyle.Bottom, Height = 200, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, BackColor = Color.FromArgb(24, 24, 28), ForeColor = Color.Gainsboro, Font = new Font("Consolas", 9f) };
        var middle = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68f));
        middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
        // This picture box is created hidden and is not added to any container here.
        impPreview = new PictureBox { Visible = false };
        impAtlas = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(48, 48, 54) };
        var viewHost = new Panel { Dock = DockStyle.Fill };
        impView = new GlView { Dock = DockStyle.Fill, BackColor = Color.FromArgb(30, 30, 34) };
        // 3D view with the model's own textures, or coloured by part
        var viewOpts = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.FromArgb(28, 28, 32), Padding = new Padding(2), WrapContents = true };
        impShowSrc = new RadioButton { Text = E("Original (cor por parte)", "Original (colour per part)", "Original (color por parte)"), Checked = true, AutoSize = true, ForeColor = Color.White, Margin = new Padding(4, 5, 4, 0) };
        impShowTex = new RadioButton { Text = E("Original (texturas)", "Original (textures)", "Original (texturas)"), AutoSize = true, ForeColor = Color.White, Margin = new Padding(4, 5, 4, 0) };
        impShowGame = new RadioButton { Text = E("Resultado no jogo", "Result in the game", "Resultado en el juego"), AutoSize = true, ForeColor = Color.White, Enabled = false, Margin = new Padding(4, 5, 4, 0) };
        impAnims = new ComboBox { Width = 230, DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 30, Enabled = false };
        impBones = new CheckBox { Text = E("Juntas", "Joints", "Articulaciones"), Checked = true, AutoSize = true, ForeColor = Color.White, Margin = new Padding(8, 5, 4, 0) };
        impFatherBody = new CheckBox { Text = E("Corpo do pai (rosa)", "Father's body (pink)", "Cuerpo del padre (rosa)"), Checked = true, AutoSize = true, ForeColor = Color.Pink, Margin = new Padding(8, 5, 4, 0) };
        impFatherSkel = new CheckBox { Text = E("Esqueleto do pai", "Father's skeleton", "Esqueleto del padre"), Checked = true, AutoSize = true, ForeColor = Color.HotPink, Margin = new Padding(4, 5, 4, 0) };
        viewOpts.Controls.AddRange(new Control[] { impShowSrc, impShowTex, impShowGame, impAnims, impBones, impFatherBody, impFatherSkel });
        // preview controls live here, over the 3D view (Top panels cover the area near the
        // bottom, where a left/right panel would be hidden behind them)
        var ctrl = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.FromArgb(36, 36, 42), Padding = new Padding(2), WrapContents = true };
        ctrl.Controls.Add(new Label { Text = E("Parte selecionada:", "Selected part:", "Parte seleccionada:"), AutoSize = true, ForeColor = Color.White, Margin = new Padding(4, 7, 2, 0) });
        string[] xl = { E("mover X", "move X", "mover X"), "Y", "Z", E("girar X", "turn X", "girar X"), "Y", "Z", E("escala %", "scale %", "escala %") };
        impXform = new NumericUpDown[7];
        // Seven spinners: 0–2 move (one decimal, step 0.5, ±200), 3–5 turn (step 5, ±180), 6 scale
        // % (step 2, 10–400, default 100); a wider left margin before 3 and 6 separates the
        // groups.
        for (int i = 0; i < 7; i++)
        {
            ctrl.Controls.Add(new Label { Text = xl[i], AutoSize = true, ForeColor = Color.Silver, Margin = new Padding(i == 3 || i == 6 ? 10 : 2, 7, 1, 0) });
            var nud = new NumericUpDown { Width = 54, DecimalPlaces = i < 3 ? 1 : 0, Increment = i < 3 ? 0.5m : (i < 6 ? 5 : 2),
                Minimum = i < 3 ? -200 : (i < 6 ? -180 : 10), Maximum = i < 3 ? 200 : (i < 6 ? 180 : 400), Value = i == 6 ? 100 : 0, Margin = new Padding(0, 3, 0, 0) };
            // Every spinner change, including ones made by code, calls ImpXformChanged.
            nud.ValueChanged += (s, e) => ImpXformChanged();
            impXform[i] = nud;
            ctrl.Controls.Add(nud);
        }
        var reset = new Button { Text = E("Zerar", "Reset", "Restablecer"), Width = 60, Height = 24, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(8, 2, 0, 0) };
        // All seven values are reset with the flag held, then ImpXformChanged is called once for
        // the whole reset.
        reset.Click += (s, e) => { impXformSetting = true; for (int i = 0; i < 7; i++) impXform[i].Value = (i == 6 ? 100 : 0); impXformSetting = false; ImpXformChanged(); };
        ctrl.Controls.Add(reset);
        impViewInfo = new Label { Dock = DockStyle.Bottom, Height = 18, ForeColor = Color.Silver, BackColor = Color.FromArgb(28, 28, 32),
            Text = E("arraste: girar | botão direito: mover | roda: zoom | R: câmera inicial | clique numa parte da lista para destacá-la",
                "drag: turn | right button: move | wheel: zoom | R: reset | click a part in the list to highlight it",
                "arrastra: girar | botón derecho: mover | rueda: zoom | R: cámara inicial | clic en una parte de la lista para resaltarla") };
        // Docking is applied from the last-added control, so viewOpts takes the top edge, ctrl
        // sits below it, the info label takes the bottom, and impView fills what remains.
        viewHost.Controls.Add(impView); viewHost.Controls.Add(impViewInfo); viewHost.Controls.Add(ctrl); viewHost.Controls.Add(viewOpts);
        middle.Controls.Add(viewHost, 0, 0); middle.Controls.Add(impAtlas, 1, 0);
        // A radio change raises CheckedChanged on both the button being cleared and the one being
        // set; the cleared one returns, so the scene is redrawn once per switch.
        EventHandler viewOptionChanged = (s, e) => { if (s is RadioButton rb && !rb.Checked) return; ImpShowScene(false); };
        impShowSrc.CheckedChanged += viewOptionChanged; impShowTex.CheckedChanged += viewOptionChanged; impShowGame.CheckedChanged += viewOptionChanged; impBones.CheckedChanged += viewOptionChanged;
        impFatherBody.CheckedChanged += viewOptionChanged; impFatherSkel.CheckedChanged += viewOptionChanged;
        // A new animation restarts the frame counter at 0 and redraws only when the game-result
        // view is shown.
        impAnims.SelectedIndexChanged += (s, e) => { impAnimAt = 0f; if (impShowGame.Checked) ImpShowScene(false); };
        impAnimTimer = new Timer { Interval = 33 };
        // Every 33 ms (about 30 ticks a second) the frame advances by one, but only in the game
        // view, with an animation past the first entry and a game skeleton present.
        impAnimTimer.Tick += (s, e) => { if (!impShowGame.Checked || impAnims.SelectedIndex < 1 || impGameSkel == null) return; impAnimAt += 1f; ImpShowScene(false); };
        impAnimTimer.Start();
        // The log, added after middle, is docked first and takes the bottom 200 px; middle fills
        // the rest.
        right.Controls.Add(middle);
        right.Controls.Add(impLog);

        // Left is added last, so it is docked first and gets its 430 px strip before right fills
        // the remaining width.
        page.Controls.Add(right);
        page.Controls.Add(left);
        impPick.Click += (s, e) => ImpPick();
        impBuild.Click += (s, e) => ImpBuild();
        impInstall.Click += (s, e) => ImpInstall();
        // Creates MODS beside exeDir if it is missing, then opens it in Explorer; the path is
        // quoted so that spaces in it survive.
        impOpen.Click += (s, e) => { string dir = Path.Combine(exeDir, "MODS"); Directory.CreateDirectory(dir); System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); };
        // When this variable holds a path, the form loads it once shown, and a 500 ms timer polls
        // until Build is enabled, then stops itself and builds exactly once.
        string test = Environment.GetEnvironmentVariable("NT_IMPORT_TEST");
        if (!String.IsNullOrEmpty(test))
        {
            var tm = new Timer { Interval = 500 };
            tm.Tick += (s, e) => { if (impBuild.Enabled) { tm.Stop(); ImpBuild(); } };
            form.Shown += (s, e) => { impFile.Text = test; ImpLoadFile(test); tm.Start(); };
        }
        ImpLogLine(E("Escolha um FBX (de preferência com esqueleto e pesos) ou um OBJ. Feche o jogo antes de instalar.",
            "Pick an FBX (preferably with a skeleton and weights) or an OBJ. Close the game before installing.",
            "Elige un FBX (mejor con esqueleto y pesos) o un OBJ. Cierra el juego antes de instalar."));
    }

    static void ImpLogLine(string s)
    {
        // Calls from another thread are re-posted to the UI thread; BeginInvoke returns at once,
        // so the line is appended later, not before the call returns.
        if (impLog.InvokeRequired) { impLog.BeginInvoke(new Action(() => ImpLogLine(s))); return; }
        impLog.AppendText(s + Environment.NewLine);
    }

    static void ImpPick()
    {
        // The first filter entry accepts both extensions; the others narrow it to one.
        using (var d = new OpenFileDialog { Filter = E("Modelos 3D", "3D models", "Modelos 3D") + "|*.fbx;*.obj|FBX|*.fbx|OBJ|*.obj" })
        {
            // A cancelled dialog returns without loading anything or changing the current model.
            if (d.ShowDialog() != DialogResult.OK) return;
            ImpLoadFile(d.FileName);
        }
    }
}
