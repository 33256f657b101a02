/*
 * Holds the build command and small control helpers for the editor. DoBuild checks that the
 * project holds at least one PNG and picks an output folder, MODS/<name> or TEXT/<language>. It
 * then opens the CPK archives named by the media path, runs the texture and model builds, and
 * reports the result. The Ed* helpers add a control to a parent and register a caption callback in
 * edTextUpdates. Buttons and check boxes hand focus back to edView after they act.
 */
using System;
using System.Windows.Forms;

static partial class Gui
{
  static void DoBuild()
  {
    try
    {
      // Subfolders are searched, and Any stops at the first PNG found.
      if (!System.IO.Directory.Exists(projectDir)
          || !System.Linq.Enumerable.Any(
                System.IO.Directory.EnumerateFiles(projectDir, "*.png",
                  System.IO.SearchOption.AllDirectories)))
      {
        MessageBox.Show(T("nothing")); return;
      }
      string outDir;
      if (asMod.Checked)
      {
        string name = Gui.modName.Text.Trim();
        // The name becomes a folder, so an empty name or invalid file-name characters are
        // rejected.
        if (name == "" || name.IndexOfAny(
              System.IO.Path.GetInvalidFileNameChars()) >= 0)
        { MessageBox.Show(T("noname")); return; }
        outDir = System.IO.Path.Combine(exeDir, "MODS", name);
      }
      else
      {
        // With no language selected, the build silently does nothing.
        if (langBox.SelectedItem == null) return;
        outDir = System.IO.Path.Combine(exeDir, "TEXT",
          (string)langBox.SelectedItem);
      }
      form.Cursor = Cursors.WaitCursor;
      // DoEvents lets the status text paint before the long, blocking build starts.
      status.Text = T("loading"); Application.DoEvents();
      Cpk[] cpks = Program.OpenCpks(mediaBox.Text);
      // Both build summaries are joined with "; " into one report.
      string r = Program.Build(cpks, projectDir, outDir) + "; "
               + Program.BuildModels(cpks, projectDir, outDir);
      form.Cursor = Cursors.Default;
      status.Text = T("built", r, outDir).Replace("\n", "  ");
      MessageBox.Show(T("built", r, outDir), form.Text);
    }
    catch (Exception ex)
    {
      // The cursor is reset here too, because an exception skips the reset after the build.
      form.Cursor = Cursors.Default;
      status.Text = T("err", ex.Message);
      MessageBox.Show(T("err", ex.Message));
    }
  }
  /// <summary>Picks the text for the interface language (Portuguese, Spanish,
  /// otherwise English).</summary>
  static string E(string pt, string en, string es)
  {
    // Any interface code other than "pt" or "es" gets English.
    return ui == "pt" ? pt : ui == "es" ? es : en;
  }
  static void ApplyAnimEdText()
  {
    // Guards calls made before BuildAnimEditor has created the toggle.
    if (aeToggle == null) return;
    aeToggle.Text = aePanel.Visible ? E("Fechar editor", "Close editor",
      "Cerrar editor") : E("Editar animação", "Edit animation", "Editar animación");
  }
  static Button EdBtn(Control parent, Func<string> text, Action click, int width = 0)
  {
    Button b = new Button {
      FlatStyle = FlatStyle.Flat, Height = 25, AutoSize = (width == 0),
      Width = (width > 0 ? width : 60), Margin = new Padding(2)
    };
    b.Click += (s, e) => {
      // Exceptions from the action are shown rather than propagated, and focus returns to edView
      // either way.
      try { click(); }
      catch (Exception ex) { MessageBox.Show(T("err", ex.Message), form.Text); }
      edView.Focus();
    };
    // The caption is not set here, so it stays empty until the edTextUpdates callbacks run.
    edTextUpdates.Add(() => b.Text = text());
    parent.Controls.Add(b);
    return b;
  }
  static CheckBox EdChk(Control parent, Func<string> text, Action<bool> set, bool on = false)
  {
    CheckBox k = new CheckBox { AutoSize = true, Checked = on, Margin = new Padding(4, 6, 4, 2) };
    // The setter runs on every change, including changes made from code.
    k.CheckedChanged += (s, e) => { set(k.Checked); edView.Focus(); };
    edTextUpdates.Add(() => k.Text = text());
    parent.Controls.Add(k);
    return k;
  }
  static Label EdLbl(Control parent, Func<string> text, bool head = false)
  {
    Label l = new Label {
      AutoSize = true, Margin = new Padding(3, head ? 10 : 6, 3, 2)
    };
    // Headings are bold and get a larger top margin.
    if (head) l.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont,
      System.Drawing.FontStyle.Bold);
    edTextUpdates.Add(() => l.Text = text());
    parent.Controls.Add(l);
    return l;
  }
  static NumericUpDown EdNum(Control parent, decimal value, decimal min, decimal max,
    int dec, decimal inc, int width = 70)
  {
    NumericUpDown n = new NumericUpDown {
      Minimum = min, Maximum = max, DecimalPlaces = dec, Increment = inc,
      Value = value, Width = width, Margin = new Padding(2)
    };
    parent.Controls.Add(n);
    return n;
  }
  static FlowLayoutPanel EdRow(Control parent)
  {
    FlowLayoutPanel r = new FlowLayoutPanel {
      AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.LeftToRight,
      Margin = new Padding(0), MaximumSize = new System.Drawing.Size(300, 0)
    };
    parent.Controls.Add(r);
    return r;
  }
  /// <summary>Ends the current row, so the next controls start a fresh line.</summary>
  static void EdBreak(Control c)
  {
    FlowLayoutPanel f = c.Parent as FlowLayoutPanel;
    // This only has an effect when the control sits directly in a FlowLayoutPanel; otherwise
    // nothing happens.
    if (f != null) f.SetFlowBreak(c, true);
  }
}
