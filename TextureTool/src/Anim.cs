using System;
using System.Collections.Generic;
using System.Linq;

// Game motions on a skeleton: joint matrices at a frame, skinning, and motion files rewritten
// (posture, another character's motions). Quaternions are x,y,z,w; matrices are 16 floats for row
// vectors with the translation at 12..14, and world = local x parent world.
public static class Anim
{
    // skeleton (CJF) of a model file and its motions (CMF), in pack order; null without them
    public static Skeleton Load(byte[] mdv, List<Motion> motions)
    {
        Skeleton found = null;
        int changed;
        // MapMotions walks the KPKy nesting to the skeleton and every motion; giving each file back
        // leaves the model as it is.
        Program.MapMotions(mdv, (sk, m, file) => { found = sk; motions.Add(m); return file; }, out changed);
        return found;
    }

    // world matrix of every joint at a (fractional) frame; without move the roots and N_ALL keep
    // their bind translation, so the body runs on the spot
    public static float[][] World(Skeleton sk, Motion m, float frame, bool move)
    {
        int n = sk.Names.Length;
        float[][] w = new float[n][];
        foreach (int j in sk.Order)
        {
            bool still = !move && (sk.Parent[j] < 0 || sk.Names[j].Equals("N_ALL", StringComparison.OrdinalIgnoreCase));
            float[] l = Local(sk, m, j, frame, still);
            int p = sk.Parent[j];
            w[j] = p >= 0 && p < n ? MMul(Mat(l, sk.Local[j]), w[p]) : Mat(l, sk.Local[j]);
        }
        // Joints in a parent cycle are not in Order and stay at rest.
        for (int j = 0; j < n; j++) if (w[j] == null) w[j] = (float[])sk.RestWorld[j].Clone();
        return w;
    }

    // per joint the matrix from the rest pose to the given pose (inverse rest x world)
    public static float[][] SkinMatrices(Skeleton sk, float[][] world)
    {
        float[][] s = new float[world.Length][];
        for (int j = 0; j < world.Length; j++) s[j] = MMul(sk.InvRest[j], world[j]);
        return s;
    }

    // copy of the part with its vertices moved by their bones; vertex bone byte b is joint b + 1
    public static MdlFile.MeshPart Skin(MdlFile.MeshPart part, float[][] mats)
    {
        if (part.BI == null || part.BW == null) return part;
        float[] v = (float[])part.V.Clone();
        for (int i = 0; i * 3 + 2 < v.Length && i * 4 + 3 < part.BI.Length; i++)
        {
            float x = v[i * 3], y = v[i * 3 + 1], z = v[i * 3 + 2], sx = 0, sy = 0, sz = 0, sw = 0;
            for (int k = 0; k < 4; k++)
            {
                float wt = part.BW[i * 4 + k];
                int b = part.BI[i * 4 + k] + 1;
                if (wt == 0 || b >= mats.Length) continue;
                float[] m = mats[b];
                sx += wt * (x * m[0] + y * m[4] + z * m[8] + m[12]);
                sy += wt * (x * m[1] + y * m[5] + z * m[9] + m[13]);
                sz += wt * (x * m[2] + y * m[6] + z * m[10] + m[14]);
                sw += wt;
            }
            // A vertex without any usable weight stays where it is.
            if (sw > 0) { v[i * 3] = sx / sw; v[i * 3 + 1] = sy / sw; v[i * 3 + 2] = sz / sw; }
        }
        return new MdlFile.MeshPart { Tex = part.Tex, V = v, UV = part.UV, F = part.F, N = part.N, VOff = part.VOff,
            Stride = part.Stride, BI = part.BI, BW = part.BW };
    }

    // quaternion of degrees about the fixed X, then Y, then Z axes
    public static float[] Euler(float x, float y, float z)
    {
        return QMul(Axis(new float[] { 0, 0, 1 }, z), QMul(Axis(new float[] { 0, 1, 0 }, y), Axis(new float[] { 1, 0, 0 }, x)));
    }

