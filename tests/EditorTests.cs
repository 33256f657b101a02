using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// The 3D editor's model, as its save (EdSave) and its map tools drive it, on the one-triangle model.
public class EditorTests
{
    [Fact]
    public void SaveWritesTheEditAndKeepsDataNoPartRewrites()
    {
        byte[][] m = Fixtures.Model();
        // the VXAR record (the third) holds data of its own, between the indices and the vertices
        Be.Put32(m[0], 32 + 2 * 32 + 20, 8); Be.Put32(m[0], 32 + 2 * 32 + 24, 8);
        for (int i = 8; i < 16; i++) m[1][i] = (byte)(0xA0 + i);
        var em = EditModel.Load("m", m[0], m[1]);
        em.SetPos(em.Buffers[0], 1, 2, 0, 0);
        var built = em.Build(0, s => { });
        Assert.Equal(new float[] { 0, 0, 0, 2, 0, 0, 0, 1, 0 }, MdlFile.Load("m", built.Item1, built.Item2).Parts().Single().V);
        int c = (int)Be.U32(built.Item1, 32 + 2 * 32 + 20);
        Assert.Equal(m[1].Skip(8).Take(8), built.Item2.Skip(c).Take(8));
    }

    [Fact]
    public void DecimateKeepsTheVerticesAnotherIndexListUses()
    {
        var em = EditModel.Load("m", Fixtures.Model()[0], Fixtures.Model()[1]);
        EditModel.VBuf b = em.Buffers[0];
        // a second list on the same vertices that differed from the first before the edit
        b.Users.Add(new EditModel.IBuf { Tris = new List<int> { 0, 2, 1 }, V = b });
        // every vertex in one cell (same place, same UV), so the face collapses
        Array.Clear(b.Data, 0, b.Data.Length);
        em.Decimate(b, new HashSet<int> { 0 }, 10);
        Assert.Empty(em.Tris(b));
        Assert.Equal(new[] { 0, 2, 1 }, b.Users[1].Tris);
        Assert.Equal(3, b.Count);
    }
}
