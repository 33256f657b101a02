using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

static partial class Gui
{
    static void RunTest()
    {
        tabs.SelectedIndex = 1;      // models
        modelKind.SelectedIndex = kKindDirs.Length - 1;   // all
        // NT_REPRO is "<match>|<out dir>": play as that model first (what swapping mods does), so that
        // driving the view on top keeps GL working.
        string repro = Environment.GetEnvironmentVariable("NT_REPRO");
        if (!string.IsNullOrEmpty(repro) && repro.Contains("|"))
        {
            var rp = repro.Split('|');
            modelSearch.Text = rp[0];
            if (modelList.Items.Count > 0) modelList.SelectedIndex = 0;
            Application.DoEvents();
            Directory.CreateDirectory(rp[1]);
            // Every player model is mapped to the searched text, as "a=x,b=x,…".
            var map = string.Join(",", kPlayerModels.Select(m => m + "=" + rp[0]));
            Program.Swap(Program.OpenCpks(mediaBox.Text), map, rp[1], "CHARA");
            Application.DoEvents();
        }
        modelSearch.Text = TestModel;
        if (modelList.Items.Count > 0) modelList.SelectedIndex = 0;
        Application.DoEvents();
        // NT_ANIM is "name[:frame]" (e.g. "hurt:9"): play that animation and freeze it, so the seams can
        // be checked by eye and counted from a capture.
        // NT_ANIMSCREEN also runs the real on-screen timer for that many seconds and keeps the frame with
        // the most model in view.
        // NT_ANIMSTRESS=n then plays every frame of the motion, n times over, and counts the pixels.
        string a = Environment.GetEnvironmentVariable("NT_ANIM");
        if (!string.IsNullOrEmpty(a) && animList.Items.Count > 1)
        {
            var parts = a.Split(':');
            // Item 0 is the rest pose, so the search starts at 1. The first name containing the
            // text wins, and with no match the selection is left as it was.
            for (int i = 1; i < animList.Items.Count; i++)
                if (animList.Items[i].ToString().IndexOf(parts[0], StringComparison.OrdinalIgnoreCase) >= 0)
                { animList.SelectedIndex = i; break; }
            // Playing stops before animAt is set, so the timer cannot advance past the requested
            // frame. When the frame text does not parse, animAt keeps the 0 the selection handler
            // set.
            SetPlaying(false);
            float frame;
            if (parts.Length > 1 && float.TryParse(parts[1], out frame)) animAt = frame;
            ShowPose();
            Application.DoEvents();
            int secs;
            if (int.TryParse(Environment.GetEnvironmentVariable("NT_ANIMSCREEN") ?? "", out secs))
            {
                // NT_VISITEDITOR plays the animation with the editor already open, since that is how a
                // user ends up there.
                if (Environment.GetEnvironmentVariable("NT_VISITEDITOR") != null)
                {
                    OpenEditor();
                    Application.DoEvents();
                    tabs.SelectedIndex = 1;
                    Application.DoEvents();
                }
                // The window has to be genuinely in front, or the capture records someone else's pixels.
                form.TopMost = true;
                form.Activate();
                SetPlaying(true);
                var log = new StringBuilder();
                var sw = Stopwatch.StartNew();
                int peak = 0, n = 0;
                Bitmap best = null;
                Rectangle pv = preview.RectangleToScreen(preview.ClientRectangle);
                while (sw.ElapsedMilliseconds < secs * 1000)
                {
                    Application.DoEvents();
                    // Copies the screen rather than the GL buffer, so what is captured is what was shown.
                    var bmp = new Bitmap(pv.Width, pv.Height);
                    using (var gg = Graphics.FromImage(bmp)) gg.CopyFromScreen(pv.Location, Point.Empty, pv.Size);
                    int l2 = bmp.Width, r2 = -1, t2 = bmp.Height, b2 = -1;
                    for (int yy = 0; yy < bmp.Height; yy += 3)
                        for (int xx = 0; xx < bmp.Width; xx += 3)
                        {
                            var c = bmp.GetPixel(xx, yy);
                            // A pixel counts as background when its channel differences from
                            // (30,30,34) sum to under 24. For example, (40,35,34) gives 10+5+0=15
                            // and is skipped, while (60,30,34) gives 30 and counts as model.
                            if (Math.Abs(c.R - 30) + Math.Abs(c.G - 30) + Math.Abs(c.B - 34) < 24) continue;
                            if (xx < l2) l2 = xx; if (xx > r2) r2 = xx;
                            if (yy < t2) t2 = yy; if (yy > b2) b2 = yy;
                        }
                    // This is the area of the box around the sampled model pixels, not a pixel
                    // count. r2 stays -1 only when nothing but background was seen. A single model
                    // pixel gives a zero-width box and so 0. For example, l2=3, r2=99, t2=6, b2=60
                    // gives 96*54=5184.
                    int pixels = r2 < 0 ? 0 : (r2 - l2) * (b2 - t2);
                    log.AppendLine(sw.ElapsedMilliseconds + " " + (int)animAt + " " + pixels);
                    // best owns the largest capture so far. The one it replaces is disposed here,
                    // and a capture that is not larger is disposed below, so only one bitmap is
                    // kept alive.
                    if (pixels > peak) { peak = pixels; if (best != null) best.Dispose(); best = bmp; }
                    else bmp.Dispose();
                    n++;
                    System.Threading.Thread.Sleep(15);
                }
                SetPlaying(false);
                // The image is written only if some capture found model pixels. With secs at 0 or
                // below the loop never runs, and only the text file with "0 capturas" is written.
                if (best != null) { best.Save(TestShot + "-max.png"); best.Dispose(); }
                // NT_ANIMSTRESS writes to the same .txt below, so when both variables are set, the
                // stress log replaces this one.
                File.WriteAllText(TestShot + ".txt", n + " capturas, maior " + peak + "\r\n" + log);
            }
            int stress;
            if (int.TryParse(Environment.GetEnvironmentVariable("NT_ANIMSTRESS") ?? "", out stress)
                && CurMotion() != null)
            {
                var log = new StringBuilder();
                // worst keeps the largest box and best the smallest. If no frame is rendered
                // (stress 0 or a motion with no frames), best is written as int.MaxValue.
                int worst = 0, best = int.MaxValue;
                for (int pass = 0; pass < stress; pass++)
                    for (int f = 0; f < CurMotion().Frames; f++)
                    {
                        animAt = f;
                        // Collections and pending finalizers run around each pose, so every
                        // snapshot is taken after whatever the previous pose released has been
                        // finalized.
                        GC.Collect(); ShowPose(); GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                        using (var bmp = preview.Snapshot())
                        {
                            int l = bmp.Width, r = -1, t = bmp.Height, b = -1;
                            for (int y = 0; y < bmp.Height; y += 2)
                                for (int x = 0; x < bmp.Width; x += 2)
                                {
                                    var c = bmp.GetPixel(x, y);
                                    if (Math.Abs(c.R - 30) + Math.Abs(c.G - 30) + Math.Abs(c.B - 34) < 24) continue;
                                    if (x < l) l = x; if (x > r) r = x;
                                    if (y < t) t = y; if (y > b) b = y;
                                }
                            // This is the same bounding-box area as in the on-screen loop, sampled
                            // every second pixel instead of every third.
                            int px = r < 0 ? 0 : (r - l) * (b - t);
                            worst = Math.Max(worst, px); best = Math.Min(best, px);
                            log.AppendLine(pass + " " + f + " " + px);
                        }
                    }
                File.WriteAllText(TestShot + ".txt", "menor " + best + " maior " + worst + "\r\n" + log);
            }
        }
        GlView cap = preview;
        // The editor's scene lives on a second GL control, so its snapshot has to be the one captured.
        if (Environment.GetEnvironmentVariable("NT_GUI_EDIT") != null)
        {
            OpenEditor();
            Application.DoEvents();
            // 4 runs the map editing self-test.
            if (Environment.GetEnvironmentVariable("NT_GUI_EDIT") == "4") EdMapSelfTest();
            // 5 clicks the middle of the view and leaves the result in frame, to be read as text.
            if (Environment.GetEnvironmentVariable("NT_GUI_EDIT") == "5")
            { edView.Snapshot().Dispose(); EdClick(new Point(edView.ClientSize.Width / 2, edView.ClientSize.Height / 2)); Application.DoEvents(); }
            else
            {
            EdSelectAll(true);
            // 2 opens the editor's second tab.
            if (Environment.GetEnvironmentVariable("NT_GUI_EDIT") == "2") edTabs.SelectedIndex = 1;
            // 3 paints one triangle from the middle of the mesh, in face mode on a wireframe.
            if (Environment.GetEnvironmentVariable("NT_GUI_EDIT") == "3")
            {
                edView.Wire = true;
                EdSetMode('F');
                edFaces.Clear();
                edActive = 6;
                edParts.SelectedIndex = 6;
                edBrush = 10;
                Application.DoEvents();
                edView.Snapshot().Dispose();
                var eb = EdBuf(); var et = edModel.Tris(eb);
                // The middle entry of the triangle list is projected to the screen, and its
                // truncated coordinates become the click point.
                var pp = edModel.Pos(eb, et[et.Count / 2]);
                edView.Project(pp[0], pp[1], pp[2], out float sx, out float sy, out float depth);
                EdClick(new Point((int)sx, (int)sy));
            }
            Application.DoEvents();
            }
            cap = edView;
        }
        using (var bmp = new Bitmap(form.Width, form.Height))
        {
            form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
            // DrawToBitmap has no GL context, so the 3D area comes out white; paint the real frame over it.
            using (var g = Graphics.FromImage(bmp))
            using (var snap = cap.Snapshot())
            {
                // p is the view's position in the form's client coordinates. DrawToBitmap draws
                // the whole window, borders and title bar included, so p is shifted below by the
                // client area's offset from the window corner. For example, a client origin 8 px
                // right of and 31 px below form.Left/Top moves p by (8,31).
                var p = form.PointToClient(cap.PointToScreen(Point.Empty));  // DrawToBitmap has no offset
                var origin = form.PointToScreen(Point.Empty);
                p.Offset(origin.X - form.Left, origin.Y - form.Top);
                g.DrawImage(snap, p);
            }
            bmp.Save(TestShot);
        }
        Application.Exit();
    }