    // the motion file with these tracks: a copy of cmf (frames, name and the unknown bytes) with new
    // track tables appended and pointed at from 148 and 152
    public static byte[] WriteCmf(byte[] cmf, int joints, Dictionary<int, Motion.Track> rot, Dictionary<int, Motion.Track> pos)
    {
        List<byte> o = new List<byte>(cmf);
        int rt = Table(o, joints, rot, 4), pt = Table(o, joints, pos, 3);
        byte[] d = o.ToArray();
        d[6] = (byte)(joints >> 8); d[7] = (byte)joints;
        Be.Put32(d, 148, (uint)rt); Be.Put32(d, 152, (uint)pt);
        return d;
    }

    // one track table: a u32 per joint (offset from the table, 0 = none), then each track's key
    // count, keys and, from the next multiple of 4, its values (rotations as s16 / 32767)
    static int Table(List<byte> o, int joints, Dictionary<int, Motion.Track> tracks, int width)
    {
        Pad(o);
        int table = o.Count;
        for (int j = 0; j < 4 * joints; j++) o.Add(0);
        for (int j = 0; j < joints; j++)
        {
            Motion.Track t;
            if (tracks == null || !tracks.TryGetValue(j, out t) || t.Keys == null || t.Keys.Length == 0) continue;
            Pad(o);
            Put(o, table + 4 * j, (uint)(o.Count - table), 4);
            Add(o, (uint)t.Keys.Length, 2);
            foreach (int k in t.Keys) Add(o, (uint)k, 2);
            Pad(o);
            float[] prev = null;
            foreach (float[] v in t.Vals)
                if (width == 4)
                {
                    // The sign is kept next to the previous key, so interpolation takes the short way.
                    float[] q = Norm(v);
                    if (prev != null && Dot4(prev, q) < 0) q = new float[] { -q[0], -q[1], -q[2], -q[3] };
                    prev = q;
                    foreach (float c in q) Add(o, (uint)(Math.Max(-32767, Math.Min(32767, (int)Math.Round(c * 32767f))) & 0xFFFF), 2);
                }
                else for (int k = 0; k < 3; k++) Add(o, BitConverter.ToUInt32(BitConverter.GetBytes(v[k]), 0), 4);
        }
        return table;
    }
    static void Pad(List<byte> o) { while ((o.Count & 3) != 0) o.Add(0); }
    static void Add(List<byte> o, uint v, int size) { for (int k = size - 1; k >= 0; k--) o.Add((byte)(v >> (8 * k))); }
    static void Put(List<byte> o, int at, uint v, int size) { for (int k = 0; k < size; k++) o[at + k] = (byte)(v >> (8 * (size - 1 - k))); }

    // rotation offset per joint, in the parent's frame, that turns the legs and the arms away from
    // the body by the given degrees and the joints named in custom by their world rotation at rest
    public static Dictionary<int, float[]> Posture(Skeleton sk, float legsDeg, float armsDeg, Dictionary<string, float[]> custom)
    {
        int[] map = Humanoid.Map(sk);
        Dictionary<int, float[]> delta = new Dictionary<int, float[]>();
        Func<int, float[]> at = i => map[i] < 0 ? null : Pos(sk.RestWorld[map[i]]);
        if (at(14) != null && at(18) != null)
        {
            float[] lr = Outfit.Sub(at(14), at(18)); lr[1] = 0; lr = Unit(lr);
            float[] up = at(0) != null && at(5) != null ? Unit(Outfit.Sub(at(5), at(0))) : new float[] { 0, 1, 0 };
            // The limb's first joint turns about d x s, which moves d (first joint to the end) towards s.
            Action<int, int, int, float[], float> limb = (first, end, alt, s, deg) =>
            {
                float[] e = at(end) ?? at(alt);
                if (deg == 0 || at(first) == null || e == null) return;
                delta[map[first]] = Axis(Unit(Cross(Outfit.Sub(e, at(first)), s)), deg);
            };
            limb(14, 16, 15, lr, legsDeg); limb(18, 20, 19, Scale(lr, -1), legsDeg);
            limb(7, 9, 8, up, armsDeg); limb(11, 13, 12, up, armsDeg);
        }
        if (custom != null)
            foreach (KeyValuePair<string, float[]> kv in custom)
            {
                int j = Array.FindIndex(sk.Names, x => x.Equals(kv.Key, StringComparison.OrdinalIgnoreCase));
                if (j < 0) continue;
                float[] d;
                delta[j] = delta.TryGetValue(j, out d) ? QMul(kv.Value, d) : kv.Value;
            }
        // A world turn D at rest is, in the parent's frame, Qp^-1 x D x Qp (Qp the parent's rest rotation).
        Dictionary<int, float[]> off = new Dictionary<int, float[]>();
        foreach (KeyValuePair<int, float[]> kv in delta)
        {
            int p = sk.Parent[kv.Key];
            float[] qp = p >= 0 && p < sk.Names.Length ? QOf(sk.RestWorld[p]) : new float[] { 0, 0, 0, 1 };
            off[kv.Key] = Norm(QMul(QInv(qp), QMul(kv.Value, qp)));
        }
        return off;
    }

