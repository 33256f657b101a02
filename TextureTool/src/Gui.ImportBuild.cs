/*
 * Builds, previews and installs an imported 3D model, and also lays out the model tab. ImpBuild
 * gathers the import tab's settings into a string map and runs Outfit.Build on a background
 * thread, writing into the IMPORTAR-PREVIA folder. Back on the UI thread it loads the preview
 * images and calls ImpLoadGameResult, which reads the built model, textures, skeleton and motions
 * into shared static fields. ImpShowScene draws either that built result, posed at the selected
 * animation, or the source parts with per-part textures or colours. ImpInstall then copies impOut
 * into MODS and moves any other body mod to MODS-desligados.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static partial class Gui {
    // Loads the model the build just wrote into SWAP so the 3D preview can show it as the game will.
    static void ImpLoadGameResult() {
        // impOut is set by ImpBuild before the build runs, and the file names use the fixed base
        // name NIER030 that ImpBuild passes to Outfit.Build.
        string swap = Path.Combine(impOut, "SWAP");
        string mdvPath = Path.Combine(swap, "NIER030-EM-NIER030.MDV");
        string mdpPath = Path.Combine(swap, "NIER030.MDP");
        // When either file is missing this returns quietly, and the game fields from any earlier
        // build stay as they were.
        if (!File.Exists(mdvPath) || !File.Exists(mdpPath)) return;
        byte[] mdv = File.ReadAllBytes(mdvPath);
        MdlFile mdl = MdlFile.Load("NIER030", mdv, File.ReadAllBytes(mdpPath));
        impGameParts = mdl.Parts();
        Pack2D pack = mdl.Textures();
        // The lookup ignores case, so a part's Tex key finds its texture whatever its casing.
        impGameImgs = new Dictionary<string, MdlFile.Img>(StringComparer.OrdinalIgnoreCase);
        foreach (Tex2D tex in pack.Textures) {
            if (!tex.Supported) continue;
            // A texture that fails to decode is skipped, so one bad texture still lets the rest
            // load.
            try { impGameImgs[tex.Name] = MdlFile.Img.Make(pack.Decode(tex), tex.Width, tex.Height); }
            catch { }
        }
        impGameMotions = new List<Motion>();
        try { impGameSkel = Anim.Load(mdv, impGameMotions); }
        catch { impGameSkel = null; }
        impAnims.Items.Clear();
        // Entry 0 is the rest pose, so motion i sits at list index i+1; the 8-character "nier030_"
        // prefix is cut off for display.
        impAnims.Items.Add(E("(pose de repouso)", "(rest pose)", "(pose de reposo)"));
        foreach (Motion motion in impGameMotions)
            impAnims.Items.Add(motion.Name.StartsWith("nier030_", StringComparison.OrdinalIgnoreCase) ? motion.Name.Substring(8) : motion.Name);
        // Start on a running animation when there is one: it shows the most of the body.
        int run = impGameMotions.FindIndex(mo => mo.Name.IndexOf("dash", StringComparison.OrdinalIgnoreCase) >= 0
                                              || mo.Name.IndexOf("run", StringComparison.OrdinalIgnoreCase) >= 0);
        // The +1 skips the rest-pose entry: for motions "idle" and "nier030_dash", FindIndex
        // returns 1 and index 2 is selected.
        impAnims.SelectedIndex = run >= 0 ? run + 1 : 0;
        impAnims.Enabled = impGameSkel != null && impGameMotions.Count > 0;
        impShowGame.Enabled = true;
        impShowGame.Checked = true;
        // keepCamera is false here, but ImpShowScene still keeps the camera if a scene was already
        // shown in the same mode.
        ImpShowScene(false);
    }

    /// <summary>
    /// Draws the built game model (mode 1) when "show game" is ticked and a result exists, and the
    /// source parts (mode 0) otherwise.
    /// </summary>
    static void ImpShowScene(bool keepCamera) {
        if (impView == null) return;
        int mode = impShowGame.Checked && impGameParts != null ? 1 : 0;
        // The camera is kept only when the mode did not change. For example, going from the source
        // view (0) to the game view (1) resets the camera even if keepCamera was passed as true.
        keepCamera = (keepCamera || impSceneShown) && mode == impLastMode;
        impLastMode = mode;
        if (impShowGame.Checked && impGameParts != null) {
            List<MdlFile.MeshPart> gameParts = impGameParts;
            float[] joints = null;
            int anim = impAnims.SelectedIndex;
            // Index 0 means the rest pose, so parts are drawn unskinned unless a skeleton exists
            // and a real motion is selected.
            if (impGameSkel != null && anim >= 1 && anim - 1 < impGameMotions.Count) {
                Motion motion = impGameMotions[anim - 1];
                // A time past the last frame wraps back to frame 0.
                if (impAnimAt > motion.Frames - 1) impAnimAt = 0f;
                float[][] world = Anim.World(impGameSkel, motion, impAnimAt, false);
                // Each part is skinned with matrices built from this frame's world transforms.
                gameParts = impGameParts.Select(q => Anim.Skin(q, Anim.SkinMatrices(impGameSkel, world))).ToList();
                // Elements 12–14 of each 16-float world matrix are taken as that joint's position
                // for the bone dots.
                if (impBones.Checked) joints = world.SelectMany(w => new float[] { w[12], w[13], w[14] }).ToArray();
            }
            // Ghost triangles and lines belong only to the source alignment view, so they are
            // cleared for the game view.
            impView.Points = joints;
            impView.GhostTris = null;
            impView.Lines = null;
            impView.SetScene(gameParts, impGameImgs, keepCamera);
            impSceneShown = true;
            return;
        }
        // With no source parts there is nothing to draw, so the view is emptied.
        if (impSrcParts.Count == 0) { impView.Clear(); return; }
        List<MdlFile.MeshPart> parts = new List<MdlFile.MeshPart>();
        Dictionary<string, MdlFile.Img> imgs = new Dictionary<string, MdlFile.Img>();
        int sel = impMeshes.SelectedIndex;
        for (int j = 0; j < impSrcParts.Count; j++) {
            // Parts past the end of the checklist are always drawn; only a listed part that is
            // unticked is skipped.
            if (j < impMeshes.Items.Count && !impMeshes.GetItemChecked(j)) continue;
            MdlFile.MeshPart src = impSrcParts[j];
            string key;
            // When ImpTexImage gives null (textures off or no texture), the part falls back to a
            // flat colour.
            MdlFile.Img img = impShowTex.Checked ? ImpTexImage(j < impSrcTex.Count ? impSrcTex[j] : null) : null;
            if (img != null) {
                // The "t" and "c" prefixes keep texture keys and colour keys apart, and the index
                // makes each part's key unique.
                key = "t" + j;
                imgs[key] = img;
            } else {
                // Flat colour per part; the selected part is yellow and the others are dimmed.
                Color col = ImpPartColour(j);
                // Example: colour (200,100,50) with another part selected becomes (70,35,17),
                // because the int cast truncates 17.5.
                double dim = sel >= 0 && sel != j ? 0.35 : 1.0;
                key = "c" + j;
                imgs[key] = sel == j ? ImpSolid(255, 235, 60) : ImpSolid((int)(col.R * dim), (int)(col.G * dim), (int)(col.B * dim));
            }
            // Vertices come from ImpPlaced(j) rather than src.V, so the shown position reflects
            // the part's placement.
            parts.Add(new MdlFile.MeshPart { Tex = key, V = ImpPlaced(j), UV = src.UV, F = src.F, N = src.N });
        }
        // Source joints are shown only without an alignment; the father body and skeleton overlays
        // below appear only with one.
        impView.Points = impBones.Checked && impAlign == null ? impSrcJoints : null;
        impView.GhostTris = impAlign != null && impFatherBody.Checked ? impFatherTris : null;
        impView.Lines = impAlign != null && impFatherSkel.Checked ? impFatherLines : null;
        impView.SetScene(parts, imgs, keepCamera);
        impSceneShown = true;
    }

    static void ImpBuild() {
        // impBusy blocks a second build while the worker thread is still running.
        if (impBusy) return;
        if (string.IsNullOrEmpty(impFile.Text) || !File.Exists(impFile.Text)) {
            MessageBox.Show(E("Escolha o arquivo do modelo.", "Pick the model file.", "Elige el archivo del modelo."), form.Text);
            return;
        }
        if (string.IsNullOrEmpty(mediaBox.Text)) { MessageBox.Show(T("nomedia"), form.Text); return; }
        Dictionary<string, string> map = new Dictionary<string, string>();
        // Names of unticked meshes, regex-escaped so dots or brackets in names match literally.
        List<string> untickedNames = impMeshes.Items.Cast<ImpMesh>()
            .Where((m, i) => !impMeshes.GetItemChecked(i))
            .Select(m => Regex.Escape(m.Name)).ToList();
        // Rejects the case where every part is unticked; an empty checklist is still allowed
        // through.
        if (impMeshes.Items.Count > 0 && untickedNames.Count == impMeshes.Items.Count) {
            MessageBox.Show(E("Marque pelo menos uma parte.", "Tick at least one part.", "Marca al menos una parte."), form.Text);
            return;
        }
        // Example: unticked "Hair" and "Hat.1" give "^(Hair|Hat\.1)$". With none unticked, "^$"
        // matches only an empty name.
        map["sem"] = untickedNames.Count > 0 ? "^(" + string.Join("|", untickedNames) + ")$" : "^$";
        foreach (ImpMesh m in impMeshes.Items) if (m.Follow != null) map["follow:" + m.Name] = m.Follow;
        foreach (ImpMesh m in impMeshes.Items) if (m.Shade != null) map["shade:" + m.Name] = m.Shade;
        if (impSplitLegs.Checked) map["splitlegs"] = "1";
        if (impSpread.Value != 0m)
            map["spreadlegs"] = ((float)impSpread.Value / 100f).ToString("0.####", CultureInfo.InvariantCulture);
        foreach (ImpMesh m in impMeshes.Items) if (m.Xform != null) map["xform:" + m.Name] = m.Xform;
        // Index 0 of impMoveOf counts as no choice, so "anims" is only set for a real selection.
        if (impMoveOf.SelectedIndex != 0 && impMoveOf.Text.Trim() != "")
            map["anims"] = impMoveOf.Text.Trim().ToUpperInvariant();
        if (impLegs.Value != 0m) map["legs"] = ((float)impLegs.Value).ToString(CultureInfo.InvariantCulture);
        if (impArms.Value != 0m) map["arms"] = ((float)impArms.Value).ToString(CultureInfo.InvariantCulture);
        // Each texture row's Tag holds its slot key and column 2 holds the path; only paths to
        // existing files go into the map.
        foreach (DataGridViewRow row in impTex.Rows) {
            string slot = row.Tag as string;
            string texPath = Convert.ToString(row.Cells[2].Value);
            if (slot != null && !string.IsNullOrWhiteSpace(texPath) && File.Exists(texPath)) map[slot] = texPath;
        }
        string file = impFile.Text;
        string media = mediaBox.Text;
        string baseName = "NIER030";
        // The output folder is fixed and wiped first, so files from an earlier build cannot
        // remain; a failed delete is ignored.
        impOut = Path.Combine(exeDir, "IMPORTAR-PREVIA");
        try { if (Directory.Exists(impOut)) Directory.Delete(impOut, true); } catch { }
        impBusy = true;
        impBuild.Enabled = false;
        impInstall.Enabled = false;
        form.Cursor = Cursors.WaitCursor;
        impPreview.Image = null;
        impAtlas.Image = null;
        impLog.Clear();
        ImpLogLine(E("Gerando… (um modelo grande leva de 30 s a alguns minutos)", "Building… (a big model takes 30 s to a few minutes)", "Generando… (un modelo grande tarda de 30 s a unos minutos)"));
        DateTime started = DateTime.Now;
        // The build runs off the UI thread; IsBackground lets the app exit without waiting for it.
        new Thread(() => {
            Exception err = null;
            try { Outfit.Build(Program.OpenCpks(media), baseName, file, impOut, ImpLogLine, map); }
            catch (Exception ex) { err = ex; }
            // Control updates must happen on the UI thread, so the completion handling is posted
            // back with BeginInvoke.
            form.BeginInvoke(new Action(() => {
                impBusy = false;
                impBuild.Enabled = true;
                form.Cursor = Cursors.Default;
                if (err != null) {
                    ImpLogLine(T("err", err.Message));
                    MessageBox.Show(T("err", err.Message), form.Text);
                    return;
                }
                ImpLogLine(string.Format(E("Pronto em {0:0} s. Confira a prévia; se estiver boa, instale.", "Done in {0:0} s. Check the preview; if it looks right, install it.", "Listo en {0:0} s. Revisa la vista previa; si está bien, instálalo."), (DateTime.Now - started).TotalSeconds));
                impPreview.Image = ImpLoadImage(Path.Combine(impOut, "previa.png"));
                impAtlas.Image = ImpLoadImage(Path.Combine(impOut, "atlas.png"));
                // Install is enabled only when the build wrote a SWAP folder, which
                // ImpLoadGameResult and ImpIsBodyMod also rely on.
                impInstall.Enabled = Directory.Exists(Path.Combine(impOut, "SWAP"));
                // A failure in the 3D preview is only logged, so the finished build can still be
                // installed.
                try { ImpLoadGameResult(); }
                catch (Exception ex) { ImpLogLine(E("prévia 3D do resultado: ", "3D preview of the result: ", "vista 3D del resultado: ") + ex.Message); }
                // Unattended check: save a shot of the window and of both 3D views, then quit.
                string shot = Environment.GetEnvironmentVariable("NT_IMPORT_SHOT");
                // When NT_IMPORT_SHOT holds a file path, a screenshot run is done and the app
                // closes.
                if (!string.IsNullOrEmpty(shot)) {
                    // Lets pending layout and paint messages run so the captured window is up to
                    // date.
                    Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(form.Width, form.Height)) {
                        form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                        bmp.Save(shot);
                    }
                    // Captures the game view first, then switches to the source view with part 1
                    // selected (if there are at least two) so the highlight colour shows.
                    foreach (string view in new string[] { "jogo", "original" }) {
                        if (view == "original") {
                            impShowSrc.Checked = true;
                            impMeshes.SelectedIndex = impMeshes.Items.Count > 1 ? 1 : -1;
                        }
                        Application.DoEvents();
                        impView.Refresh();
                        Application.DoEvents();
                        using (Bitmap snap = impView.Snapshot()) {
                            // For shot "out/a.png" the views are saved as "out/a-3d-jogo.png" and
                            // "out/a-3d-original.png".
                            if (snap != null) snap.Save(Path.ChangeExtension(shot, null) + "-3d-" + view + ".png");
                        }
                    }
                    form.Close();
                }
            }));
        }) { IsBackground = true }.Start();
    }

    // Reads the image into memory first so the file is not kept locked.
    static Image ImpLoadImage(string path) {
        // Returns null when the file is absent, such as when the build wrote no preview.
        if (!File.Exists(path)) return null;
        // Image.FromStream needs its stream for as long as the image lives, so the image is copied
        // into a new Bitmap before the stream and the image are disposed.
        using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
        using (Image im = Image.FromStream(ms))
            return new Bitmap(im);
    }

    /// <summary>
    /// A folder counts as a body mod when its SWAP subfolder holds a file whose name starts with
    /// "NIER0", ignoring case.
    /// </summary>
    static bool ImpIsBodyMod(string dir) {
        string swap = Path.Combine(dir, "SWAP");
        if (!Directory.Exists(swap)) return false;
        return Directory.GetFiles(swap).Any(f => Path.GetFileName(f).StartsWith("NIER0", StringComparison.OrdinalIgnoreCase));
    }

    static void ImpInstall() {
        if (impOut == null || !Directory.Exists(impOut)) return;
        // Characters not allowed in file names become "-", so "a/b" installs as "a-b".
        string name = Regex.Replace(impName.Text.Trim(), "[\\\\/:*?\"<>|]", "-");
        if (name == "") { MessageBox.Show(T("noname"), form.Text); return; }
        string modsDir = Path.Combine(exeDir, "MODS");
        string dest = Path.Combine(modsDir, name);
        string offDir = Path.Combine(exeDir, "MODS-desligados");
        Directory.CreateDirectory(modsDir);
        // The target folder itself is left out, so reinstalling under the same name is not treated
        // as a conflicting body mod.
        List<string> otherBodies = Directory.GetDirectories(modsDir)
            .Where(d => !string.Equals(d, dest, StringComparison.OrdinalIgnoreCase) && ImpIsBodyMod(d)).ToList();
        string msg = string.Format(E("Instalar \"{0}\" na pasta MODS?", "Install \"{0}\" in the MODS folder?", "¿Instalar \"{0}\" en la carpeta MODS?"), name);
        if (Directory.Exists(dest))
            msg += "\n\n" + E("Já existe um mod com esse nome: ele será substituído.", "A mod with that name exists: it will be replaced.", "Ya existe un mod con ese nombre: se reemplazará.");
        if (otherBodies.Count > 0)
            msg += "\n\n" + E("Só um mod de corpo pode ficar ligado. Estes vão para a pasta MODS-desligados (dá para voltar depois):", "Only one body mod can be on. These go to the MODS-desligados folder (you can move them back):", "Solo un mod de cuerpo puede estar activo. Estos van a la carpeta MODS-desligados (se pueden devolver):")
                 + "\n  " + string.Join("\n  ", otherBodies.Select(Path.GetFileName));
        msg += "\n\n" + E("Feche o jogo antes.", "Close the game first.", "Cierra el juego antes.");
        // Nothing is moved or copied unless the user confirms with OK.
        if (MessageBox.Show(msg, form.Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        try {
            foreach (string other in otherBodies) {
                Directory.CreateDirectory(offDir);
                string moved = Path.Combine(offDir, Path.GetFileName(other));
                // An older disabled copy with the same name is replaced by the one being turned
                // off.
                if (Directory.Exists(moved)) Directory.Delete(moved, true);
                Directory.Move(other, moved);
                ImpLogLine(E("desligado: ", "turned off: ", "desactivado: ") + Path.GetFileName(other));
            }
            // The old mod is deleted before copying so that no stale files mix with the new build.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            ImpCopy(impOut, dest);
            ImpLogLine(E("Instalado em ", "Installed in ", "Instalado en ") + dest);
            MessageBox.Show(T("playasdone", dest), form.Text);
        }
        catch (Exception ex) {
            ImpLogLine(T("err", ex.Message));
            MessageBox.Show(T("err", ex.Message), form.Text);
        }
    }

    /// <summary>
    /// Recursively copies files and subfolders, overwriting files that already exist at the target.
    /// </summary>
    static void ImpCopy(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from))
            ImpCopy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    static void ApplyImportText() {
        // The count check keeps this from failing before the tabs exist; tab 3 is the import tab.
        if (tabs != null && tabs.TabPages.Count > 3)
            tabs.TabPages[3].Text = E("Importar modelo 3D", "Import 3D model", "Importar modelo 3D");
    }

    static bool IsMap(PackInfo p) {
        // Only the BG and SKY pack folders count as maps, compared without regard to case.
        return p.Dir.Equals("BG", StringComparison.OrdinalIgnoreCase) || p.Dir.Equals("SKY", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lays out the model tab and connects its controls to the model list, preview and button
    /// actions.
    /// </summary>
    static void BuildModelTab(TabPage page) {
        Panel left = new Panel { Dock = DockStyle.Left, Width = 250 };
        modelSearch = new TextBox { Dock = DockStyle.Top };
        modelKind = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        modelList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        // WinForms docks the last-added control first, so the Fill list is added first and the
        // search box, added last, ends up at the very top.
        left.Controls.Add(modelList);
        left.Controls.Add(modelKind);
        left.Controls.Add(modelSearch);
        modelCards = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 340, AutoScroll = true, Padding = new Padding(4), BackColor = Color.FromArgb(34, 34, 38) };
        Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.FromArgb(24, 24, 28) };
        modelInfo = new Label { Dock = DockStyle.Fill, ForeColor = Color.Silver, TextAlign = ContentAlignment.MiddleLeft };
        exportObj = new Button { Dock = DockStyle.Right, Width = 130, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        resetView = new Button { Dock = DockStyle.Right, Width = 110, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        playAs = new Button { Dock = DockStyle.Right, Width = 170, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        importObj = new Button { Dock = DockStyle.Right, Width = 130, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        openEditor = new Button { Dock = DockStyle.Right, Width = 130, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        openEditor.Click += (s, e) => OpenEditor();
        // Among the right-docked buttons, playAs is added last and so sits at the far right, with
        // modelInfo filling what is left.
        bottom.Controls.Add(modelInfo);
        bottom.Controls.Add(resetView);
        bottom.Controls.Add(importObj);
        bottom.Controls.Add(exportObj);
        bottom.Controls.Add(openEditor);
        bottom.Controls.Add(playAs);
        importObj.Click += (s, e) => ImportObj();
        playAs.Click += (s, e) => PlayAs();
        preview = new GlView { Dock = DockStyle.Fill, BackColor = Color.FromArgb(30, 30, 34) };
        // BuildAnimBar creates animBar, which must exist before it is added to the page below.
        BuildAnimBar();
        // The Fill preview is added first, so it takes whatever space the bars and side panels
        // leave.
        page.Controls.Add(preview);
        page.Controls.Add(animBar);
        page.Controls.Add(bottom);
        page.Controls.Add(modelCards);
        page.Controls.Add(left);
        BuildAnimEditor(page);
        modelSearch.TextChanged += (s, e) => FillModels();
        modelKind.SelectedIndexChanged += (s, e) => FillModels();
        modelList.SelectedIndexChanged += (s, e) => ShowModel();
        exportObj.Click += (s, e) => ExportObj();
        resetView.Click += (s, e) => { preview.ResetCamera(); preview.Focus(); };
    }
}
