/*
 * Maps an outfit's bones onto a human skeleton and reposes the outfit's mesh to match it.
 * TranslateBones first matches bones by the slot names read through Slot. Only if a required human
 * bone stays unmatched does it clear its results and call ShapeMap, which guesses the feet, hands,
 * hip and chest from mesh and bone positions. Both paths fill the same two tables: map, giving
 * every outfit bone a human bone, and primary, giving each matched human bone the one outfit bone
 * that stands for it. TranslateBones then builds per-bone rotations and placements, publishes them
 * in Places, and rewrites each vertex position along with up to four skin weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static partial class Outfit {
    // Bones with no known slot names are matched by the outfit's shape. The feet are the lowest bone ends and the hands are the outermost ones.
    // Their common roots give the hip and the chest. Spine, arm, leg and neck chains are then spread over the human bones by arc length.
    /// <summary>Ties each clothing bone to a human bone by reading the outfit's shape.</summary>
    static void ShapeMap(FbxModel fbx, Func<int, float[]> sp, List<float[]> mesh, HashSet<int> used,
                         Skeleton sk, float leftSign, Dictionary<int, int> primary, int[] map, Action<string> log) {
        // The mesh bounds give the height h used by every threshold below; cx is the mean x of the
        // vertices between 45% and 60% of that height, taken as the body's middle line.
        int C = fbx.Bones.Count;
        float minY = mesh.Min(q => q[1]), maxY = mesh.Max(q => q[1]);
        float h = maxY - minY, cx = mesh.Where(q => q[1] > minY + h * 0.45f && q[1] < minY + h * 0.6f).Average(q => q[0]);
        Func<int, int> par = b => fbx.Bones[b].Parent;
        // up lists a bone followed by each ancestor up to the root, so a bone is always the first
        // entry of its own list.
        Func<int, List<int>> up = b => { var a = new List<int>(); for (int t = b; t >= 0; t = par(t)) a.Add(t); return a; };
        // join returns the lowest common ancestor: the first bone on b's upward path that also
        // lies on a's path, or -1 when the two share no root.
        Func<int, int, int> join = (a, b) => {
            var s = new HashSet<int>(up(a));
            foreach (int t in up(b)) if (s.Contains(t)) return t;
            return -1;
        };
        // chain returns the bones strictly below from, down to and including to, ordered from the
        // top. It is empty when from equals to and null when from is not an ancestor of to. With
        // parent links 3->2->1, chain(1, 3) gives [2, 3].
        Func<int, int, List<int>> chain = (from, to) => {
            var a = up(to);
            int i = a.IndexOf(from);
            if (i < 0) return null;
            a = a.Take(i).ToList();
            a.Reverse();
            return a;
        };
        var kids = new List<int>[C];
        for (int b = 0; b < C; ++b) kids[b] = new List<int>();
        for (int b = 0; b < C; ++b) if (par(b) >= 0) kids[par(b)].Add(b);
        // below yields a bone and all its descendants; it is declared first so the lambda can call
        // itself.
        Func<int, IEnumerable<int>> below = null;
        below = b => new[] { b }.Concat(kids[b].SelectMany(k => below(k)));
        // Only bones that carry vertex weights are candidates for feet and hands.
        var owned = Enumerable.Range(0, C).Where(used.Contains).ToList();
        // Human joint rest positions come from elements 12 to 14 of each rest world matrix.
        var at = new Func<int, float[]>(j => new[] { sk.RestWorld[j][12], sk.RestWorld[j][13], sk.RestWorld[j][14] });
        var Idx = new Func<string, int>(n => Array.IndexOf(sk.Names, n));

        var feet = new int[2];
        var hands = new int[2];
        // Side 0 is the left given by leftSign and side 1 the right; a bone counts for a side when
        // it sits more than 2% of the height past the middle line toward it.
        for (int s = 0; s < 2; ++s) {
            float side = s == 0 ? leftSign : -leftSign;
            var tips = owned.Where(b => (sp(b)[0] - cx) * side > h * 0.02f).ToList();
            // Returning here leaves map and primary empty, so the caller still finds the required
            // bones missing.
            if (tips.Count == 0) { log("forma: nenhum osso de um dos lados"); return; }
            feet[s] = tips.OrderBy(b => sp(b)[1]).First();                       // lowest end
            // Hands are sought only between 30% and 85% of the height, so feet and head ends are
            // not taken for hands.
            hands[s] = tips.Where(b => sp(b)[1] > minY + h * 0.3f && sp(b)[1] < minY + h * 0.85f)
                           .OrderByDescending(b => (sp(b)[0] - cx) * side).FirstOrDefault();   // outermost end
        }
        // The feet meet at the hip root and the hands at the chest root.
        int hipR = join(feet[0], feet[1]);
        int chest = join(hands[0], hands[1]);
        if (hipR < 0 || chest < 0) { log("forma: pernas ou bracos sem raiz comum"); return; }
        var describe = new Func<int, string>(b => fbx.Bones[b].Name + "(" + string.Join(",", sp(b).Select(v => v.ToString("F2"))) + ")");
        log("forma: pes " + describe(feet[0]) + " " + describe(feet[1]) + ", maos " + describe(hands[0]) + " " + describe(hands[1]) +
            ", quadril " + describe(hipR) + ", peito " + describe(chest));
        // pelvis keeps the legs' own root for the leg chains, while hipR may be raised to serve as
        // the spine's base.
        int pelvis = hipR;
        if (!up(chest).Contains(hipR)) {                                         // chest not above the hip: climb to a common root
            hipR = join(hipR, chest);
            if (hipR < 0) { log("forma: pernas e peito sem raiz comum"); return; }
        }

        // Each human bone's share of its chain's span, by arc length.
        Func<List<int>, float[]> shares = pts => {
            // Cumulative rest distance along the points, divided by the total: joints 2 and 1
            // apart give shares 0, 0.67 and 1. A zero total gives all zeros.
            var t = new float[pts.Count];
            float u = 0;
            for (int i = 1; i < pts.Count; ++i) { u += Len(Sub(at(pts[i]), at(pts[i - 1]))); t[i] = u; }
            for (int i = 0; i < t.Length; ++i) t[i] = u > 0 ? t[i] / u : 0;
            return t;
        };
        // Each outfit bone maps to the human bone of nearest share, and each human bone takes the
        // outfit bone of nearest share as primary unless one was set earlier. With outfit shares
        // 0, 0.3, 0.6, 1 and human shares 0, 1, the first two outfit bones go to the first human
        // bone and the last two to the second; the primaries are the outfit bones at 0 and 1.
        Action<List<int>, List<int>, string> spreadChain = (src, tgt, label) => {
            // Names absent from the skeleton give -1 from Idx and are dropped here.
            tgt = tgt.Where(t => t >= 0).ToList();
            if (src == null || src.Count == 0 || tgt.Count == 0) return;
            var tgtShare = shares(tgt);
            var srcShare = new float[src.Count];
            float u = 0;
            // Outfit shares are measured the same way, but from the outfit bone positions given by
            // sp.
            for (int i = 1; i < src.Count; ++i) { u += Len(Sub(sp(src[i]), sp(src[i - 1]))); srcShare[i] = u; }
            for (int i = 0; i < srcShare.Length; ++i) srcShare[i] = u > 0 ? srcShare[i] / u : 0;
            for (int i = 0; i < src.Count; ++i) {
                int k = 0;
                // Strict comparison keeps the earlier human bone on ties.
                for (int r = 1; r < tgt.Count; ++r)
                    if (Math.Abs(tgtShare[r] - srcShare[i]) < Math.Abs(tgtShare[k] - srcShare[i])) k = r;
                map[src[i]] = tgt[k];
            }
            for (int r = 0; r < tgt.Count; ++r) {
                int k = 0;
                for (int i = 1; i < src.Count; ++i)
                    if (Math.Abs(srcShare[i] - tgtShare[r]) < Math.Abs(srcShare[k] - tgtShare[r])) k = i;
                if (!primary.ContainsKey(tgt[r])) primary[tgt[r]] = src[k];
            }
            log("forma: " + label + " " + src.Count + " ossos -> " + string.Join(" ", tgt.Select(t => sk.Names[t])));
        };

        // The spine runs from the hip root, possibly raised, through every bone down to the chest
        // root.
        var spine = new List<int> { hipR };
        spine.AddRange(chain(hipR, chest));
        var trail = new List<int>();                                             // human spine from the hip up
        int up0 = sk.Parent[Idx("NECK")];
        while (up0 >= 0 && up0 != Idx("HIPSBONE")) { if (sk.Names[up0].StartsWith("SPINE")) trail.Insert(0, up0); up0 = sk.Parent[up0]; }
        // HIPSBONE starts the human chain, so share 0 lines up with the outfit's hip root.
        trail.Insert(0, Idx("HIPSBONE"));
        spreadChain(spine, trail, "coluna");

        var arms = new HashSet<int>();
        for (int s = 0; s < 2; ++s) {
            string pre = s == 0 ? "LEFT" : "RIGHT";
            var arm = chain(chest, hands[s]);
            // The hand is the first arm bone whose whole subtree lies within 12% of the height
            // from it. Bones past it, such as fingers, get no direct target and later inherit from
            // it.
            int end = arm.FindIndex(b => below(b).Max(q => Len(Sub(sp(q), sp(b)))) < h * 0.12f);   // stop at the hand
            if (end >= 0) arm = arm.Take(end + 1).ToList();
            // The first bone of each arm chain roots the subtree that the neck search skips.
            if (arm.Count > 0) arms.Add(arm[0]);
            spreadChain(arm, new List<int> { Idx(pre + "SHOULDER"), Idx(pre + "ARM"), Idx(pre + "FOREARM"), Idx(pre + "HAND") }, pre.ToLower() + " braco");
            var leg = chain(pelvis, feet[s]);
            int legEnd = leg.FindIndex(b => sp(b)[1] < minY + h * 0.12f);                 // stop at the first bone near the ground
            if (legEnd >= 0) leg = leg.Take(legEnd + 1).ToList();
            spreadChain(leg, new List<int> { Idx(pre + "UPLEG"), Idx(pre + "LEG"), Idx(pre + "FOOT") }, pre.ToLower() + " perna");
        }
        var armSet = new HashSet<int>(arms.SelectMany(r => below(r)));
        // Neck candidates are weighted bones under the chest outside both arms, highest first; the
        // top one ends the head chain.
        var neck = below(chest).Where(b => b != chest && !armSet.Contains(b) && used.Contains(b))
                               .OrderByDescending(b => sp(b)[1]).ToList();
        if (neck.Count > 0) {
            var ch = chain(chest, neck[0]);
            // Algebraically this is the human head's rest height, and the chain is cut at the
            // outfit bone whose height is nearest to it.
            float headAt = minY + h * ((at(Idx("HEAD"))[1] - minY) / h);
            int j = ch.Count == 0 ? -1 : ch.Select((b, i) => new { b, i }).OrderBy(x => Math.Abs(sp(x.b)[1] - headAt)).First().i;
            if (j >= 0) ch = ch.Take(j + 1).ToList();
            spreadChain(ch, new List<int> { Idx("NECK"), Idx("HEAD") }, "pescoco");
        }
        // Bones still unmapped take the human bone of their nearest mapped ancestor, or HIPSBONE
        // when none is mapped.
        for (int b = 0; b < C; ++b) {
            if (map[b] >= 0) continue;
            int t = par(b);
            while (t >= 0 && map[t] < 0) t = par(t);
            map[b] = t >= 0 ? map[t] : Idx("HIPSBONE");
        }
    }

    // Human bone index per source bone (owned bones only), from names, else from the outfit's shape.
    static bool TranslateBones(FbxModel fbx, List<float[]> P, int nMesh, List<Dictionary<int, double>> VW, Skeleton sk,
                               out int[][] J, out float[][] W, Action<string> log) {
        J = null; W = null;
        int C = fbx.Bones.Count;
        // P holds the mesh vertices first and then one position per outfit bone, so bone b sits at
        // index nMesh + b.
        Func<int, float[]> sp = b => P[nMesh + b];
        Func<int, float[]> at = j => new[] { sk.RestWorld[j][12], sk.RestWorld[j][13], sk.RestWorld[j][14] };
        Func<string, int> Idx = n => Array.IndexOf(sk.Names, n);
        // side is +1 when the human left hand has the larger x; it sets which way counts as left
        // for the shape reader and for the swap check.
        float side = at(Idx("LEFTHAND"))[0] > at(Idx("RIGHTHAND"))[0] ? 1 : -1;

        // Match bones by their slot names, shallowest first; spine bones are spread over the human spine.
        var depth = new int[C];
        // depth counts parent links up to the root.
        for (int b = 0; b < C; ++b) { int d = 0, t = fbx.Bones[b].Parent; while (t >= 0) { d++; t = fbx.Bones[t].Parent; } depth[b] = d; }
        var primary = new Dictionary<int, int>();
        var map = new int[C];
        for (int b = 0; b < C; ++b) map[b] = -1;
        var spine = new List<int>();
        // Shallower bones come first, so when two bones share a slot the one nearer the root
        // becomes primary and the other later inherits.
        foreach (int b in Enumerable.Range(0, C).OrderBy(x => depth[x])) {
            string n = fbx.Bones[b].Name;
            int m;
            string slot = Slot(n, out m);
            if (slot == null) continue;
            if (slot == "SPINE") { spine.Add(b); continue; }
            // Slot also returns a side in m: zero means unsided, positive means left and negative
            // right, so slot ARM with m > 0 targets LEFTARM.
            string target = slot == "HIPS" ? "HIPSBONE" : (m == 0 ? slot : (m > 0 ? "LEFT" : "RIGHT") + slot);
            int ji = Idx(target);
            if (ji >= 0 && !primary.ContainsKey(ji)) { primary[ji] = b; map[b] = ji; }
        }
        int hips = Idx("HIPSBONE"), neck = Idx("NECK");
        var trail = new List<int>();                                              // human spine bones above the hip, lowest first
        int cur = sk.Parent[neck];
        while (cur >= 0 && cur != hips) { if (sk.Names[cur].StartsWith("SPINE")) trail.Insert(0, cur); cur = sk.Parent[cur]; }
        // Outfit spine bones, in depth order, are spread evenly over the human spine by rounding.
        // Three outfit bones over four human ones give indices 0, 2 (1.5 rounds to even) and 3; a
        // single outfit bone goes to the top of the human spine.
        for (int s = 0; s < spine.Count && trail.Count > 0; ++s) {
            int ji = trail[spine.Count == 1 ? trail.Count - 1
                                            : (int)Math.Round((double)s * (trail.Count - 1) / (spine.Count - 1))];
            map[spine[s]] = ji;
            if (!primary.ContainsKey(ji)) primary[ji] = spine[s];
        }
        string[] need = Humanoid.Required;
        var missing = need.Where(n => !primary.ContainsKey(Idx(n))).ToList();
        if (missing.Count > 0) {
            log("tradutor de ossos: nomes desconhecidos (" + string.Join(", ", missing) + "): lendo pela forma do esqueleto");
            // Name results are discarded entirely, so the shape reader starts from empty tables.
            primary.Clear();
            for (int b = 0; b < C; ++b) map[b] = -1;
            var used = new HashSet<int>();
            // used collects every outfit bone that weights at least one vertex.
            for (int n = 0; n < nMesh && n < VW.Count; ++n) foreach (int b in VW[n].Keys) used.Add(b);
            ShapeMap(fbx, sp, P.Take(nMesh).ToList(), used, sk, side, primary, map, log);
            missing = need.Where(n => !primary.ContainsKey(Idx(n))).ToList();
        }
        log("tradutor de ossos: " + string.Join(", ", primary.OrderBy(kv => kv.Key).Select(kv => sk.Names[kv.Key] + "=" + fbx.Bones[kv.Value].Name)));
        // Returning false leaves J and W null.
        if (missing.Count > 0) { log("tradutor de ossos: faltam " + string.Join(", ", missing) + " (nomes desconhecidos): auto-rig"); return false; }
        // The hands are not required, so the sides are compared only when both were matched.
        int lhand, rhand;
        if (primary.TryGetValue(Idx("LEFTHAND"), out lhand) && primary.TryGetValue(Idx("RIGHTHAND"), out rhand) && (sp(lhand)[0] - sp(rhand)[0]) * side < 0) log("tradutor de ossos: atencao, esquerda e direita trocadas no modelo");
        for (int b = 0; b < C; ++b) if (map[b] < 0) {
            int t = fbx.Bones[b].Parent;
            while (t >= 0 && map[t] < 0) t = fbx.Bones[t].Parent;
            map[b] = t >= 0 ? map[t] : hips;
        }

        var matched = new HashSet<int>(primary.Keys);
        // bpar finds the nearest human ancestor that has a matched outfit bone, or -1 if there is
        // none.
        Func<int, int> bpar = j => { int p = sk.Parent[j]; while (p >= 0 && !matched.Contains(p)) p = sk.Parent[p]; return p; };
        var R = new Dictionary<int, float[]>();
        var scale = new Dictionary<int, float>();
        var childDir = new Dictionary<int, float[]>();     // unit direction from the clothing bone to its child's clothing bone
        foreach (int t in sk.Order.Where(matched.Contains)) {
            // The reference child is the matched child nearest in x, with a unit penalty on UPLEG
            // names so the hips prefer the spine over a leg.
            int c = matched.Where(j => bpar(j) == t).OrderBy(j => Math.Abs(at(j)[0] - at(t)[0]) + (sk.Names[j].Contains("UPLEG") ? 1 : 0)).DefaultIfEmpty(-1).First();
            bool ok = c >= 0;
            float[] dm = null, dh = null;
            if (ok) {
                dm = Sub(sp(primary[c]), sp(primary[t]));
                dh = Sub(at(c), at(t));
                // Directions shorter than 0.0001 are treated as unusable.
                ok = Len(dm) > 0.0001f && Len(dh) > 0.0001f;
            }
            if (ok) {
                // R[t] is Turn's result for the outfit direction dm and the human direction dh,
                // used below as this bone's rotation.
                R[t] = Turn(dm, dh);
                float lm = Len(dm);
                childDir[t] = new[] { dm[0] / lm, dm[1] / lm, dm[2] / lm };
                scale[t] = Math.Max(0.5f, Math.Min(2f, Len(dh) / lm));
            } else {
                int p = bpar(t);
                // Without a usable child, the bone reuses its parent's rotation, or the identity
                // when the parent has none.
                R[t] = p >= 0 && R.ContainsKey(p) ? R[p] : new[] { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f };
                scale[t] = 1;
                childDir[t] = new[] { 0f, 1f, 0f };     // no usable child: point up
            }
        }

        // Each human bone's place: the parent's place plus the clothing offset turned by the parent's rotation.
        var place = new Dictionary<int, float[]>();
        foreach (int t in sk.Order.Where(matched.Contains)) {
            int p = bpar(t);
            // A bone without a placed parent keeps its outfit position; if sk.Order lists a child
            // before its parent, the child also lands here.
            if (p < 0 || !place.ContainsKey(p)) { place[t] = sp(primary[t]); continue; }
            float[] d = RotP(R[p], new float[3], Sub(sp(primary[t]), sp(primary[p])), false);
            place[t] = new[] { place[p][0] + d[0], place[p][1] + d[1], place[p][2] + d[2] };
        }
        // Where each human bone lands, by name.
        Places = place.ToDictionary(kv => sk.Names[kv.Key], kv => kv.Value);
        Func<int, float[], float[]> PlaceOf = (t, v) => {
            // PlaceOf takes a point's offset from bone t's outfit bone, turns it by R[t] and adds
            // t's new place.
            float[] d = RotP(R[t], new float[3], Sub(v, sp(primary[t])), false);
            float[] b = place[t];
            return new[] { d[0] + b[0], d[1] + b[1], d[2] + b[2] };
        };

        J = new int[nMesh][]; W = new float[nMesh][];
        for (int n = 0; n < nMesh; ++n) {
            // Weights are summed per human bone; the four largest are kept and normalized.
            var perHuman = new Dictionary<int, float>();
            foreach (KeyValuePair<int, double> kv in VW[n]) {
                int owner = map[kv.Key];
                perHuman.TryGetValue(owner, out float acc);
                perHuman[owner] = acc + (float)kv.Value;
            }
            // A vertex with no weights is bound fully to the hips.
            if (perHuman.Count == 0) perHuman[hips] = 1;
            var top = perHuman.OrderByDescending(kv => kv.Value).Take(4).ToList();
            // Weights 0.5 and 0.3 on two bones mapped to LEFTUPLEG and 0.2 on a hips bone give
            // LEFTUPLEG 0.8 and HIPSBONE 0.2. When more than four human bones remain, dividing by
            // the kept sum spreads the dropped share over the four.
            float sum = top.Sum(kv => kv.Value);
            J[n] = top.Select(kv => kv.Key).ToArray();
            W[n] = top.Select(kv => kv.Value / sum).ToArray();
            // The vertex moves by the weighted blend of its bones' moves into the human pose.
            float[] v0 = P[n], o = new[] { 0f, 0f, 0f };
            for (int s = 0; s < J[n].Length; ++s) {
                float[] w = PlaceOf(J[n][s], v0);
                o[0] += w[0] * W[n][s]; o[1] += w[1] * W[n][s]; o[2] += w[2] * W[n][s];
            }
            // The vertex in P is overwritten in place, so after a true return P holds the reposed
            // mesh.
            P[n][0] = o[0]; P[n][1] = o[1]; P[n][2] = o[2];
        }
        return true;
    }
}