    // the motion with each offset put before the joint's rotation on every key (a one-key track
    // from the bind rotation where the motion has none)
    public static byte[] Adjust(byte[] cmf, Skeleton sk, Motion m, Dictionary<int, float[]> offsets)
    {
        if (offsets == null || offsets.Count == 0) return cmf;
        Dictionary<int, Motion.Track> rot = new Dictionary<int, Motion.Track>(m.Rot);
        foreach (KeyValuePair<int, float[]> kv in offsets)
        {
            Motion.Track t;
            if (m.Rot.TryGetValue(kv.Key, out t))
                rot[kv.Key] = new Motion.Track { Keys = t.Keys, Vals = t.Vals.Select(q => Norm(QMul(kv.Value, q))).ToArray() };
            else if (kv.Key < sk.Names.Length)
                rot[kv.Key] = new Motion.Track { Keys = new[] { 0 }, Vals = new[] { Norm(QMul(kv.Value, sk.Local[kv.Key])) } };
        }
        return WriteCmf(cmf, Math.Max(sk.Names.Length, Be.U16(cmf, 6)), rot, m.Pos);
    }

    // source time for each frame of the game's attack, so the source's strike lands on the game's
    // hit frame (hitFrame, or the game motion's own strike when -1); null when a strike is not found
    public static float[] AttackWarp(Skeleton gameSk, Motion gameMo, Skeleton srcSk, Motion srcMo, int hitFrame)
    {
        int hitG = hitFrame, hitS, F = gameMo.Frames;
        if (hitG < 0) Striker(gameSk, gameMo, out hitG);
        Striker(srcSk, srcMo, out hitS);
        if (F < 3 || hitG < 0 || hitS < 0) return null;
        hitG = Math.Max(1, Math.Min(F - 2, hitG));
        float[] warp = new float[F];
        for (int f = 0; f < F; f++)
            warp[f] = f <= hitG ? f * (float)hitS / hitG : hitS + (f - hitG) * (srcMo.Frames - 1f - hitS) / (F - 1 - hitG);
        return warp;
    }

    // the joint that strikes (the faster weapon, else the faster hand) and the frame of its top speed
    static int Striker(Skeleton sk, Motion m, out int frame)
    {
        frame = -1;
        List<int> cand = new[] { "LEFTWEAPON", "RIGHTWEAPON" }
            .Select(nm => Array.FindIndex(sk.Names, x => x.Equals(nm, StringComparison.OrdinalIgnoreCase))).Where(j => j >= 0).ToList();
        if (cand.Count == 0) { int[] map = Humanoid.Map(sk); cand = new[] { map[9], map[13] }.Where(j => j >= 0).ToList(); }
        if (m.Frames < 3 || cand.Count == 0) return -1;
        float[][][] w = Enumerable.Range(0, m.Frames).Select(f => World(sk, m, f, false)).ToArray();
        int best = -1; float top = -1;
        for (int f = 1; f + 1 < m.Frames; f++)
            foreach (int j in cand)
            {
                float v = Outfit.Len(Outfit.Sub(Pos(w[f + 1][j]), Pos(w[f - 1][j])));
                if (v > top) { top = v; best = j; frame = f; }
            }
        return best;
    }

