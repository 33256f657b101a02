using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

public class OutfitTests
{
    // dir/layer1.cpk holding the father, and dir/roupa.obj, 1.8 high with the feet at 0: group "corpo"
    // (head, torso, arms) with material "pano" (pano.png, 8x8 red), "calca" (the legs) with a material
    // that has no image, "espada" (a quad to leave out). zUp stands it on Z instead of Y.
    static string Setup(string dir, bool zUp)
    {
        var f = OutfitFixtures.Father();
        File.WriteAllBytes(Path.Combine(dir, "layer1.cpk"), Fixtures.Cpk(false, ("CHARA", "NIER030.MDV", f[0]), ("CHARA", "NIER030.MDP", f[1])));
        var red = new byte[8 * 8 * 4];
        for (int i = 0; i < red.Length; i += 4) { red[i] = 255; red[i + 3] = 255; }
        PngIo.Save(Path.Combine(dir, "pano.png"), red, 8, 8);
        File.WriteAllText(Path.Combine(dir, "roupa.mtl"), "newmtl pano\nmap_Kd pano.png\nnewmtl calca\n");
        var obj = new StringBuilder("mtllib roupa.mtl\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n");
        int n = 0;
        Action<string, string, float[][]> group = (g, mtl, quads) =>
        {
            obj.Append("g " + g + "\nusemtl " + mtl + "\n");
            foreach (var q in quads)
            {
                foreach (var c in new[] { new[] { q[0], q[2] }, new[] { q[1], q[2] }, new[] { q[1], q[3] }, new[] { q[0], q[3] } })
                    obj.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, zUp ? "v {0} 0 {1}\n" : "v {0} {1} 0\n", c[0], c[1]));
                obj.Append($"f {n + 1}/1 {n + 2}/2 {n + 3}/3 {n + 4}/4\n");
                n += 4;
            }
        };
        group("corpo", "pano", new[] { new[] { -.1f, .1f, 1.5f, 1.8f }, new[] { -.2f, .2f, .9f, 1.5f }, new[] { .2f, .7f, 1.3f, 1.4f }, new[] { -.7f, -.2f, 1.3f, 1.4f } });
        group("calca", "calca", new[] { new[] { .05f, .2f, 0, .9f }, new[] { -.2f, -.05f, 0, .9f } });
        group("espada", "calca", new[] { new[] { .7f, .8f, 0, 1.2f } });
        File.WriteAllText(Path.Combine(dir, "roupa.obj"), obj.ToString());
        return Path.Combine(dir, "roupa.obj");
    }

    [Fact]
    public void BuildWritesTheModOfAnObjOnTheFather()
    {
        string dir = Fixtures.TempDir();
        try { Build(dir); } finally { Directory.Delete(dir, true); }
    }

    static void Build(string dir)
    {
        string obj = Setup(dir, false), outDir = Path.Combine(dir, "IMPORTAR-PREVIA");
        Outfit.LastAlign = null;
        // as the command line's outfit verb hands it on, with the import tab's key for unticked parts
        Assert.Equal(0, CliTests.Main("outfit", dir, "NIER030", obj, outDir, "sem=^(espada)$"));

        Assert.NotNull(Outfit.LastAlign);
        string mdv = Path.Combine(outDir, "SWAP", "NIER030-EM-NIER030.MDV"), mdp = Path.Combine(outDir, "SWAP", "NIER030.MDP");
        foreach (string f in new[] { mdv, mdp, Path.Combine(outDir, "previa.png") }) Assert.True(File.Exists(f), f);
        Assert.Contains(@"SWAP\NIER030-EM-NIER030.MDV", File.ReadAllText(Path.Combine(outDir, "swap.txt")));
        int w, h;
        byte[] atlas = PngIo.Load(Path.Combine(outDir, "atlas.png"), out w, out h);
        Assert.Equal(16, w); Assert.Equal(16, h);
        // the outfit replaces the father's body: corpo and calca, 6 quads; espada is left out
        var part = MdlFile.Load("NIER030", File.ReadAllBytes(mdv), File.ReadAllBytes(mdp)).Parts().Single();
        Assert.Equal(12, part.F.Length / 3);
        // the head, arms and chest (corpo) sample the red of pano.png in the atlas, the feet (calca) its flat grey
        for (int v = 0; v < part.N; v++)
        {
            int at = ((int)(part.UV[v * 2 + 1] * h) * w + (int)(part.UV[v * 2] * w)) * 4;
            float y = part.V[v * 3 + 1];
            if (y > 1f || y < .5f) Assert.Equal(y > 1f, atlas[at] == 255 && atlas[at + 1] == 0);
        }
    }

    [Fact]
    public void AlignOnlyStandsTheSourceOnTheFatherAndWritesNothing()
    {
        string dir = Fixtures.TempDir(), outDir = Path.Combine(dir, "IMPORTAR-PREVIA-alinhar");
        Outfit.LastAlign = null;
        try
        {
            string obj = Setup(dir, true);
            Outfit.Build(Program.OpenCpks(dir), "NIER030", obj, outDir, s => { }, new Dictionary<string, string> { { "alignonly", "1" } });
            Assert.False(Directory.Exists(outDir));
        }
        finally { Directory.Delete(dir, true); }
        // the longest side (Z) stands up; the feet meet the father's (0) and the head his top (1.75)
        var a = Outfit.LastAlign;
        Assert.Equal(0f, a.Apply(new[] { 0f, 0, 0 })[1], 3);
        Assert.Equal(1.75f, a.Apply(new[] { 0f, 0, 1.8f })[1], 3);
    }

    [Fact]
    public void PartXformMovesTurnsAndScalesAboutThePartsCentre()
    {
        // centre (0.5, 0, 0); 90 degrees about z, twice the size, then 0.1 along x
        var p = Outfit.PartXform(new List<float[]> { new[] { 0f, 0, 0 }, new[] { 1f, 0, 0 } }, "0.1 0 0 0 0 90 2");
        Assert.Equal(new[] { 0.6f, -1f, 0f }, p[0].Select(x => (float)Math.Round(x, 4)));
        Assert.Equal(new[] { 0.6f, 1f, 0f }, p[1].Select(x => (float)Math.Round(x, 4)));
    }

    [Fact]
    public void SlotReadsSidePrefixesAndLeavesOutIkBones()
    {
        int side;
        Assert.Equal("SHOULDER", Outfit.Slot("R_Shoulder", out side));
        Assert.Equal(-1, side);
        Assert.Null(Outfit.Slot("左つま先ＩＫ", out side));
        Assert.Equal("TOEBASE", Outfit.Slot("左つま先", out side));
    }

    // The source's bones by name: every required bone is there, the hands are not (they have no slot).
    [Fact]
    public void TranslateBonesRigsAnOutfitWithoutHands()
    {
        Skeleton sk = Skeleton.Read(Fixtures.Rig());
        var fbx = new FbxModel();
        var P = new List<float[]> { new float[] { 0, 1, 0 } };
        for (int j = 0; j < sk.Names.Length; j++)
        {
            fbx.Bones.Add(new FbxModel.Bone { Name = sk.Names[j].Replace("HAND", "PALM"), Parent = sk.Parent[j] });
            P.Add(sk.RestWorld[j].Skip(12).Take(3).ToArray());
        }
        var args = new object[] { fbx, P, 1, new List<Dictionary<int, double>> { new Dictionary<int, double> { { 1, 1 } } }, sk, null, null, (Action<string>)(s => { }) };
        Assert.True((bool)typeof(Outfit).GetMethod("TranslateBones", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args));
        Assert.Equal(new[] { 1 }, ((int[][])args[5])[0]);
    }
}
