using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/* The 3D view of the Models, Editor and Import tabs. It once drew with OpenGL, which cannot run
   here, so this is a plain stand-in for that renderer: it keeps what the callers hand it and paints
   it through the project's own software rasterizer, MdlFile.Render, then draws the overlays on top
   with GDI+. The camera, the projection used for picking, the hooks and the keys are its own. */
public class GlView : Control
{
    public float[] Points, SelPoints, Lines, GhostTris, SelTris;   // flat xyz; null draws nothing
    public bool Wire, XRay, Fly;
    public Action<Point> Clicked;
    public Action<Rectangle, bool> Boxed;
    public Func<Point, bool, bool> DragHook;
    public Action StrokeEnd;
    public Func<KeyEventArgs, bool> KeyHook;
    public Func<int, int, bool> MoveHook;

    List<MdlFile.MeshPart> parts = new List<MdlFile.MeshPart>();   // as the callers gave them
    List<MdlFile.MeshPart> draw = new List<MdlFile.MeshPart>();    // the same, made fit for Render; null is never drawn
    bool[] hidden = new bool[0];
    Dictionary<string, MdlFile.Img> imgs = new Dictionary<string, MdlFile.Img>();
    float[] coll;
    bool showColl;

    // The camera in Render's own terms (pan is a fraction of the view size), plus the frame: the
    // centre, and the size that fills 90% of the height at zoom 1, taken when it was framed.
    double yaw, pitch = 0.2, zoom = 1, panX, panY;
    double[] ctr = new double[3];
    double dia = 1;
    bool framed;

    Point down, last;
    MouseButtons button;
    bool moved, stroke, boxing;

