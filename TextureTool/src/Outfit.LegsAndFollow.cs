// Roupa: separa as pernas da peça, prende materiais "follow" aos ossos do
// jogo, escolhe sombreamento pelo nome e traduz nomes de ossos externos.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static partial class Outfit
{
    // Separa as pernas da peça: abaixo da Y do QUADRIL (do esqueleto) cada
    // ponto compartilhado pelas duas pernas vira dois: um por perna.
    private static void SplitLegs(List<int[]> faces, List<float[]> P, ref int[][] rigJ, ref float[][] rigW, Skeleton sk, Action<string> log,
        float spreadM = 0f, float spreadCx = 0f, float spreadCrotch = 0f, Dictionary<int, float> spreadHave = null)
    {
        Func<string, int> I = n => Array.IndexOf(sk.Names, n);
        int H = I("HIPSBONE"), LT = I("LEFTUPLEG"), RT = I("RIGHTUPLEG");
        // Nothing is changed when these bones or the rig are missing.
        if (H < 0 || LT < 0 || RT < 0 || rigJ == null) { log("separar pernas: esqueleto sem quadril/coxas"); return; }
        float midX = sk.RestWorld[H][12];
        float hipY = (sk.RestWorld[LT][13] + sk.RestWorld[RT][13]) / 2;
        // +1 is the side of LEFTUPLEG. If that bone sits exactly on the hip X, +1 is assumed.
        float leftSign = Math.Sign(sk.RestWorld[LT][12] - midX); if (leftSign == 0) leftSign = 1;
        // osso do lado oposto (par "... LEFT ..."/"... RIGHT ...")
        var mirPair = new int[sk.Names.Length];
        for (int i = 0; i < mirPair.Length; i++) { string n = sk.Names[i];
            // "LEFT" is 4 characters and "RIGHT" is 5. The value is -1 when the name has no side
            // or the mirrored bone is missing.
            mirPair[i] = n.StartsWith("LEFT") ? I("RIGHT" + n.Substring(4)) : n.StartsWith("RIGHT") ? I("LEFT" + n.Substring(5)) : -1; }
        var sOf = new Dictionary<int, int>();      // ponto de meio -> lado (+1 esq., -1 dir.)
        var dup = new Dictionary<int, int>();      // ponto de meio -> o seu par do outro lado
        int trisBelow = 0, orig = P.Count;
        var newRig = new List<int[]>(); var newRigW = new List<float[]>();
        foreach (var fa in faces)
        {
            float zy = (P[fa[0]][1] + P[fa[2]][1] + P[fa[4]][1]) / 3;
            float zx = (P[fa[0]][0] + P[fa[2]][0] + P[fa[4]][0]) / 3;
            // Points used only by faces at or above hipY are never split.
            if (zy >= hipY) continue;                                  // acima da virilha: mesmo ponto pra as duas pernas
            // Triangles are sorted by their centroid. A centroid exactly on the middle counts as
            // the +1 side.
            int s = (zx - midX) * leftSign >= 0 ? 1 : -1;
            trisBelow++;
            for (int v = 0; v < 6; v += 2)
            {
                int j = fa[v];
                // The first face below the hips that touches a point claims it for its side. Later
                // faces from the other side get the twin instead.
                if (!sOf.TryGetValue(j, out var firstSide)) { sOf[j] = s; continue; }   // primeira vez: fica com este lado
                if (firstSide == s) continue;                                 // mesmo lado: ja eh o ponto dessa perna
                if (!dup.TryGetValue(j, out var nj))
                {
                    // There is only one twin per point. It is made the first time the other side
                    // meets the point and is reused by every later face of that side.
                    nj = P.Count; dup[j] = nj;
                    P.Add((float[])P[j].Clone());
                    // The twin is a copy of the point, so it already has whatever offset was
                    // measured for it.
                    if (spreadHave != null && spreadHave.TryGetValue(j, out float hv)) spreadHave[nj] = hv;     // o gémeo herda a espessura já medida
                    // A point without rig data gets a twin bound fully to the hips bone.
                    newRig.Add(j < rigJ.Length && rigJ[j] != null ? (int[])rigJ[j].Clone() : new[] { H });
                    newRigW.Add(j < rigW.Length && rigW[j] != null ? (float[])rigW[j].Clone() : new[] { 1f });
                    sOf[nj] = s;
                }
                fa[v] = nj;
            }
        }
        // With nothing below the hips, no twin was made, so the rig arrays need no resize.
        if (trisBelow == 0) { log("separar pernas: nada abaixo do quadril"); return; }
        // o gêmeo segue o osso da sua perna (peso: tudo do lado oposto passa pro lado de cá)
        Array.Resize(ref rigJ, P.Count); Array.Resize(ref rigW, P.Count);
        // Twins were appended to P in the same order as newRig, so twin k sits at index orig + k.
        for (int k = 0; k < newRig.Count; k++) { rigJ[orig + k] = newRig[k]; rigW[orig + k] = newRigW[k]; }
        int movedCount = 0;
        foreach (var kv in sOf)                                   // todo ponto segue o osso do seu lado
        {
            int p = kv.Key;
            if (rigJ[p] == null) continue;
            // otherSide is the opposite side's prefix. A point on the +1 (LEFTUPLEG) side has its
            // weights on RIGHT leg bones moved to the mirrored LEFT bone, and the -1 side works
            // the other way round.
            string otherSide = kv.Value > 0 ? "RIGHT" : "LEFT";
            var w2 = new Dictionary<int, float>();
            bool moved = false;
            for (int i = 0; i < rigJ[p].Length; i++)
            {
                int j = rigJ[p][i];
                string nm = sk.Names[j];
                if (Regex.IsMatch(nm, @"UPLEG|LEG|FOOT|TOE|KNEE|PANTS") && nm.StartsWith(otherSide) && mirPair[j] >= 0)
                { j = mirPair[j]; moved = true; }
                // Weights that land on the same bone are summed, so the total is kept. LEFTLEG 0.6
                // plus a moved RIGHTLEG 0.4 gives LEFTLEG 1.0.
                w2.TryGetValue(j, out float ww); w2[j] = ww + rigW[p][i];
            }
            // Points with nothing moved keep their original arrays and order.
            if (!moved) continue;
            rigJ[p] = w2.Keys.ToArray(); rigW[p] = w2.Values.ToArray(); movedCount++;
        }
        // espalha: cada ponto das pernas anda em X até spreadM para o seu lado,
        // cheio abaixo da virilha e zero ja a ~8cm acima; a espessura ja
        // medida (spreadHave) e descontada.
        if (spreadM != 0f && spreadHave != null)
        {
            int nSpread = 0;
            foreach (var kv0 in sOf)
            {
                int p = kv0.Key;
                spreadHave.TryGetValue(p, out float have);
                // f rises from 0 at spreadCrotch to 1 at 0.08 below it. A point 0.04 below gets f
                // = 0.5, so its target is side * spreadM * 0.5 in X.
                float f = Math.Min(1f, Math.Max(0f, (spreadCrotch - P[p][1]) / 0.08f));  // cheio abaixo da virilha, zero ja a ~8cm acima
                float target = kv0.Value * spreadM * f;
                if (Math.Abs(target - have) < 1e-5f) continue;                  // ja nessa posicao
                // Only the difference from the offset in spreadHave is added. A point missing from
                // spreadHave counts as 0.
                P[p][0] += target - have; nSpread++;
            }
            if (nSpread > 0) log("pernas afastadas: " + nSpread + " pontos do meio levados para o seu lado");
        }
        log("separar pernas: " + trisBelow + " triangulos abaixo do quadril, " + dup.Count + " pontos do meio duplicados, " + movedCount + " pontos passados para a perna do seu lado");
    }
    private static int[] ShadeValues(string kind)
    {
        switch (kind)
        {
            case "nulo": return new[] { 0, 36 };
            case "tecido": return new[] { 0, 20 };
            case "pele": return new[] { 12, 70 };
            case "couro": return new[] { 45, 50 };
            case "metal": return new[] { 180, 90 };
        }
        // Kinds other than these five give null.
        return null;
    }
    // tipo de material pelo nome do objeto
    private static string ShadeByName(string name)
    {
        string n = (name ?? "").ToLowerInvariant();
        // The first match wins, so "steel_boot" is metal, not leather. A null name gives "nulo".
        if (Regex.IsMatch(n, @"metal|armor|armour|plate|iron|steel|buckle")) return "metal";
        if (Regex.IsMatch(n, @"leather|belt|boot|glove")) return "couro";
        if (Regex.IsMatch(n, @"skin|face|body_?s|head")) return "pele";
        if (Regex.IsMatch(n, @"cloth|mant|cape|cloak|dress|skirt|coat|shirt|pants")) return "tecido";
        return "nulo";
    }
    // segue: texMap guarda "follow:<material>" -> grupo de ossos (FollowGroups).
    //   - CAPE (capa): interpolação linear pela altura do ponto entre os dois
    //     ossos vizinhos do grupo.
    //   - os demais: os dois ossos mais perto (distância 3D); um osso só se o
    //     segundo está a mais do dobro da distância, senão pesos pelo inverso
    //     do quadrado da distância.
    private static void Follow(Dictionary<string, string> texMap, List<int[]> faces, Dictionary<int[], string> faceLabel,
        List<float[]> P, Skeleton sk, int[][] rigJ, float[][] rigW, Action<string> log)
    {
        var fm = texMap.Where(kv => kv.Key.StartsWith("follow:") && FollowGroups.ContainsKey(kv.Value))
                       .ToDictionary(kv => kv.Key.Substring(7), kv => kv.Value);
        if (fm.Count == 0 || rigJ == null) return;
        // 1) cada PONTO de roupa pelo seu rótulo (face → associação)
        var pointGrp = new Dictionary<int, string>();   // ponto da peça -> qual "segue" pega
        foreach (var fa in faces)                      // face -> ponto de peça
            if (faceLabel.TryGetValue(fa, out var labS))
            {
                string grp = null;
                // TryGetValue sets grp to null when it fails, so grp ends non-null only if some
                // label matched, and the first match wins.
                foreach (string lab in labS.Split('\x01')) if (lab != "" && fm.TryGetValue(lab, out grp)) break;
                // A point shared by faces of different groups takes the group of the last face
                // seen.
                if (grp != null) { pointGrp[fa[0]] = grp; pointGrp[fa[2]] = grp; pointGrp[fa[4]] = grp; }
            }
        // 2) cada ponto preso aos ossos do seu grupo
        Func<string, int> I = n => Array.IndexOf(sk.Names, n);
        var grpHits = new Dictionary<string, int>();
        foreach (var kv in pointGrp)                  // ponto de peça -> osso do grupo
        {
            int pi = kv.Key;
            if (pi < 0 || pi >= rigJ.Length || pi >= P.Count) continue;
            var glist = FollowGroups[kv.Value];
            // Group bones absent from the skeleton are dropped. If none remain, the point keeps
            // its current rig.
            var idx = glist.Select(I).Where(j => j >= 0).ToList();
            if (idx.Count == 0) continue;
            float[] pt = P[pi];
            if (kv.Value == "CAPE")                   // 3) capa: anda pela ALTURA do ponto entre dois ossos vizinhos
            {
                var top = idx.OrderByDescending(j => sk.RestWorld[j][13]).ToList(); // alto→baixo
                float yp = pt[1];                                                   // altura do ponto da peça
                if (top.Count == 1 || yp >= sk.RestWorld[top[0]][13]) { rigJ[pi] = new[] { top[0] }; rigW[pi] = new[] { 1f }; }
                else if (yp <= sk.RestWorld[top[top.Count - 1]][13]) { rigJ[pi] = new[] { top[top.Count - 1] }; rigW[pi] = new[] { 1f }; }
                else
                {
                    for (int i = 0; i + 1 < top.Count; i++)  // interpolação linear entre dois ossos vizinhos
                    {
                        float ah = sk.RestWorld[top[i]][13], bh = sk.RestWorld[top[i + 1]][13];
                        if (yp > ah || yp < bh) continue;
                        // Bones at 1.2 and 0.8 with a point at 1.1 give t = 0.25, so 0.75 goes on
                        // the upper bone and 0.25 on the lower. Bones at equal height put
                        // everything on the upper one.
                        float t = ah - bh > 1e-5f ? (ah - yp) / (ah - bh) : 0f;
                        rigJ[pi] = new[] { top[i], top[i + 1] };
                        rigW[pi] = new[] { 1f - t, t };
                        break;
                    }
                }
            }
            else
            {
                var near = idx.Select(j => { var t = sk.RestWorld[j]; return new { j, d = (float)Math.Sqrt(Math.Pow(t[12] - pt[0], 2) + Math.Pow(t[13] - pt[1], 2) + Math.Pow(t[14] - pt[2], 2)) }; })
                              .OrderBy(x => x.d).Take(2).ToList();          // dois mais perto — um osso só se o segundo está muito mais longe
                // d0 = 0.1 and d1 = 0.15 give inverse-square weights 100 and 44.4, normalized to
                // 0.69 and 0.31. Once d1 > 0.2, only the first bone is kept. Distances are floored
                // at 1e-4, so a zero distance cannot divide by zero.
                if (near.Count == 1 || near[1].d > near[0].d * 2f) { rigJ[pi] = new[] { near[0].j }; rigW[pi] = new[] { 1f }; }
                else { float w0 = 1f / (float)Math.Pow(Math.Max(near[0].d, 1e-4f), 2), w1 = 1f / (float)Math.Pow(Math.Max(near[1].d, 1e-4f), 2);
                       rigJ[pi] = new[] { near[0].j, near[1].j }; rigW[pi] = new[] { w0 / (w0 + w1), w1 / (w0 + w1) }; }
            }
            grpHits[kv.Value] = grpHits.TryGetValue(kv.Value, out var c) ? c + 1 : 1;
        }
        foreach (var kv in fm) log("segue: " + kv.Key + " -> " + kv.Value);
        log("segue: pontos presos " + string.Join(", ", grpHits.Select(kv => kv.Key + " " + kv.Value)));
    }
    internal static string Slot(string name, out int side)
    {
        string nm = name;                                                  // tira o prefixo antes do último ':' ou '|'
        // For example, "mixamorig:LeftArm" keeps "LeftArm".
        int sep = Math.Max(nm.LastIndexOf(':'), nm.LastIndexOf('|'));
        if (sep >= 0) nm = nm.Substring(sep + 1);
        if (Regex.IsMatch(nm, "[\u3040-\u30ff\u4e00-\u9fff]"))              // nomes em japones (MMD/VRM)
        {
            // つま先 is kept even though it contains 先, but not its IK bone (つま先ＩＫ).
            if (Regex.IsMatch(nm.Replace("つま先", ""), "捩|ＩＫ|IK|親指|人指|中指|薬指|小指|指|先|ダミー|D$")) { side = 0; return null; }
            string c = nm;
            // Order matters: longer names come before the ones they contain (上半身2 before 上半身, 足首
            // before 足). Otherwise the short one would be replaced first.
            foreach (var kv in new[] { Tuple.Create("左", "left_"), Tuple.Create("右", "right_"), Tuple.Create("上半身2", "chest"), Tuple.Create("上半身", "spine"), Tuple.Create("下半身", "hips"),
                Tuple.Create("センター", "center"), Tuple.Create("つま先", "toe"), Tuple.Create("手首", "hand"), Tuple.Create("足首", "foot"), Tuple.Create("ひざ", "leg"),
                Tuple.Create("ひじ", "forearm"), Tuple.Create("腕", "upperarm"), Tuple.Create("足", "upleg"), Tuple.Create("脚", "upleg"), Tuple.Create("肩", "shoulder"), Tuple.Create("首", "neck"), Tuple.Create("頭", "head") })
                c = c.Replace(kv.Item1, kv.Item2);
            if (c == "center") { side = 0; return null; }                          // センター: pai de operação, não é osso de pintura
            nm = c;
        }
        string nl = nm.ToLowerInvariant();
        if (nl.StartsWith("j_sec_") || nl.StartsWith("j_adj_")) { side = 0; return null; }   // J_Sec_* / J_Adj_* (VRM acessórios): ignorados
        // For J_Bip_R_Hand, nl[6] is 'r' and Substring(8) drops "J_Bip_R_", giving "RightHand".
        // Any other letter just drops the prefix.
        if (nl.StartsWith("j_bip_") && nl.Length > 8)                      // ossos do VRM (J_Bip_R_Hand): codificam o lado junto com o osso
        {
            switch (nl[6])
            {
                case 'r': nm = "Right" + nm.Substring(8); break;
                case 'l': nm = "Left" + nm.Substring(8); break;
                default: nm = nm.Substring(8); break;
            }
        }
        string orig = nm;                                                  // nome antes de tirar separadores, pra detectar _L/_R no fim ou L_/R_ no começo
        nm = nm.ToLowerInvariant();
        foreach (var p in new[] { "mixamorig", "bip001", "bip01", "def-", "_", " ", ".", "-" }) nm = nm.Replace(p, "");
        side = 0;
        // "left" is checked first, so a name containing both counts as left.
        if (nm.Contains("left")) { side = 1; nm = nm.Replace("left", ""); }
        else if (nm.Contains("right")) { side = -1; nm = nm.Replace("right", ""); }
        else                                                               // sufixo/prefixo L/R só com separador (senão "Pivot"/"clavel" dão falso)
        {
            string ob = orig.ToLowerInvariant();
            // For "Bip01 L Thigh", nm is "lthigh" and loses its leading l, giving "thigh" on side
            // 1. Only one l or r is removed: the trailing one for a suffix, else the leading one
            // ("R_Shoulder" keeps its last r).
            if (ob.EndsWith("_l") || ob.EndsWith(".l") || ob.EndsWith(" l") || ob.StartsWith("l_") || ob.StartsWith("bip01 l") || ob.StartsWith("bip001 l")) { side = 1; if (ob.EndsWith("_l") || ob.EndsWith(".l") || ob.EndsWith(" l")) nm = nm.Substring(0, nm.Length - 1); else if (nm.StartsWith("l")) nm = nm.Substring(1); }
            else if (ob.EndsWith("_r") || ob.EndsWith(".r") || ob.EndsWith(" r") || ob.StartsWith("r_") || ob.StartsWith("bip01 r") || ob.StartsWith("bip001 r")) { side = -1; if (ob.EndsWith("_r") || ob.EndsWith(".r") || ob.EndsWith(" r")) nm = nm.Substring(0, nm.Length - 1); else if (nm.StartsWith("r")) nm = nm.Substring(1); }
        }

        if (nm.EndsWith("end") || nm.Contains("top") || nm.Contains("nub")) return null;
        if (Regex.IsMatch(nm, "thumb|index|middle|ring|pinky|finger|twist|roll")) return null;  // só conta o braço até o punho: giro/dedos ficam de fora
        // Sideless names can only become HIPS, SPINE, NECK or HEAD, and sided names never can.
        if (side == 0)
        {
            if (nm.Contains("hips") || nm.Contains("pelvis")) return "HIPS";
            if (nm.Contains("spine") || nm.Contains("chest")) return "SPINE";
            if (nm.Contains("neck")) return "NECK";
            if (nm.Contains("head")) return "HEAD";
            return null;
        }
        // Order matters: forearm and lowerarm are tested before the "arm" ending, upleg and thigh
        // before leg, and toe before foot.
        if (nm.Contains("shoulder") || nm.Contains("clavicle") || nm.Contains("collar")) return "SHOULDER";
        if (nm.Contains("forearm") || nm.Contains("lowerarm") || nm.Contains("elbow")) return "FOREARM";
        if (nm.Contains("upperarm") || nm == "arm" || nm.EndsWith("arm")) return "ARM";
        if (nm.Contains("hand") || nm.Contains("wrist")) return "HAND";
        if (nm.Contains("upleg") || nm.Contains("thigh") || nm.Contains("upperleg")) return "UPLEG";
        if (nm.Contains("toe")) return "TOEBASE";
        if (nm.Contains("foot") || nm.Contains("ankle")) return "FOOT";
        if (nm.Contains("leg") || nm.Contains("calf") || nm.Contains("shin") || nm.Contains("knee")) return "LEG";
        return null;
    }
}
