using System;
using System.Text;
using System.IO;

public static class XIso
{
    // Offsets where a game partition may start; its volume descriptor sits 0x10000 past the start.
    private static readonly long[] kPartitions = new long[] { 0, 0x0FD90000L, 0x02080000L, 0x18300000L };

    // First partition whose volume descriptor is at +0x10000, or -1.
    public static long FindPartition(FileStream f)
    {
        byte[] sig = new byte[20];
        foreach (long part in kPartitions)
        {
            if (part + 0x10000L + 20 > f.Length) continue;
            f.Position = part + 0x10000L;
            f.Read(sig, 0, 20);
            if (Encoding.ASCII.GetString(sig) == "MICROSOFT*XBOX*MEDIA") return part;
        }
        return -1;
    }

    // Offset and size of <path> inside the image, by walking the partition's on-disc directory.
    // False if it isn't there.
    public static bool Find(string iso, string path, out long offset, out long size)
    {
        offset = size = 0;
        using (FileStream f = new FileStream(iso, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            long part = FindPartition(f);
            if (part < 0) return false;

            byte[] vd = new byte[28];
            f.Position = part + 0x10000L;
            f.Read(vd, 0, 28);
            // The root directory's sector and byte size follow the 20-byte signature.
            long dir = BitConverter.ToUInt32(vd, 20);
            long dirBytes = BitConverter.ToUInt32(vd, 24);

            // Either slash works and empty pieces are dropped, so an empty path finds nothing.
            string[] parts = path.Replace('\\', '/').Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                // The size is read from the image, so zero or anything over 16 MiB is rejected
                // before allocating.
                if (dirBytes <= 0 || dirBytes > 0x01000000L) return false;
                byte[] buf = new byte[dirBytes];
                // Sectors are 0x800 bytes and count from the partition start, so sector 0x20 in
                // partition 0 is at byte 0x10000.
                f.Position = part + dir * 0x800L;
                f.Read(buf, 0, buf.Length);

                long sector, sz; bool isDir;
                if (!Lookup(buf, 0, parts[i], out sector, out sz, out isDir, 0)) return false;

                // The last piece must name a file, not a directory.
                if (i == parts.Length - 1) { offset = part + sector * 0x800L; size = sz; return !isDir; }
                if (!isDir) return false;
                dir = sector; dirBytes = sz;
            }
        }
        return false;
    }

    // Binary search tree known as the on-disc directory: entry = left, right, sector, size, attrib,
    // name length, name. Returns false if the name is absent.
    private static bool Lookup(byte[] dir, int at, string name, out long sector, out long size, out bool isDir, int depth)
    {
        sector = size = 0;
        isDir = false;
        // The first 14 bytes of an entry come before the name. The depth cap stops links that loop
        // from recursing without end.
        if (at < 0 || at + 14 > dir.Length || depth > 64) return false;
        int l = BitConverter.ToUInt16(dir, at), r = BitConverter.ToUInt16(dir, at + 2);
        // An entry of all 0xff bytes marks an unused slot.
        if (l == 0xffff && r == 0xffff && dir[at + 13] == 0xff) return false;
        int nameLen = dir[at + 13];
        if (at + 14 + nameLen > dir.Length) return false;
        string n = Encoding.ASCII.GetString(dir, at + 14, nameLen);
        int c = string.Compare(name, n, StringComparison.OrdinalIgnoreCase);
        if (c == 0)
        {
            sector = BitConverter.ToUInt32(dir, at + 4);
            size = BitConverter.ToUInt32(dir, at + 8);
            isDir = (dir[at + 12] & 0x10) != 0;
            return true;
        }
        // Child links count 4-byte units, so l = 3 points at byte 12. Both 0 and 0xffff mean no
        // child. Both sides are searched whatever the comparison gave.
        if (l != 0xffff && l != 0 && Lookup(dir, l * 4, name, out sector, out size, out isDir, depth + 1)) return true;
        if (r != 0xffff && r != 0 && Lookup(dir, r * 4, name, out sector, out size, out isDir, depth + 1)) return true;
        return false;
    }

    // The image at the given path: itself if it's an .iso, or the single .iso directly inside
    // a folder. Null when there is more than one or none.
    public static string ImageAt(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (File.Exists(path) && path.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)) return path;
        if (Directory.Exists(path))
        {
            string[] isos = Directory.GetFiles(path, "*.iso");
            if (isos.Length == 1) return isos[0];
        }
        return null;
    }
}
