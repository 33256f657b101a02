using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>Image files to and from RGBA8 buffers (rows top-down, straight alpha) through System.Drawing.</summary>
public static class PngIo
{
    public static byte[] Load(string file, out int w, out int h)
    {
        // Read into memory first so the file stays unlocked, and with no colour management.
        using (var ms = new MemoryStream(File.ReadAllBytes(file)))
        using (var bmp = (Bitmap)Image.FromStream(ms, false, false))
        {
            w = bmp.Width; h = bmp.Height;
            // Any PNG kind (palette, grey, 16-bit, alpha) comes out as BGRA; never redraw it, that
            // would premultiply.
            var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] rgba = new byte[w * h * 4], line = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(d.Scan0 + y * d.Stride, line, 0, line.Length);
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * 4;
                    rgba[o] = line[x * 4 + 2]; rgba[o + 1] = line[x * 4 + 1]; rgba[o + 2] = line[x * 4]; rgba[o + 3] = line[x * 4 + 3];
                }
            }
            bmp.UnlockBits(d);
            return rgba;
        }
    }

    public static void Save(string file, byte[] rgba, int w, int h)
    {
        using (var bmp = Gui.ToBitmap(rgba, w, h)) bmp.Save(file, ImageFormat.Png);
    }
}
