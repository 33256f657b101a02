/*
 * Reads and reshapes skeleton data held in nested KPKy containers, whose floats are stored
 * big-endian. The joint block (tag "CJF") sits among the items of the third top-level item; from
 * it the code reads joint names, parent indices, stored global rest matrices and per-joint local
 * records of quaternion, translation and scale. BoneMap combines CjfJoints, Nearest, DualWield and
 * CjfParents to map each source joint to a target joint and to give each joint a rest-position
 * shift. SetRestPositions and RetargetCjf change local translations, rebuild the global matrices
 * from the local records, write the globals and their inverses back, and repack both container
 * levels with Kpk. MeshBones reads BOIF entries from a mesh's BONE chunk, and CollisionTris
 * collects triangles from every CGOB block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal static partial class Program
{
    // juntas referidas pelos blocos BOIF do primeiro BONE de um mesh: (posicao do indice, nome)
    private static List<Tuple<int, string>> MeshBones(byte[] m)
    {
        // BOIF entries store an index into this string pool; an index past its end yields an empty
        // name instead of throwing.
        List<string> pool = MeshStrings(m);
        List<Tuple<int, string>> found = new List<Tuple<int, string>>();
        // Chunks start after an 8-byte header; each has a 4-char tag and a size at o+4, and the
        // next chunk begins at o+8+size. Trailing NULs are trimmed so a padded tag still compares
        // equal.
        int o = 8;
        while (o + 8 <= m.Length)
        {
            string t = Encoding.ASCII.GetString(m, o, 4).TrimEnd('\0');
            int size = (int)Be.U32(m, o + 4);
            if (t == "BONE")
            {
                // BOIF entries begin 4 bytes after the BONE chunk's 8-byte header; the loop stops
                // at the first tag that is not BOIF or at the chunk end.
                int q = o + 12;
                while (q + 16 <= o + 8 + size)
                {
                    if (Encoding.ASCII.GetString(m, q, 4) != "BOIF") break;
                    int idx = (int)Be.U32(m, q + 8);
                    // Item1 is the byte offset of the index field (q+8), not the index value, so
                    // each pair locates where that index is stored in the mesh.
                    found.Add(Tuple.Create(q + 8, idx < pool.Count ? pool[idx] : ""));
                    q += 8 + (int)Be.U32(m, q + 4);
                }
                // Only the first BONE chunk is read; later ones are ignored.
                break;
            }
            o += 8 + size;
        }
        return found;
    }

    // junta de destino para um nome que nao existe no esqueleto do alvo
    private static string Nearest(string name, HashSet<string> known)
    {
        if (known.Contains(name)) return name;
        // Matching uses the lowercase name, so "LeftArmTwist" passes every earlier branch and
        // reaches the left arm group, giving LeftArm, then LeftShoulder.
        string n = name.ToLowerInvariant();
        string[] pref;
        // Branch order matters, because a name matching several groups takes the first one. For
        // example "leftweaponback" goes to the left hand, not the spine, and "HipsBone" to the hips,
        // not the head.
        if (n.StartsWith("hip") || n.Contains("epron") || n.Contains("apron") || n.Contains("skirt"))
            pref = new[] { "HipsBone", "Hips" };
        else if (n.Contains("hair") || n.Contains("meziri") || n.Contains("eye") || n.Contains("kuti") || n.Contains("bone") ||
            // rosto do mesh: cabeca, nao o corpo
            n.Contains("chin") || n.Contains("jaw") || n.Contains("face") || n.Contains("mouth") || n.Contains("nose") ||
            n.Contains("cheek") || n.Contains("brow") || n.Contains("lip") || n.Contains("tongue") || n.Contains("teeth"))
            pref = new[] { "Head", "Neck" };
        else if (n.Contains("bust") || n.Contains("breast") || n.Contains("chest"))
            pref = new[] { "Spine2", "Spine1", "Spine" };
        else if (n.Contains("weapon") && n.Contains("left"))
            pref = new[] { "LeftHand", "LeftForeArm", "LeftArm" };
        else if (n.Contains("weapon") && n.Contains("right"))
            pref = new[] { "RightHand", "RightForeArm", "RightArm" };
        else if (n.Contains("collar") || n.Contains("back") || n.Contains("acce"))
            pref = new[] { "Spine2", "Spine1", "Spine" };
        else if (n.StartsWith("left") && (n.Contains("arm") || n.Contains("hand")))
            pref = new[] { "LeftArm", "LeftShoulder" };
        else if (n.StartsWith("right") && (n.Contains("arm") || n.Contains("hand")))
            pref = new[] { "RightArm", "RightShoulder" };
        else if (n.Contains("left") && (n.Contains("leg") || n.Contains("pants")))
            pref = new[] { "LeftUpLeg" };
        else if (n.Contains("right") && (n.Contains("leg") || n.Contains("pants")))
            pref = new[] { "RightUpLeg" };
        else
            pref = new[] { "HipsBone", "Hips" };
        // Each group's candidates are tried in order, then HipsBone and Hips as a last resort. The
        // result is the set's own spelling of the match, found case-insensitively.
        foreach (string p in pref.Concat(new[] { "HipsBone", "Hips" }))
            if (known.Contains(p)) return known.First(k => string.Equals(k, p, StringComparison.OrdinalIgnoreCase));
        // When no candidate exists, the set's first element in enumeration order is returned; an
        // empty set makes First throw.
        return known.First();
    }

    /// <summary>
    /// BitConverter uses host byte order, so reversing the four bytes reads a big-endian float on a
    /// little-endian machine.
    /// </summary>
    private static float BeF(byte[] d, int o) { return BitConverter.ToSingle(new[] { d[o + 3], d[o + 2], d[o + 1], d[o] }, 0); }
    private static void PutF(byte[] d, int o, float v)
    {
        // Mirror of BeF: the float's bytes are written in reverse so the stored value is
        // big-endian.
        byte[] b = BitConverter.GetBytes(v);
        d[o] = b[3]; d[o + 1] = b[2]; d[o + 2] = b[1]; d[o + 3] = b[0];
    }

    // nome e posicao global de repouso de cada junta do MDV (sub-item 2 do KPKy); null se nao ha lista
    private static List<Tuple<string, double[]>> CjfJoints(byte[] mdv)
    {
        // The CJF block is the first item of the third top-level item's list that is longer than
        // 64 bytes and starts with "CJF".
        byte[][] top = KpkItems(mdv, 0, mdv.Length);
        if (top == null || top.Length < 3 || top[2] == null) return null;
        byte[][] sub = KpkItems(top[2], 0, top[2].Length);
        byte[] cjf = sub == null ? null : sub.FirstOrDefault(x => x != null && x.Length > 64 && x[0] == 'C' && x[1] == 'J' && x[2] == 'F');
        if (cjf == null) return null;
        // Header fields: joint count at 36, name table offset at 44, global matrix table offset at
        // 56.
        int N = (int)Be.U32(cjf, 36), lo = (int)Be.U32(cjf, 44), lc = (int)Be.U32(cjf, 56);
        List<Tuple<string, double[]>> res = new List<Tuple<string, double[]>>();
        for (int j = 0; j < N; j++)
        {
            // Name records are 36 bytes with the name starting 4 bytes in, ending at a NUL or
            // after 32 bytes.
            int nb = lo + j * 36 + 4, nz = nb;
            while (nz < nb + 32 && cjf[nz] != 0) nz++;
            // Each global matrix is 16 floats; floats 12 to 14 are the translation row, that is,
            // the joint's world position. With lc = 1000, joint 2 reads its position at bytes
            // 1176, 1180 and 1184.
            int lp = lc + j * 64;
            res.Add(Tuple.Create(Encoding.ASCII.GetString(cjf, nb, nz - nb),
                new[] { (double)BeF(cjf, lp + 48), (double)BeF(cjf, lp + 52), (double)BeF(cjf, lp + 56) }));
        }
        return res;
    }

    // modelo com uma arma em cada mao diante de um alvo que so tem a da direita
    internal static bool DualWield(IEnumerable<string> source, IEnumerable<string> target)
    {
        // Names compare case-insensitively; the result is true only when the source has both
        // weapon joints and the target has the right one but not the left.
        HashSet<string> src = new HashSet<string>(source, StringComparer.OrdinalIgnoreCase);
        HashSet<string> tgt = new HashSet<string>(target, StringComparer.OrdinalIgnoreCase);
        return src.Contains("LEFTWEAPON") && src.Contains("RIGHTWEAPON") &&
               tgt.Contains("RIGHTWEAPON") && !tgt.Contains("LEFTWEAPON");
    }

    // junta k do modelo -> indice da junta do destino com o mesmo nome, a mais proxima caso contrario; shift: deslocamento de cada junta
    private static int[] BoneMap(byte[] sMdv, byte[] tMdv, out double[][] shift)
    {
        // shift stays null on every failure return, so callers must check the map before using it.
        shift = null;
        List<Tuple<string, double[]>> s = CjfJoints(sMdv), t = CjfJoints(tMdv);
        if (s == null || t == null) {
            byte[][] dbg = KpkItems(sMdv, 0, sMdv.Length);
            Console.WriteLine("   sem lista de juntas (CJF) " + (s == null) + " " + (t == null) + " top " + (dbg == null ? -1 : dbg.Length) + " len " + sMdv.Length + " " + Encoding.ASCII.GetString(sMdv, 0, 4));
            return null;
        }
        // Joint 0 is left out of known, ti and si, and map and shift are indexed k-1, so entry 0
        // describes joint 1. For dual wield, removing RIGHTWEAPON sends it through Nearest to
        // RightHand; setting NT_KEEP_ANIMS to any value keeps it.
        HashSet<string> known = new HashSet<string>(t.Skip(1).Select(x => x.Item1), StringComparer.OrdinalIgnoreCase);
        // alvo com uma arma so: a da direita do modelo vai para a junta mais proxima
        if (DualWield(s.Select(x => x.Item1), t.Select(x => x.Item1)) &&
            Environment.GetEnvironmentVariable("NT_KEEP_ANIMS") == null)
            known.Remove("RIGHTWEAPON");

        Dictionary<string, int> ti = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // On duplicate names the first index wins.
        for (int i = 1; i < t.Count; i++) if (!ti.ContainsKey(t[i].Item1)) ti[t[i].Item1] = i;
        Dictionary<string, int> si = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < s.Count; i++) if (!si.ContainsKey(s[i].Item1)) si[s[i].Item1] = i;

        int[] map = new int[s.Count - 1];
        shift = new double[s.Count - 1][];
        int same = 0;
        for (int k = 1; k < s.Count; k++)
        {
            // Nearest only returns members of known, and known holds the same names as ti's keys,
            // so the lookup of dest in ti succeeds.
            string dest = Nearest(s[k].Item1, known);
            if (string.Equals(dest, s[k].Item1, StringComparison.OrdinalIgnoreCase)) same++;
            else Console.WriteLine("   junta " + s[k].Item1 + " -> " + dest);
            int j = ti[dest], sj;
            // When the source has no joint named dest, the source joint's own rest position is
            // used as the starting point of the shift.
            if (!si.TryGetValue(dest, out sj)) sj = k;
            // Target index j is stored as j-1, matching the zero-based numbering that excludes the
            // root.
            map[k - 1] = j - 1;
            // deslocamento da posicao de repouso do modelo para a do destino
            double[] d = t[j].Item2, q = s[sj].Item2;
            // Example: source rest (0, 1, 0) and target rest (0, 1.2, 0.1) give shift (0, 0.2,
            // 0.1).
            shift[k - 1] = new[] { d[0] - q[0], d[1] - q[1], d[2] - q[2] };
            // Setting NT_JOINTS prints each mapping with both rest positions.
            if (Environment.GetEnvironmentVariable("NT_JOINTS") != null)
                Console.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "   {0} -> {1}: {2:F3} {3:F3} {4:F3} -> {5:F3} {6:F3} {7:F3}",
                    s[k].Item1, dest, q[0], q[1], q[2], d[0], d[1], d[2]));
        }
        // Every joint whose parent chain reaches Head copies Head's shift, so face joints move
        // together with the head instead of by their own mapped offsets. head is at least 1
        // because si only holds indices from 1.
        int[] sParents = CjfParents(sMdv);
        if (sParents != null && si.TryGetValue("Head", out int head))
        {
            int rigid = 0;
            // descendentes da cabeca seguem o deslocamento dela
            for (int i = 1; i < s.Count; i++)
            {
                if (i == head) continue;
                int p = i, hops = 0;
                while (p > 0 && p < sParents.Length && p != head && hops++ < 64) p = sParents[p];
                if (p == head) { shift[i - 1] = shift[head - 1]; rigid++; }
            }
            Console.WriteLine("   rosto: " + rigid + " juntas seguem a cabeca inteira");
        }
        return map;
    }

    // reescreve a pose de repouso do MDV para que cada junta nomeada em place fique na posicao global dada;
    // conta e hierarquia nao mudam, so as translacoes locais, os comprimentos, as matrizes globais e as inversas
    internal static byte[] SetRestPositions(byte[] mdv, Dictionary<string, float[]> place)
    {
        byte[][] top = KpkItems(mdv, 0, mdv.Length);
        byte[][] sub = KpkItems(top[2], 0, top[2].Length);
        int gi = Array.FindIndex(sub, x => x != null && x.Length > 68 && x[0] == 'C' && x[1] == 'J' && x[2] == 'F');
        // Edits go to a clone of the CJF item, which then replaces the item before both container
        // levels are repacked.
        byte[] c = (byte[])sub[gi].Clone();
        // Header offsets: bone-length table at 48, parent table at 52, global matrices at 56,
        // inverse matrices at 60, local records at 64.
        int N = (int)Be.U32(c, 36), lens = (int)Be.U32(c, 48), par = (int)Be.U32(c, 52);
        int lp = (int)Be.U32(c, 56), lk = (int)Be.U32(c, 60), loc = (int)Be.U32(c, 64);
        Func<int, string> name = j => { int nb = (int)Be.U32(c, 44) + j * 36 + 4, nz = nb;
            while (nz < nb + 32 && c[nz] != 0) nz++; return Encoding.ASCII.GetString(c, nb, nz - nb); };
        // Parents are 16-bit big-endian; 0xFFFF, a self reference or an index of N or more all
        // count as no parent.
        Func<int, int> parentOf = j => { int p = (c[par + 2 * j] << 8) | c[par + 2 * j + 1];
            return (p != 0xFFFF && p != j && p < N) ? p : -1; };
        double[][] world = new double[N][];
        Func<int, double[]> worldOf = null;
        worldOf = j => {
            if (world[j] != null) return world[j];
            int p = parentOf(j);
            // Each local record is 48 bytes: quaternion x, y, z, w at 0 to 12, translation at 16
            // to 24, scale at 32 to 40.
            int o = loc + j * 48;
            double[] pWorld = p < 0 ? null : worldOf(p);
            // posicao pedida: translacao local que leva a junta ao ponto dado, no espaco do pai
            float[] wp;
            // Joints without a parent are never moved even if named in place; for the others only
            // the translation changes, while rotation and scale stay.
            if (pWorld != null && place.TryGetValue(name(j), out wp))
            {
                double tx = wp[0] - pWorld[12], ty = wp[1] - pWorld[13], tz = wp[2] - pWorld[14];
                double[] m = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    // coluna de pWorld dividida pelo quadrado da norma: o eixo pode nao ser unitario
                    double l2 = pWorld[k * 4] * pWorld[k * 4] + pWorld[k * 4 + 1] * pWorld[k * 4 + 1] + pWorld[k * 4 + 2] * pWorld[k * 4 + 2];
                    // Example: a parent X axis of (2, 0, 0) and an offset of (4, 0, 0) give 8 / 4
                    // = 2 local units, which the axis turns back into 4 world units.
                    m[k] = (tx * pWorld[k * 4] + ty * pWorld[k * 4 + 1] + tz * pWorld[k * 4 + 2]) / (l2 > 1e-12 ? l2 : 1);
                }
                // The old length is taken before the overwrite. The bone-length entry is updated
                // only if it matched that length within 1e-3, so a table holding other values is
                // left alone.
                double oldLen = Math.Sqrt(Math.Pow(BeF(c, o + 16), 2) + Math.Pow(BeF(c, o + 20), 2) + Math.Pow(BeF(c, o + 24), 2));
                PutF(c, o + 16, (float)m[0]); PutF(c, o + 20, (float)m[1]); PutF(c, o + 24, (float)m[2]);
                if (lens > 0 && lens + 4 * j + 4 <= c.Length && Math.Abs(BeF(c, lens + 4 * j) - oldLen) < 1e-3)
                    PutF(c, lens + 4 * j, (float)Math.Sqrt(m[0] * m[0] + m[1] * m[1] + m[2] * m[2]));
            }
            double X = BeF(c, o), Y = BeF(c, o + 4), Z = BeF(c, o + 8), W = BeF(c, o + 12);
            double sx = BeF(c, o + 32), sy = BeF(c, o + 36), sz = BeF(c, o + 40);
            double tX = BeF(c, o + 16), tY = BeF(c, o + 20), tZ = BeF(c, o + 24);
            // matriz local: rotacao do quaternio (x,y,z,w) escalada por eixo, translacao na ultima linha
            double[] lm = new double[16];
            // Rows hold the scaled axes, so the product lm × pWorld below applies the local
            // transform first and the parent's second.
            lm[0] = (1 - 2 * (Y * Y + Z * Z)) * sx; lm[1] = 2 * (X * Y + Z * W) * sx; lm[2] = 2 * (X * Z - Y * W) * sx;
            lm[4] = 2 * (X * Y - Z * W) * sy; lm[5] = (1 - 2 * (X * X + Z * Z)) * sy; lm[6] = 2 * (Y * Z + X * W) * sy;
            lm[8] = 2 * (X * Z + Y * W) * sz; lm[9] = 2 * (Y * Z - X * W) * sz; lm[10] = (1 - 2 * (X * X + Y * Y)) * sz;
            lm[12] = tX; lm[13] = tY; lm[14] = tZ; lm[15] = 1;

            // A joint without a parent has a world matrix equal to its local one.
            if (pWorld == null) { world[j] = lm; return lm; }
            double[] m2 = new double[16];
            for (int x = 0; x < 4; x++) for (int y = 0; y < 4; y++)
            { double s = 0; for (int k = 0; k < 4; k++) s += lm[x * 4 + k] * pWorld[k * 4 + y]; m2[x * 4 + y] = s; }
            world[j] = m2;
            return m2;
        };
        // worldOf memoizes, so each joint is built once and its parent is built first whatever the
        // index order.
        for (int i = 0; i < N; i++) worldOf(i);

        for (int i = 0; i < N; i++)
        {
            double[] w = world[i];
            // Each global matrix is written as 16 floats, 64 bytes per joint.
            for (int k = 0; k < 16; k++) PutF(c, lp + i * 64 + k * 4, (float)w[k]);
            // inversa: transposta dos eixos dividida pelo quadrado da norma, translacao levada junto
            double[] inv = new double[16];
            double[] l2 = new double[3];
            for (int k = 0; k < 3; k++)
                l2[k] = w[k * 4] * w[k * 4] + w[k * 4 + 1] * w[k * 4 + 1] + w[k * 4 + 2] * w[k * 4 + 2];
            for (int x = 0; x < 3; x++) for (int y = 0; y < 3; y++)
                inv[y * 4 + x] = w[x * 4 + y] / (l2[x] > 1e-12 ? l2[x] : 1);
            for (int y = 0; y < 3; y++)
                inv[12 + y] = -(w[12] * inv[y] + w[13] * inv[4 + y] + w[14] * inv[8 + y]);
            inv[15] = 1;
            for (int k = 0; k < 16; k++) PutF(c, lk + i * 64 + k * 4, (float)inv[k]);
        }
        sub[gi] = c;
        top[2] = Kpk(sub);
        return Kpk(top);
    }

    // esqueleto do destino com os comprimentos de osso do modelo (juntas de mesmo nome); direcao e hierarquia ficam as do destino.
    // null se falta o CJF ou se a pose refeita das locais nao bate com a gravada
    private static byte[] RetargetCjf(byte[] target, byte[] source)
    {
        // This finder requires more than 68 bytes, as SetRestPositions does; CjfJoints and
        // CjfParents accept more than 64.
        Func<byte[], byte[]> cjf = mdv =>
        {
            byte[][] top = KpkItems(mdv, 0, mdv.Length);
            if (top == null || top.Length < 3 || top[2] == null) return null;
            byte[][] sub = KpkItems(top[2], 0, top[2].Length);
            return sub == null ? null : sub.FirstOrDefault(x => x != null && x.Length > 68 && x[0] == 'C' && x[1] == 'J' && x[2] == 'F');
        };
        byte[] tc = cjf(target), sc = cjf(source);
        if (tc == null || sc == null) return null;
        Func<byte[], int, string> name = (c, j) => { int nb = (int)Be.U32(c, 44) + j * 36 + 4, nz = nb;
            while (nz < nb + 32 && c[nz] != 0) nz++; return Encoding.ASCII.GetString(c, nb, nz - nb); };
        int tn = (int)Be.U32(tc, 36), sn = (int)Be.U32(sc, 36);
        Dictionary<string, int> idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The first source joint with a given name wins.
        for (int j = 0; j < sn; j++) if (!idx.ContainsKey(name(sc, j))) idx[name(sc, j)] = j;

        byte[] c2 = (byte[])tc.Clone();
        int lens = (int)Be.U32(c2, 48), par = (int)Be.U32(c2, 52), lp = (int)Be.U32(c2, 56), lk = (int)Be.U32(c2, 60);
        int loc = (int)Be.U32(c2, 64);
        int soc = (int)Be.U32(sc, 64);
        double[][] world = new double[tn][];
        Func<int, double[]> local = j => { int o = loc + j * 48;
            double X = BeF(c2, o), Y = BeF(c2, o + 4), Z = BeF(c2, o + 8), W = BeF(c2, o + 12),
                   sx = BeF(c2, o + 32), sy = BeF(c2, o + 36), sz = BeF(c2, o + 40),
                   tX = BeF(c2, o + 16), tY = BeF(c2, o + 20), tZ = BeF(c2, o + 24);
            return new double[] {
                (1 - 2 * (Y * Y + Z * Z)) * sx, 2 * (X * Y + Z * W) * sx, 2 * (X * Z - Y * W) * sx, 0,
                2 * (X * Y - Z * W) * sy, (1 - 2 * (X * X + Z * Z)) * sy, 2 * (Y * Z + X * W) * sy, 0,
                2 * (X * Z + Y * W) * sz, 2 * (Y * Z - X * W) * sz, (1 - 2 * (X * X + Y * Y)) * sz, 0,
                tX, tY, tZ, 1 }; };
        Func<double[], double[], double[]> mul = (a, b) =>
        {
            double[] r = new double[16];
            for (int x = 0; x < 4; x++) for (int y = 0; y < 4; y++)
            { double s = 0; for (int k = 0; k < 4; k++) s += a[x * 4 + k] * b[k * 4 + y]; r[x * 4 + y] = s; }
            return r;
        };
        Func<int, int> parentOf = j => { int p = (c2[par + 2 * j] << 8) | c2[par + 2 * j + 1];
            return (p != 0xFFFF && p != j && p < tn) ? p : -1; };
        Action rebuild = () => { for (int i = 0; i < tn; i++) world[i] = null;
            // The pass runs in index order and reads world[p] already built, so it relies on every
            // parent having a lower index than its children; a later parent would still be null
            // here.
            for (int i = 0; i < tn; i++) { int p = parentOf(i); world[i] = p < 0 ? local(i) : mul(local(i), world[p]); } };
        rebuild();

        double err = 0;
        // err is the largest absolute difference over all 16 entries of every joint between the
        // rebuilt and the stored global matrices.
        for (int j = 0; j < tn; j++) for (int k = 0; k < 16; k++)
            err = Math.Max(err, Math.Abs(world[j][k] - BeF(c2, lp + j * 64 + k * 4)));
        Console.WriteLine("   esqueleto: pose de repouso refeita das locais, erro " + err.ToString("F4"));
        if (err > 0.01) // convencao diferente: o esqueleto do alvo fica como esta
        {
            Console.WriteLine("   convencao diferente: esqueleto do alvo mantido");
            return null;
        }
        // translacao do destino reescalada para o comprimento do osso do modelo
        int scaled = 0;
        // Starting at 1 keeps joint 0's translation unchanged.
        for (int j = 1; j < tn; j++)
        {
            int sj;
            // Target joints with no source joint of the same name keep their translation.
            if (!idx.TryGetValue(name(c2, j), out sj)) continue;
            int po = loc + j * 48, so = soc + sj * 48;
            double tx = BeF(c2, po + 16), ty = BeF(c2, po + 20), tz = BeF(c2, po + 24);
            double sx2 = BeF(sc, so + 16), sy2 = BeF(sc, so + 20), sz2 = BeF(sc, so + 24);
            double lt = Math.Sqrt(tx * tx + ty * ty + tz * tz), ls = Math.Sqrt(sx2 * sx2 + sy2 * sy2 + sz2 * sz2);
            // With NT_SWAP_EXACT set, the source translation is copied whole, direction included,
            // rather than only its length.
            if (Environment.GetEnvironmentVariable("NT_SWAP_EXACT") != null)
            {
                // a translacao vem inteira do modelo
                PutF(c2, po + 16, (float)sx2); PutF(c2, po + 20, (float)sy2); PutF(c2, po + 24, (float)sz2);
                if (lens > 0 && lens + 4 * j + 4 <= c2.Length && Math.Abs(BeF(c2, lens + 4 * j) - lt) < 1e-3)
                    PutF(c2, lens + 4 * j, (float)ls);
                scaled++; continue;
            }
            // A zero-length target bone has no direction to scale, so it is skipped and not
            // counted.
            if (lt < 1e-6) continue;
            // Example: target translation (0, 2, 0) has length 2; a source length of 3 gives f =
            // 1.5 and the new translation (0, 3, 0).
            double f = ls / lt;
            PutF(c2, po + 16, (float)(tx * f)); PutF(c2, po + 20, (float)(ty * f)); PutF(c2, po + 24, (float)(tz * f));
            if (lens > 0 && lens + 4 * j + 4 <= c2.Length && Math.Abs(BeF(c2, lens + 4 * j) - lt) < 1e-3)
                PutF(c2, lens + 4 * j, (float)ls);
            scaled++;
        }
        // Rebuilding after the changes lets each child pick up its parent's new position before
        // the globals and inverses are written.
        rebuild();
        for (int i = 0; i < tn; i++)
        {
            double[] w = world[i];
            for (int k = 0; k < 16; k++) PutF(c2, lp + i * 64 + k * 4, (float)w[k]);
            double[] inv = new double[16];
            double[] l2 = new double[3];
            for (int k = 0; k < 3; k++)
                l2[k] = w[k * 4] * w[k * 4] + w[k * 4 + 1] * w[k * 4 + 1] + w[k * 4 + 2] * w[k * 4 + 2];
            for (int x = 0; x < 3; x++) for (int y = 0; y < 3; y++)
                inv[y * 4 + x] = w[x * 4 + y] / (l2[x] > 1e-12 ? l2[x] : 1);
            for (int y = 0; y < 3; y++)
                inv[12 + y] = -(w[12] * inv[y] + w[13] * inv[4 + y] + w[14] * inv[8 + y]);
            inv[15] = 1;
            for (int k = 0; k < 16; k++) PutF(c2, lk + i * 64 + k * 4, (float)inv[k]);
        }
        Console.WriteLine("   esqueleto: " + scaled + " ossos com o comprimento da origem");
        // The original target container is split again and only its CJF item is replaced by c2.
        byte[][] tTop = KpkItems(target, 0, target.Length);
        byte[][] tSub = KpkItems(tTop[2], 0, tTop[2].Length);
        int gi = Array.FindIndex(tSub, x => x != null && x.Length > 68 && x[0] == 'C' && x[1] == 'J' && x[2] == 'F');
        tSub[gi] = c2;
        tTop[2] = Kpk(tSub);
        return Kpk(tTop);
    }

    // triangulos de colisao do .mdv: varre os KPKy aninhados e junta os vertices (x,y,z) de cada face dos CGOB; null se nao ha nenhum
    internal static float[] CollisionTris(byte[] mdv)
    {
        List<float> res = new List<float>();
        Action<byte[]> walk = null;
        walk = d =>
        {
            // KPKy containers are searched recursively through their items; any tag other than
            // KPKy or CGOB is ignored.
            if (d == null || d.Length < 8) return;
            string t = Encoding.ASCII.GetString(d, 0, 4);
            if (t == "KPKy")
            {
                byte[][] it = KpkItems(d, 0, d.Length);
                if (it != null) foreach (byte[] x in it) walk(x);
                return;
            }
            if (t != "CGOB" || d.Length < 68) return;
            // A CGOB header gives a mesh count at 60 and a table of mesh offsets at 64.
            int n = (int)Be.U32(d, 60), table = (int)Be.U32(d, 64);
            for (int i = 0; i < n && table + 4 * i + 4 <= d.Length; i++)
            {
                int m = (int)Be.U32(d, table + 4 * i);
                if (m <= 0 || m + 96 > d.Length) continue;
                // Each mesh record holds a vertex offset at 84, a face offset at 88 and 16-bit
                // vertex and face counts at 92 and 94.
                int verts = (int)Be.U32(d, m + 84), faces = (int)Be.U32(d, m + 88);
                int nv = (d[m + 92] << 8) | d[m + 93], nf = (d[m + 94] << 8) | d[m + 95];
                // Records whose vertex or face arrays would run past the block end are skipped.
                if (verts <= 0 || faces <= 0 || verts + nv * 12 > d.Length || faces + nf * 8 > d.Length) continue;
                for (int f = 0; f < nf; f++)
                {
                    // Faces are 8 bytes each; only the three 16-bit indices at the start are read.
                    int e = faces + f * 8;
                    for (int k = 0; k < 3; k++)
                    {
                        int j = (d[e + 2 * k] << 8) | d[e + 2 * k + 1];
                        // An index past the vertex count is replaced by vertex 0, so the face
                        // still yields a triangle.
                        if (j >= nv) j = 0;
                        // Vertices are 12 bytes of x, y and z, so each face adds 9 floats to the
                        // flat output.
                        res.Add(BeF(d, verts + j * 12)); res.Add(BeF(d, verts + j * 12 + 4)); res.Add(BeF(d, verts + j * 12 + 8));
                    }
                }
            }
        };
        walk(mdv);
        return res.Count == 0 ? null : res.ToArray();
    }

    // indice do pai de cada junta do CJF (-1 na raiz); null se nao ha lista
    private static int[] CjfParents(byte[] mdv)
    {
        byte[][] top = KpkItems(mdv, 0, mdv.Length);
        if (top == null || top.Length < 3 || top[2] == null) return null;
        byte[][] sub = KpkItems(top[2], 0, top[2].Length);
        byte[] cjf = sub == null ? null : sub.FirstOrDefault(x => x != null && x.Length > 64 && x[0] == 'C' && x[1] == 'J' && x[2] == 'F');
        if (cjf == null) return null;
        int N = (int)Be.U32(cjf, 36), par = (int)Be.U32(cjf, 52);
        // The parent table must lie inside the block, or no parents are returned.
        if (par <= 0 || par + 2 * N > cjf.Length) return null;
        int[] p = new int[N];
        // Only 0xFFFF becomes -1; self references and out-of-range values are kept as they are,
        // unlike parentOf in SetRestPositions.
        for (int j = 0; j < N; j++) { int raw = (cjf[par + 2 * j] << 8) | cjf[par + 2 * j + 1]; p[j] = raw == 0xFFFF ? -1 : raw; }
        return p;
    }
}
