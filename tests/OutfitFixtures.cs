using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

// The father for Outfit.Build: a body the shape of Fixtures.Rig() (head, torso, arms, legs; one quad
// each, skinned to its bone) in one part textured "NIER030_ALL_A" (16x16 DXT1), nested the way the
// body swap reads it: MDV = KPKy[empty, KPKy[empty, KPKy[HEAP, MESH, NODT]], KPKy[cjf, KPKy[cmf]]].
static class OutfitFixtures
{
    // quads x0 x1 y0 y1 and their CJF joint: head, torso, left/right arm, left/right leg
    static readonly float[][] Quads = { new[] { -.1f, .1f, 1.5f, 1.75f, 6 }, new[] { -.2f, .2f, .95f, 1.5f, 2 },
        new[] { .2f, .7f, 1.4f, 1.5f, 8 }, new[] { -.7f, -.2f, 1.4f, 1.5f, 12 },
        new[] { .05f, .15f, 0, .95f, 15 }, new[] { -.15f, -.05f, 0, .95f, 19 } };

    public static byte[][] Father()
    {
        const int stride = 24, nv = 24, tex = 4096, texBytes = 128;
        // MDP: strip indices (one triangle per strip) at 0, vertices at 128, texture at 4096
        var idx = new List<int>();
        for (int q = 0; q < 6; q++) idx.AddRange(new[] { 4 * q, 4 * q + 1, 4 * q + 2, 65535, 4 * q, 4 * q + 2, 4 * q + 3, 65535 });
        idx.RemoveAt(idx.Count - 1);
        var pix = new byte[tex + texBytes];
        for (int i = 0; i < idx.Count; i++) Fixtures.P16(pix, 2 * i, idx[i]);
        for (int v = 0; v < nv; v++)
        {
            float[] q = Quads[v / 4]; int c = v % 4, at = 128 + v * stride;
            Fixtures.PF(pix, at, c == 0 || c == 3 ? q[0] : q[1]); Fixtures.PF(pix, at + 4, c < 2 ? q[2] : q[3]);
            Fixtures.P16(pix, at + 12, c == 1 || c == 2 ? 0x3C00 : 0); Fixtures.P16(pix, at + 14, c >= 2 ? 0x3C00 : 0);
            pix[at + 16] = 255; pix[at + 20] = (byte)(q[4] - 1);
        }
        // header block: VXST 0 (sphere at 48), IXBF 64, VXAR 96 (position, UV, weights, joints), VXBF 208, TX2D 240
        var hd = new byte[304];
        Fixtures.P32(hd, 4, 48); Fixtures.P32(hd, 16, idx.Count); Fixtures.P32(hd, 24, 64); Fixtures.P32(hd, 28, 96); Fixtures.P32(hd, 44, 208);
        Fixtures.PF(hd, 52, 1); Fixtures.PF(hd, 60, 2);
        Fixtures.P32(hd, 64 + 28, 2 * idx.Count);
        Fixtures.P32(hd, 96, 0x100005); Fixtures.P32(hd, 96 + 24, 4);
        int[] fmt = { 57, 32, 6, 6 }, use = { 0, 5, 1, 2 }, next = { 12, 16, 20, stride };
        for (int a = 0; a < 4; a++) { Fixtures.P32(hd, 152 + 12 * a, fmt[a]); Fixtures.P32(hd, 156 + 12 * a, use[a] << 16); Fixtures.P32(hd, 160 + 12 * a, next[a]); }
        Fixtures.P32(hd, 208 + 28, nv * stride);
        Fixtures.P32(hd, 240 + 32, 18 | 1 << 6); Fixtures.P32(hd, 240 + 36, 15 | 15 << 13);
        byte[] heap = Fixtures.Heap("\0NIER030_ALL_A\0", hd, ("VXST", 0, 0, 48, uint.MaxValue, 0), ("IXBF", 0, 64, 32, 0u, 2 * idx.Count),
            ("VXAR", 0, 96, 104, uint.MaxValue, 0), ("VXBF", 0, 208, 32, 128u, nv * stride), ("TX2D", 1, 240, 52, (uint)tex, texBytes));
        byte[] mesh = Fixtures.Ch("MESH", Fixtures.Ch("STRB", Fixtures.W(1), Fixtures.Ch("STRL", Encoding.ASCII.GetBytes("NIER030_ALL_A\0\0\0"))),
            Fixtures.Ch("SAMP", Fixtures.W(0x53535456, 0, 0, 0)), Fixtures.Ch("VARI", Fixtures.W(0x5052494D, 0, 0, 0, 0, 0, 0, 0)));
        byte[] nodt = Fixtures.Ch("NODT", Fixtures.Ch("STRB", Fixtures.W(1), Fixtures.Ch("STRL", Encoding.ASCII.GetBytes("HIPSBONE\0\0\0\0"))), Fixtures.Ch("NODE", new byte[84]));
        var rot = new Dictionary<int, Motion.Track> { { 2, new Motion.Track { Keys = new[] { 0, 9 }, Vals = new[] { new float[] { 0, 0, 0, 1 }, new float[] { 0, 0.38268343f, 0, 0.9238795f } } } } };
        byte[] cmf = Fixtures.Cmf("nier030_run_01", 10, Fixtures.RigNames.Length, rot, null);
        return new[] { Fixtures.Kpk(null, Fixtures.Kpk(null, Fixtures.Kpk(heap, mesh, nodt)), Fixtures.Kpk(Fixtures.Rig(), Fixtures.Kpk(cmf))), pix };
    }
}
