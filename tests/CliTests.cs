using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Program and Outfit keep state in statics (SwapSource, AnimHook, the translator's root), so test
// classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The command line and the GUI's test mode, each started the way the program starts them: the verbs
// through Program.Main, --gui-test as its own process on a synthetic game folder.
public class CliTests
{
    internal static int Main(params string[] args)
    {
        return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    [Fact]
    public void UsageOnWrongArguments()
    {
        Assert.Equal(1, Main("nada"));
        Assert.Equal(1, Main("build", "so-um"));
        Assert.Equal(1, Main("outfit", "a", "b", "c", "d", "sem-igual"));
        Assert.Equal(2, Main("shaders", Fixtures.TempDir(), "x"));   // no archives: Main's "erro:"
    }

    [Fact]
    public void BuildWritesTheEditedPack()
    {
        string dir = Fixtures.TempDir(), media = Fixtures.GameFolder(dir), png = Path.Combine(dir, "png", "COMMON", "COMMON_X");
        Directory.CreateDirectory(png);
        var blue = Enumerable.Range(0, 64).Select(i => (byte)(i % 4 == 2 || i % 4 == 3 ? 255 : 0)).ToArray();
        PngIo.Save(Path.Combine(png, "TEX.png"), blue, 4, 4);
        Assert.Equal(0, Main("build", media, Path.Combine(dir, "png"), Path.Combine(dir, "out")));
        var pk = Pack2D.Load("COMMON_X", File.ReadAllBytes(Path.Combine(dir, "out", "COMMON", "COMMON_X.2DV")), File.ReadAllBytes(Path.Combine(dir, "out", "COMMON", "COMMON_X.2DP")));
        Assert.Equal(blue, pk.Decode(pk.Textures[0]));
    }

    [Fact]
    public void ShadersWritesEachShaderOnce()
    {
        string dir = Fixtures.TempDir(), media = Path.Combine(dir, "media");
        var sh = new byte[40];
        Be.Put32(sh, 0, 0x10FEFF00); Be.Put32(sh, 4, 36); Be.Put32(sh, 8, 4);
        Directory.CreateDirectory(media);
        File.WriteAllBytes(Path.Combine(media, "layer1.cpk"), Fixtures.Cpk(false, ("SHADER", "A.BIN", sh.Concat(sh).ToArray())));
        Assert.Equal(0, Main("shaders", media, Path.Combine(dir, "out")));
        Assert.Equal(sh, File.ReadAllBytes(Path.Combine(dir, "out", "SHADER_A.BIN.bin")));
    }

    [Fact]
    public void SwapServesTheOtherBody()
    {
        string dir = Fixtures.TempDir(), media = Path.Combine(dir, "media"), mod = Path.Combine(dir, "mod");
        byte[] w = { 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0 };
        var nier = Fixtures.Character(Fixtures.Rig(), new byte[12], w, Fixtures.Cmf("nier030_idle_01", 10, 23, null, null));
        var kaine = Fixtures.Model(20);
        Directory.CreateDirectory(media);
        File.WriteAllBytes(Path.Combine(media, "layer1.cpk"), Fixtures.Cpk(true, ("CHARA", "NIER030.MDV", nier[0]), ("CHARA", "NIER030.MDP", nier[1]),
            ("CHARA", "KAINE010.MDV", kaine[0]), ("CHARA", "KAINE010.MDP", kaine[1])));
        Assert.Equal(0, Main("swap", media, "NIER030=KAINE010", mod));
        string[] lines = File.ReadAllLines(Path.Combine(mod, "swap.txt"));
        Assert.Equal(kaine[0], File.ReadAllBytes(Path.Combine(mod, "SWAP", "KAINE010.MDV")));
        Assert.Contains(lines, l => l.EndsWith(" SWAP\\KAINE010.MDV"));
        Assert.Contains(lines, l => l.StartsWith("patch layer1.cpk "));
        Assert.Contains(lines, l => l.EndsWith(" SWAP\\KAINE010.MDP"));
    }

    // The body swap's joint names: a source joint the target lacks goes to the nearest one, and the
    // mesh's bone lists, nested PACK in PACK, are renamed into the target's names once each.
    [Fact]
    public void SwapMapsTheSourceJointsOntoTheTargets()
    {
        BindingFlags f = BindingFlags.NonPublic | BindingFlags.Static;
        var known = new HashSet<string>(new[] { "Hips", "Spine", "Head" }, StringComparer.OrdinalIgnoreCase);
        Assert.Equal("Hips", typeof(Program).GetMethod("Nearest", f).Invoke(null, new object[] { "HipsBone", known }));

        // source NODE after its 84-byte header: an INST holding a PACK with a list (0x20000, then
        // where its name index is) and a PACK with a list; the two name indices, both "A", at the end
        var body = new byte[144];
        foreach (var ch in new[] { Tuple.Create("INST", 84, 52), Tuple.Create("PACK", 92, 32), Tuple.Create("PACK", 108, 16) })
        { System.Text.Encoding.ASCII.GetBytes(ch.Item1).CopyTo(body, ch.Item2); Be.Put32(body, ch.Item2 + 4, (uint)ch.Item3); }
        Be.Put32(body, 100, 0x20000); Be.Put32(body, 104, 140); Be.Put32(body, 116, 0x20000); Be.Put32(body, 120, 144);
        Func<string, byte[], byte[]> nodt = (names, n) => Fixtures.Ch("NODT",
            Fixtures.Ch("STRB", Fixtures.W(2), Fixtures.Ch("STRL", System.Text.Encoding.ASCII.GetBytes(names))), Fixtures.Ch("NODE", n));
        byte[] target = nodt("B\0A\0", new byte[84]);
        var mixed = (byte[])typeof(Program).GetMethod("MixNodt", f).Invoke(null, new object[] { target, nodt("A\0B\0", body) });
        int node = target.Length - 92;
        Assert.Equal(new uint[] { 1, 1 }, new[] { 140, 144 }.Select(o => Be.U32(mixed, node + o)));
    }

    [Fact]
    public void ImportObjWritesTheMovedVertices()
    {
        string dir = Fixtures.TempDir(), media = Fixtures.GameFolder(dir), obj = Path.Combine(dir, "obj");
        Directory.CreateDirectory(obj);
        File.WriteAllText(Path.Combine(obj, "NIER030_0.obj"), "v 0 0 0\nv 2 0 0\nv 0 1 0\n");
        Assert.Equal(0, Main("importobj", media, "CHARA/NIER030", obj, Path.Combine(dir, "mod")));
        byte[] mdp = File.ReadAllBytes(Path.Combine(dir, "mod", "SWAP", "NIER030-EDIT.MDP"));
        Assert.Equal(2f, BitConverter.ToSingle(mdp.Skip(16 + 24).Take(4).Reverse().ToArray(), 0));
        Assert.EndsWith(" SWAP\\NIER030-EDIT.MDP", File.ReadAllLines(Path.Combine(dir, "mod", "swap.txt")).Last());
    }

    // importobj reads <model>_<part>.obj by the part numbers of the OBJ export, counted across heaps.
    [Fact]
    public void ObjPartsOfTwoHeapsGetTheirOwnNumbers()
    {
        byte[][] p = Fixtures.ModelParts(18, 4, 4, false, null, null, null);
        var md = MdlFile.Load("m", p[0].Concat(p[0]).Concat(p[1]).ToArray(), p[2]);
        Assert.Equal(new[] { "m_0.obj", "m_1.obj" }, md.ExportObj().Select(kv => kv.Key).Where(k => k.EndsWith(".obj")));
        Assert.Equal(new[] { 0, 1 }, md.VertexParts().Select(t => t.Item1));
    }

    [Fact]
    public void PreviewDrawsTheModelStillAndAnimated()
    {
        string dir = Fixtures.TempDir(), png = Path.Combine(dir, "previa.png");
        var rot = new Dictionary<int, Motion.Track> { { 1, new Motion.Track { Keys = new[] { 0, 9 }, Vals = new[] { new float[] { 0, 0, 0, 1 }, new float[] { 0, 0, 1, 0 } } } } };
        var chr = Fixtures.Character(Fixtures.Rig(), new byte[12], new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0 }, Fixtures.Cmf("nier030_run_01", 10, 23, rot, null));
        File.WriteAllBytes(Path.Combine(dir, "a.mdv"), chr[0]);
        File.WriteAllBytes(Path.Combine(dir, "a.mdp"), chr[1]);
        PngIo.Save(Path.Combine(dir, "atlas.png"), new byte[16], 2, 2);
        Assert.Equal(0, Main("preview", Path.Combine(dir, "a.mdv"), Path.Combine(dir, "a.mdp"), Path.Combine(dir, "atlas.png"), png));
        int w, h; byte[] img = PngIo.Load(png, out w, out h);
        Assert.Equal(1600, w);
        // The still and the animated front views (panels 0 and 2) both show the triangle, turned
        // differently; the side views see it edge on.
        Func<int, int[]> panel = k => Enumerable.Range(0, 400 * h).Select(i => i / 400 * w + k * 400 + i % 400).Where(i => img[i * 4] != 60 || img[i * 4 + 2] != 72).Select(i => i % w - k * 400 + i / w * 400).ToArray();
        Assert.NotEmpty(panel(0));
        Assert.NotEmpty(panel(2));
        Assert.NotEqual(panel(0), panel(2));
    }

    // --gui-test opens the model in the 3D tab (its black triangle in the shot); with NT_GUI_EDIT=2 it
    // then opens it in the editor with every vertex selected (yellow dots).
    [Theory]
    [InlineData(null)]
    [InlineData("2")]
    public void GuiTestShowsTheModel(string edit)
    {
        string dir = Fixtures.TempDir(), shot = Path.Combine(dir, "shot.png");
        Fixtures.GameFolder(dir);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TextureTool.exe"), Path.Combine(dir, "TextureTool.exe"));
        var si = new ProcessStartInfo("mono", "TextureTool.exe --gui-test NIER030 " + shot) { WorkingDirectory = dir, UseShellExecute = false };
        if (edit != null) si.EnvironmentVariables["NT_GUI_EDIT"] = edit;
        var p = Process.Start(si);
        bool done = p.WaitForExit(120000);
        if (!done) p.Kill();
        Assert.True(done);
        using (var bmp = new Bitmap(shot))
        {
            int model = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    var c = bmp.GetPixel(x, y);
                    if (edit == null ? c.R + c.G + c.B < 30 : c.R > 200 && c.G > 200 && c.B < 100) model++;
                }
            Assert.True(model > (edit == null ? 1000 : 20), model + " pixels");
        }
    }
}
