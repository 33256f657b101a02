using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

// The master ("humanoid") skeleton and animations free of any skeleton: a clip holds per master bone
// the world turn from the source's rest and the hips' movement in hip heights, so any skeleton with
// the master bones plays it with its own sizes.
public static class Humanoid
{
    public class Clip
    {
        public string Name;
        public int Frames;
        public float[][][] Rot;   // [bone][frame] x,y,z,w: world rotation x rest world rotation^-1; null = bone absent
        public float[][] Hips;    // [frame] hips moved from rest, in hip heights
    }

    public static readonly string[] Bones = Outfit.RigNames;                 // index 0 the hips
    // parent master bone of each, -1 = root
    public static readonly int[] ParentOf = { -1, 0, 1, 2, 3, 4, 3, 6, 7, 8, 3, 10, 11, 12, 0, 14, 15, 16, 0, 18, 19, 20 };
    // the bones a clip needs (the ones the outfit's bone translator needs)
    internal static readonly string[] Required = { "HIPSBONE", "HEAD", "LEFTARM", "RIGHTARM", "LEFTFOREARM", "RIGHTFOREARM",
        "LEFTUPLEG", "RIGHTUPLEG", "LEFTLEG", "RIGHTLEG" };

    // joint of the skeleton for each master bone, -1 where it has none: the game's names, else the
    // outfit's slot names (FBX, BVH), the shallowest joint first; spine joints spread over the spine
    public static int[] Map(Skeleton sk)
    {
        int n = sk.Names.Length;
        int[] map = Enumerable.Repeat(-1, Bones.Length).ToArray(), depth = new int[n];
        bool[] used = new bool[n];
        for (int j = 0; j < n; j++)
            for (int p = sk.Parent[j]; p >= 0 && p < n && depth[j] < n; p = sk.Parent[p]) depth[j]++;
        for (int i = 0; i < Bones.Length; i++)
            for (int j = 0; j < n && map[i] < 0; j++)
                if (!used[j] && (Same(sk.Names[j], Bones[i]) || i == 0 && Same(sk.Names[j], "HIPS"))) { map[i] = j; used[j] = true; }
        List<int> spine = new List<int>();
        foreach (int j in Enumerable.Range(0, n).OrderBy(x => depth[x]))
        {
            int side;
            if (used[j]) continue;
            string slot = Outfit.Slot(sk.Names[j], out side);
            if (slot == null) continue;
            if (slot == "SPINE") { spine.Add(j); continue; }
            int i = Array.IndexOf(Bones, slot == "HIPS" ? "HIPSBONE" : side == 0 ? slot : (side > 0 ? "LEFT" : "RIGHT") + slot);
            if (i >= 0 && map[i] < 0) { map[i] = j; used[j] = true; }
        }
        // Spine joints between the neck (or head) and the hips, root first: one goes to SPINE2, two
        // to SPINE and SPINE2, more are spread as the outfit's bone translator spreads them.
        int top = map[4] >= 0 ? map[4] : map[5];
        List<int> chain = new List<int>();
        for (int p = top < 0 || map[0] < 0 ? -1 : sk.Parent[top], hops = 0; p >= 0 && p < n && p != map[0] && hops++ < n; p = sk.Parent[p])
            if (spine.Contains(p)) chain.Insert(0, p);
        int k = chain.Count;
        int[] pick = k == 1 ? new[] { -1, -1, 0 } : k == 2 ? new[] { 0, -1, 1 }
            : Enumerable.Range(0, 3).Select(m => (int)Math.Round(m * (k - 1) / 2.0)).ToArray();
        for (int m = 0; m < 3 && k > 0; m++) if (pick[m] >= 0 && map[1 + m] < 0) map[1 + m] = chain[pick[m]];
        return map;
    }
    static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

    // the needed master bones the map lacks, comma separated ("" when none)
    public static string Missing(int[] map)
    {
        return string.Join(", ", Required.Where(b => map == null || map[Array.IndexOf(Bones, b)] < 0));
    }

    public static int[] JointsOf(Skeleton sk) { return sk == null ? null : Map(sk); }

