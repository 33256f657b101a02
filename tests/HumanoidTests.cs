/*
 * Tests conversion between rig Motions and Humanoid clips on a body whose rest rotations are
 * turned on three joints, so results are checked against non-identity rest poses. The tests cover
 * sampling a pose back out of a clip and writing a clip over another CMF. They also cover hanim
 * and BVH round trips, matching bone names to slots, and turning one bone over a range of frames.
 * Finally they check the error message for a bad number in a hanim file. Poses are compared by
 * world joint positions, and rotations by the absolute dot product of quaternions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class HumanoidTests
{
    /// <summary>
    /// The identity quaternion, with w last. The same array is shared by every frame that uses it.
    /// </summary>
    static readonly float[] Id = { 0, 0, 0, 1 };

    static Motion.Track T(int[] keys, params float[][] vals) { return new Motion.Track { Keys = keys, Vals = vals }; }

    // Fixtures.Rig with turned rest rotations on SPINE, LEFTARM and LEFTLEG
    static Skeleton Body()
    {
        Skeleton rig = Skeleton.Read(Fixtures.Rig());
        float[][] q = rig.Names.Select(n => Id).ToArray();
        q[2] = Anim.Euler(10, 0, 0); q[8] = Anim.Euler(0, 0, -30); q[16] = Anim.Euler(0, 20, 0);
        // The rig is read again with the same names, parents and translations (Local elements 4 to
        // 6), but with the new rest quaternions, which make up the first four Local elements.
        return Skeleton.Read(Fixtures.Cjf(Fixtures.RigNames, Fixtures.RigParents, rig.Local.Select(l => new[] { l[4], l[5], l[6] }).ToArray(), q));
    }

    // 10 frames: spine, left arm and left leg turning, hips moving; with root, N_ALL turning too
    static byte[] Walk(Skeleton sk, bool root)
    {
        var rot = new Dictionary<int, Motion.Track>();
        // Each turning joint is keyed at frames 0 and 9, going from its rest rotation to a fixed
        // Euler turn applied to that rest.
        foreach (int j in new[] { 2, 8, 16 }) rot[j] = T(new[] { 0, 9 }, sk.Local[j].Take(4).ToArray(), Anim.QMul(Anim.Euler(30, 40, -20), sk.Local[j]));
        if (root) rot[0] = T(new[] { 0, 9 }, Id, Anim.Euler(0, 90, 0));
        // Joint 1 moves from (0,1,0) to (0.2,0.9,0.5) over the same two keys.
        var pos = new Dictionary<int, Motion.Track> { { 1, T(new[] { 0, 9 }, new[] { 0, 1f, 0 }, new[] { 0.2f, 0.9f, 0.5f }) } };
        return Fixtures.Cmf("nier030_run_01", 10, sk.Names.Length, rot, pos);
    }

    static void SamePose(Skeleton sk, Motion a, float fa, Motion b, float fb, float tol)
    {
        float[][] wa = Anim.World(sk, a, fa, false), wb = Anim.World(sk, b, fb, false);
        // Only elements 12 to 14 of each joint's world matrix are compared, its position. Wrong
        // rotations still show up as moved child joints.
        for (int j = 0; j < wa.Length; j++)
            for (int k = 12; k < 15; k++) Assert.True(Math.Abs(wa[j][k] - wb[j][k]) <= tol, sk.Names[j] + " " + wa[j][k] + " != " + wb[j][k]);
    }
    /// <summary>
    /// Taking the absolute value treats q and -q as the same rotation; tol=1e-5 allows only a very
    /// small angle between them.
    /// </summary>
    static bool SameRot(float[] a, float[] b, float tol) { return Math.Abs(a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3]) >= 1 - tol; }

    [Fact]
    public void FromMotionThenPoseAt_GivesTheMotionsPoseBack()
    {
        Skeleton sk = Body();
        Motion m = Motion.Read(Walk(sk, true));
        Humanoid.Clip c = Humanoid.FromMotion(sk, m, m.Name);
        // PoseAt returns a single frame, so frame 0 of the pose is compared with frame 6 of the
        // motion.
        Motion pose = Humanoid.PoseAt(c, 6, sk, m, 6);
        Assert.Equal(1, pose.Frames);
        SamePose(sk, pose, 0, m, 6, 1e-4f);
    }

    [Fact]
    public void ToCmf_WritesTheClipOverAnotherMotion()
    {
        Skeleton sk = Body();
        Motion m = Motion.Read(Walk(sk, false));
        // The file it replaces: 12 frames, N_ALL keyed past the clip's 10 frames.
        byte[] wait = Fixtures.Cmf("nier030_wait_01", 12, sk.Names.Length,
            new Dictionary<int, Motion.Track> { { 0, T(new[] { 0, 11 }, Id, Anim.Euler(0, 30, 0)) } }, null);
        int converted;
        byte[] d = Humanoid.ToCmf(Humanoid.FromMotion(sk, m, m.Name), wait, sk, Motion.Read(wait), out converted);
        Motion r = Motion.Read(d);
        // The result keeps the replaced file's name but takes the clip's 10 frames. N_ALL's track,
        // keyed out to frame 11 in the replaced file, ends up with a key at frame 0 only. Every
        // third frame (0, 3, 6, 9) is checked against the source motion.
        Assert.Equal(22, converted);
        Assert.Equal(10, r.Frames);
        Assert.Equal("nier030_wait_01", r.Name);
        Assert.Equal(new[] { 0 }, r.Rot[0].Keys);
        for (int f = 0; f < 10; f += 3) SamePose(sk, r, f, m, f, 1e-3f);
    }

    [Fact]
    public void HanimAndBvh_WrittenAndReadBack_GiveTheSameClip()
    {
        Skeleton sk = Body();
        Motion m = Motion.Read(Walk(sk, false));
        Humanoid.Clip c = Humanoid.FromMotion(sk, m, "nier030_run_01");
        string dir = Fixtures.TempDir();
        try
        {
            string hanim = Path.Combine(dir, "a.hanim"), bvh = Path.Combine(dir, "b.bvh");
            Humanoid.Write(c, hanim);
            Humanoid.Clip h = Humanoid.Read(hanim);
            Assert.Equal(c.Name, h.Name);
            Assert.Equal(c.Frames, h.Frames);
            Assert.Equal(c.Hips, h.Hips);
            // Hanim must give back identical values, while BVH is compared within small tolerances
            // below.
            for (int i = 0; i < c.Rot.Length; i++) Assert.Equal(c.Rot[i], h.Rot[i]);
            Humanoid.WriteBvh(c, sk, bvh);
            Humanoid.Clip b = Humanoid.ReadBvh(bvh);
            // The BVH clip is named after its file, so "b.bvh" reads back as "b".
            Assert.Equal("b", b.Name);
            Assert.Equal(c.Frames, b.Frames);
            for (int f = 0; f < c.Frames; f++)
            {
                for (int k = 0; k < 3; k++) Assert.True(Math.Abs(c.Hips[f][k] - b.Hips[f][k]) < 1e-4f);
                for (int i = 0; i < c.Rot.Length; i++) Assert.True(SameRot(c.Rot[i][f], b.Rot[i][f], 1e-5f), Humanoid.Bones[i] + " frame " + f);
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Map_FindsForeignNamesAndMissingNamesTheAbsent()
    {
        string[] names = { "mixamorig:Hips", "mixamorig:Spine", "mixamorig:Chest", "mixamorig:Neck", "mixamorig:Head",
            "mixamorig:LeftShoulder", "mixamorig:LeftArm", "mixamorig:LeftForeArm", "mixamorig:LeftHand", "mixamorig:LeftHandIndex1",
            "mixamorig:RightArm", "mixamorig:LeftUpLeg", "mixamorig:LeftLeg" };
        // Each entry is the index of the joint's parent; LeftHandIndex1 (index 9) hangs under
        // LeftHand (index 8).
        int[] parents = { -1, 0, 1, 2, 3, 2, 5, 6, 7, 8, 2, 0, 11 };
        Skeleton sk = Skeleton.Read(Fixtures.Cjf(names, parents, names.Select(n => new[] { 0, 0.1f, 0 }).ToArray()));
        int[] map = Humanoid.Map(sk);
        // Two spine joints go to SPINE and SPINE2; the finger maps to nothing.
        Assert.Equal(new[] { 0, 1, -1, 2, 3, 4, 5, 6, 7, 8, -1, 10, -1, -1, 11, 12, -1, -1, -1, -1, -1, -1 }, map);
        // Missing names only three of the ten unmapped slots, so not every -1 counts as missing.
        Assert.Equal("RIGHTFOREARM, RIGHTUPLEG, RIGHTLEG", Humanoid.Missing(map));
    }

    [Fact]
    public void Turn_OverAReach_ChangesOnlyTheFramesInReach()
    {
        var c = new Humanoid.Clip { Name = "x", Frames = 10, Rot = new float[Humanoid.Bones.Length][][],
            Hips = Enumerable.Range(0, 10).Select(f => new float[3]).ToArray() };
        c.Rot[7] = Enumerable.Range(0, 10).Select(f => Id).ToArray();    // LEFTARM
        c.Rot[8] = Enumerable.Range(0, 10).Select(f => Id).ToArray();    // LEFTFOREARM, under it
        // The turn is centred on frame 5 with a reach of 2. The weight is (reach+1-d)/(reach+1):
        // at distance 1 it is 2/3, giving 60 of the 90 degrees, and at distance 3 it is 0. So only
        // frames 3 to 7 change, and LEFTFOREARM stays still.
        Humanoid.Turn(c, 7, false, Anim.Euler(0, 0, 90), 5, 2, false);
        for (int f = 0; f < 10; f++)
        {
            Assert.Equal(f < 3 || f > 7, SameRot(Id, c.Rot[7][f], 1e-6f));
            Assert.True(SameRot(Id, c.Rot[8][f], 1e-6f));
        }
        Assert.True(SameRot(Anim.Euler(0, 0, 90), c.Rot[7][5], 1e-6f));
        Assert.True(SameRot(Anim.Euler(0, 0, 60), c.Rot[7][4], 1e-6f));   // 2 of 3 the way, one frame off
        // With both flags set and a reach of 0, LEFTFOREARM's frame 0 ends up turned by the full
        // 90 degrees.
        Humanoid.Turn(c, 7, true, Anim.Euler(0, 0, 90), 0, 0, true);
        Assert.True(SameRot(Anim.Euler(0, 0, 90), c.Rot[8][0], 1e-6f));
    }

    [Fact]
    public void Read_BadNumber_ThrowsNamingTheLine()
    {
        string dir = Fixtures.TempDir();
        try
        {
            string p = Path.Combine(dir, "bad.hanim");
            File.WriteAllText(p, "HANIM 1\nNAME x\nFRAMES 1\nHIPS\n0 zero 0\n");
            Exception e = Assert.ThrowsAny<Exception>(() => Humanoid.Read(p));
            Assert.Equal("hanim invalido (bad.hanim, linha 5): numero invalido: zero", e.Message);
        }
        finally { Directory.Delete(dir, true); }
    }
}