    static void ApplyModelText()
    {
        int ki = modelKind.SelectedIndex;
        modelKind.Items.Clear();
        foreach (var k in new[] { "kchara", "kmap", "kobj", "kweapon", "kevent", "kall" }) modelKind.Items.Add(T(k));
        // Re-adding the translated items loses the selection, so it is restored, falling back to
        // the first kind when there was none.
        modelKind.SelectedIndex = ki < 0 ? 0 : ki;
        exportObj.Text = T("exportobj"); importObj.Text = T("importobj");
        resetView.Text = T("resetview"); playAs.Text = T("playas");
        modelInfo.Text = curModel == null ? T("mdlhint") : curModel.Name;
        ApplyAnimText();
    }

    static void FillModels()
    {
        string q = modelSearch.Text.Trim();
        string[] dirs = modelKind.SelectedIndex >= 0 ? kKindDirs[modelKind.SelectedIndex] : kKindDirs[0];
        // A null entry in kKindDirs matches every directory. An empty search matches every key.
        var rows = allModels.Where(p => (dirs == null || dirs.Any(d => p.Dir.Equals(d, StringComparison.OrdinalIgnoreCase)))
                                        && (q == "" || p.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        modelList.BeginUpdate();
        modelList.Items.Clear();
        foreach (var r in rows) modelList.Items.Add(r);
        modelList.EndUpdate();
        modelList.DisplayMember = "Key";
    }

    static void ShowModel()
    {
        var p = modelList.SelectedItem as PackInfo;
        if (p == null) return;
        form.Cursor = Cursors.WaitCursor;
        try
        {
            curModel = MdlFile.Load(p.Name, p.Cpk.Read(p.V), p.Cpk.Read(p.P));
            curModelTex = curModel.Textures();
            curParts = curModel.Parts();
            current = p;
            LoadAnims(p);
            LoadShared();
            // A map renders as the whole dungeon at once, so the camera flies; a prop or character orbits.
            preview.Fly = IsMap(p);
            // The editor button and import are hidden for maps unless MapEditing is set.
            openEditor.Visible = importObj.Visible = !IsMap(p) || MapEditing;  // nothing edits a map mesh yet
            sceneFresh = true;
            modelCards.SuspendLayout();
            // Controls.Clear does not dispose what it removes, so the old cards are disposed
            // first, from a copy: each Dispose takes its card out of the collection.
            foreach (Control c in modelCards.Controls.Cast<Control>().ToList()) c.Dispose();
            modelCards.Controls.Clear();
            foreach (var t in curModelTex.Textures)
            {
                var card = MakeCard(p, curModelTex, t);
                card.Width = 300;
                modelCards.Controls.Add(card);
            }
            modelCards.ResumeLayout();
            // This is computed after LoadShared, so it lists only the textures that neither the
            // model nor the shared library could supply.
            var missing = curParts.Select(q => q.Tex).Distinct()
                                  .Where(n => !curLib.ContainsKey(n) && !curModelTex.Textures.Any(t => string.Equals(t.Name, n, StringComparison.OrdinalIgnoreCase))).ToList();
            RenderPreview(false);
            // Collision is set only for maps. Null clears whatever the previous model left.
            preview.SetCollision(IsMap(p) ? Program.CollisionTris(p.Cpk.Read(p.V)) : null);
            modelInfo.Text = p.Key + "  —  " + T("mdlstats", curParts.Count, curModelTex.Textures.Count, preview.Triangles.ToString("N0"))
                           + "  —  " + T(IsMap(p) ? "flyhint" : "orbithint")
                           + (missing.Count > 0 ? "  —  " + T("noshared", string.Join(", ", missing)) : "");
        }
        catch (Exception ex) { status.Text = T("err", ex.Message); }
        // The catch swallows the error, so the cursor is reset here on both paths.
        form.Cursor = Cursors.Default;
    }

    /// <summary>Editing a texture here updates the 3D preview.</summary>
    static void TextureChanged()
    {
        if (tabs != null && tabs.SelectedIndex == 1 && curModel != null) RenderPreview(false);
    }

    /// <summary>Indexes, by texture name, one pack that holds a copy of each texture found in any model,
    /// so a model can borrow a texture it does not carry itself. Only headers are read here.</summary>
    static void BuildLib()
    {
        // The index is built once per session and reused. The first model listing a name is the
        // one used, and models whose header fails to load are skipped.
        if (libIndex != null) return;
        libIndex = new Dictionary<string, PackInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in allModels)
        {
            try
            {
                var m = MdlFile.LoadHeader(p.Name, p.Cpk.Read(p.V));
                foreach (var t in m.Textures().Textures)
                    if (!libIndex.ContainsKey(t.Name)) libIndex[t.Name] = p;
            }
            catch { }
        }
    }

    static void LoadShared()
    {
        // Textures the parts use that the model does not carry; a model's own texture of the same name wins.
        curLib = new Dictionary<string, MdlFile.Img>();
        var own = new HashSet<string>(curModelTex.Textures.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
        var wanted = curParts.Select(p => p.Tex).Distinct().Where(n => !own.Contains(n)).ToList();
        if (wanted.Count == 0) return;
        BuildLib();
        foreach (var name in wanted)
        {
            string key = "lib/" + name;
            Tuple<long, MdlFile.Img> hit;
            // Shared entries are cached with stamp 0. A cached null marks a texture already known
            // to be missing, and it is not looked up again.
            if (imgCache.TryGetValue(key, out hit)) { if (hit.Item2 != null) curLib[name] = hit.Item2; continue; }
            MdlFile.Img img = null;
            PackInfo src;
            if (libIndex.TryGetValue(name, out src))
            {
                try
                {
                    var m = MdlFile.Load(src.Name, src.Cpk.Read(src.V), src.Cpk.Read(src.P));
                    var pk = m.Textures();
                    var t = pk.Textures.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (t != null && t.Supported) img = MdlFile.Img.Make(pk.Decode(t), t.Width, t.Height);
                }
                catch { }
            }
            imgCache[key] = Tuple.Create(0L, img);   // absent too, so a missing texture is not searched again
            if (img != null) curLib[name] = img;
        }
    }

    /// <summary>The model's own copy of one texture: the project's PNG when that file exists, else the
    /// pack's copy. Cached until the PNG's write time changes.</summary>
    static MdlFile.Img OwnImg(Tex2D t)
    {
        string file = ProjectFile(current, t);
        string ck = current.Key + "/" + t.Name;
        long stamp = 0;
        // A stamp of 0 means no PNG was found (or its time could not be read), and the pack's copy
        // is used. A cached entry is reused only while the stamp matches, so adding, removing or
        // saving the PNG reloads it.
        try { if (File.Exists(file)) stamp = File.GetLastWriteTimeUtc(file).Ticks; } catch { }
        Tuple<long, MdlFile.Img> hit;
        if (imgCache.TryGetValue(ck, out hit) && hit.Item1 == stamp) return hit.Item2;
        MdlFile.Img img = null;
        try
        {
            if (stamp != 0)
            {
                int w, h;
                byte[] px = PngIo.Load(file, out w, out h);
                img = MdlFile.Img.Make(px, w, h);
            }
            else img = MdlFile.Img.Make(curModelTex.Decode(t), t.Width, t.Height);
        }
        catch { }
        // A failed decode is cached as null too, until the stamp changes.
        imgCache[ck] = Tuple.Create(stamp, img);
        return img;
    }

    static void RenderPreview(bool fast)
    {
        if (curModel == null || curParts == null) return;
        // This is a copy, so the model's own textures below replace shared ones of the same name
        // without altering curLib.
        var imgs = new Dictionary<string, MdlFile.Img>(curLib, StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(curParts.Select(p => p.Tex), StringComparer.OrdinalIgnoreCase);
        foreach (var t in curModelTex.Textures)
            if (t.Supported && used.Contains(t.Name))
            {
                var img = OwnImg(t);
                if (img != null) imgs[t.Name] = img;
            }
        curImgs = imgs;
        // While a motion is selected the pose decides what is drawn, so the scene is rebuilt from it.
        var an = CurMotion();
        // ShowModel sets sceneFresh, so the first render after loading always builds the static
        // scene, even with a motion selected.
        if (an != null && !sceneFresh) { ShowPose(); return; }
        preview.SetScene(curParts, imgs, !sceneFresh);
        sceneFresh = false;
    }

    // ---- Animations ---------------------------------------------------------------------------
    // Everything below is additive: the static preview keeps its own path, and an animation only
    // replaces the meshes with skinned copies while one is selected.

    static void BuildAnimBar()
    {
        animBar = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Color.FromArgb(28, 28, 32),
                              Padding = new Padding(4, 3, 4, 3), Visible = false };
        animList = new ComboBox { Dock = DockStyle.Left, Width = 330, DropDownStyle = ComboBoxStyle.DropDownList,
                                  MaxDropDownItems = 30 };
        animPlay = new Button { Dock = DockStyle.Left, Width = 90, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        animMove = new CheckBox { Dock = DockStyle.Left, Width = 150, ForeColor = Color.Silver, Padding = new Padding(8, 0, 0, 0) };
        animFrame = new TrackBar { Dock = DockStyle.Fill, TickStyle = TickStyle.None, Minimum = 0, Maximum = 1,
                                   AutoSize = false, Height = 24 };
        animInfo = new Label { Dock = DockStyle.Right, Width = 110, ForeColor = Color.Silver, TextAlign = ContentAlignment.MiddleRight };
        animBar.Controls.Add(animFrame); animBar.Controls.Add(animInfo); animBar.Controls.Add(animMove);
        animBar.Controls.Add(animPlay); animBar.Controls.Add(animList);
        // ~30 fps is what the games sample at; faster only wastes re-uploads of the same poses.
        animTimer = new Timer { Interval = 33 };
        animList.SelectedIndexChanged += (s, e) =>
        {
            // animSetting marks changes made by code, so they do not restart playback or reset the
            // frame.
            if (animSetting) return;
            var m = CurMotion();
            animAt = 0;
            animSetting = true;
            // The bar runs from 0 to Frames-1, with a floor of 1. For example, 60 frames gives
            // 0..59, and a 1-frame motion gives 0..1.
            animFrame.Maximum = m != null ? Math.Max(1, m.Frames - 1) : 1;
            animFrame.Value = 0;
            animSetting = false;
            // Selecting an animation is asking for it to play.
            SetPlaying(m != null || aeClip != null);
            AeFrames();
            ShowPose();
        };
        animPlay.Click += (s, e) => { SetPlaying(!animPlaying && (CurMotion() != null || aeClip != null)); preview.Focus(); };
        animFrame.ValueChanged += (s, e) => { if (animSetting) return; SetPlaying(false); animAt = animFrame.Value; ShowPose(); };
        animMove.CheckedChanged += (s, e) => ShowPose();
        animTimer.Tick += (s, e) =>
        {
            // && binds tighter than ||, so a tick does nothing when there is neither a motion nor
            // an event clip, or when playing is off.
            if (CurMotion() == null && aeClip == null || !animPlaying) return;
            animAt++;
            // For example, with 60 frames, animAt goes 58, 59, 0.
            if (animAt > CurFrames() - 1) animAt = 0;   // loop back to the first frame
            animSetting = true;
            // CurFrames can exceed the bar's maximum, so the value is clamped to keep the TrackBar
            // in range.
            animFrame.Value = Math.Min(animFrame.Maximum, (int)animAt);
            animSetting = false;
            ShowPose();
        };
        ApplyAnimText();
    }

    static void ApplyAnimText()
    {
        if (animPlay == null) return;
        animPlay.Text = T(animPlaying ? "animpause" : "animplay");
        animMove.Text = T("animmove");
        if (animList.Items.Count > 0)
        {
            animSetting = true;
            int i = animList.SelectedIndex;
            animList.Items[0] = T("animrest");
            // Replacing item 0 can clear the selection, so it is put back under the guard.
            animList.SelectedIndex = i;
            animSetting = false;
        }
    }

    static void SetPlaying(bool on)
    {
        animPlaying = on;
        if (on) animTimer.Start(); else animTimer.Stop();
        ApplyAnimText();
    }

    /// <summary>Item 0 is the rest pose; the rest index into the motion list.</summary>
    static Motion CurMotion()
    {
        int i = animList == null ? 0 : animList.SelectedIndex;
        // The bounds check returns null for the rest pose, for no selection, and for an index past
        // the current motion list.
        return i <= 0 || i - 1 >= curMotions.Count ? null : curMotions[i - 1];
    }

    static void LoadAnims(PackInfo p)
    {
        SetPlaying(false);
        curSkel = null;
        curMotions = new List<Motion>();
        try { if (!IsMap(p)) curSkel = Anim.Load(p.Cpk.Read(p.V), curMotions); } catch { curSkel = null; }
        // The bar appears only with a skeleton, at least one motion, and at least one part with
        // BI.
        bool skel = curSkel != null && curMotions.Count > 0 && curParts.Any(q => q.BI != null);
        animSetting = true;
        animList.BeginUpdate();
        animList.Items.Clear();
        if (skel)
        {
            animList.Items.Add(T("animrest"));
            // A motion named after the model loses that prefix in the list. For a model "abc", the
            // motion "abc_walk" shows as "walk".
            string pre = p.Name.ToLowerInvariant() + "_";
            foreach (var m in curMotions)
                animList.Items.Add(m.Name.StartsWith(pre, StringComparison.OrdinalIgnoreCase) ? m.Name.Substring(pre.Length) : m.Name);
            animList.SelectedIndex = 0;
        }
        animList.EndUpdate();
        animSetting = false;
        animInfo.Text = skel ? T("animcount", curMotions.Count) : "";
        animBar.Visible = skel;
    }

    static void ShowPose()
    {
        if (curModel == null || curParts == null || curImgs == null) return;
        var m = CurMotion();
        var local = AePose();
        // A pose from the event clip takes precedence over the selected motion.
        if (local != null)
        {
            var mats = Anim.SkinMatrices(curSkel, local);
            preview.SetScene(curParts.Select(q => Anim.Skin(q, mats)).ToList(), curImgs, true, null, true);
            animInfo.Text = (int)animAt + 1 + " / " + aeClip.Frames;
            return;
        }
        if (m == null || curSkel == null) { preview.SetScene(curParts, curImgs, true, null, true); return; }
        var mats2 = Anim.SkinMatrices(curSkel, Anim.World(curSkel, m, animAt, animMove.Checked));
        var built = curParts.Select(q => Anim.Skin(q, mats2)).ToList();   // skinned copies; never cached
        preview.SetScene(built, curImgs, true, null, true);
        animInfo.Text = (int)animAt + 1 + " / " + m.Frames;
    }

    static void PlayAs()
    {
        var p = modelList.SelectedItem as PackInfo;
        if (p == null || !p.Dir.Equals("CHARA", StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(T("playasno"), form.Text); return; }
        string modset = "corpo-" + p.Name.ToLowerInvariant();
        string outDir = Path.Combine(exeDir, "MODS", modset);
        if (MessageBox.Show(T("playasask", modset, p.Name), form.Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        form.Cursor = Cursors.WaitCursor; status.Text = T("loading"); Application.DoEvents();
        try
        {
            // The folder of an earlier run of the same set is removed, so files from it do not end
            // up in the new mod.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
            Directory.CreateDirectory(outDir);
            // The chosen model is left out of the mapping, so it is not swapped onto itself.
            // RunTest maps every player model.
            string map = string.Join(",", kPlayerModels.Where(m => !m.Equals(p.Name, StringComparison.OrdinalIgnoreCase)).Select(m => m + "=" + p.Name));
            Program.Swap(Program.OpenCpks(mediaBox.Text), map, outDir, "CHARA");
            // The status bar shows one line, so the message's line breaks become spaces there.
            form.Cursor = Cursors.Default; status.Text = T("playasdone", outDir).Replace("\n", "  ");
            MessageBox.Show(T("playasdone", outDir), form.Text);
        }
        catch (Exception ex) { form.Cursor = Cursors.Default; status.Text = T("err", ex.Message); MessageBox.Show(T("err", ex.Message)); }
    }

}