    public GlView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
    }

    public int Triangles { get { return parts.Sum(p => p == null || p.F == null ? 0 : p.F.Length / 3); } }

    // bufs (the callers' numbering of the parts) is always 0..n-1 and needs nothing here.
    public void SetScene(List<MdlFile.MeshPart> parts, Dictionary<string, MdlFile.Img> imgs, bool keepCamera,
        List<int> bufs = null, bool keepState = false)
    {
        if (!keepState || parts.Count != this.parts.Count) hidden = new bool[parts.Count];
        this.parts = new List<MdlFile.MeshPart>(parts);
        draw = parts.Select(Fit).ToList();
        this.imgs = imgs;
        if (!keepCamera || !framed) ResetCamera();
        Invalidate();
    }

    public void ReplacePart(int index, MdlFile.MeshPart part, Dictionary<string, MdlFile.Img> imgs)
    {
        if (index < 0 || index >= parts.Count) return;
        parts[index] = part; draw[index] = Fit(part); this.imgs = imgs;
        Invalidate();
    }

    public void SetHidden(int index, bool hidden)
    {
        if (index < 0 || index >= this.hidden.Length) return;
        this.hidden[index] = hidden;
        Invalidate();
    }

    public void SetCollision(float[] tris) { coll = tris; Invalidate(); }

    public void Clear()
    {
        parts = new List<MdlFile.MeshPart>(); draw = new List<MdlFile.MeshPart>(); hidden = new bool[0];
        imgs = new Dictionary<string, MdlFile.Img>();
        Points = SelPoints = Lines = GhostTris = SelTris = coll = null;
        framed = false;
        Invalidate();
    }

    // Render needs a texture name, a UV pair per vertex and face indices below N. A part without
    // them is drawn grey through a copy; one whose faces point outside its vertices is not drawn.
    static MdlFile.MeshPart Fit(MdlFile.MeshPart p)
    {
        if (p == null || p.V == null || p.F == null || p.N > p.V.Length / 3) return null;
        foreach (int i in p.F) if (i < 0 || i >= p.N) return null;
        if (p.Tex != null && p.UV != null && p.UV.Length >= p.N * 2) return p;
        return new MdlFile.MeshPart { Tex = "", V = p.V, UV = new float[p.N * 2], F = p.F, N = p.N };
    }

    List<MdlFile.MeshPart> Shown()
    {
        var vis = new List<MdlFile.MeshPart>();
        for (int i = 0; i < draw.Count; i++) if (draw[i] != null && !hidden[i]) vis.Add(draw[i]);
        return vis;
    }

    // ---- Camera ----------------------------------------------------------------------------------

    int Wd { get { return Math.Max(1, ClientSize.Width); } }
    int Ht { get { return Math.Max(1, ClientSize.Height); } }

    // Render's scale for the frame: its largest side fills 90% of the height at zoom 1.
    double PerUnit() { return Ht * 0.9 / Math.Max(0.001, dia) * zoom; }

    // Render's own projection (MdlFile.Project) with the frame's centre; sz is larger when nearer.
    void Place(double x, double y, double z, double scale, int W, int H, double px, double py, out float sx, out float sy, out float sz)
    {
        MdlFile.Project(x, y, z, ctr[0], ctr[1], ctr[2], scale, Math.Cos(yaw), Math.Sin(yaw), Math.Cos(pitch), Math.Sin(pitch),
            W, H, px, py, out sx, out sy, out sz);
    }

    // Client pixels of a model point; depth is smaller when nearer. The view is orthographic, so
    // every finite point projects, off-screen ones too.
    public bool Project(float x, float y, float z, out float sx, out float sy, out float depth)
    {
        Place(x, y, z, PerUnit(), Wd, Ht, panX, panY, out sx, out sy, out depth);
        depth = -depth;
        return !(float.IsNaN(sx) || float.IsNaN(sy) || float.IsInfinity(sx) || float.IsInfinity(sy));
    }

    // The model directions of screen right and screen up, and the model units per pixel.
    public void Axes(out double[] right, out double[] up, out double per)
    {
        right = new double[3]; up = new double[3];
        for (int a = 0; a < 3; a++)
        {
            // Each unit axis through the projection at scale 1 with no offset gives its screen
            // x and y, so column a of the rotation.
            float sx, sy, sz;
            MdlFile.Project(a == 0 ? 1 : 0, a == 1 ? 1 : 0, a == 2 ? 1 : 0, 0, 0, 0, 1, Math.Cos(yaw), Math.Sin(yaw),
                Math.Cos(pitch), Math.Sin(pitch), 0, 0, 0, 0, out sx, out sy, out sz);
            right[a] = sx; up[a] = -sy;
        }
        per = 1 / PerUnit();
    }

    // The callers' angles are those of the old GL camera: yaw π and pitch -0.05 is the front,
    // slightly from above, which is Render's yaw 0 and pitch 0.05.
    public void SetView(double yaw, double pitch)
    {
        this.yaw = Math.PI - yaw; this.pitch = Math.Max(-1.55, Math.Min(1.55, -pitch));
        Invalidate();
    }

    // Frames the visible parts (all of them when none is visible) from the front; a map is seen
    // from higher up so its ground fills the view.
    public void ResetCamera()
    {
        var vis = Shown();
        if (vis.Count == 0) vis = draw.Where(p => p != null).ToList();
        if (vis.Count == 0) { ctr = new double[3]; dia = 1; } else MdlFile.Extent(vis, ctr, out dia);
        yaw = 0; pitch = Fly ? 0.6 : 0.2; zoom = 1; panX = panY = 0; framed = true;
        Invalidate();
    }

    // Centres a box and fits it whichever way it is turned: its diagonal takes the place of the
    // largest side, widened when the view is taller than wide. At least 1/100 of the scene keeps
    // a single vertex from filling the view.
    public void Frame(float[] min, float[] max)
    {
        double[] c = new double[3]; double scene, diag = 0;
        MdlFile.Extent(Shown(), c, out scene);
        for (int a = 0; a < 3; a++) { ctr[a] = (min[a] + (double)max[a]) / 2; diag += ((double)max[a] - min[a]) * ((double)max[a] - min[a]); }
        dia = Math.Max(scene / 100, Math.Sqrt(diag) * Math.Max(1, (double)Ht / Wd));
        zoom = 1; panX = panY = 0; framed = true;
        Invalidate();
    }

    // Zooming scales the pan too, so the middle of the view stays put.
    void Zoom(double k) { zoom *= k; panX *= k; panY *= k; Invalidate(); }
    void Pan(double dx, double dy) { panX += dx / Wd; panY += dy / Ht; Invalidate(); }
    void Orbit(int dx, int dy) { yaw += dx * 0.01; pitch = Math.Max(-1.55, Math.Min(1.55, pitch + dy * 0.01)); Invalidate(); }

    // ---- Painting --------------------------------------------------------------------------------

    Bitmap Draw()
    {
        int W = Wd, H = Ht;
        var vis = Shown();
        double z = 1, px = 0, py = 0;
        if (vis.Count > 0)
        {
            // Render centres on the parts it gets, not on the frame. Its zoom is set so its scale
            // is the camera's, and its pan so its centre lands where the camera puts that point.
            double[] c = new double[3]; double d; float cx, cy, cz;
            MdlFile.Extent(vis, c, out d);
            double s = PerUnit();
            Place(c[0], c[1], c[2], s, W, H, panX, panY, out cx, out cy, out cz);
            z = s * Math.Max(0.001, d) / (H * 0.9); px = (cx - W / 2) / (double)W; py = (cy - H / 2) / (double)H;
        }
        byte[] rgba = MdlFile.Render(Wire ? new List<MdlFile.MeshPart>() : vis, imgs, W, H, yaw, pitch, z, px, py);
        // X-ray: halfway toward the background, so the edges drawn over it show what is behind.
        if (XRay) for (int i = 0; i < rgba.Length; i += 4) { rgba[i] = (byte)((rgba[i] + 30) / 2); rgba[i + 1] = (byte)((rgba[i + 1] + 30) / 2); rgba[i + 2] = (byte)((rgba[i + 2] + 34) / 2); }
        Bitmap bmp = Gui.ToBitmap(rgba, W, H);
        using (var g = Graphics.FromImage(bmp)) Overlays(g, vis);
        return bmp;
    }

    PointF[] Screen(float[] xyz)
    {
        var s = new PointF[xyz == null ? 0 : xyz.Length / 3];
        for (int i = 0; i < s.Length; i++)
        {
            float x, y, d;
            Project(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2], out x, out y, out d);
            s[i] = new PointF(x, y);
        }
        return s;
    }

    void Overlays(Graphics g, List<MdlFile.MeshPart> vis)
    {
        if (Wire || XRay)
            using (var pen = new Pen(Wire ? Color.FromArgb(170, 170, 180) : Color.FromArgb(70, 200, 200, 210)))
                foreach (var p in vis)
                {
                    PointF[] s = Screen(p.V);
                    for (int f = 0; f + 2 < p.F.Length; f += 3) g.DrawPolygon(pen, new[] { s[p.F[f]], s[p.F[f + 1]], s[p.F[f + 2]] });
                }
        if (showColl) Tris(g, coll, null, Pens.Red);
        using (var b = new SolidBrush(Color.FromArgb(60, 255, 105, 180))) Tris(g, GhostTris, b, null);
        using (var b = new SolidBrush(Color.FromArgb(110, 255, 140, 0))) Tris(g, SelTris, b, Pens.Orange);
        using (var pen = new Pen(Color.HotPink, 2))
        {
            PointF[] s = Screen(Lines);
            for (int i = 0; i + 1 < s.Length; i += 2) g.DrawLine(pen, s[i], s[i + 1]);
        }
        Dots(g, Points, 3, Color.LightSkyBlue);
        Dots(g, SelPoints, 6, Color.FromArgb(255, 235, 60));
    }

    void Tris(Graphics g, float[] t, Brush fill, Pen edge)
    {
        PointF[] s = Screen(t);
        for (int i = 0; i + 2 < s.Length; i += 3)
        {
            var tri = new[] { s[i], s[i + 1], s[i + 2] };
            if (fill != null) g.FillPolygon(fill, tri);
            if (edge != null) g.DrawPolygon(edge, tri);
        }
    }

    void Dots(Graphics g, float[] pts, int size, Color c)
    {
        using (var b = new SolidBrush(c))
            foreach (var s in Screen(pts)) g.FillRectangle(b, s.X - size / 2f, s.Y - size / 2f, size, size);
    }

    // The view as it is painted, at its size, drawn off-screen (no handle needed).
    public Bitmap Snapshot() { return Draw(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var b = Draw()) e.Graphics.DrawImageUnscaled(b, 0, 0);
        if (boxing && moved)
            using (var pen = new Pen(Color.White) { DashStyle = DashStyle.Dash }) e.Graphics.DrawRectangle(pen, Box(last));
    }

    // ---- Input -----------------------------------------------------------------------------------

    Rectangle Box(Point to)
    {
        return Rectangle.FromLTRB(Math.Min(down.X, to.X), Math.Min(down.Y, to.Y), Math.Max(down.X, to.X), Math.Max(down.Y, to.Y));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        down = last = e.Location; button = e.Button; moved = stroke = boxing = false;
        if (e.Button != MouseButtons.Left) return;
        // Ctrl starts a rectangle; otherwise the hook may take the press as a sculpt stroke.
        if ((ModifierKeys & Keys.Control) != 0) boxing = true;
        else if (DragHook != null && DragHook(e.Location, true)) stroke = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int dx = e.X - last.X, dy = e.Y - last.Y;
        last = e.Location;
        // The hook sees every move, buttons or not; a move it takes leaves the camera still.
        if (MoveHook != null && MoveHook(dx, dy)) return;
        if (button == MouseButtons.None) return;
        if (stroke) { DragHook(e.Location, false); return; }
        // A few pixels of jitter still count as a click.
        if (!moved && Math.Abs(e.X - down.X) + Math.Abs(e.Y - down.Y) < 4) return;
        moved = true;
        if (boxing) Invalidate();
        else if (button == MouseButtons.Right && !Fly) Pan(dx, dy);
        else if (button == MouseButtons.Left || button == MouseButtons.Right) Orbit(dx, dy);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != button) return;
        button = MouseButtons.None;
        if (e.Button != MouseButtons.Left) return;
        if (stroke) { stroke = false; if (StrokeEnd != null) StrokeEnd(); }
        else if (boxing && moved)
        {
            boxing = false; Invalidate();
            if (Boxed != null) Boxed(Box(e.Location), (ModifierKeys & Keys.Shift) != 0);
        }
        else if (!moved && Clicked != null) Clicked(e.Location);
        boxing = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Zoom(Math.Pow(1.1, e.Delta / 120.0));
    }

    protected override bool IsInputKey(Keys keyData) { return (keyData & Keys.KeyCode) != Keys.Tab; }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (KeyHook != null && KeyHook(e)) { e.Handled = true; return; }
        // Flying: W/S forward and back, A/D sideways, Q/E down and up, five times as far with
        // Shift; the keys repeat while held.
        int n = e.Shift ? 5 : 1;
        double step = 0.05 * n;
        Keys k = e.KeyCode;
        if (k == Keys.R) ResetCamera();
        else if (k == Keys.C) { showColl = !showColl; Invalidate(); }
        else if (Fly && k == Keys.W) Zoom(Math.Pow(1.1, n));
        else if (Fly && k == Keys.S) Zoom(Math.Pow(1.1, -n));
        else if (Fly && k == Keys.A) Pan(step * Wd, 0);
        else if (Fly && k == Keys.D) Pan(-step * Wd, 0);
        else if (Fly && k == Keys.Q) Pan(0, -step * Ht);
        else if (Fly && k == Keys.E) Pan(0, step * Ht);
        else return;
        e.Handled = true;
    }
}
