/*
 * Builds a side panel, hidden until its toggle is pressed, for editing an animation in
 * master-skeleton form. A clip is either taken from the current model's motion or imported from
 * .hanim, .bvh or .fbx. AeStart then stores it in aeClip, lists its bones and routes viewport
 * clicks to AePick. Each turn is applied to the picked bone around the current frame animAt, and
 * up to 30 earlier copies are kept for undo. AePose and AePick both rebuild the pose on the
 * current skeleton with Humanoid.PoseAt and read joint positions from world transforms. Stop
 * editing drops the clip and resizes the frame slider back to the loaded motion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static partial class Gui
{
  static void BuildAnimEditor(TabPage page)
  {
    // the pose editor only opens on demand: its button lives at the right of
    // the animation bar
    aeToggle = new Button {
      Dock = DockStyle.Right, Width = 120, FlatStyle = FlatStyle.Flat,
      ForeColor = Color.White
    };
    animBar.Controls.Add(aeToggle);
    // Visibility flips before ApplyAnimEdText so the caption describes the new state.
    aeToggle.Click += (s, e) => { aePanel.Visible = !aePanel.Visible; ApplyAnimEdText(); };
    aePanel = new Panel {
      Dock = DockStyle.Right, Width = 300, Visible = false,
      BackColor = Color.FromArgb(36, 36, 42), ForeColor = Color.Gainsboro,
      AutoScroll = true
    };
    // Running top position shared by the closures below: aeLbl advances it by 20 itself, while
    // every other row adds its own step afterwards, so the order of these calls sets the vertical
    // layout.
    int y = 8;
    Func<string, Control> aeLbl = t => { Label lb = new Label { Left = 8, Top = y, Width = 280,
      Text = t }; aePanel.Controls.Add(lb); y += 20; return lb; };
    Func<string, int, int, Button> aeBtn = (t, x, w) => {
      Button b = new Button { Left = x, Top = y, Width = w, Height = 26, FlatStyle = FlatStyle.Flat, Text = t };
      aePanel.Controls.Add(b); return b; };
    Control l1 = aeLbl(E("Editor de animação (esqueleto mestre)",
      "Animation editor (master skeleton)", "Editor de animación (esqueleto maestro)")); l1.Font = new Font(l1.Font, FontStyle.Bold);
    Button bGrab = aeBtn(E("Pegar a animação atual", "Take the current animation",
      "Tomar la animación actual"), 8, 280); y += 30;
    Button bIn = aeBtn(E("Importar...", "Import...", "Importar..."), 8, 136);
    Button bOut = aeBtn(E("Exportar...", "Export...", "Exportar..."), 152, 136); y += 34;
    aeLbl(E("Ossos (clique numa junta no visor):", "Bones (click a joint in the view):",
      "Huesos (clic en una articulación):"));
    aeBones = new ListBox { Left = 8, Top = y, Width = 280, Height = 170,
      BackColor = Color.FromArgb(28, 28, 32), ForeColor = Color.Gainsboro,
      BorderStyle = BorderStyle.FixedSingle };
    aePanel.Controls.Add(aeBones); y += 176;
    aeLbl(E("Girar (graus, eixos do mundo X Y Z):", "Turn (degrees, world axes X Y Z):",
      "Girar (grados, ejes del mundo X Y Z):"));
    // Each rotation box spans -180 to 180 degrees in steps of 5, with one decimal place.
    Func<int, NumericUpDown> aeNum = x => { NumericUpDown n = new NumericUpDown {
      Left = x, Top = y, Width = 88, Minimum = -180, Maximum = 180,
      DecimalPlaces = 1, Increment = 5 }; aePanel.Controls.Add(n); return n; };
    aeRx = aeNum(8); aeRy = aeNum(104); aeRz = aeNum(200); y += 30;
    aeLbl(E("Suavizar (quadros para cada lado):", "Blend (frames each side):",
      "Suavizar (cuadros a cada lado):"));
    // Number of frames on each side of the current frame, passed to Humanoid.Turn; 0 to 120,
    // starting at 4.
    aeReach = new NumericUpDown { Left = 8, Top = y, Width = 84,
      Minimum = 0, Maximum = 120, Value = 4 }; aePanel.Controls.Add(aeReach);
    aeAll = new CheckBox { Left = 104, Top = y, Width = 184,
      Text = E("em todos os quadros", "on every frame", "en todos los cuadros") }; aePanel.Controls.Add(aeAll); y += 28;
    aeKids = new CheckBox { Left = 8, Top = y, Width = 280, Checked = true,
      Text = E("levar junto o que pende do osso", "carry what hangs from the bone",
        "llevar lo que cuelga del hueso") }; aePanel.Controls.Add(aeKids); y += 26;
    Button bApply = aeBtn(E("Aplicar giro", "Apply turn", "Aplicar giro"), 8, 136);
    Button bUndo = aeBtn(E("Desfazer", "Undo", "Deshacer"), 152, 136); y += 34;
    aeShowJoints = new CheckBox { Left = 8, Top = y, Width = 280, Checked = true,
      Text = E("mostrar as juntas", "show the joints", "mostrar las articulaciones") }; aePanel.Controls.Add(aeShowJoints); y += 26;
    Button bStop = aeBtn(E("Parar de editar", "Stop editing", "Dejar de editar"), 8, 280); y += 34;
    aeInfo = new Label { Left = 8, Top = y, Width = 280, Height = 120,
      ForeColor = Color.Silver }; aePanel.Controls.Add(aeInfo);
    page.Controls.Add(aePanel);

    // A clip can only be taken when both a skeleton and a motion are loaded; a null result from
    // FromMotion is reported with the master bones that Map finds missing.
    bGrab.Click += (s, e) => {
      Motion mo = CurMotion();
      if (curSkel == null || mo == null)
      { aeInfo.Text = E("Escolha um modelo e uma animação na barra de baixo.",
          "Pick a model and an animation in the bar below.",
          "Elige un modelo y una animación abajo."); return; }
      Humanoid.Clip c = Humanoid.FromMotion(curSkel, mo, mo.Name);
      if (c == null)
      { aeInfo.Text = E("Este esqueleto não tem os ossos mestres: ",
          "This skeleton lacks the master bones: ", "Este esqueleto no tiene los huesos maestros: ")
          + Humanoid.Missing(Humanoid.Map(curSkel)); return; }
      AeStart(c);
    };
    bIn.Click += (s, e) => {
      using (OpenFileDialog o = new OpenFileDialog { Filter =
            E("Animações", "Animations", "Animaciones")
            + " (*.hanim;*.bvh;*.fbx)|*.hanim;*.bvh;*.fbx" })
      {
        if (o.ShowDialog() != DialogResult.OK) return;
        try
        {
          Humanoid.Clip c;
          // The extension chooses the reader, and any extension other than .hanim or .bvh goes
          // down the FBX branch.
          string ext = Path.GetExtension(o.FileName).ToLowerInvariant();
          if (ext == ".hanim") c = Humanoid.Read(o.FileName);
          else if (ext == ".bvh") c = Humanoid.ReadBvh(o.FileName);
          else
          {
            // An FBX supplies its own skeleton, only its first take is used, and the clip is named
            // after the file.
            FbxModel fm = FbxModel.Load(o.FileName);
            if (fm.Takes.Count == 0)
              throw new Exception(E("o FBX não tem animação", "the FBX has no animation",
                "el FBX no tiene animación"));
            Skeleton own = Humanoid.SkeletonOf(fm);
            c = Humanoid.FromMotion(own, Humanoid.MotionOf(own, fm.Takes[0]),
              Path.GetFileNameWithoutExtension(o.FileName));
            if (c == null)
              throw new Exception(E("faltam ossos: ", "missing bones: ", "faltan huesos: ")
                + Humanoid.Missing(Humanoid.Map(own)));
          }
          AeStart(c);
        }
        catch (Exception ex) { aeInfo.Text = ex.Message; }
      }
    };
    bOut.Click += (s, e) => {
      if (aeClip == null) return;
      using (SaveFileDialog o = new SaveFileDialog { Filter =
            E("Animação mestre", "Master animation", "Animación maestra")
            + " (*.hanim)|*.hanim|BVH (*.bvh)|*.bvh",
        FileName = aeClip.Name.Replace('^', '-') })
      {
        if (o.ShowDialog() != DialogResult.OK) return;
        try
        {
          // BVH output needs the current skeleton for its sizes; every other chosen name is
          // written in the .hanim format.
          if (o.FileName.EndsWith(".bvh", StringComparison.OrdinalIgnoreCase))
          {
            if (curSkel == null) throw new Exception(E(
              "escolha um modelo (dá as medidas do BVH)", "pick a model (it gives the BVH its sizes)",
              "elige un modelo"));
            Humanoid.WriteBvh(aeClip, curSkel, o.FileName);
          }
          else Humanoid.Write(aeClip, o.FileName);
          aeInfo.Text = E("Salvo: ", "Saved: ", "Guardado: ") + o.FileName;
        }
        catch (Exception ex) { aeInfo.Text = ex.Message; }
      }
    };
    bApply.Click += (s, e) => {
      int bone = AeBone();
      if (aeClip == null || bone < 0) return;
      // A copy is saved before the turn changes the clip in place; past 30 copies the oldest is
      // dropped.
      aeUndo.Add(Humanoid.Copy(aeClip));
      if (aeUndo.Count > 30) aeUndo.RemoveAt(0);
      // The three degree values become one rotation, and animAt is truncated to a whole frame, so
      // 12.7 turns frame 12.
      Humanoid.Turn(aeClip, bone, aeKids.Checked,
        Anim.Euler((float)aeRx.Value, (float)aeRy.Value, (float)aeRz.Value),
        (int)animAt, (int)aeReach.Value, aeAll.Checked);
      ShowPose();
    };
    bUndo.Click += (s, e) => {
      if (aeUndo.Count == 0) return;
      // Undo pops the newest copy and makes it the edited clip, discarding the turned version.
      aeClip = aeUndo[aeUndo.Count - 1]; aeUndo.RemoveAt(aeUndo.Count - 1);
      ShowPose();
    };
    bStop.Click += (s, e) => {
      // Clearing Clicked stops viewport clicks from picking joints; AeFrames then sizes the slider
      // from the motion, since aeClip is null.
      aeClip = null; aeUndo.Clear();
      preview.Lines = preview.Points = preview.SelPoints = null;
      preview.Clicked = null; AeFrames(); ShowPose();
    };
    aeBones.SelectedIndexChanged += (s, e) => ShowPose();
    aeShowJoints.CheckedChanged += (s, e) => ShowPose();
    ApplyAnimEdText();
  }
  /// <summary>The bone picked in the list, as an index into Humanoid.Bones.</summary>
  static int AeBone()
  {
    string n = aeBones.SelectedItem as string;
    // Returns -1 when nothing is selected or when the name is not found in Humanoid.Bones.
    return n == null ? -1 : Array.IndexOf(Humanoid.Bones, n);
  }
  static void AeStart(Humanoid.Clip c)
  {
    // A new clip clears the undo history.
    aeClip = c; aeUndo.Clear();
    aeBones.Items.Clear();
    // Only bones with a rotation track are listed, so list positions differ from Humanoid.Bones
    // indices; AeBone therefore looks up by name.
    for (int i = 0; i < Humanoid.Bones.Length; i++)
      if (c.Rot[i] != null) aeBones.Items.Add(Humanoid.Bones[i]);
    aeInfo.Text = c.Name + ": " + c.Frames + E(" quadros. O modelo do visor toca com as próprias medidas.",
        " frames. The model in the view plays it with its own sizes.", " cuadros.");
    preview.Clicked = AePick;
    // The frame is reset to 0 before AeFrames sizes the slider.
    animAt = 0; AeFrames(); ShowPose();
  }
  static void AeFrames()
  {
    Motion mo = CurMotion();
    animSetting = true;
    // The maximum is the last frame index but never below 1: a 60-frame clip gives 59, and a
    // 1-frame clip gives 1.
    animFrame.Maximum = aeClip != null ? Math.Max(1, aeClip.Frames - 1)
      : (mo != null ? Math.Max(1, mo.Frames - 1) : 1);
    // The current frame is clamped to the new maximum.
    animFrame.Value = Math.Min(animFrame.Maximum, (int)animAt);
    animSetting = false;
  }
  static int CurFrames()
  {
    Motion mo = CurMotion();
    // The edited clip's length takes precedence; the result is 0 when neither a clip nor a motion
    // is loaded.
    return aeClip != null ? aeClip.Frames : (mo == null ? 0 : mo.Frames);
  }
  /// <summary>The edited clip at the current frame, as world transforms; also
  /// sets the joint markers and the lines between them on the preview.</summary>
  static float[][] AePose()
  {
    if (aeClip == null || curSkel == null) return null;
    Motion mo = CurMotion();
    // The model's own motion frame is clamped to its last frame: at animAt 80 with a 60-frame
    // motion, frame 59 is used.
    Motion pose = Humanoid.PoseAt(aeClip, animAt, curSkel, mo,
      mo != null ? Math.Min(animAt, mo.Frames - 1) : 0);
    if (pose == null)
    { aeInfo.Text = E("Este modelo não tem os ossos mestres.", "This model lacks the master bones.",
        "Este modelo no tiene los huesos maestros."); return null; }
    // Elements 12, 13 and 14 of each world transform are read below as the joint's position.
    float[][] world = Anim.World(curSkel, pose, 0, false);
    aeJoints = Humanoid.JointsOf(curSkel);
    if (aeShowJoints.Checked && aeJoints != null)
    {
      List<float> pts = new List<float>(), lines = new List<float>();
      List<float> sel = new List<float>();
      int selBone = AeBone();
      for (int i = 0; i < Humanoid.Bones.Length; i++)
      {
        int joint = aeJoints[i];
        if (joint < 0) continue;
        pts.Add(world[joint][12]); pts.Add(world[joint][13]); pts.Add(world[joint][14]);
        if (i == selBone)
        { sel.Add(world[joint][12]); sel.Add(world[joint][13]); sel.Add(world[joint][14]); }
        // Each line goes to the nearest ancestor that the skeleton actually has, skipping absent
        // bones; a bone with no such ancestor gets a point but no line.
        int p = Humanoid.ParentOf[i];
        while (p >= 0 && aeJoints[p] < 0) p = Humanoid.ParentOf[p];
        if (p >= 0)
        {
          int parentJoint = aeJoints[p];
          lines.Add(world[parentJoint][12]); lines.Add(world[parentJoint][13]); lines.Add(world[parentJoint][14]);
          lines.Add(world[joint][12]); lines.Add(world[joint][13]); lines.Add(world[joint][14]);
        }
      }
      preview.Points = pts.ToArray(); preview.Lines = lines.ToArray();
      preview.SelPoints = sel.ToArray();
    }
    else preview.Lines = preview.Points = preview.SelPoints = null;
    return world;
  }
  /// <summary>Picks the joint nearest the click.</summary>
  static void AePick(Point at)
  {
    if (aeClip == null || aeJoints == null || curSkel == null) return;
    Motion mo = CurMotion();
    Motion pose = Humanoid.PoseAt(aeClip, animAt, curSkel, mo,
      mo != null ? Math.Min(animAt, mo.Frames - 1) : 0);
    if (pose == null) return;
    float[][] world = Anim.World(curSkel, pose, 0, false);
    // The limit of 400 is a squared pixel distance, so a click must land within 20 pixels of a
    // projected joint. Joints that fail to project, or whose bone has no track in the clip, are
    // skipped.
    int best = -1; float d = 400;
    for (int i = 0; i < Humanoid.Bones.Length; i++)
    {
      int joint = aeJoints[i];
      if (joint < 0 || aeClip.Rot[i] == null) continue;
      float sx, sy, dep;
      if (!preview.Project(world[joint][12], world[joint][13], world[joint][14],
          out sx, out sy, out dep)) continue;
      float dd = (sx - at.X) * (sx - at.X) + (sy - at.Y) * (sy - at.Y);
      if (dd < d) { d = dd; best = i; }
    }
    // Changing the selection raises SelectedIndexChanged, which redraws the pose with the new
    // joint highlighted.
    if (best >= 0) aeBones.SelectedItem = Humanoid.Bones[best];
  }
}
