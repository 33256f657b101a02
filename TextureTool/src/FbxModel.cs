/*
 * Reads a binary FBX file into a tree of named nodes, then resolves its Objects and Connections
 * sections into a skeleton, sampled animation takes and world-space meshes with per-corner UVs,
 * per-polygon materials, texture paths and skin weights. Load checks the header and chooses 32- or
 * 64-bit node records from the version. ReadNode and ReadProp recurse through properties and
 * children, and every read is bounds-checked so it throws on overrun. Build indexes objects by id,
 * turns connections into parent and child maps plus link property names, and memoizes world
 * matrices by chaining local transforms up through parent Models. Bones are built first because
 * takes and meshes refer to them through bone indices.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Collections.Generic;

// ---- importador FBX binario -> Mesh + Skeleton + clips (cinemática direta) ----
// Parser próprio, sem dependências. FBX binário 7.x (offsets de 13 bytes)
// e 7.5+ (64 bits). Formas suportadas: arrays f/d/i/l/b (zlib ou brutos),
// strings, escalares. Mesh: PolygonVertexIndex + UV por esquina + material
// por polígono + influências de skin. Skeleton:
// hierarquia de Models LimbNode/Root; names do FBX mantidos.
// Cinemática: Lcl = T · Rpre · R(rot) · R_post^T · S(scale).
// Clips: Lcl Rotation/Translation.
public class FbxModel
{
  public List<Bone> Bones = new List<Bone>();
  public List<Mesh> Meshes = new List<Mesh>();
  public List<Take> Takes = new List<Take>();
  public int Version;
  /// <summary>
  /// Parent is an index into Bones, or -1 when no bone parent exists. Outer is set only for such
  /// parentless bones: it is the world matrix of a non-bone parent Model, or identity when there is
  /// none.
  /// </summary>
  public class Bone { public long Id; public string Name; public double[] World, Local, Outer; public int Parent = -1; }
  /// <summary>
  /// Frames is the count of 30 fps samples. Local holds one local matrix per bone per frame, and
  /// root bones already have Outer folded in.
  /// </summary>
  public class Take { public string Name; public int Frames; public double[][][] Local; } // [frame][bone]
  /// <summary>
  /// Pos holds flat xyz triples already transformed to world space. Polys holds control-point
  /// indices per polygon, and PolyUv holds two doubles per corner in the same order. MatTex has one
  /// entry per Material and may contain nulls. Weights maps bone index to summed weight per control
  /// point, and stays null when no skin data or bone parent exists.
  /// </summary>
  public class Mesh { public string Name; public double[] World; public double[] Pos; public List<int[]> Polys = new List<int[]>(); public List<double[]> PolyUv = new List<double[]>(); public List<int> PolyMat = new List<int>(); public List<string> MatTex = new List<string>(); public List<List<string>> MatTexAll = new List<List<string>>(); public List<Dictionary<int,double>> Weights; }

  public static FbxModel Load(string path)
  {
    byte[] d = File.ReadAllBytes(path);
    // The 27-byte header holds the magic text, then the version as uint32 at offset 23; shorter
    // files are rejected.
    if (d.Length < 27 || Encoding.ASCII.GetString(d, 0, 18) != "Kaydara FBX Binary")
      throw new Exception("FBX binario esperado (exporte como binario)");
    FbxModel m = new FbxModel();
    m.Version = (int)BitConverter.ToUInt32(d, 23);
    // Versions from 7500 up use 64-bit record offsets and counts; older ones use 32-bit fields.
    bool wide = m.Version >= 7500;
    FbxNode root = new FbxNode { Name = "" };
    int pos = 27;
    // Top-level records are read until one with a zero end offset, which ends the list.
    while (true) { var n = ReadNode(d, ref pos, wide); if (n == null) break; root.Kids.Add(n); }
    // The model's directory is passed on so relative texture names can be resolved against it.
    m.Build(root, Path.GetDirectoryName(Path.GetFullPath(path)));
    return m;
  }

  static FbxNode ReadNode(byte[] d, ref int pos, bool wide)
  {
    long endOff;
    long numProps;
    // The check covers the fixed header plus the one-byte name length: 24+1 bytes wide, or 12+1
    // narrow.
    Need(d, pos, wide ? 25 : 13);
    if (wide) { endOff = BitConverter.ToInt64(d, pos); numProps = BitConverter.ToInt64(d, pos + 8); /*propsLen*/ BitConverter.ToInt64(d, pos + 16); pos += 24; }
    else { endOff = BitConverter.ToUInt32(d, pos); numProps = BitConverter.ToUInt32(d, pos + 4); /*propsLen*/ BitConverter.ToUInt32(d, pos + 8); pos += 12; }
    int nameLen = d[pos++];
    // A zero end offset is a null record that ends a child list; pos has already moved past its
    // header.
    if (endOff == 0) return null;
    Need(d, pos, nameLen);
    // The end offset is an absolute file position, so it must lie past the name and inside the
    // data.
    if (endOff < pos + nameLen || endOff > d.Length) throw new Exception("FBX truncado ou corrompido");
    FbxNode n = new FbxNode { Name = Encoding.ASCII.GetString(d, pos, nameLen) };
    pos += nameLen;
    for (long i = 0; i < numProps; i++) n.P.Add(ReadProp(d, ref pos));
    // Child records fill the space up to the end offset, and a null child stops the loop early.
    while (pos < endOff) { var k = ReadNode(d, ref pos, wide); if (k == null) break; n.Kids.Add(k); }
    // Jumping to the end offset skips the terminating null record and any bytes that were not
    // read.
    pos = (int)endOff;
    return n;
  }

  static byte[] Slice(byte[] d, int at, int len) { Need(d, at, len); byte[] r = new byte[len]; Buffer.BlockCopy(d, at, r, 0, len); return r; }
  static void Need(byte[] d, long at, long len)
  {
    // Arguments are longs so that positions plus 32-bit lengths cannot overflow before the
    // comparison.
    if (at < 0 || len < 0 || at + len > d.Length) throw new Exception("FBX truncado ou corrompido");
  }
  /// <summary>
  /// One type byte precedes each payload. Integer scalars are widened to long and float scalars to
  /// double, so callers test with is long or use Convert.
  /// </summary>
  static object ReadProp(byte[] d, ref int pos)
  {
    Need(d, pos, 1);
    char t = (char)d[pos++];
    switch (t)
    {
      case 'C': Need(d, pos, 1); return (long)d[pos++];
      case 'Y': Need(d, pos, 2); pos += 2; return (long)BitConverter.ToInt16(d, pos - 2);
      case 'I': Need(d, pos, 4); pos += 4; return (long)BitConverter.ToInt32(d, pos - 4);
      case 'F': Need(d, pos, 4); pos += 4; return (double)BitConverter.ToSingle(d, pos - 4);
      case 'D': Need(d, pos, 8); pos += 8; return BitConverter.ToDouble(d, pos - 8);
      case 'L': Need(d, pos, 8); pos += 8; return BitConverter.ToInt64(d, pos - 8);
      case 'R': case 'S':
        {
          Need(d, pos, 4);
          // Strings and raw blobs carry a uint32 length. 'S' is decoded as UTF-8, and 'R' comes
          // back as a copied byte array.
          long len0 = BitConverter.ToUInt32(d, pos); pos += 4;
          Need(d, pos, len0);
          int len = (int)len0;
          object r = t == 'S' ? (object)Encoding.UTF8.GetString(d, pos, len) : Slice(d, pos, len);
          pos += len;
          return r;
        }
      default:
        {
          Need(d, pos, 12);
          // The array header is element count, encoding flag and stored byte length, 12 bytes in
          // all.
          long count0 = BitConverter.ToUInt32(d, pos);
          int encoding = (int)BitConverter.ToUInt32(d, pos + 4);
          long compLen0 = BitConverter.ToUInt32(d, pos + 8); pos += 12;
          Need(d, pos, compLen0);
          int compLen = (int)compLen0;
          int size = t == 'f' || t == 'i' ? 4 : t == 'd' || t == 'l' ? 8 : t == 'b' ? 1 : 0;
          if (size == 0) throw new Exception("FBX: propriedade desconhecida " + t);
          // The expected decoded size is count times element size; for example, 1000 'd' elements
          // need 8000 bytes.
          long want = count0 * size;
          if (want > int.MaxValue) throw new Exception("FBX truncado ou corrompido");
          int count = (int)count0;
          byte[] raw;
          if (encoding == 1)
          {
            if (compLen < 2) throw new Exception("FBX truncado ou corrompido");
            // Encoding 1 is zlib, so its 2-byte header is skipped and the rest is fed to the raw
            // deflate decoder.
            using (var ms = new MemoryStream(d, pos + 2, compLen - 2)) // pula zlib header
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
              byte[] buf = new byte[81920];
              int rd;
              while (outMs.Length < want && (rd = ds.Read(buf, 0, (int)Math.Min(buf.Length, want - outMs.Length))) > 0) outMs.Write(buf, 0, rd);
              raw = outMs.ToArray();
            }
          }
          else raw = Slice(d, pos, compLen);
          if (raw.Length < want) throw new Exception("FBX truncado ou corrompido");
          // The position advances by the stored length whatever the decoded size, keeping the next
          // property aligned.
          pos += compLen;
          switch (t)
          {
            // Float arrays are widened to double[], so callers treat 'f' and 'd' data alike; 'b'
            // stays as raw bytes.
            case 'f': return Enumerable.Range(0, count).Select(i => (double)BitConverter.ToSingle(raw, i * 4)).ToArray();
            case 'd': return Enumerable.Range(0, count).Select(i => BitConverter.ToDouble(raw, i * 8)).ToArray();
            case 'l': return Enumerable.Range(0, count).Select(i => BitConverter.ToInt64(raw, i * 8)).ToArray();
            case 'i': return Enumerable.Range(0, count).Select(i => BitConverter.ToInt32(raw, i * 4)).ToArray();
            case 'b': return raw;
            default: throw new Exception("FBX: propriedade desconhecida " + t);
          }
        }
    }
  }

  // ---- matemática 4x4 row-major para pontos colunares (v' = M·v)
  public static double[] Mul(double[] a, double[] b)
  {
    // Computes r[i][j] as the sum over k of a[i][k]·b[k][j]; applied to column vectors, b acts
    // first, then a.
    double[] r = new double[16];
    for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i * 4 + k] * b[k * 4 + j]; r[i * 4 + j] = s; }
    return r;
  }
  public static double[] Ident() { return new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; }
  /// <summary>
  /// The translation goes in the last column (indices 3, 7, 11), matching the column-vector
  /// convention.
  /// </summary>
  static double[] Tr(double[] t) { double[] m = Ident(); m[3] = t[0]; m[7] = t[1]; m[11] = t[2]; return m; }
  static double[] Sc(double[] s) { double[] m = Ident(); m[0] = s[0]; m[5] = s[1]; m[10] = s[2]; return m; }
  static double[] Rot(double[] e)
  {
    // Euler angles arrive in degrees. Composing Rz·Ry·Rx applies X first to a point.
    double x = e[0] * Math.PI / 180, y = e[1] * Math.PI / 180, z = e[2] * Math.PI / 180;
    double[] Rx = new double[] { 1, 0, 0, 0, 0, Math.Cos(x), -Math.Sin(x), 0, 0, Math.Sin(x), Math.Cos(x), 0, 0, 0, 0, 1 };
    double[] Ry = new double[] { Math.Cos(y), 0, Math.Sin(y), 0, 0, 1, 0, 0, -Math.Sin(y), 0, Math.Cos(y), 0, 0, 0, 0, 1 };
    double[] Rz = new double[] { Math.Cos(z), -Math.Sin(z), 0, 0, Math.Sin(z), Math.Cos(z), 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    return Mul(Rz, Mul(Ry, Rx)); // ordem de rotação XYZ do FBX
  }
  public static double[] Apply(double[] m, double x, double y, double z)
  {
    // Affine transform only: the bottom row is ignored and no divide by w is done.
    return new double[] { m[0] * x + m[1] * y + m[2] * z + m[3], m[4] * x + m[5] * y + m[6] * z + m[7], m[8] * x + m[9] * y + m[10] * z + m[11] };
  }

  static double[] Prop3(FbxNode obj, string name, double[] def)
  {
    // Property rows carry the name in P[0] and x, y, z in P[4..6]. The first matching row wins,
    // and def is returned when there is none.
    var p70 = obj["Properties70"];
    if (p70 == null) return def;
    foreach (var p in p70.All("P"))
      if (p.P.Count >= 7 && (string)p.P[0] == name)
        return new double[] { Convert.ToDouble(p.P[4]), Convert.ToDouble(p.P[5]), Convert.ToDouble(p.P[6]) };
    return def;
  }
  // Propriedade-texto (ex.: "FileName") do Properties70 de cada objeto.
  // Usada quando o Texture guarda o caminho na propriedade.
  static string Prop(FbxNode obj, string name)
  {
    var p70 = obj["Properties70"];
    if (p70 == null) return null;
    foreach (var p in p70.All("P"))
      if (p.P.Count >= 5 && (string)p.P[0] == name)
        return p.P[4] as string;
    return null;
  }
  // nome pode vir como "Cubo\x00\x01Model": só a primeira parte vale
  static string NameOf(FbxNode o) { string s = (o.P.Count > 1 ? o.P[1] as string : "") ?? ""; int i = s.IndexOf('\0'); return i < 0 ? s : s.Substring(0, i); }
  /// <summary>
  /// The class is the third property, such as LimbNode, Mesh or Skin; an empty string is returned
  /// when it is missing.
  /// </summary>
  static string ClassOf(FbxNode o) { return o.P.Count > 2 ? (o.P[2] as string ?? "") : ""; }

  /// <summary>
  /// This is the bind-pose local matrix built from stored properties only.
  /// </summary>
  static double[] LocalOf(FbxNode o) { return LocalWith(o, null, null); }
  static double[] LocalWith(FbxNode o, double[] tAt, double[] rAt)
  {
    // A null tAt or rAt falls back to the stored Lcl value. Scaling and pre/post rotation always
    // come from the properties, and rotation pivots and offsets are not applied.
    double[] t = tAt ?? Prop3(o, "Lcl Translation", new double[] { 0, 0, 0 });
    double[] r = rAt ?? Prop3(o, "Lcl Rotation", new double[] { 0, 0, 0 });
    double[] s = Prop3(o, "Lcl Scaling", new double[] { 1, 1, 1 });
    double[] pre = Prop3(o, "PreRotation", new double[] { 0, 0, 0 });
    double[] post = Prop3(o, "PostRotation", new double[] { 0, 0, 0 });
    double[] Rp = Rot(post), RpiT = new double[16];
    // Transposing the 3x3 rotation gives its inverse, while the translation part stays zero.
    for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) RpiT[i * 4 + j] = Rp[j * 4 + i];
    RpiT[15] = 1;
    // Lcl = T · Rpre·R(rot) · Rp^T · S
    return Mul(Tr(t), Mul(Rot(pre), Mul(Rot(r), Mul(RpiT, Sc(s)))));
  }

  void Build(FbxNode root, string dir)
  {
    FbxNode objs = root["Objects"];
    if (objs == null) throw new Exception("FBX sem Objects");
    Dictionary<long, FbxNode> map = new Dictionary<long, FbxNode>();
    // Objects are keyed by their first property when it is a long id; a later duplicate id
    // overwrites the earlier one.
    foreach (var o in objs.Kids) if (o.P.Count > 0 && o.P[0] is long) map[(long)o.P[0]] = o;

    // ---- conexões: pais por filho, filhos por pai; link -> prop (animação) ----
    Dictionary<long, List<long>> parentOf = new Dictionary<long, List<long>>();
    Dictionary<Tuple<long, long>, string> linkProp = new Dictionary<Tuple<long, long>, string>();
    var childrenOf = new Dictionary<long, List<long>>();
    FbxNode conns = root["Connections"];
    if (conns != null) foreach (var c in conns.All("C"))
    {
      if (c.P.Count < 3) continue;
      // Each C entry carries the child id in P[1] and the parent id in P[2]; a fourth string names
      // the linked property.
      long child = Convert.ToInt64(c.P[1]), parent = Convert.ToInt64(c.P[2]);
      if (!parentOf.ContainsKey(child)) parentOf[child] = new List<long>();
      parentOf[child].Add(parent);
      if (c.P.Count >= 4 && c.P[3] is string) linkProp[Tuple.Create(child, parent)] = (string)c.P[3];
      if (!childrenOf.ContainsKey(parent)) childrenOf[parent] = new List<long>();
      childrenOf[parent].Add(child);
    }
    // Ids that are not in map, such as the scene root, are dropped from both directions.
    Func<long, IEnumerable<FbxNode>> kids = id => childrenOf.ContainsKey(id) ? childrenOf[id].Where(map.ContainsKey).Select(k => map[k]) : Enumerable.Empty<FbxNode>();
    Func<long, IEnumerable<FbxNode>> parents = id => parentOf.ContainsKey(id) ? parentOf[id].Where(map.ContainsKey).Select(k => map[k]) : Enumerable.Empty<FbxNode>();
    // matriz absoluta de um Model = cadeia local acima (memo evita refazer)
    Dictionary<long, double[]> world = new Dictionary<long, double[]>();
    Func<long, double[]> W = null;
    W = id =>
    {
      double[] hit;
      if (world.TryGetValue(id, out hit)) return hit;
      FbxNode o = map[id];
      // Only the first parent Model is followed, so the chain climbs a single line of ancestors.
      FbxNode parentModel = parents(id).FirstOrDefault(p => p.Name == "Model");
      double[] m = LocalOf(o);
      if (parentModel != null) m = Mul(W((long)parentModel.P[0]), m);
      world[id] = m;
      return m;
    };

    // ---- esqueleto: LimbNode/Root + Null-paterno-de-LimbNode, ordem FBX ----
    var models = map.Values.Where(o => o.Name == "Model").ToList();
    // Bone indices follow the enumeration order of map, and everything built later stores these
    // indices.
    Dictionary<long, int> boneIx = new Dictionary<long, int>();
    foreach (var o in models)
    {
      string cls = ClassOf(o);
      // A Null counts as a bone only when it has a LimbNode Model child, so a Null root above the
      // skeleton is kept.
      bool isBone = cls == "LimbNode" || cls == "Root" ||
        (cls == "Null" && kids((long)o.P[0]).Any(k => k.Name == "Model" && ClassOf(k) == "LimbNode"));
      if (!isBone) continue;
      boneIx[(long)o.P[0]] = Bones.Count;
      Bones.Add(new Bone { Id = (long)o.P[0], Name = NameOf(o), World = W((long)o.P[0]), Local = LocalOf(o) });
    }
    // Parent links are set in a second pass because a parent bone may appear later in the list.
    foreach (var b in Bones)
    {
      var parentModel = parents(b.Id).FirstOrDefault(p => p.Name == "Model" && boneIx.ContainsKey((long)p.P[0]));
      if (parentModel != null) b.Parent = boneIx[(long)parentModel.P[0]];
      else { var ext = parents(b.Id).FirstOrDefault(p => p.Name == "Model"); b.Outer = ext != null ? W((long)ext.P[0]) : Ident(); }
    }

    // ---- animações (AnimationStack por take) ----
    foreach (var st in map.Values.Where(o => o.Name == "AnimationStack"))
    {
      // Each bone gets six curve slots: 0–2 for rotation X, Y, Z and 3–5 for translation X, Y, Z.
      var cvs = new Dictionary<int, Tuple<long[], double[]>[]>(); // bone -> [0..2 rot, 3..5 trl]
      long gmin = long.MaxValue, gmax = long.MinValue;
      foreach (var lay in kids((long)st.P[0]).Where(k => k.Name == "AnimationLayer"))
        foreach (var an in kids((long)lay.P[0]).Where(k => k.Name == "AnimationCurveNode"))
        {
          long an_id = (long)an.P[0];
          int bone = -1, kind = -1; // 0=rot,3=trl
          // A curve node applies to a bone through a link named Lcl Rotation or Lcl Translation;
          // if several links match, the last one wins.
          foreach (long par in parentOf.ContainsKey(an_id) ? parentOf[an_id] : new List<long>())
          {
            if (!boneIx.ContainsKey(par)) continue;
            string prop;
            if (!linkProp.TryGetValue(Tuple.Create(an_id, par), out prop)) continue;
            if (prop == "Lcl Rotation") { bone = boneIx[par]; kind = 0; }
            else if (prop == "Lcl Translation") { bone = boneIx[par]; kind = 3; }
          }
          if (bone < 0) continue;
          if (!cvs.ContainsKey(bone)) cvs[bone] = new Tuple<long[], double[]>[6];
          foreach (var cv in kids(an_id).Where(k => k.Name == "AnimationCurve"))
          {
            string clink;
            if (!linkProp.TryGetValue(Tuple.Create((long)cv.P[0], an_id), out clink) || clink.Length < 3) continue;
            // The axis is taken from the last character of the link name, for example "d|Y" gives
            // 1.
            int axi = clink.EndsWith("X") ? 0 : clink.EndsWith("Y") ? 1 : clink.EndsWith("Z") ? 2 : -1;
            long[] t = cv["KeyTime"] != null ? cv["KeyTime"].P[0] as long[] : null;
            double[] v = cv["KeyValueFloat"] != null ? cv["KeyValueFloat"].P[0] as double[] : null;
            // Curves with no times, or with fewer values than times, are ignored.
            if (axi < 0 || t == null || v == null || t.Length == 0 || v.Length < t.Length) continue;
            cvs[bone][kind + axi] = Tuple.Create(t, v);
            gmin = Math.Min(gmin, t[0]); gmax = Math.Max(gmax, t[t.Length - 1]);
          }
        }
      // A stack with no usable curves produces no take.
      if (cvs.Count == 0 || gmax < gmin) continue;
      const double ktPerSec = 46186158000.0; // tempos FBX por segundo (amostragem @30fps)
      // A span of one second gives 30+1 = 31 frames, and a zero span still gives one frame.
      int fr = Math.Max(1, (int)Math.Round((gmax - gmin) / ktPerSec * 30.0) + 1);
      var tk = new Take { Name = NameOf(st), Frames = fr, Local = new double[fr][][] };
      // Linear interpolation that clamps before the first key and after the last. For times 0 and
      // 10 with values 0 and 90, t=5 gives 45. The Max guards against duplicate times.
      Func<Tuple<long[], double[]>, long, double> smp = (c, t) =>
      {
        long[] tt = c.Item1; double[] vv = c.Item2;
        if (t <= tt[0]) return vv[0];
        for (int i = 1; i < tt.Length; i++)
          if (t <= tt[i]) return vv[i - 1] + (vv[i] - vv[i - 1]) * (t - tt[i - 1]) / Math.Max(1.0, tt[i] - tt[i - 1]);
        return vv[tt.Length - 1];
      };
      for (int f = 0; f < fr; f++)
      {
        long tick = gmin + (long)Math.Round(f * ktPerSec / 30.0);
        tk.Local[f] = new double[Bones.Count][];
        for (int b = 0; b < Bones.Count; b++)
        {
          FbxNode obj = map[Bones[b].Id];
          double[] r = null, tr = null;
          Tuple<long[], double[]>[] cs;
          // Bones without curves keep r and tr null, so LocalWith uses their stored pose.
          if (cvs.TryGetValue(b, out cs))
          {
            double[] r0 = Prop3(obj, "Lcl Rotation", new double[] { 0, 0, 0 });
            double[] t0 = Prop3(obj, "Lcl Translation", new double[] { 0, 0, 0 });
            r = new double[3]; tr = new double[3];
            // An axis with no curve keeps its stored Lcl value.
            for (int a = 0; a < 3; a++) { r[a] = cs[a] != null ? smp(cs[a], tick) : r0[a]; tr[a] = cs[3 + a] != null ? smp(cs[3 + a], tick) : t0[a]; }
          }
          double[] lc = LocalWith(obj, tr, r);
          tk.Local[f][b] = Bones[b].Parent < 0 ? Mul(Bones[b].Outer, lc) : lc;
        }
      }
      Takes.Add(tk);
    }

    // ---- geometria: Geometry(Mesh) anexado ao Model -> Model(Mesh) -> Skeleton ----
    foreach (var gMesh in map.Values.Where(o => o.Name == "Geometry" && ClassOf(o) == "Mesh"))
    {
      long gid = (long)gMesh.P[0];
      // The first parent Model supplies the mesh transform; without one, identity is used.
      FbxNode mdl = parents(gid).FirstOrDefault(p => p.Name == "Model");
      Mesh me = new Mesh { Name = NameOf(gMesh) };
      me.World = mdl != null ? W((long)mdl.P[0]) : Ident();
      if (mdl != null)
      {
        double[] gt = Prop3(mdl, "GeometricTranslation", new double[] { 0, 0, 0 });
        double[] gr = Prop3(mdl, "GeometricRotation", new double[] { 0, 0, 0 });
        double[] gs = Prop3(mdl, "GeometricScaling", new double[] { 1, 1, 1 });
        // The geometric transform applies to this mesh alone and sits after the model's world
        // matrix, so children do not inherit it.
        me.World = Mul(me.World, Mul(Tr(gt), Mul(Rot(gr), Sc(gs))));
      }
      double[] v = gMesh["Vertices"].P[0] as double[];
      me.Pos = new double[v.Length];
      for (int i = 0; i + 2 < v.Length; i += 3)
      {
        // Positions are baked into world space here; later consumers get no separate model matrix
        // applied.
        double[] wp = Apply(me.World, v[i], v[i + 1], v[i + 2]);
        me.Pos[i] = wp[0]; me.Pos[i + 1] = wp[1]; me.Pos[i + 2] = wp[2];
      }
      // polígonos: índice negativo (~ix) fecha cada polígono
      int[] idx = gMesh["PolygonVertexIndex"].P[0] as int[];
      List<int> cv = new List<int>(), tv = new List<int>();
      List<int[]> polVtx = new List<int[]>();
      for (int i = 0; i < idx.Length; i++)
      {
        // The last corner of each polygon is stored as ~index, so -4 stands for 3.
        int ix = idx[i]; bool end = ix < 0; if (end) ix = ~ix;
        // tv records the position of each corner in the whole index stream, which ByPolygonVertex
        // UVs are indexed by. Indices after the last terminator are dropped.
        cv.Add(ix); tv.Add(i); // índice compacto = ponto de controle
        if (end) { me.Polys.Add(cv.ToArray()); polVtx.Add(tv.ToArray()); cv.Clear(); tv.Clear(); }
      }
      FbxNode uvEl = gMesh["LayerElementUV"];
      double[] uv = uvEl != null && uvEl["UV"] != null ? uvEl["UV"].P[0] as double[] : null;
      int[] uvIx = uvEl != null && uvEl["UVIndex"] != null ? uvEl["UVIndex"].P[0] as int[] : null;
      string uvMap = uvEl != null && uvEl["MappingInformationType"] != null ? (string)uvEl["MappingInformationType"].P[0] : "";
      for (int p = 0; p < me.Polys.Count; p++)
      {
        int[] pv = me.Polys[p], pt = polVtx[p];
        double[] puv = new double[pv.Length * 2];
        for (int i = 0; i < pv.Length; i++)
        {
          if (uv != null)
          {
            // Per-control-point mappings index by vertex; any other mapping indexes by corner.
            // UVIndex then remaps, an out-of-range entry becomes 0, and an unresolved corner stays
            // at (0,0).
            int ti = uvMap == "ByControlPoint" || uvMap == "ByVertice" || uvMap == "ByVertex" ? pv[i] : pt[i];
            if (uvIx != null) ti = ti < uvIx.Length ? uvIx[ti] : 0;
            if (ti >= 0 && ti * 2 + 1 < uv.Length) { puv[i * 2] = uv[ti * 2]; puv[i * 2 + 1] = uv[ti * 2 + 1]; }
          }
        }
        me.PolyUv.Add(puv);
      }
      FbxNode matEl = gMesh["LayerElementMaterial"];
      int[] mats = matEl != null && matEl["Materials"] != null ? matEl["Materials"].P[0] as int[] : null;
      string matMap = matEl != null && matEl["MappingInformationType"] != null ? (string)matEl["MappingInformationType"].P[0] : "AllSame";
      for (int p = 0; p < me.Polys.Count; p++)
        me.PolyMat.Add(mats == null || mats.Length == 0 ? 0 : matMap == "AllSame" ? mats[0] : mats[Math.Min(p, mats.Length - 1)]);
      // textura por material (arquivo absoluto/relativo resolvido na pasta)
      if (mdl != null)
        foreach (var mat in kids((long)mdl.P[0]).Where(k => k.Name == "Material"))
        {
          long mid = (long)mat.P[0];
          Func<FbxNode, string> propOf = tx =>
          {
            string lk;
            return linkProp.TryGetValue(Tuple.Create((long)tx.P[0], mid), out lk) ? lk : "";
          };
          var txs = kids(mid).Where(k => k.Name == "Texture").ToList();
          // o diffuse (e o primeiro) é a textura de cor; bump/spec por último
          txs = txs.OrderBy(tx =>
          {
            var lk = propOf(tx);
            return lk.IndexOf("Diffuse", StringComparison.OrdinalIgnoreCase) >= 0 ? 0
              : System.Text.RegularExpressions.Regex.IsMatch(lk, "normal|bump|spec|shin|emiss|transp|reflect|height|rough|metal", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? 2 : 1;
          }).ToList();
          var txList = new List<string>();
          // MatTexAll keeps every named texture, with relative names joined to the directory and
          // no existence check.
          foreach (var tx in txs)
          {
            string fn = tx["RelativeFilename"] != null ? tx["RelativeFilename"].P[0] as string : null;
            if (fn == null && tx["FileName"] != null) fn = tx["FileName"].P[0] as string;
            if (fn == null) fn = Prop(tx, "FileName") ?? Prop(tx, "RelativeFilename");
            if (fn != null) txList.Add(Path.IsPathRooted(fn) ? fn : Path.Combine(dir, fn));
          }
          me.MatTexAll.Add(txList);
          string full = null;
          // MatTex takes the first texture that has any name. RelativeFilename is preferred when
          // it exists under dir; otherwise the bare file name in dir is used, even if that is
          // missing. The entry is null when no texture is named.
          foreach (var tx in txs)
          {
            string fn = null;
            if (tx["RelativeFilename"] != null) fn = tx["RelativeFilename"].P[0] as string;
            if (fn == null || !File.Exists(Path.Combine(dir, fn))) { if (tx["FileName"] != null) fn = tx["FileName"].P[0] as string; }
            if (fn == null) fn = Prop(tx, "FileName") ?? Prop(tx, "RelativeFilename");
            if (fn != null)
            {
              string cand = Path.IsPathRooted(fn) ? fn : Path.Combine(dir, fn);
              if (!File.Exists(cand))
              {
                cand = Path.Combine(dir, Path.GetFileName(fn));
              }
              full = cand; break;
            }
          }
          me.MatTex.Add(full);
        }
      // skin: pesos por ponto de controle, somados por osso
      int nV = me.Pos.Length / 3;
      foreach (var skin in kids(gid).Where(k => k.Name == "Deformer" && ClassOf(k) == "Skin"))
        foreach (var cluster in kids((long)skin.P[0]).Where(k => k.Name == "Deformer" && ClassOf(k) == "Cluster"))
        {
          // A cluster's bone is its first child Model that is a bone; clusters without one, or
          // without indexes or weights, are skipped.
          var lim = kids((long)cluster.P[0]).FirstOrDefault(k => k.Name == "Model" && boneIx.ContainsKey((long)k.P[0]));
          if (lim == null || cluster["Indexes"] == null || cluster["Weights"] == null) continue;
          int bi = boneIx[(long)lim.P[0]];
          int[] ind = cluster["Indexes"].P[0] as int[];
          double[] wt = cluster["Weights"].P[0] as double[];
          // The list is created on the first usable cluster, so Weights stays null when no skin
          // applies.
          if (me.Weights == null)
          {
            me.Weights = new List<Dictionary<int, double>>();
            for (int i = 0; i < nV; i++) me.Weights.Add(new Dictionary<int, double>());
          }
          for (int i = 0; i < ind.Length && i < wt.Length; i++)
          {
            // Out-of-range indices and non-positive weights are skipped. Weights from several
            // clusters for the same bone add up and are not normalized.
            if (ind[i] < 0 || ind[i] >= nV || wt[i] <= 0) continue;
            double acc;
            me.Weights[ind[i]].TryGetValue(bi, out acc);
            me.Weights[ind[i]][bi] = acc + wt[i];
          }
        }
      // For rigid attachment, a mesh Model parented to a bone gives every control point weight 1
      // on that bone.
      if (me.Weights == null && mdl != null)
      {
        FbxNode lim = parents((long)mdl.P[0]).FirstOrDefault(p => p.Name == "Model" && boneIx.ContainsKey((long)p.P[0]));
        if (lim != null)
        {
          int bi = boneIx[(long)lim.P[0]];
          me.Weights = new List<Dictionary<int, double>>();
          for (int i = 0; i < nV; i++) me.Weights.Add(new Dictionary<int, double> { { bi, 1.0 } });
        }
      }
      Meshes.Add(me);
    }
  }
}