    // the source's motion on the game skeleton: joints of the same name take the source's world turn
    // from rest, the hips its movement scaled by the hip heights; the frame count, the other joints
    // and the hips' ancestors stay the game motion's. converted = joints that got source tracks.
    public static byte[] Convert(byte[] cmf, Skeleton gameSk, Motion gameMo, Skeleton srcSk, Motion srcMo, float[] warp, bool dualSrc, out int converted)
    {
        int n = gameSk.Names.Length, F = Math.Max(1, gameMo.Frames);
        int[] gMap = Humanoid.Map(gameSk), sMap = Humanoid.Map(srcSk);
        int gHip = gMap[0], sHip = sMap[0];
        bool[] gHold = Hold(gameSk, gHip), sHold = Hold(srcSk, sHip);
        Dictionary<string, int> srcAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int j = 0; j < srcSk.Names.Length; j++) if (!srcAt.ContainsKey(srcSk.Names[j])) srcAt[srcSk.Names[j]] = j;
        int[] pair = new int[n];
        for (int j = 0; j < n; j++)
        {
            int s;
            pair[j] = !gHold[j] && srcAt.TryGetValue(gameSk.Names[j], out s) && !sHold[s] ? s : -1;
        }
        // Two source weapons on a one-weapon target: the game's RIGHTWEAPON follows the one that strikes.
        int gWeapon = -1, sWeapon = -1, hit;
        if (dualSrc && (gWeapon = Array.FindIndex(gameSk.Names, x => x.Equals("RIGHTWEAPON", StringComparison.OrdinalIgnoreCase))) >= 0
            && (sWeapon = Striker(srcSk, srcMo, out hit)) >= 0) pair[gWeapon] = sWeapon;
        bool hips = gHip >= 0 && sHip >= 0;
        // A left source weapon also gives the game's one its path, taken from the hips.
        bool leftWeapon = hips && gWeapon >= 0 && sWeapon >= 0 && srcSk.Names[sWeapon].Equals("LEFTWEAPON", StringComparison.OrdinalIgnoreCase);
        float u, hipScale = hips ? Humanoid.HipHeight(gameSk, gMap, out u) / Humanoid.HipHeight(srcSk, sMap, out u) : 1;