    // height of the hips over the lowest foot or toe (knee without feet) at rest; ground = the height of that lowest joint
    public static float HipHeight(Skeleton sk, int[] map, out float ground)
    {
        List<int> low = new[] { 16, 17, 20, 21 }.Where(i => map[i] >= 0).ToList();
        if (low.Count == 0) low = new[] { 15, 19 }.Where(i => map[i] >= 0).ToList();
        ground = low.Count == 0 ? 0 : low.Min(i => sk.RestWorld[map[i]][13]);
        return Math.Max(1e-4f, sk.RestWorld[map[0]][13] - ground);
    }

    // the motion as a clip; null when the skeleton lacks master bones
    public static Clip FromMotion(Skeleton sk, Motion m, string name)
    {
        int[] map = Map(sk);
        if (Missing(map) != "") return null;
        float u, H = HipHeight(sk, map, out u);
        int F = Math.Max(1, m.Frames), hip = map[0];
        Motion body = Anim.Strip(m, Anim.Hold(sk, hip));
        float[][] rest = Anim.World(sk, null, 0, false);
        Clip c = new Clip { Name = name, Frames = F, Rot = new float[Bones.Length][][], Hips = new float[F][] };
        for (int i = 0; i < Bones.Length; i++) if (map[i] >= 0) c.Rot[i] = new float[F][];
        for (int f = 0; f < F; f++)
        {
            float[][] w = Anim.World(sk, body, f, true);
            for (int i = 0; i < Bones.Length; i++)
                if (map[i] >= 0) c.Rot[i][f] = Anim.Norm(Anim.QMul(Anim.QOf(w[map[i]]), Anim.QInv(Anim.QOf(rest[map[i]]))));
            c.Hips[f] = Anim.Scale(Outfit.Sub(Anim.Pos(w[hip]), Anim.Pos(rest[hip])), 1 / H);
        }
        return c;
    }

    // the clip at a (fractional) frame as a one-frame motion of the skeleton, the joints it leaves
    // alone as in mo at moAt; null when the skeleton lacks master bones
    public static Motion PoseAt(Clip c, float at, Skeleton sk, Motion mo, float moAt)
    {
        int[] map = Map(sk);
        if (Missing(map) != "") return null;
        float[][] loc = Pose(c, at, sk, map, mo, moAt);
        Motion pose = new Motion { Name = c.Name, Frames = 1 };
        for (int j = 0; j < loc.Length; j++)
        {
            pose.Rot[j] = new Motion.Track { Keys = new[] { 0 }, Vals = new[] { Anim.QPart(loc[j]) } };
            pose.Pos[j] = new Motion.Track { Keys = new[] { 0 }, Vals = new[] { Anim.TPart(loc[j]) } };
        }
        return pose;
    }

    // locals of every joint with the clip's frame t on the base motion: world turn on the rest of
    // each mapped bone, hips at rest plus their movement times this skeleton's hip height
    static float[][] Pose(Clip c, float t, Skeleton sk, int[] map, Motion mo, float moAt)
    {
        int n = sk.Names.Length;
        float u, H = HipHeight(sk, map, out u);
        float[][] rest = Anim.World(sk, null, 0, false), rot = new float[n][], at = new float[n][];
        for (int i = 0; i < Bones.Length; i++)
            if (map[i] >= 0 && c.Rot[i] != null) rot[map[i]] = Anim.QMul(At(c.Rot[i], t), Anim.QOf(rest[map[i]]));
        at[map[0]] = Anim.Madd(Anim.Pos(rest[map[0]]), At(c.Hips, t), H);
        return Anim.Solve(sk, mo, moAt, rot, at, Anim.Hold(sk, map[0]));
    }
    // frames of a clip track at a fractional frame, held at both ends
    static float[] At(float[][] keys, float t)
    {
        t = Math.Max(0, Math.Min(keys.Length - 1, t));
        int a = (int)Math.Floor(t), b = Math.Min(keys.Length - 1, a + 1);
        return Anim.Mix(keys[a], keys[b], t - a);
    }

