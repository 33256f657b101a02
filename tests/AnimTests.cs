/*
 * Tests Anim's motion writing, posing, skinning, posture correction, retargeting and loading, all
 * on synthetic files built by Fixtures. Each test builds CJF skeletons and CMF motions as bytes,
 * runs them through Skeleton.Read and Motion.Read, and checks the Anim results either against
 * hand-worked joint places or by reading a written CMF back. T, Near and At are small helpers for
 * building tracks and comparing matrices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class AnimTests
{
    /// <summary>
    /// Identity quaternion in xyzw order.
    /// </summary>
    static readonly float[] Id = { 0, 0, 0, 1 };
    /// <summary>
    /// With H = sqrt(0.5), (0,0,H,H) is a 90 degree turn about Z and (0,H,0,H) a 90 degree turn
    /// about Y.
    /// </summary>
    static readonly float H = (float)Math.Sqrt(0.5);

    /// <summary>
    /// One value per key: the Keys and Vals arrays are paired by index.
    /// </summary>
    static Motion.Track T(int[] keys, params float[][] vals) { return new Motion.Track { Keys = keys, Vals = vals }; }

    // ROOT at the origin, TIP one unit up
    static Skeleton TwoJoints()
    {
        // Parent -1 marks ROOT as the root; TIP hangs off joint 0.
        return Skeleton.Read(Fixtures.Cjf(new[] { "ROOT", "TIP" }, new[] { -1, 0 }, new[] { new float[] { 0, 0, 0 }, new float[] { 0, 1, 0 } }));
    }

    /// <summary>
    /// Only want.Length components are compared, and the failure message names the first component
    /// out of tolerance.
    /// </summary>
    static void Near(float[] want, float[] got, float tol)
    {
        for (int k = 0; k < want.Length; k++) Assert.True(Math.Abs(want[k] - got[k]) <= tol, "component " + k + ": " + want[k] + " != " + got[k]);
    }
    /// <summary>
    /// World matrices use row vectors, so the joint's place is elements 12 to 14.
    /// </summary>
    static float[] At(float[] m) { return new[] { m[12], m[13], m[14] }; }

    [Fact]
    public void WriteCmf_TracksReadBackByMotionRead()
    {
        byte[] cmf = Fixtures.Cmf("nier030_run_01", 12, 3, null, null);
        var rot = new Dictionary<int, Motion.Track> {
            { 1, T(new[] { 0, 5, 11 }, Id, new[] { 0, 0, H, H }, new[] { 0.5f, -0.5f, 0.5f, 0.5f }) },
            { 5, T(new[] { 0 }, Id) } };   // past the joint count: left out
        var pos = new Dictionary<int, Motion.Track> { { 2, T(new[] { 0, 11 }, new[] { 0.1f, 1.25f, -3f }, new[] { 7.5f, 0f, 1e-3f }) } };
        // WriteCmf must return a new array rather than editing cmf in place; joint count 3 is why
        // the track for joint 5 is dropped.
        byte[] d = Anim.WriteCmf(cmf, 3, rot, pos);
        Assert.NotSame(cmf, d);
        Motion m = Motion.Read(d);
        Assert.Equal(12, m.Frames);
        Assert.Equal("nier030_run_01", m.Name);
        Assert.Equal(new[] { 1 }, m.Rot.Keys.ToArray());
        Assert.Equal(new[] { 0, 5, 11 }, m.Rot[1].Keys);
        // Rotations come back quantised as s16/32767, so they are compared within one step;
        // positions are f32 and compared exactly below.
        for (int i = 0; i < 3; i++) Near(rot[1].Vals[i], m.Rot[1].Vals[i], 1f / 32767);
        Assert.Equal(new[] { 0, 11 }, m.Pos[2].Keys);
        Assert.Equal(pos[2].Vals, m.Pos[2].Vals);
    }

    [Fact]
    public void World_TwoJoints_AtKeyBetweenKeysAndWithoutMove()
    {
        Skeleton sk = TwoJoints();
        var m = new Motion { Frames = 11 };
        m.Rot[0] = T(new[] { 0, 10 }, Id, new[] { 0, 0, H, H });   // 90 degrees about Z
        m.Pos[0] = T(new[] { 0, 10 }, new float[] { 0, 0, 0 }, new float[] { 0, 0, 2 });
        // At frame 10 the root has turned 90 degrees about Z and moved to (0,0,2): TIP's (0,1,0)
        // turns to (-1,0,0), giving (-1,0,2). At frame 5 it is half-way, 45 degrees and z = 1,
        // giving (-H,H,1).
        Near(new float[] { -1, 0, 2 }, At(Anim.World(sk, m, 10, true)[1]), 1e-5f);
        Near(new float[] { -H, H, 1 }, At(Anim.World(sk, m, 5, true)[1]), 1e-5f);
        // Without move the root keeps its bind place but still turns.
        Near(new float[] { -H, H, 0 }, At(Anim.World(sk, m, 5, false)[1]), 1e-5f);
    }

    [Fact]
    public void Skin_MovesAVertexBoundToATurnedJoint()
    {
        Skeleton sk = TwoJoints();
        var m = new Motion { Frames = 1 };
        m.Rot[1] = T(new[] { 0 }, new[] { 0, 0, H, H });
        // Two vertices, xyz then xyz, with four bone bytes and four weights each; the first is
        // fully weighted to bone byte 0, and the second has no weight at all.
        var part = new MdlFile.MeshPart { V = new float[] { 0, 2, 0, 0, 0.5f, 0 }, N = 2,
            BI = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 }, BW = new float[] { 1, 0, 0, 0, 0, 0, 0, 0 } };
        // Trace: the vertex (0,2,0) is one unit above TIP at (0,1,0); turning (0,1,0) by 90
        // degrees about Z gives (-1,0,0), so it lands at (-1,1,0).
        MdlFile.MeshPart s = Anim.Skin(part, Anim.SkinMatrices(sk, Anim.World(sk, m, 0, false)));
        // Bone byte 0 is joint 1 (TIP), turned about its own place (0,1,0); the unweighted vertex stays.
        Near(new float[] { -1, 1, 0, 0, 0.5f, 0 }, s.V, 1e-5f);
        // Skin returns a new part and leaves the input's vertices as they were.
        Assert.Equal(new float[] { 0, 2, 0, 0, 0.5f, 0 }, part.V);
    }

    [Fact]
    public void PostureThenAdjust_TurnsOnlyTheLegsOutwards()
    {
        Skeleton sk = Skeleton.Read(Fixtures.Rig());
        var rot = new Dictionary<int, Motion.Track> {
            { 2, T(new[] { 0, 9 }, Id, new[] { 0, 0.38268343f, 0, 0.9238795f }) },      // SPINE
            { 15, T(new[] { 0, 9 }, Id, new[] { 0.25881904f, 0, 0, 0.9659258f }) } };    // LEFTUPLEG
        byte[] cmf = Fixtures.Cmf("nier030_run_01", 10, sk.Names.Length, rot, null);
        Motion m = Motion.Read(cmf);
        // Only the two upper legs (15 and 19) get an offset.
        Dictionary<int, float[]> off = Anim.Posture(sk, 20, 0, null);
        Assert.Equal(new[] { 15, 19 }, off.Keys.OrderBy(k => k).ToArray());
        // Adjust keeps the spine track unchanged and adds a track for joint 19, which had none.
        Motion a = Motion.Read(Anim.Adjust(cmf, sk, m, off));
        Assert.Equal(new[] { 2, 15, 19 }, a.Rot.Keys.OrderBy(k => k).ToArray());
        for (int i = 0; i < 2; i++) Near(m.Rot[2].Vals[i], a.Rot[2].Vals[i], 1f / 32767);
        Assert.True(Math.Abs(m.Rot[15].Vals[1][3] - a.Rot[15].Vals[1][3]) > 1e-3f);
        // Away from the body: the left foot (+X) goes further left, the right one further right.
        for (int f = 0; f < 10; f += 9)
        {
            float[][] w0 = Anim.World(sk, m, f, false), w1 = Anim.World(sk, a, f, false);
            // Joints 17 and 21 are the feet; element 12 is the X of the place. The loop checks
            // frames 0 and 9.
            Assert.True(w1[17][12] - w0[17][12] > 0.2f);
            Assert.True(w1[21][12] - w0[21][12] < -0.2f);
            Near(At(w0[6]), At(w1[6]), 1e-4f);   // HEAD
        }
    }

    [Fact]
    public void Convert_KeepsSourceRotationsAndTheGamesFrames()
    {
        Skeleton game = Skeleton.Read(Fixtures.Rig());
        // The source has the same joints, every bone half as long again.
        Skeleton src = Skeleton.Read(Fixtures.Cjf(Fixtures.RigNames, Fixtures.RigParents,
            game.Local.Select(l => new[] { l[4] * 1.5f, l[5] * 1.5f, l[6] * 1.5f }).ToArray()));
        // Source: 20 frames, the left forearm (9) turning a quarter about Y, and the hips (1)
        // moving 0.6 along Z.
        byte[] sFile = Fixtures.Cmf("pl0000_run_01", 20, 23,
            new Dictionary<int, Motion.Track> { { 9, T(new[] { 0, 19 }, Id, new[] { 0, H, 0, H }) } },
            new Dictionary<int, Motion.Track> { { 1, T(new[] { 0, 19 }, new[] { 0, 1.5f, 0 }, new[] { 0, 1.5f, 0.6f }) } });
        byte[] gFile = Fixtures.Cmf("nier030_run_01", 10, 23,
            new Dictionary<int, Motion.Track> { { 9, T(new[] { 0 }, new[] { 0.25881904f, 0, 0, 0.9659258f }) } },
            new Dictionary<int, Motion.Track> { { 1, T(new[] { 0 }, new[] { 0, 1f, 0 }) } });
        int rc;
        Motion r = Motion.Read(Anim.Convert(gFile, game, Motion.Read(gFile), src, Motion.Read(sFile), null, false, out rc));
        Assert.Equal(10, r.Frames);
        Assert.Equal(22, rc);   // all but N_ALL, the hips' parent
        // Game frame 9 is source frame 19: the forearm's quarter turn about Y.
        float[] q = r.Rot[9].Vals[9];
        // The dot product with (0,H,0,H) is close to ±1 only when q is the same rotation, up to
        // sign.
        Assert.True(Math.Abs(q[1] * H + q[3] * H) > 1 - 1e-4f);
        Assert.True(Math.Abs(r.Rot[9].Vals[0][3]) > 1 - 1e-4f);
        // The hips move by the source's path times the hip heights' ratio 1 / 1.5.
        Near(new[] { 0, 1f, 0.4f }, r.Pos[1].Vals[9], 1e-4f);
    }

    [Fact]
    public void Load_FindsTheSkeletonAndItsMotionsInOrder()
    {
        // Every vertex binds bone byte 0 with full weight; the two motions are stored in this
        // order.
        byte[][] chr = Fixtures.Character(Fixtures.Rig(), new byte[12], new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0 },
            Fixtures.Cmf("nier030_wait_01", 5, 23, null, null), Fixtures.Cmf("nier030_run_01", 8, 23, null, null));
        var motions = new List<Motion>();
        Skeleton sk = Anim.Load(chr[0], motions);
        Assert.Equal(Fixtures.RigNames, sk.Names);
        Assert.Equal(new[] { "nier030_wait_01", "nier030_run_01" }, motions.Select(x => x.Name).ToArray());
    }
}