        float[][] gRest = World(gameSk, null, 0, false), sRest = World(srcSk, null, 0, false);
        Motion body = Strip(srcMo, sHold);
        List<int> paired = Enumerable.Range(0, n).Where(j => pair[j] >= 0).ToList();
        Dictionary<int, Motion.Track> rot = new Dictionary<int, Motion.Track>(gameMo.Rot), pos = new Dictionary<int, Motion.Track>(gameMo.Pos);
        foreach (int j in paired) rot[j] = Dense(F);
        if (hips) pos[gHip] = Dense(F);
        if (leftWeapon) pos[gWeapon] = Dense(F);
        for (int f = 0; f < F; f++)
        {
            float st = warp != null && f < warp.Length ? warp[f] : F > 1 ? f * (srcMo.Frames - 1f) / (F - 1) : 0;
            float[][] sw = World(srcSk, body, st, true);
            float[][] want = new float[n][], at = new float[n][];
            foreach (int j in paired)
                want[j] = QMul(QMul(QOf(sw[pair[j]]), QInv(QOf(sRest[pair[j]]))), QOf(gRest[j]));
            if (hips) at[gHip] = Madd(Pos(gRest[gHip]), Outfit.Sub(Pos(sw[sHip]), Pos(sRest[sHip])), hipScale);
            if (leftWeapon) at[gWeapon] = Madd(at[gHip], Outfit.Sub(Pos(sw[sWeapon]), Pos(sw[sHip])), hipScale);
            float[][] loc = Solve(gameSk, gameMo, f, want, at, gHold);
            foreach (int j in paired) rot[j].Vals[f] = QPart(loc[j]);
            if (hips) pos[gHip].Vals[f] = TPart(loc[gHip]);
            if (leftWeapon) pos[gWeapon].Vals[f] = TPart(loc[gWeapon]);
        }
        converted = paired.Count;
        return WriteCmf(cmf, Math.Max(n, Be.U16(cmf, 6)), rot, pos);
    }

    // ---- shared by Humanoid ----

    // Locals (x,y,z,w, tx,ty,tz) of every joint at one frame of the base motion (bind where it has no
    // track or there is no motion), with the joints in rot turned to that world rotation and those in
    // at moved to that world position. The held joints (the hips' ancestors) count at bind, so the
    // wanted values are in character space and the base motion's own movement of them stays on top.
    internal static float[][] Solve(Skeleton sk, Motion mo, float moAt, float[][] rot, float[][] at, bool[] hold)
    {
        int n = sk.Names.Length;
        float[][] loc = new float[n][], w = new float[n][];
        for (int j = 0; j < n; j++) loc[j] = Local(sk, mo, j, moAt, false);
        foreach (int j in sk.Order)
        {
            int p = sk.Parent[j];
            float[] pw = p >= 0 && p < n ? w[p] : null;
            if (rot[j] != null) Array.Copy(Norm(pw == null ? rot[j] : QMul(QInv(QOf(pw)), rot[j])), loc[j], 4);
            if (at[j] != null) Array.Copy(pw == null ? at[j] : Apply(MInv(pw), at[j]), 0, loc[j], 4, 3);
            float[] lm = Mat(hold[j] ? sk.Local[j] : loc[j], sk.Local[j]);
            w[j] = pw == null ? lm : MMul(lm, pw);
        }
        return loc;
    }

    // a track keyed on every one of the frames, its values to fill
    internal static Motion.Track Dense(int frames)
    {
        return new Motion.Track { Keys = Enumerable.Range(0, frames).ToArray(), Vals = new float[frames][] };
    }

    // the hips' ancestors (roots, N_ALL), held in character space
    internal static bool[] Hold(Skeleton sk, int hip)
    {
        bool[] hold = new bool[sk.Names.Length];
        for (int p = hip < 0 ? -1 : sk.Parent[hip]; p >= 0 && p < hold.Length && !hold[p]; p = sk.Parent[p]) hold[p] = true;
        return hold;
    }

    // the motion without the tracks of the held joints
    internal static Motion Strip(Motion m, bool[] hold)
    {
        return new Motion { Name = m.Name, Frames = m.Frames,
            Rot = m.Rot.Where(kv => kv.Key >= hold.Length || !hold[kv.Key]).ToDictionary(kv => kv.Key, kv => kv.Value),
            Pos = m.Pos.Where(kv => kv.Key >= hold.Length || !hold[kv.Key]).ToDictionary(kv => kv.Key, kv => kv.Value) };
    }

    // local of joint j at a frame: the motion's tracks, else the bind pose; still = bind translation
    static float[] Local(Skeleton sk, Motion m, int j, float frame, bool still)
    {
        float[] b = sk.Local[j];
        float[] q = (m == null ? null : Sample(m.Rot, j, frame)) ?? Norm(b);
        float[] t = (m == null || still ? null : Sample(m.Pos, j, frame)) ?? TPart(b);
        return new[] { q[0], q[1], q[2], q[3], t[0], t[1], t[2] };
    }

    // a track at a (fractional) frame, held before the first and after the last key; null if none
    internal static float[] Sample(Dictionary<int, Motion.Track> tracks, int j, float frame)
    {
        Motion.Track t;
        if (tracks == null || !tracks.TryGetValue(j, out t) || t.Keys == null || t.Keys.Length == 0) return null;
        int i = 0, n = t.Keys.Length;
        while (i + 1 < n && t.Keys[i + 1] <= frame) i++;
        if (i + 1 >= n || frame <= t.Keys[i]) return Mix(t.Vals[i], t.Vals[i], 0);
        return Mix(t.Vals[i], t.Vals[i + 1], (frame - t.Keys[i]) / (t.Keys[i + 1] - t.Keys[i]));
    }

    // between two keys: quaternions by slerp, positions in a line
    internal static float[] Mix(float[] a, float[] b, float u)
    {
        return a.Length == 4 ? Slerp(a, b, u) : new[] { a[0] + (b[0] - a[0]) * u, a[1] + (b[1] - a[1]) * u, a[2] + (b[2] - a[2]) * u };
    }

    // ---- quaternion and matrix math ----

    internal static float[] QMul(float[] a, float[] b)
    {
        return new[] {
            a[3] * b[0] + a[0] * b[3] + a[1] * b[2] - a[2] * b[1],
            a[3] * b[1] - a[0] * b[2] + a[1] * b[3] + a[2] * b[0],
            a[3] * b[2] + a[0] * b[1] - a[1] * b[0] + a[2] * b[3],
            a[3] * b[3] - a[0] * b[0] - a[1] * b[1] - a[2] * b[2] };
    }
    internal static float[] QInv(float[] q) { return new[] { -q[0], -q[1], -q[2], q[3] }; }   // unit quaternions
    static float Dot4(float[] a, float[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3]; }
    internal static float[] Norm(float[] q)
    {
        float l = (float)Math.Sqrt(Dot4(q, q));
        return l < 1e-12f ? new float[] { 0, 0, 0, 1 } : new[] { q[0] / l, q[1] / l, q[2] / l, q[3] / l };
    }
    internal static float[] Slerp(float[] a, float[] b, float u)
    {
        float d = Dot4(a, b), s = d < 0 ? -1 : 1, wa = 1 - u, wb = u;
        d = Math.Abs(d);
        // Nearly equal rotations are blended in a line; both ways end normalised.
        if (d < 0.9995f)
        {
            double th = Math.Acos(d), sn = Math.Sin(th);
            wa = (float)(Math.Sin((1 - u) * th) / sn); wb = (float)(Math.Sin(u * th) / sn);
        }
        wb *= s;
        return Norm(new[] { wa * a[0] + wb * b[0], wa * a[1] + wb * b[1], wa * a[2] + wb * b[2], wa * a[3] + wb * b[3] });
    }
    // turn by degrees about an axis
    internal static float[] Axis(float[] axis, float deg)
    {
        float[] a = Unit(axis);
        double h = deg * Math.PI / 360;
        float s = (float)Math.Sin(h);
        return new[] { a[0] * s, a[1] * s, a[2] * s, (float)Math.Cos(h) };
    }
    internal static float[] QRot(float[] q, float[] v)
    {
        float[] r = QMul(QMul(q, new[] { v[0], v[1], v[2], 0 }), QInv(q));
        return new[] { r[0], r[1], r[2] };
    }
    // matrix of a local (x,y,z,w at 0..3, translation at 4..6) with the rows scaled by s[8..10]
    internal static float[] Mat(float[] l, float[] s)
    {
        float[] q = Norm(l);
        float X = q[0], Y = q[1], Z = q[2], W = q[3], sx = s[8], sy = s[9], sz = s[10];
        return new[] {
            (1 - 2 * (Y * Y + Z * Z)) * sx, 2 * (X * Y + Z * W) * sx, 2 * (X * Z - Y * W) * sx, 0,
            2 * (X * Y - Z * W) * sy, (1 - 2 * (X * X + Z * Z)) * sy, 2 * (Y * Z + X * W) * sy, 0,
            2 * (X * Z + Y * W) * sz, 2 * (Y * Z - X * W) * sz, (1 - 2 * (X * X + Y * Y)) * sz, 0,
            l[4], l[5], l[6], 1 };
    }
    internal static float[] MMul(float[] a, float[] b)
    {
        float[] r = new float[16];
        for (int x = 0; x < 4; x++) for (int y = 0; y < 4; y++)
        { float s = 0; for (int k = 0; k < 4; k++) s += a[x * 4 + k] * b[k * 4 + y]; r[x * 4 + y] = s; }
        return r;
    }
    // inverse of an affine matrix (any 3x3 part)
    internal static float[] MInv(float[] m)
    {
        float a = m[0], b = m[1], c = m[2], d = m[4], e = m[5], f = m[6], g = m[8], h = m[9], i = m[10];
        float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        det = Math.Abs(det) < 1e-20f ? 1 : 1 / det;
        float[] r = {
            (e * i - f * h) * det, (c * h - b * i) * det, (b * f - c * e) * det, 0,
            (f * g - d * i) * det, (a * i - c * g) * det, (c * d - a * f) * det, 0,
            (d * h - e * g) * det, (b * g - a * h) * det, (a * e - b * d) * det, 0, 0, 0, 0, 1 };
        for (int k = 0; k < 3; k++) r[12 + k] = -(m[12] * r[k] + m[13] * r[4 + k] + m[14] * r[8 + k]);
        return r;
    }
    // rotation of a matrix: rows normalised, transposed to the column form, then the trace method
    internal static float[] QOf(float[] m)
    {
        float[] n = new float[9];
        for (int r = 0; r < 3; r++)
        {
            float l = (float)Math.Sqrt(m[r * 4] * m[r * 4] + m[r * 4 + 1] * m[r * 4 + 1] + m[r * 4 + 2] * m[r * 4 + 2]);
            for (int k = 0; k < 3; k++) n[r * 3 + k] = l < 1e-12f ? 0 : m[r * 4 + k] / l;
        }
        // Column form R[i][k] = n[k*3+i].
        float r00 = n[0], r11 = n[4], r22 = n[8], r01 = n[3], r10 = n[1], r02 = n[6], r20 = n[2], r12 = n[7], r21 = n[5];
        float tr = r00 + r11 + r22, s;
        if (tr > 0) { s = (float)Math.Sqrt(tr + 1) * 2; return Norm(new[] { (r21 - r12) / s, (r02 - r20) / s, (r10 - r01) / s, s / 4 }); }
        if (r00 > r11 && r00 > r22) { s = (float)Math.Sqrt(1 + r00 - r11 - r22) * 2; return Norm(new[] { s / 4, (r01 + r10) / s, (r02 + r20) / s, (r21 - r12) / s }); }
        if (r11 > r22) { s = (float)Math.Sqrt(1 + r11 - r00 - r22) * 2; return Norm(new[] { (r01 + r10) / s, s / 4, (r12 + r21) / s, (r02 - r20) / s }); }
        s = (float)Math.Sqrt(1 + r22 - r00 - r11) * 2;
        return Norm(new[] { (r02 + r20) / s, (r12 + r21) / s, s / 4, (r10 - r01) / s });
    }
    internal static float[] Apply(float[] m, float[] p)
    {
        return new[] { p[0] * m[0] + p[1] * m[4] + p[2] * m[8] + m[12], p[0] * m[1] + p[1] * m[5] + p[2] * m[9] + m[13],
                       p[0] * m[2] + p[1] * m[6] + p[2] * m[10] + m[14] };
    }
    internal static float[] Pos(float[] m) { return new[] { m[12], m[13], m[14] }; }
    // rotation and translation of a local
    internal static float[] QPart(float[] l) { return new[] { l[0], l[1], l[2], l[3] }; }
    internal static float[] TPart(float[] l) { return new[] { l[4], l[5], l[6] }; }
    internal static float[] Madd(float[] a, float[] b, float s) { return new[] { a[0] + b[0] * s, a[1] + b[1] * s, a[2] + b[2] * s }; }
    internal static float[] Scale(float[] a, float s) { return new[] { a[0] * s, a[1] * s, a[2] * s }; }
    static float[] Cross(float[] a, float[] b) { return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }; }
    static float[] Unit(float[] a) { float l = Outfit.Len(a); return l < 1e-12f ? new float[] { 0, 1, 0 } : Scale(a, 1 / l); }
}