    // the game motion file with the clip: its bones and hips on every frame, the other tracks of m
    // cut to the clip's length; cmf itself when nothing converts
    public static byte[] ToCmf(Clip c, byte[] cmf, Skeleton sk, Motion m, out int converted)
    {
        converted = 0;
        int[] map = Map(sk);
        List<int> bones = Enumerable.Range(0, Bones.Length).Where(i => map[i] >= 0 && c.Rot[i] != null).ToList();
        if (Missing(map) != "" || bones.Count == 0) return cmf;
        int F = c.Frames, hip = map[0];
        Func<Motion.Track, Motion.Track> cut = t =>
        {
            int k = Math.Max(1, t.Keys.Count(x => x < F));
            return new Motion.Track { Keys = t.Keys.Take(k).ToArray(), Vals = t.Vals.Take(k).ToArray() };
        };
        Dictionary<int, Motion.Track> rot = m.Rot.ToDictionary(kv => kv.Key, kv => cut(kv.Value)),
            pos = m.Pos.ToDictionary(kv => kv.Key, kv => cut(kv.Value));
        foreach (int i in bones) rot[map[i]] = Anim.Dense(F);
        pos[hip] = Anim.Dense(F);
        for (int f = 0; f < F; f++)
        {
            float[][] loc = Pose(c, f, sk, map, m, Math.Min(f, m.Frames - 1));
            foreach (int i in bones) rot[map[i]].Vals[f] = Anim.QPart(loc[map[i]]);
            pos[hip].Vals[f] = Anim.TPart(loc[hip]);
        }
        converted = bones.Count;
        byte[] d = Anim.WriteCmf(cmf, Math.Max(sk.Names.Length, Be.U16(cmf, 6)), rot, pos);
        d[4] = (byte)(F >> 8); d[5] = (byte)F;
        return d;
    }

    // the editor's turn (world axes) of a bone, and of what hangs from it, on one frame spread over
    // reach frames each side, or on every frame
    public static void Turn(Clip c, int bone, bool withChildren, float[] rot, int frame, int reach, bool allFrames)
    {
        List<int> turned = Enumerable.Range(0, Bones.Length).Where(i =>
        {
            int p = i;
            while (p >= 0 && p != bone && withChildren) p = ParentOf[p];
            return p == bone;
        }).ToList();
        for (int f = 0; f < c.Frames; f++)
        {
            float w = allFrames ? 1 : 1 - Math.Abs(f - frame) / (reach + 1f);
            if (w <= 0) continue;
            float[] q = Anim.Slerp(new float[] { 0, 0, 0, 1 }, rot, w);
            foreach (int b in turned) if (c.Rot[b] != null) c.Rot[b][f] = Anim.Norm(Anim.QMul(q, c.Rot[b][f]));
            // Turning the whole body also turns its path.
            if (bone == 0 && withChildren) c.Hips[f] = Anim.QRot(q, c.Hips[f]);
        }
    }

    public static Clip Copy(Clip c)
    {
        return new Clip { Name = c.Name, Frames = c.Frames,
            Rot = c.Rot.Select(r => r == null ? null : r.Select(q => (float[])q.Clone()).ToArray()).ToArray(),
            Hips = c.Hips.Select(h => (float[])h.Clone()).ToArray() };
    }

