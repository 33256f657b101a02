/*
 * Builds the main WinForms window: it fills the pt/en/es text table, lays out the controls and
 * four tabs, finds the game folder, and lists its 2D and 3D packs. The packs are scanned on a
 * background thread, and the results come back to the UI thread through BeginInvoke. Picking a 2D
 * pack builds one card per texture, and each card can replace, revert or export that texture. An
 * edited texture is just a PNG under the TEXTURAS project folder, at the path ProjectFile builds,
 * and that file's existence is what marks it as edited. The code shares static fields across these
 * steps: form, allPacks, current, currentPack and projectDir.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IO = System.IO;

internal static partial class Gui
{
    /// <summary>
    /// Adds keys to the L table (language code, then key, then text) for pt, en and es; indexer
    /// assignment adds a key or overwrites it, so it relies on L already holding the three inner
    /// dictionaries. The {0}, {1} and {2} placeholders are filled by the arguments given to T.
    /// </summary>
    static void AddModelTabTexts()
    {
        L["pt"]["tab2d"] = "Imagens 2D";
        L["pt"]["tabmdl"] = "Modelos 3D";
        L["pt"]["charaonly"] = "só personagens";
        L["pt"]["mdlhint"] = "Escolha um modelo. Arraste para girar, botão direito para mover, roda do mouse para zoom.";
        L["pt"]["noshared"] = "textura que não está no jogo: {0}";
        L["en"]["noshared"] = "texture not in the game data: {0}";
        L["es"]["noshared"] = "textura que no está en el juego: {0}";
        L["en"]["tab2d"] = "2D images";
        L["en"]["tabmdl"] = "3D models";
        L["en"]["charaonly"] = "characters only";
        L["en"]["mdlhint"] = "Pick a model. Drag to turn, right button to move, mouse wheel to zoom.";
        L["es"]["tab2d"] = "Imágenes 2D";
        L["es"]["tabmdl"] = "Modelos 3D";
        L["es"]["charaonly"] = "solo personajes";
        L["es"]["mdlhint"] = "Elige un modelo. Arrastra sobre la imagen para girarlo, rueda del ratón para el zoom.";

        // The keys, pt, en and es arrays are parallel, so index i of each gives the same key's
        // text; for example keys[6] "exportobj" pairs with "Exportar OBJ..." and "Export OBJ...".
        // Adding a key means adding a text to all three arrays at the same position.
        string[] keys = { "kchara", "kmap", "kobj", "kweapon", "kevent", "kall",
            "exportobj", "resetview", "mdlstats", "orbithint", "flyhint", "exported" };
        string[] pt = { "Personagens", "Mapas (cenários e céus)", "Objetos", "Armas",
            "Cenas (eventos)", "Tudo", "Exportar OBJ...", "Câmera inicial",
            "{0} partes, {1} texturas, {2} triângulos",
            "arraste: girar | botão direito: mover | roda: zoom | R: câmera inicial",
            "arraste: olhar | W/A/S/D: andar | Q/E: descer/subir | Shift: rápido | roda: avançar | R: câmera inicial | C: colisões (paredes invisíveis)",
            "Exportado para {0}" };
        string[] en = { "Characters", "Maps (stages and skies)", "Objects", "Weapons",
            "Scenes (events)", "Everything", "Export OBJ...", "Reset camera",
            "{0} parts, {1} textures, {2} triangles",
            "drag: turn | right button: move | wheel: zoom | R: reset camera",
            "drag: look | W/A/S/D: move | Q/E: down/up | Shift: fast | wheel: forward | R: reset camera | C: collisions (invisible walls)",
            "Exported to {0}" };
        string[] es = { "Personajes", "Mapas (escenarios y cielos)", "Objetos", "Armas",
            "Escenas (eventos)", "Todo", "Exportar OBJ...", "Cámara inicial",
            "{0} partes, {1} texturas, {2} triángulos",
            "arrastra: girar | botón derecho: mover | rueda: zoom | R: cámara inicial",
            "arrastra: mirar | W/A/S/D: moverse | Q/E: bajar/subir | Shift: rápido | rueda: avanzar | R: cámara inicial | C: colisiones (paredes invisibles)",
            "Exportado a {0}" };
        // Loops over keys.Length, so a language array shorter than keys throws
        // IndexOutOfRangeException here.
        for (int i = 0; i < keys.Length; i++)
        {
            L["pt"][keys[i]] = pt[i];
            L["en"][keys[i]] = en[i];
            L["es"][keys[i]] = es[i];
        }
        L["pt"]["mdlhint"] = "Escolha um modelo ou mapa na lista.";
        L["en"]["mdlhint"] = "Pick a model or a map from the list.";
        L["es"]["mdlhint"] = "Elige un modelo o un mapa de la lista.";

        L["pt"]["importobj"] = "Importar OBJ...";
        L["en"]["importobj"] = "Import OBJ...";
        L["es"]["importobj"] = "Importar OBJ...";
        // importask takes three arguments: the mod name, the number of edited parts and the total
        // number of parts.
        L["pt"]["importask"] = "Criar o mod \"{0}\" na pasta MODS com {1} de {2} partes editadas?\n\nO jogo usa as novas posições dos vértices deste modelo. Feche o jogo antes.";
        L["en"]["importask"] = "Create the mod \"{0}\" in the MODS folder with {1} of {2} parts edited?\n\nThe game uses this model's new vertex positions. Close the game first.";
        L["es"]["importask"] = "¿Crear el mod \"{0}\" en la carpeta MODS con {1} de {2} partes editadas?\n\nEl juego usa las nuevas posiciones de los vértices de este modelo. Cierra el juego antes.";
        L["pt"]["importbad"] = "Ignoradas (vértices a mais ou a menos; não adicione nem apague vértices): {0}";
        L["en"]["importbad"] = "Skipped (vertices added or removed; keep the count): {0}";
        L["es"]["importbad"] = "Ignoradas (vértices de más o de menos; no añadas ni borres vértices): {0}";
        L["pt"]["importnone"] = "Nenhuma parte do OBJ bate com o modelo (exporte com \"Exportar OBJ...\", edite sem adicionar ou apagar vértices e mantenha os nomes partN). {0}";
        L["en"]["importnone"] = "No part of the OBJ matches the model (export with \"Export OBJ...\", edit without adding or removing vertices and keep the partN names). {0}";
        L["es"]["importnone"] = "Ninguna parte del OBJ coincide con el modelo (exporta con \"Exportar OBJ...\", edita sin añadir ni borrar vértices y mantén los nombres partN). {0}";
        L["pt"]["importdone"] = "Mod criado em {0}.\n\nAbra o jogo para ver. Para voltar ao normal, apague essa pasta.";
        L["en"]["importdone"] = "Mod created in {0}.\n\nStart the game to see it. To undo, delete that folder.";
        L["es"]["importdone"] = "Mod creado en {0}.\n\nAbre el juego para verlo. Para deshacerlo, borra esa carpeta.";
        L["pt"]["animrest"] = "(pose de repouso)";
        L["en"]["animrest"] = "(rest pose)";
        L["es"]["animrest"] = "(pose de reposo)";
        L["pt"]["animplay"] = "▶ Tocar";
        L["en"]["animplay"] = "▶ Play";
        L["es"]["animplay"] = "▶ Reproducir";
        L["pt"]["animpause"] = "❚❚ Pausar";
        L["en"]["animpause"] = "❚❚ Pause";
        L["es"]["animpause"] = "❚❚ Pausa";
        L["pt"]["animmove"] = "Andar pelo mundo";
        L["en"]["animmove"] = "Move in the world";
        L["es"]["animmove"] = "Moverse por el mundo";
        L["pt"]["animcount"] = "{0} animações";
        L["en"]["animcount"] = "{0} animations";
        L["es"]["animcount"] = "{0} animaciones";
        L["pt"]["playas"] = "Jogar com este corpo...";
        L["en"]["playas"] = "Play with this body...";
        L["es"]["playas"] = "Jugar con este cuerpo...";
        L["pt"]["playasno"] = "Escolha um personagem (lista \"Personagens\").";
        L["en"]["playasno"] = "Pick a character (\"Characters\" list).";
        L["es"]["playasno"] = "Elige un personaje (lista \"Personajes\").";
        // playasask takes the mod name as {0} and the chosen character as {1}.
        L["pt"]["playasask"] = "Criar o mod \"{0}\" na pasta MODS?\n\nO protagonista (todas as roupas) passa a usar o corpo de {1}, com o esqueleto e as animações dele.\nFeche o jogo antes.";
        L["en"]["playasask"] = "Create the mod \"{0}\" in the MODS folder?\n\nThe hero (every outfit) will use the body of {1}, with the hero's skeleton and animations.\nClose the game first.";
        L["es"]["playasask"] = "¿Crear el mod \"{0}\" en la carpeta MODS?\n\nEl protagonista (todos los trajes) usará el cuerpo de {1}, con su esqueleto y sus animaciones.\nCierra el juego antes.";
        L["pt"]["playasdone"] = "Mod criado em {0}.\n\nAbra o jogo para ver. Para voltar ao normal, apague essa pasta.\nDeixe só um mod de corpo na pasta MODS.";
        L["en"]["playasdone"] = "Mod created in {0}.\n\nStart the game to see it. To go back to normal, delete that folder.\nKeep only one body mod in the MODS folder.";
        L["es"]["playasdone"] = "Mod creado en {0}.\n\nAbre el juego para verlo. Para volver a la normalidad, borra esa carpeta.\nDeja solo un mod de cuerpo en la carpeta MODS.";
    }

    [STAThread]
    public static int Run()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // AddModelTabTexts runs before any text is applied, so ApplyText and the tab builders find these
        // keys.
        AddModelTabTexts();

        // The project folder and the ini file sit next to the executable, so edits and the saved
        // game path move with the tool.
        exeDir = AppDomain.CurrentDomain.BaseDirectory;
        projectDir = IO.Path.Combine(exeDir, "TEXTURAS");
        iniPath = IO.Path.Combine(exeDir, "NierTextureTool.ini");
        // The UI language follows the system's two-letter code when L has it; any other code, such
        // as "de", falls back to "en".
        string sys = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        ui = L.ContainsKey(sys) ? sys : "en";

        form = new System.Windows.Forms.Form();
        form.Width = 1280; form.Height = 820; form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        form.MinimumSize = new System.Drawing.Size(900, 560);

        var top = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 36, Padding = new System.Windows.Forms.Padding(8, 6, 8, 0) };
        mediaLabel = new System.Windows.Forms.Label { AutoSize = true, Left = 8, Top = 10 };
        mediaBox = new System.Windows.Forms.TextBox { Left = 230, Top = 6, Width = 520, ReadOnly = true };
        browse = new System.Windows.Forms.Button { Left = 758, Top = 5, Width = 90 };
        uiLabel = new System.Windows.Forms.Label { AutoSize = true, Left = 900, Top = 10 };
        uiBox = new System.Windows.Forms.ComboBox { Left = 960, Top = 6, Width = 110, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        uiBox.Items.AddRange(new object[] { "Português", "English", "Español" });
        // Item order here (pt, en, es) must match the index mapping in the SelectedIndexChanged
        // handler below.
        uiBox.SelectedIndex = ui == "pt" ? 0 : (ui == "en" ? 1 : 2);
        top.Controls.AddRange(new System.Windows.Forms.Control[] { mediaLabel, mediaBox, browse, uiLabel, uiBox });

        var left = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Left, Width = 290 };
        searchBox = new System.Windows.Forms.TextBox { Dock = System.Windows.Forms.DockStyle.Top };
        textOnly = new System.Windows.Forms.CheckBox { Dock = System.Windows.Forms.DockStyle.Top, Checked = true, Height = 24 };
        packList = new System.Windows.Forms.ListBox { Dock = System.Windows.Forms.DockStyle.Fill, IntegralHeight = false };
        // A docked control added later is laid out nearer the edge, so the Fill list goes in first
        // and takes what the two Top strips leave; searchBox, added last, ends up topmost.
        left.Controls.Add(packList); left.Controls.Add(textOnly); left.Controls.Add(searchBox);

        cards = new System.Windows.Forms.FlowLayoutPanel
        { Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true, Padding = new System.Windows.Forms.Padding(8),
          BackColor = System.Drawing.Color.FromArgb(34, 34, 38) };

        var bottom = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 78 };
        destLabel = new System.Windows.Forms.Label { AutoSize = true, Left = 8, Top = 10 };
        asMod = new System.Windows.Forms.RadioButton { Left = 80, Top = 6, Width = 150, Checked = true };
        modName = new System.Windows.Forms.TextBox { Left = 232, Top = 6, Width = 180, Text = "MeuMod" };
        asLang = new System.Windows.Forms.RadioButton { Left = 430, Top = 6, Width = 170 };
        langBox = new System.Windows.Forms.ComboBox { Left = 602, Top = 6, Width = 170, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        build = new System.Windows.Forms.Button { Left = 790, Top = 4, Width = 110, Height = 26, Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont, System.Drawing.FontStyle.Bold) };
        openProj = new System.Windows.Forms.Button { Left = 910, Top = 4, Width = 190, Height = 26 };
        // status sits under the button row and shows progress, errors and the project path.
        status = new System.Windows.Forms.Label { Left = 8, Top = 36, Width = 1200, Height = 36, AutoSize = false };
        projLabel = new System.Windows.Forms.Label { Visible = false };
        bottom.Controls.AddRange(new System.Windows.Forms.Control[] { destLabel, asMod, modName, asLang, langBox, build, openProj, status });

        tabs = new System.Windows.Forms.TabControl { Dock = System.Windows.Forms.DockStyle.Fill };
        var textureTab = new System.Windows.Forms.TabPage();
        var modelTab = new System.Windows.Forms.TabPage();
        var editorTab = new System.Windows.Forms.TabPage();
        var importTab = new System.Windows.Forms.TabPage();
        // As with the left panel, the Fill control cards is added before the Left-docked list
        // panel.
        textureTab.Controls.Add(cards); textureTab.Controls.Add(left);
        tabs.TabPages.Add(textureTab); tabs.TabPages.Add(modelTab); tabs.TabPages.Add(editorTab); tabs.TabPages.Add(importTab);
        // The other three tabs are filled here, before the first ApplyText, so ApplyModelText,
        // ApplyEditorText and ApplyImportText find their controls.
        BuildModelTab(modelTab);
        BuildEditorTab(editorTab);
        BuildImportTab(importTab);

        // tabs (Fill) is added before the Top and Bottom panels so it takes the space between
        // them.
        form.Controls.Add(tabs); form.Controls.Add(top); form.Controls.Add(bottom);

        browse.Click += delegate { PickMedia(); };
        // Switching language re-applies every text at once, including the cards of the open pack.
        uiBox.SelectedIndexChanged += delegate { ui = uiBox.SelectedIndex == 0 ? "pt" : (uiBox.SelectedIndex == 1 ? "en" : "es"); ApplyText(); };
        searchBox.TextChanged += delegate { FillPacks(); };
        textOnly.CheckedChanged += delegate { FillPacks(); };
        packList.SelectedIndexChanged += delegate { ShowPack(); };
        build.Click += delegate { DoBuild(); };
        // The folder is created first so Explorer always opens an existing path; the quotes keep
        // paths with spaces together.
        openProj.Click += delegate { IO.Directory.CreateDirectory(projectDir);
            System.Diagnostics.Process.Start("explorer.exe", "\"" + projectDir + "\""); };

        ApplyText();
        RefreshLanguages();
        // Loading waits for Shown so the window handle exists before the worker thread calls
        // form.BeginInvoke, and so a folder dialog opens over a visible window.
        form.Shown += delegate { StartLoad(); };
        System.Windows.Forms.Application.Run(form);
        return 0;
    }

    /// <summary>
    /// Sets every visible text from T for the current ui value; it is safe to call again at any
    /// time because it only assigns texts.
    /// </summary>
    static void ApplyText()
    {
        form.Text = T("title");
        mediaLabel.Text = T("media"); browse.Text = T("browse");
        // The search prompt goes into Tag, not Text, so changing language never alters the query
        // or fires FillPacks.
        searchBox.Tag = T("search");
        textOnly.Text = T("textonly"); build.Text = T("build");
        destLabel.Text = T("dest"); asMod.Text = T("asmod"); asLang.Text = T("aslang"); openProj.Text = T("openproj");
        uiLabel.Text = T("uilang");
        // The tab texts are skipped while tabs has not been created.
        if (tabs != null)
        {
            tabs.TabPages[0].Text = T("tab2d"); tabs.TabPages[1].Text = T("tabmdl");
            ApplyModelText(); ApplyEditorText(); ApplyImportText();
        }
        // Cards take their texts when they are made, so the open pack is rebuilt for them to pick
        // up the new language.
        if (current != null) ShowPack();
        status.Text = T("project", projectDir);
    }

    /// <summary>
    /// Each subfolder of TEXT except EXAMPLE (any case) becomes a target language, and the first
    /// one is selected. With no TEXT folder or no subfolders, the list stays empty and nothing is
    /// selected.
    /// </summary>
    static void RefreshLanguages()
    {
        langBox.Items.Clear();
        string textDir = IO.Path.Combine(exeDir, "TEXT");
        if (IO.Directory.Exists(textDir))
            foreach (var d in IO.Directory.GetDirectories(textDir))
                if (!IO.Path.GetFileName(d).Equals("EXAMPLE", StringComparison.OrdinalIgnoreCase))
                    langBox.Items.Add(IO.Path.GetFileName(d));
        if (langBox.Items.Count > 0) langBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Tries sources in order and returns the first folder that passes HasGame. The order is the
    /// path saved in the ini, then media beside or above the exe, then the game_data_root entries
    /// of nier.toml. It returns null when no source matches. Errors reading either file are
    /// swallowed, so a broken file only skips that source.
    /// </summary>
    static string FindMedia()
    {
        // 1) what the user picked before
        try { if (IO.File.Exists(iniPath))
        { string s = IO.File.ReadAllText(iniPath).Trim(); if (HasGame(s)) return s; } } catch { }
        // 2) next to the exe (portable)
        // 3) the NieR Automata Mod Loader (nier.toml)
        string toml = IO.Path.Combine(exeDir, "nier.toml");
        // These two guesses are checked before anything from nier.toml, because the list is
        // searched in order.
        var guesses = new List<string> { IO.Path.Combine(exeDir, "media"), IO.Path.Combine(exeDir, "..", "media") };
        // For each line starting with game_data_root, it takes the text after the first '=', trims
        // spaces and quotes and turns '/' into '\'. For example, "C:/Game" becomes C:\Game, and
        // both C:\Game\media and C:\Game are added as guesses.
        try { if (IO.File.Exists(toml)) foreach (string line in IO.File.ReadAllLines(toml))
            if (line.TrimStart().StartsWith("game_data_root"))
            { string v = line.Substring(line.IndexOf('=') + 1).Trim().Trim('"').Replace('/', '\\');
                guesses.Add(IO.Path.Combine(v, "media")); guesses.Add(v); } } catch { }
        // Guesses are returned as full paths, which resolves the ".." one; the ini path is
        // returned as stored.
        foreach (string g in guesses)
            if (HasGame(g)) return IO.Path.GetFullPath(g);
        return null;
    }

    /// <summary>
    /// A folder counts as game data if it holds layer1.cpk or XIso.ImageAt returns something for
    /// it. Any exception, such as from a malformed path, makes it false.
    /// </summary>
    static bool HasGame(string p)
    {
        try { return IO.File.Exists(IO.Path.Combine(p, "layer1.cpk")) || XIso.ImageAt(p) != null; }
        catch { return false; }
    }

    /// <summary>
    /// The chosen folder is saved to the ini only after it passes HasGame, so FindMedia finds it
    /// first on the next start; then loading restarts. Cancelling leaves everything as it was.
    /// </summary>
    static void PickMedia()
    {
        using (var fb = new System.Windows.Forms.FolderBrowserDialog { Description = T("nomedia") })
        {
            if (fb.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            if (!HasGame(fb.SelectedPath)) { System.Windows.Forms.MessageBox.Show(T("nomedia")); return; }
            IO.File.WriteAllText(iniPath, fb.SelectedPath);
            StartLoad();
        }
    }

    /// <summary>
    /// Runs on the UI thread and is called by PickMedia. When no folder is found it opens
    /// PickMedia, which calls back here only after a valid pick, so cancelling ends the cycle.
    /// </summary>
    static void StartLoad()
    {
        string media = FindMedia();
        if (media == null) { status.Text = T("nomedia"); PickMedia(); return; }
        mediaBox.Text = media;
        status.Text = T("loading");
        form.Cursor = System.Windows.Forms.Cursors.WaitCursor;

        // Opening and scanning the cpk files happens off the UI thread; IsBackground keeps the
        // thread from holding the process open after the window closes.
        new System.Threading.Thread(delegate()
        {
            try
            {
                Cpk[] cpks = Program.OpenCpks(media);
                var list = new List<PackInfo>(); var mlist = new List<PackInfo>();
                foreach (var c in cpks)
                {
                    // The index of one cpk's files by path, ignoring case, lets each file find its
                    // pair in the same archive. Duplicate paths make ToDictionary throw, which
                    // ends up in the catch below.
                    var byPath = c.Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase);
                    foreach (var v in c.Files)
                    {
                        // A .2DV or .MDV file is listed only with a sibling of the same folder and
                        // base name ending in .2DP or .MDP. For example, dir/ABC.2DV pairs with
                        // dir/ABC.2DP and gets Name "ABC"; a file without a pair is skipped.
                        bool is2d = v.Name.EndsWith(".2DV", StringComparison.OrdinalIgnoreCase);
                        bool is3d = v.Name.EndsWith(".MDV", StringComparison.OrdinalIgnoreCase);
                        if (!is2d && !is3d) continue; string name = v.Name.Substring(0, v.Name.Length - 4);
                        CpkEntry pack; if (!byPath.TryGetValue(v.Dir + "/" + name + (is2d ? ".2DP" : ".MDP"), out pack)) continue;
                        (is2d ? list : mlist).Add(new PackInfo { Cpk = c, V = v, P = pack, Dir = v.Dir, Name = name });
                    }
                }
                // Both lists are sorted by Key, ignoring case, so the list boxes show them in that
                // order.
                list.Sort(delegate(PackInfo a, PackInfo b) { return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase); });
                mlist.Sort(delegate(PackInfo a, PackInfo b) { return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase); });
                // One BeginInvoke publishes both lists together and refreshes both list views on
                // the UI thread, then runs RunTest when TestModel is set.
                form.BeginInvoke(new Action(delegate { allPacks = list; allModels = mlist;
                    form.Cursor = System.Windows.Forms.Cursors.Default; FillPacks(); FillModels();
                    status.Text = T("project", projectDir);
                    if (TestModel != null) RunTest(); }));
            }
            catch (Exception e)
            {
                // Any failure during loading is shown in status; allPacks and allModels keep their
                // previous values.
                form.BeginInvoke(new Action(delegate {
                    form.Cursor = System.Windows.Forms.Cursors.Default;
                    status.Text = T("err", e.Message); }));
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// True when the pack name starts, ignoring case, with any prefix in TextPacks.
    /// </summary>
    static bool HasText(PackInfo p) { return System.Linq.Enumerable.Any(TextPacks, delegate (string t) { return p.Name.StartsWith(t, StringComparison.OrdinalIgnoreCase); }); }

    /// <summary>
    /// Rebuilds the visible list from allPacks and does nothing until loading has set it. A pack
    /// stays when it passes the text-only filter, if that is checked, and its Key contains the
    /// query, ignoring case; an empty query matches every pack. The title then shows how many packs
    /// are listed.
    /// </summary>
    static void FillPacks()
    {
        if (allPacks == null) return;
        string q = searchBox.Text.Trim();
        var shown = allPacks.Where(delegate (PackInfo p)
        { return (!textOnly.Checked || HasText(p))
            && (q == "" || p.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0); }).ToList();
        packList.BeginUpdate(); packList.Items.Clear();
        foreach (var p in shown) packList.Items.Add(p);
        packList.EndUpdate();
        packList.DisplayMember = "Key";
        form.Text = T("title") + "  —  " + T("packs", shown.Count);
    }

    /// <summary>
    /// Mirrors the pack's folder under the project folder: projectDir, then Dir with '/' as the
    /// path separator, then the pack name, then the Safe form of the texture name with .png. The
    /// pack and texture decide the path, so one texture always maps to one file.
    /// </summary>
    static string ProjectFile(PackInfo p, Tex2D t)
    {
        return IO.Path.Combine(projectDir, p.Dir.Replace('/', IO.Path.DirectorySeparatorChar), p.Name, Program.Safe(t.Name) + ".png");
    }

    /// <summary>
    /// Expects rgba to hold w*h*4 bytes, top row first. Format32bppArgb stores bytes in memory as
    /// B, G, R, A, so red and blue are swapped; for example, RGBA (255,0,0,255) becomes
    /// (0,0,255,255). Each row is copied to Scan0 + y*Stride, since a row in memory starts at its
    /// stride.
    /// </summary>
    internal static System.Drawing.Bitmap ToBitmap(byte[] rgba, int w, int h)
    {
        var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var d = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // System.Drawing wants BGRA
        byte[] line = new byte[w * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int si = (y * w + x) * 4;
                line[x * 4] = rgba[si + 2]; line[x * 4 + 1] = rgba[si + 1];
                line[x * 4 + 2] = rgba[si]; line[x * 4 + 3] = rgba[si + 3];
            }
            System.Runtime.InteropServices.Marshal.Copy(line, 0, d.Scan0 + y * d.Stride, line.Length);
        }
        bmp.UnlockBits(d); return bmp;
    }

    /// <summary>
    /// Builds a 16x16 tile with two lighter 8x8 squares on the diagonal; tiled behind a picture, it
    /// shows a checkerboard wherever pixels are transparent.
    /// </summary>
    static System.Drawing.Bitmap Checker()
    {
        var bmp = new System.Drawing.Bitmap(16, 16);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.Clear(System.Drawing.Color.FromArgb(70, 70, 76));
            g.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 90, 98)), 0, 0, 8, 8);
            g.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 90, 98)), 8, 8, 8, 8);
        }
        return bmp;
    }

    /// <summary>
    /// Loads the selected pack from its two cpk entries and replaces the cards with one per
    /// texture. Errors go to status, and the cursor is reset either way because the catch swallows
    /// them.
    /// </summary>
    static void ShowPack()
    {
        var p = packList.SelectedItem as PackInfo; if (p == null) return;
        current = p;
        form.Cursor = System.Windows.Forms.Cursors.WaitCursor;
        try
        {
            currentPack = Pack2D.Load(p.Name, p.Cpk.Read(p.V), p.Cpk.Read(p.P));
            cards.SuspendLayout();
            // Cards of the previous pack are disposed, not only removed, so their controls are
            // released; from a copy, since each Dispose takes its card out of the collection.
            foreach (System.Windows.Forms.Control c in cards.Controls.Cast<System.Windows.Forms.Control>().ToList()) c.Dispose();
            cards.Controls.Clear();
            foreach (Tex2D t in currentPack.Textures) cards.Controls.Add(MakeCard(p, currentPack, t));
            cards.ResumeLayout();
        }
        catch (Exception e) { status.Text = T("err", e.Message); }
        form.Cursor = System.Windows.Forms.Cursors.Default;
    }

    /// <summary>
    /// Builds one card for texture t. The closures below capture p, pack and t, so each card's
    /// buttons and drops act only on its own texture.
    /// </summary>
    static System.Windows.Forms.Control MakeCard(PackInfo p, Pack2D pack, Tex2D t)
    {
        var box = new System.Windows.Forms.Panel { Width = 300, Height = 250,
            Margin = new System.Windows.Forms.Padding(6), BackColor = System.Drawing.Color.FromArgb(48, 48, 54) };
        var pic = new System.Windows.Forms.PictureBox { Left = 6, Top = 6, Width = 288, Height = 150,
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, BackgroundImage = checker,
            BackgroundImageLayout = System.Windows.Forms.ImageLayout.Tile };
        var name = new System.Windows.Forms.Label { Left = 6, Top = 160, Width = 200, Height = 18, Text = t.Name, ForeColor = System.Drawing.Color.White };
        var mark = new System.Windows.Forms.Label { Left = 206, Top = 160, Width = 88, Height = 18,
            ForeColor = System.Drawing.Color.Gold, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
        var info = new System.Windows.Forms.Label { Left = 6, Top = 180, Width = 288, Height = 18,
            ForeColor = System.Drawing.Color.Silver, Text = T("tex", t.Width, t.Height, t.FormatName) };
        var replace = new System.Windows.Forms.Button { Left = 6, Top = 204, Width = 100, Height = 26, Text = T("replace") };
        var revert = new System.Windows.Forms.Button { Left = 110, Top = 204, Width = 84, Height = 26, Text = T("revert") };
        var export = new System.Windows.Forms.Button { Left = 198, Top = 204, Width = 96, Height = 26, Text = "PNG ⤓" };
        foreach (var b in new[] { replace, revert, export }) { b.FlatStyle = System.Windows.Forms.FlatStyle.Flat; b.BackColor = System.Drawing.Color.WhiteSmoke; b.ForeColor = System.Drawing.Color.Black; }
        box.Controls.AddRange(new System.Windows.Forms.Control[] { pic, name, mark, info, replace, revert, export });

        // Shows the edited PNG if one exists, or otherwise decodes the game texture when its
        // format is supported. An unsupported texture with no edit, or any load error, leaves the
        // picture empty.
        Action refresh = delegate
        {
            // The old image is disposed after it is detached, so rebuilding cards or reverting
            // does not keep GDI+ bitmaps alive.
            if (pic.Image != null) { var od = pic.Image; pic.Image = null; od.Dispose(); }
            string f = ProjectFile(p, t); bool has = IO.File.Exists(f);
            try
            {
                // The file is copied into a new Bitmap and the file-backed one disposed, because
                // GDI+ keeps the file locked while a Bitmap built from it lives; that lock would
                // stop revert from deleting it or apply from overwriting it.
                if (has) using (var bmp = new System.Drawing.Bitmap(f))
                    pic.Image = new System.Drawing.Bitmap(bmp);
                else if (t.Supported)
                    pic.Image = ToBitmap(pack.Decode(t), t.Width, t.Height);
            }
            catch { }
            // The edited mark and the revert button follow only whether the project file exists,
            // and TextureChanged is notified after each refresh.
            mark.Text = has ? T("edited") : "";
            revert.Enabled = has;
            TextureChanged();
        };
        refresh();
        // Replace and export need a format pack.Decode supports; revert does not, since it only
        // deletes a file.
        replace.Enabled = export.Enabled = t.Supported;
        // Reads the PNG's size first; a mismatch asks the user and stops unless they answer Yes.
        // For example, a 512x256 file for a 1024x1024 texture passes 512, 256, 1024, 1024 to
        // sizewarn. The copy overwrites any earlier edit, and errors are shown in a message box.
        Action<string> apply = delegate(string file)
        {
            try
            {
                int w, h; PngIo.Load(file, out w, out h);
                if (w != t.Width || h != t.Height)
                    if (System.Windows.Forms.MessageBox.Show(T("sizewarn", w, h, t.Width, t.Height),
                        form.Text, System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes) return;
                string dest = ProjectFile(p, t);
                IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(dest));
                IO.File.Copy(file, dest, true);
                refresh();
            }
            catch (Exception e) { System.Windows.Forms.MessageBox.Show(T("err", e.Message)); }
        };
        replace.Click += delegate
        {
            using (var d = new System.Windows.Forms.OpenFileDialog { Filter = T("png") })
                if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) apply(d.FileName);
        };
        // Deleting the project file returns the card to the game texture; a failed delete is
        // ignored and refresh shows whatever file remains.
        revert.Click += delegate
        {
            try { IO.File.Delete(ProjectFile(p, t)); } catch { }
            refresh();
        };
        // Export writes the decoded game texture, not the edited PNG in the project folder.
        export.Click += delegate
        {
            using (var d = new System.Windows.Forms.SaveFileDialog { Filter = T("png"), FileName = Program.Safe(t.Name) + ".png" })
                if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    PngIo.Save(d.FileName, pack.Decode(t), t.Width, t.Height);
        };
        // drag and drop on the card or the picture
        box.AllowDrop = pic.AllowDrop = true;
        // Only file drops get the Copy effect; any other data keeps the effect at None, so no drop
        // follows.
        System.Windows.Forms.DragEventHandler over = delegate(object s, System.Windows.Forms.DragEventArgs e)
        { if (e.Data.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)) e.Effect = System.Windows.Forms.DragDropEffects.Copy; };
        // Only the first dropped file is used, and drops on unsupported textures are ignored.
        System.Windows.Forms.DragEventHandler drop = delegate(object s, System.Windows.Forms.DragEventArgs e)
        {
            var files = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[];
            if (files != null && files.Length > 0 && t.Supported) apply(files[0]);
        };
        // The picture covers most of the card and receives drags over itself, so both controls get
        // the same handlers.
        box.DragEnter += over; pic.DragEnter += over; box.DragDrop += drop; pic.DragDrop += drop;
        return box;
    }
}
