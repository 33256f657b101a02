/*
 * Tests GlView as a bare control, with no form around it, by calling its protected mouse handlers
 * through a subclass. Each test builds the same three-part scene, then sets a fixed view before
 * projecting. They check that Project puts a point on the pixel where Snapshot paints that part's
 * colour, including after a zoom, a pan or a Frame call. They also check that a press and release
 * within a few pixels reaches Clicked, while a longer drag turns the camera, and that a DragHook
 * that accepts a stroke keeps the camera still.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class GlViewTests
{
    // A GlView with no form around it, driven through its own protected mouse handlers.
    class View : GlView
    {
        public View() { Size = new Size(800, 600); }
        /// <summary>
        /// A press and a release report one click and a move reports none, so Down, any number of
        /// Over calls and Up together make one stroke.
        /// </summary>
        public void Down(Point p, MouseButtons b = MouseButtons.Left) { OnMouseDown(new MouseEventArgs(b, 1, p.X, p.Y, 0)); }
        public void Over(Point p, MouseButtons b = MouseButtons.Left) { OnMouseMove(new MouseEventArgs(b, 0, p.X, p.Y, 0)); }
        public void Up(Point p, MouseButtons b = MouseButtons.Left) { OnMouseUp(new MouseEventArgs(b, 1, p.X, p.Y, 0)); }
        /// <summary>
        /// The wheel always turns at the centre of the 800x600 control, so a zoom test depends only
        /// on the delta.
        /// </summary>
        public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 400, 300, delta)); }
    }

    // A flat square, 0.5 wide, of four triangles around a centre vertex (index 0), facing +Z.
    static MdlFile.MeshPart Fan(string tex, float x, float y, float z)
    {
        // F holds 12 indices, four triangles that all share vertex 0 in the centre. Vertices 1 to
        // 4 are the corners, each 0.25 off the centre on x and y. For example, vertex 3 of the fan
        // at (4,1,-2) lies at (4.25,1.25,-2).
        return new MdlFile.MeshPart
        {
            Tex = tex, N = 5, UV = new float[10], F = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1 },
            V = new[] { x, y, z, x - .25f, y - .25f, z, x + .25f, y - .25f, z, x + .25f, y + .25f, z, x - .25f, y + .25f, z },
        };
    }

    static MdlFile.Img Solid(Color c)
    {
        // A 4x4 RGBA image uses 64 bytes. Every texel has the same colour and an alpha of 255, so
        // any texel Render samples gives exactly Red or Blue.
        var px = new byte[4 * 4 * 4];
        for (int i = 0; i < px.Length; i += 4) { px[i] = c.R; px[i + 1] = c.G; px[i + 2] = c.B; px[i + 3] = 255; }
        return MdlFile.Img.Make(px, 4, 4);
    }

    static readonly Color Red = Color.FromArgb(200, 30, 40), Blue = Color.FromArgb(30, 60, 220);

    static View Scene()
    {
        var v = new View();
        var imgs = new Dictionary<string, MdlFile.Img> { { "red", Solid(Red) }, { "blue", Solid(Blue) } };
        // Part indices matter later: 0 is red at the origin, 1 is blue at (4,1,-2), and 2 has no
        // texture at (-3,2,1). SetHidden(2, ...) targets that last part.
        v.SetScene(new List<MdlFile.MeshPart> { Fan("red", 0, 0, 0), Fan("blue", 4, 1, -2), Fan(null, -3, 2, 1) }, imgs, false);
        v.SetView(2.4, -0.5);
        return v;
    }

    static Point At(GlView v, float x, float y, float z)
    {
        float sx, sy, d;
        Assert.True(v.Project(x, y, z, out sx, out sy, out d));
        // Project gives sub-pixel screen coordinates, which are rounded to the nearest pixel; for
        // example, (401.6, 299.4) becomes (402, 299).
        return new Point((int)Math.Round(sx), (int)Math.Round(sy));
    }

    static Color Pixel(GlView v, Point p)
    {
        using (Bitmap b = v.Snapshot())
        {
            Assert.Equal(new Size(800, 600), b.Size);
            // The colour is rebuilt from its ARGB value so that Assert.Equal compares plain values
            // of the same kind as Red and Blue.
            return Color.FromArgb(b.GetPixel(p.X, p.Y).ToArgb());
        }
    }

    [Fact]
    public void ProjectLandsWhereRenderPaintsThePart()
    {
        using (var v = Scene())
        {
            Assert.Equal(Blue, Pixel(v, At(v, 4, 1, -2)));
            // A part without a texture (the editor's untextured buffers) is Render's shaded grey.
            Color grey = Pixel(v, At(v, -3, 2, 1));
            // Only the shape of the grey is checked, red equal to green with blue above them, not
            // an exact value.
            Assert.True(grey.R == grey.G && grey.B > grey.R, grey.ToString());
            // Hidden, it leaves Render centring and scaling on the other two, and after a zoom and
            // a pan the camera no longer matches Render's own framing either.
            v.SetHidden(2, true);
            // A zoom, then a right-button drag 30 px right and 20 px up, moves the camera away
            // from the SetView framing before the colours are checked again.
            v.Wheel(360);
            v.Down(new Point(400, 300), MouseButtons.Right);
            v.Over(new Point(430, 280), MouseButtons.Right);
            v.Up(new Point(430, 280), MouseButtons.Right);
            Assert.Equal(Red, Pixel(v, At(v, 0, 0, 0)));
            Assert.Equal(Blue, Pixel(v, At(v, 4, 1, -2)));
        }
    }

    [Fact]
    public void FrameKeepsEveryCornerOfTheBoxInView()
    {
        using (var v = Scene())
        {
            // Zooming far out and dragging 300x200 px first leaves the camera well off the box, so
            // the test passes only if Frame really refits the view.
            v.Wheel(-1200);
            v.Down(new Point(400, 300), MouseButtons.Right);
            v.Over(new Point(700, 500), MouseButtons.Right);
            v.Up(new Point(700, 500), MouseButtons.Right);
            float[] mn = { 3, 0, -2.5f }, mx = { 5, 2, -1.5f };
            v.Frame(mn, mx);
            // Bits 0, 1 and 2 of i choose max or min on x, y and z. For example, i=5 (binary 101)
            // gives the corner (5, 0, -1.5).
            var corners = Enumerable.Range(0, 8).Select(i => At(v, (i & 1) == 0 ? mn[0] : mx[0], (i & 2) == 0 ? mn[1] : mx[1], (i & 4) == 0 ? mn[2] : mx[2])).ToList();
            Assert.All(corners, p => Assert.True(p.X >= 0 && p.X < 800 && p.Y >= 0 && p.Y < 600, p.ToString()));
            // fitted, not just shrunk: the box spans a good part of the height
            Assert.True(corners.Max(p => p.Y) - corners.Min(p => p.Y) > 200);
        }
    }

    [Fact]
    public void ClickReachesClickedWhereTheEditorPicksTheVertex()
    {
        using (var v = Scene())
        {
            var part = Fan("blue", 4, 1, -2);
            var picked = new List<int>();
            // EdClick's rule: the vertex within 12 px of the click.
            v.Clicked = at => picked.AddRange(Enumerable.Range(0, part.N).Where(i =>
            {
                Point s = At(v, part.V[i * 3], part.V[i * 3 + 1], part.V[i * 3 + 2]);
                // 144 is 12 squared, so comparing squared distances applies the 12 px radius
                // without a square root. Only vertex 3, the (+0.25,+0.25) corner, lies at the
                // clicked point.
                return (s.X - at.X) * (s.X - at.X) + (s.Y - at.Y) * (s.Y - at.Y) <= 144;
            }));
            Point corner = At(v, 4.25f, 1.25f, -2);
            // Moving 1 px between press and release still counts as a click.
            v.Down(corner); v.Over(new Point(corner.X + 1, corner.Y + 1)); v.Up(new Point(corner.X + 1, corner.Y + 1));
            Assert.Equal(new[] { 3 }, picked);
            // A longer drag turns the camera and is no click.
            v.Down(corner); v.Over(new Point(corner.X + 40, corner.Y + 10)); v.Up(new Point(corner.X + 40, corner.Y + 10));
            Assert.Single(picked);
            Assert.NotEqual(corner, At(v, 4.25f, 1.25f, -2));
        }
    }

    [Fact]
    public void StrokeTakenByDragHookKeepsTheCameraStill()
    {
        foreach (bool take in new[] { true, false })
            using (var v = Scene())
            {
                var calls = new List<string>();
                // When accepted, the hook is called with first=true at the press, then once for
                // each move, and StrokeEnd follows on release with no click. When declined, it is
                // never called again, StrokeEnd and Clicked do not run, and the 60x15 px drag
                // turns the camera.
                v.DragHook = (p, first) => { calls.Add(first ? "first" : "drag"); return take; };
                v.StrokeEnd = () => calls.Add("end");
                v.Clicked = p => calls.Add("click");
                Point before = At(v, 0, 0, 0);
                v.Down(new Point(100, 100));
                for (int i = 1; i <= 3; i++) v.Over(new Point(100 + 20 * i, 100 + 5 * i));
                v.Up(new Point(160, 115));
                if (take)
                {
                    Assert.Equal(new[] { "first", "drag", "drag", "drag", "end" }, calls);
                    Assert.Equal(before, At(v, 0, 0, 0));
                }
                else
                {
                    Assert.Equal(new[] { "first" }, calls);
                    Assert.NotEqual(before, At(v, 0, 0, 0));
                }
            }
    }
}