    // .hanim, the master clip as UTF-8 text, numbers in the invariant culture:
    //   HANIM 1
    //   NAME <name>
    //   FRAMES <frames>
    //   HIPS                  then a line "x y z" per frame: the hips moved from rest, in hip heights
    //   BONE <master bone>    then a line "x y z w" per frame: the bone's world rotation from rest
    // Bones left out are absent from the clip; unknown bone names are skipped.
    public static Clip Read(string path)
    {
        string[] l = File.ReadAllLines(path, Encoding.UTF8);
        int at = 0;
        Func<string, Exception> bad = why => new Exception("hanim invalido (" + Path.GetFileName(path) + ", linha " + (at + 1) + "): " + why);
        Func<string, string> head = key =>
        {
            if (at >= l.Length || !(l[at] + " ").StartsWith(key + " ")) throw bad("esperava " + key);
            return l[at++].Substring(key.Length).Trim();
        };
        Func<int, int, float[][]> rows = (count, width) =>
        {
            float[][] r = new float[count][];
            for (int f = 0; f < count; f++, at++)
            {
                if (at >= l.Length) throw bad("faltam quadros");
                r[f] = Numbers(l[at].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries), bad);
                if (r[f].Length != width) throw bad("esperava " + width + " numeros");
            }
            return r;
        };
        if (head("HANIM") != "1") throw bad("versao desconhecida");
        Clip c = new Clip { Name = head("NAME"), Rot = new float[Bones.Length][][] };
        int F;
        if (!int.TryParse(head("FRAMES"), NumberStyles.Integer, CultureInfo.InvariantCulture, out F) || F < 1) throw bad("numero de quadros invalido");
        c.Frames = F;
        head("HIPS");
        c.Hips = rows(F, 3);
        while (at < l.Length)
        {
            if (l[at].Trim().Length == 0) { at++; continue; }
            int i = Array.IndexOf(Bones, head("BONE").ToUpperInvariant());
            float[][] r = rows(F, 4);
            if (i >= 0) c.Rot[i] = r;
        }
        return c;
    }
    static float[] Numbers(string[] words, Func<string, Exception> bad)
    {
        return words.Select(w =>
        {
            float v;
            if (!float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw bad("numero invalido: " + w);
            return v;
        }).ToArray();
    }

    public static void Write(Clip c, string path)
    {
        StringBuilder sb = new StringBuilder("HANIM 1\nNAME " + c.Name + "\nFRAMES " + c.Frames + "\nHIPS\n");
        foreach (float[] h in c.Hips) sb.Append(Text(h) + "\n");
        for (int i = 0; i < Bones.Length; i++)
        {
            if (c.Rot[i] == null) continue;
            sb.Append("BONE " + Bones[i] + "\n");
            foreach (float[] q in c.Rot[i]) sb.Append(Text(q) + "\n");
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }
    static string Text(float[] v) { return string.Join(" ", v.Select(x => x.ToString("R", CultureInfo.InvariantCulture))); }

    // a BVH file (its HIERARCHY and MOTION, channels in any order) as a clip at 30 frames a second
    public static Clip ReadBvh(string path)
    {
        string[] tok = File.ReadAllText(path).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        int p = 0;
        Func<string, Exception> bad = why => new Exception("bvh invalido (" + Path.GetFileName(path) + "): " + why);
        Func<string> next = () => { if (p >= tok.Length) throw bad("o arquivo acaba antes da hora"); return tok[p++]; };
        Func<float> num = () => Numbers(new[] { next() }, bad)[0];
        if (next() != "HIERARCHY") throw bad("esperava HIERARCHY");
        List<string> names = new List<string>();
        List<int> parents = new List<int>();
        List<float[]> offsets = new List<float[]>();
        List<Tuple<int, string>> channels = new List<Tuple<int, string>>();
        Stack<int> open = new Stack<int>();
        int pending = -1;
        // End Site blocks count as joint -1: their OFFSET is ignored.
        for (string t = next(); t != "MOTION"; t = next())
            if (t == "ROOT" || t == "JOINT")
            {
                names.Add(next()); parents.Add(open.Count > 0 ? open.Peek() : -1); offsets.Add(new float[3]);
                pending = names.Count - 1;
            }
            else if (t == "End") { next(); pending = -1; }
            else if (t == "{") open.Push(pending);
            else if (t == "}") { if (open.Count == 0) throw bad("chave fechada sem abrir"); open.Pop(); }
            else if (t == "OFFSET") { float[] o = { num(), num(), num() }; if (open.Count > 0 && open.Peek() >= 0) offsets[open.Peek()] = o; }
            else if (t == "CHANNELS")
            {
                int k = (int)num();
                if (open.Count == 0 || open.Peek() < 0) throw bad("CHANNELS fora de uma junta");
                for (int i = 0; i < k; i++) channels.Add(Tuple.Create(open.Peek(), next().ToLowerInvariant()));
            }
            else throw bad("palavra desconhecida " + t);
        if (names.Count == 0) throw bad("sem juntas");
        if (next() != "Frames:") throw bad("esperava Frames:");
        int N = (int)num();
        if (next() != "Frame" || next() != "Time:") throw bad("esperava Frame Time:");
        float ft = num();
        if (N < 1 || ft <= 0) throw bad("quadros ou tempo invalidos");

        int n = names.Count;
        Skeleton sk = new Skeleton { Names = names.ToArray(), Parent = parents.ToArray(), Local = new float[n][],
            RestWorld = new float[n][], InvRest = new float[n][] };
        for (int j = 0; j < n; j++)
        {
            float[] o = offsets[j], w = parents[j] < 0 ? o : Anim.Madd(Anim.Pos(sk.RestWorld[parents[j]]), o, 1);
            sk.Local[j] = new[] { 0, 0, 0, 1, o[0], o[1], o[2], 0, 1, 1, 1, 0 };
            sk.RestWorld[j] = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, w[0], w[1], w[2], 1 };
            sk.InvRest[j] = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -w[0], -w[1], -w[2], 1 };
        }
        sk.Order = Skeleton.OrderOf(sk.Parent);
        // Per file frame each joint's rotations multiply in their listed order; position channels
        // replace the OFFSET.
        Motion src = new Motion { Frames = N };
        for (int j = 0; j < n; j++)
        {
            src.Rot[j] = Anim.Dense(N);
            src.Pos[j] = Anim.Dense(N);
        }
        for (int f = 0; f < N; f++)
        {
            for (int j = 0; j < n; j++) { src.Rot[j].Vals[f] = new float[] { 0, 0, 0, 1 }; src.Pos[j].Vals[f] = (float[])offsets[j].Clone(); }
            foreach (Tuple<int, string> ch in channels)
            {
                float v = num();
                int axis = "xyz".IndexOf(ch.Item2[0]);
                if (axis < 0 || !ch.Item2.EndsWith("position") && !ch.Item2.EndsWith("rotation")) throw bad("canal desconhecido " + ch.Item2);
                if (ch.Item2.EndsWith("position")) src.Pos[ch.Item1].Vals[f][axis] = v;
                else
                {
                    float[] a = new float[3]; a[axis] = 1;
                    src.Rot[ch.Item1].Vals[f] = Anim.QMul(src.Rot[ch.Item1].Vals[f], Anim.Axis(a, v));
                }
            }
        }
        int F = Math.Max(1, (int)Math.Round((N - 1) * ft * 30) + 1);
        Motion mo = new Motion { Frames = F };
        for (int j = 0; j < n; j++)
        {
            mo.Rot[j] = Anim.Dense(F);
            mo.Pos[j] = Anim.Dense(F);
            for (int f = 0; f < F; f++)
            {
                mo.Rot[j].Vals[f] = Anim.Sample(src.Rot, j, f / (30 * ft));
                mo.Pos[j].Vals[f] = Anim.Sample(src.Pos, j, f / (30 * ft));
            }
        }
        Clip c = FromMotion(sk, mo, Path.GetFileNameWithoutExtension(path));
        if (c == null) throw new Exception("faltam ossos: " + Missing(Map(sk)));
        return c;
    }

    // the clip as BVH with the sizes of sk: its master bones, each under its nearest master ancestor,
    // the hips with position and every bone with Z X Y rotation channels, 30 frames a second
    public static void WriteBvh(Clip c, Skeleton sk, string path)
    {
        int[] map = Map(sk);
        if (map[0] < 0) throw new Exception("o esqueleto nao tem " + Bones[0]);
        float u, H = HipHeight(sk, map, out u);
        Func<int, int> up = i => { int p = ParentOf[i]; while (p >= 0 && map[p] < 0) p = ParentOf[p]; return p; };
        Func<int, float[]> rest = i => Anim.Pos(sk.RestWorld[map[i]]);
        StringBuilder sb = new StringBuilder("HIERARCHY\n");
        List<int> order = new List<int>();
        Action<int, string> joint = null;
        joint = (i, ind) =>
        {
            float[] off = i == 0 ? rest(0) : Outfit.Sub(rest(i), rest(up(i)));
            sb.Append(ind + (i == 0 ? "ROOT " : "JOINT ") + Bones[i] + "\n" + ind + "{\n" + ind + "\tOFFSET " + Text(off) + "\n"
                + ind + "\tCHANNELS " + (i == 0 ? "6 Xposition Yposition Zposition " : "3 ") + "Zrotation Xrotation Yrotation\n");
            order.Add(i);
            List<int> kids = Enumerable.Range(1, Bones.Length - 1).Where(k => map[k] >= 0 && up(k) == i).ToList();
            foreach (int k in kids) joint(k, ind + "\t");
            if (kids.Count == 0) sb.Append(ind + "\tEnd Site\n" + ind + "\t{\n" + ind + "\t\tOFFSET 0 0 0\n" + ind + "\t}\n");
            sb.Append(ind + "}\n");
        };
        joint(0, "");
        sb.Append("MOTION\nFrames: " + c.Frames + "\nFrame Time: 0.0333333\n");
        for (int f = 0; f < c.Frames; f++)
        {
            // World turn of each bone, its parent's where the clip lacks it; local = parent^-1 x own.
            float[][] wb = new float[Bones.Length][];
            List<float> row = new List<float>(Anim.Madd(rest(0), c.Hips[f], H));
            foreach (int i in order)
            {
                int p = up(i);
                wb[i] = c.Rot[i] != null ? c.Rot[i][f] : p >= 0 ? wb[p] : new float[] { 0, 0, 0, 1 };
                float[] q = p >= 0 ? Anim.QMul(Anim.QInv(wb[p]), wb[i]) : wb[i];
                float X = q[0], Y = q[1], Z = q[2], W = q[3];
                // Z X Y angles of the column matrix C = Rz Rx Ry: x = asin C21, y = atan2(-C20, C22), z = atan2(-C01, C11).
                double c21 = 2 * (Y * Z + X * W), c20 = 2 * (X * Z - Y * W), c22 = 1 - 2 * (X * X + Y * Y);
                double c01 = 2 * (X * Y - Z * W), c11 = 1 - 2 * (X * X + Z * Z);
                row.Add((float)(Math.Atan2(-c01, c11) * 180 / Math.PI));
                row.Add((float)(Math.Asin(Math.Max(-1, Math.Min(1, c21))) * 180 / Math.PI));
                row.Add((float)(Math.Atan2(-c20, c22) * 180 / Math.PI));
            }
            sb.Append(Text(row.ToArray()) + "\n");
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    // skeleton of an FBX's bones: rest world = the bone's world (in the game's row form), locals from it
    public static Skeleton SkeletonOf(FbxModel fbx)
    {
        int n = fbx.Bones.Count;
        Skeleton sk = new Skeleton { Names = fbx.Bones.Select(b => b.Name).ToArray(), Parent = fbx.Bones.Select(b => b.Parent).ToArray(),
            Local = new float[n][], RestWorld = fbx.Bones.Select(b => Game(b.World)).ToArray(), InvRest = new float[n][] };
        for (int j = 0; j < n; j++)
        {
            int p = sk.Parent[j];
            sk.Local[j] = Decompose(p >= 0 ? Anim.MMul(sk.RestWorld[j], Anim.MInv(sk.RestWorld[p])) : sk.RestWorld[j]);
            sk.InvRest[j] = Anim.MInv(sk.RestWorld[j]);
        }
        sk.Order = Skeleton.OrderOf(sk.Parent);
        return sk;
    }

    // the FBX take as a motion of its skeleton, every bone keyed on every frame
    public static Motion MotionOf(Skeleton sk, FbxModel.Take take)
    {
        Motion m = new Motion { Name = take.Name, Frames = take.Frames };
        for (int b = 0; b < sk.Names.Length; b++)
        {
            m.Rot[b] = Anim.Dense(take.Frames);
            m.Pos[b] = Anim.Dense(take.Frames);
            for (int f = 0; f < take.Frames; f++)
            {
                float[] l = Game(take.Local[f][b]);
                m.Rot[b].Vals[f] = Anim.QOf(l);
                m.Pos[b].Vals[f] = Anim.Pos(l);
            }
        }
        return m;
    }
    // an FBX matrix (column vectors) in the game's row form: the transpose
    static float[] Game(double[] m)
    {
        float[] r = new float[16];
        for (int i = 0; i < 4; i++) for (int k = 0; k < 4; k++) r[i * 4 + k] = (float)m[k * 4 + i];
        return r;
    }
    // a matrix as a skeleton local: rotation, translation and the length of each row as its scale
    static float[] Decompose(float[] m)
    {
        float[] q = Anim.QOf(m);
        Func<int, float> len = r => (float)Math.Sqrt(m[r * 4] * m[r * 4] + m[r * 4 + 1] * m[r * 4 + 1] + m[r * 4 + 2] * m[r * 4 + 2]);
        return new[] { q[0], q[1], q[2], q[3], m[12], m[13], m[14], 0, len(0), len(1), len(2), 0 };
    }
}
