/*
 * Parses two binary formats into arrays. The first is a joint hierarchy with bind, rest and
 * inverse-rest matrices. The second is a motion holding keyed rotation and translation tracks per
 * joint. Skeleton.Read checks a three-letter tag and the header table offsets, reads each joint's
 * record from separate tables, then derives a parent-first order with OrderOf. Motion.Read takes
 * the frame count, joint count and name, then fills Rot and Pos through Tracks from two offset
 * tables. Both readers return null when the tag is wrong or the buffer is below their minimum
 * length.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

// Skeleton (.cjf) and motion (CMF) files as found in nier automata.
public class Skeleton
{
    public String[] Names;        // per joint node name
    public Int32[] Parent;        // per joint parent index (-1 = root)
    public Single[][] Local;      // 12 floats (3x4), bind pose local transform
    public Single[][] RestWorld;  // 16 floats (4x4), world, rest bake
    public Single[][] InvRest;    // 16 floats (4x4), inverse of the above
    public Int32[] Order;         // joint indices with every parent before child

    public static Skeleton Read(Byte[] c)
    {
        if (c == null || c.Length < 68 || c[0] != 'C' || c[1] != 'J' || c[2] != 'F') return null;
        Int32 joints = (Int32)Be.U32(c, 36), names = (Int32)Be.U32(c, 44), parents = (Int32)Be.U32(c, 52);
        Int32 rest = (Int32)Be.U32(c, 56), inv = (Int32)Be.U32(c, 60), bind = (Int32)Be.U32(c, 64);
        // Caps joints at 1024 and checks that the matrix tables fit. For example, 10 joints need
        // 480 bytes from bind and 640 each from rest and inv.
        if (joints <= 0 || joints > 1024 || bind + 48 * joints > c.Length || inv + 64 * joints > c.Length || rest + 64 * joints > c.Length) return null;
        Skeleton s = new Skeleton
        {
            Names = new String[joints],
            Parent = new Int32[joints],
            Local = new Single[joints][],
            RestWorld = new Single[joints][],
            InvRest = new Single[joints][],
        };
        for (Int32 i = 0; i < joints; i++)
        {
            // Each name record is 36 bytes, and the text starts 4 bytes in. It ends at the first
            // zero byte or after 32 characters.
            Int32 at = names + 36 * i + 4, end = at;
            while (end < at + 32 && end < c.Length && c[end] != 0) end++;
            s.Names[i] = Encoding.ASCII.GetString(c, at, end - at);
            // The Int16 cast sign-extends, so a stored 0xFFFF becomes -1, the root marker.
            s.Parent[i] = (Int16)Be.U16(c, parents + 2 * i);
            s.Local[i] = Floats(c, bind + 48 * i, 12);
            s.RestWorld[i] = Floats(c, rest + 64 * i, 16);
            s.InvRest[i] = Floats(c, inv + 64 * i, 16);
        }
        s.Order = OrderOf(s.Parent);
        return s;
    }

    internal static Int32[] OrderOf(Int32[] parent)
    {
        Int32 joints = parent.Length;
        // The names and parents may not be in order; build a parent-first
        // order from whatever hierarchies are found.
        List<Int32> order = new List<Int32>();
        Boolean[] done = new Boolean[joints];
        // Each pass adds every unplaced joint whose parent is already placed or out of range,
        // including -1.
        while (order.Count < joints)
        {
            Boolean any = false;
            for (Int32 i = 0; i < joints; i++)
            {
                if (done[i]) continue;
                Int32 p = parent[i];
                if (p >= 0 && p < joints && !done[p]) continue;
                done[i] = true; order.Add(i); any = true;
            }
            // A pass that adds nothing means the rest form a cycle or hang off one. Those joints
            // are left out, so Order can be shorter than the joint count.
            if (!any) break;
        }
        return order.ToArray();
    }

    internal static Single[] Floats(Byte[] d, Int32 at, Int32 count)
    {
        Single[] f = new Single[count];
        // GetBytes and ToSingle share the machine's byte order, so the 32-bit value's bits become
        // the float unchanged.
        for (Int32 i = 0; i < count; i++) f[i] = BitConverter.ToSingle(BitConverter.GetBytes(Be.U32(d, at + 4 * i)), 0);
        return f;
    }
}

// CMF motion driving a .cjf. Rotation tracks are quaternions quantized to
// 16 bits (/32767), translation tracks floats.
public class Motion
{
    public String Name;
    public Int32 Frames;
    public class Track { public Int32[] Keys; public Single[][] Vals; }
    public Dictionary<Int32, Track> Rot = new Dictionary<Int32, Track>();  // 4 per key
    public Dictionary<Int32, Track> Pos = new Dictionary<Int32, Track>();  // 3 per key

    public static Motion Read(Byte[] d)
    {
        if (d == null || d.Length < 160 || d[0] != 'C' || d[1] != 'M' || d[2] != 'F') return null;
        Motion m = new Motion { Frames = Be.U16(d, 4) };
        Int32 joints = Be.U16(d, 6);
        Int32 nameEnd = 12;
        while (nameEnd < 48 && d[nameEnd] != 0) nameEnd++;
        m.Name = Encoding.ASCII.GetString(d, 12, nameEnd - 12);
        Tracks(d, (Int32)Be.U32(d, 148), joints, 4, m.Rot);
        Tracks(d, (Int32)Be.U32(d, 152), joints, 3, m.Pos);
        return m;
    }

    private static void Tracks(Byte[] d, Int32 table, Int32 joints, Int32 width, Dictionary<Int32, Track> into)
    {
        if (table <= 0 || table + 4 * joints > d.Length) return;
        for (Int32 j = 0; j < joints; j++)
        {
            // Offsets are relative to the table start. A zero offset means the joint has no track
            // and gets no dictionary entry.
            Int32 rel = (Int32)Be.U32(d, table + 4 * j);
            if (rel == 0) continue;
            Int32 at = table + rel;
            if (at + 2 > d.Length) continue;
            Int32 n = Be.U16(d, at);
            // After the 2-byte count come n 16-bit frame numbers, and values start at the next
            // multiple of 4. For at=100 and n=3: 100+2+6+3=111, and masking gives 108.
            Int32 data = (at + 2 + 2 * n + 3) & ~3;  // 4-aligned
            // Rotations take 2 bytes per component (8 per key), and translations take 4 (12 per
            // key).
            if (n == 0 || data + n * width * (width == 4 ? 2 : 4) > d.Length) continue;
            Track t = new Track { Keys = new Int32[n], Vals = new Single[n][] };
            for (Int32 i = 0; i < n; i++)
            {
                t.Keys[i] = Be.U16(d, at + 2 + 2 * i);
                Single[] v = new Single[width];
                for (Int32 k = 0; k < width; k++)
                {
                    // The signed value divided by 32767 maps 32767 to 1.0 and -32767 to -1.0.
                    if (width == 4) v[k] = (Int16)Be.U16(d, data + 8 * i + 2 * k) / 32767f;
                    else v[k] = BitConverter.ToSingle(BitConverter.GetBytes(Be.U32(d, data + 12 * i + 4 * k)), 0);
                }
                t.Vals[i] = v;
            }
            into[j] = t;
        }
    }
}
