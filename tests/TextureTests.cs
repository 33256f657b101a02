using System;
using System.IO;
using System.Linq;
using Xunit;

public class TextureTests
{
    static byte[] Hex(string s) { return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray(); }

    static Tex2D Tex(int fmt, int endian, bool tiled, int pitch, int w, int h, bool packed, int size)
    {
        return new Tex2D { Name = "t", Format = fmt, Endian = endian, Tiled = tiled, Pitch = pitch, Width = w, Height = h,
            F5 = packed ? 1u << 11 : 0, DataOffset = 256, DataSize = size };
    }

    // One hand-made block, in the file's byte order, put where block (0,1) lives: its top row of
    // texels must decode to `want`. Element indices: tiled block (0,1) is 2 for 8-byte blocks, 1 for
    // 16-byte ones, 4 for 8888 texels and 34 inside a 16x16 packed tail; linear with a pitch of 32
    // texels it is 8 (4x4 blocks) or 32 (texels).
    [Theory]
    [InlineData(18, 1, true, 0, 8, false, 2, "F800001F00E40000", "FF0000FF0000FFFFAA0055FF5500AAFF")]   // DXT1 four colours
    [InlineData(18, 0, false, 32, 8, false, 8, "1F0000F8E4000000", "0000FFFFFF0000FF7F007FFF00000000")]  // DXT1 three colours + clear
    [InlineData(18, 1, true, 0, 16, true, 34, "F800001F00E40000", "FF0000FF0000FFFFAA0055FF5500AAFF")]  // packed tail
    [InlineData(19, 1, true, 0, 8, false, 1, "8F50000000000000001FF80000E40000", "0000FF00FF0000555500AAFFAA005588")]
    [InlineData(20, 1, false, 32, 8, false, 8, "64C80E8800000000F800001F00E40000", "FF0000C80000FF64AA0055B95500AA72")]  // 8 alphas
    [InlineData(20, 0, true, 0, 8, false, 1, "64C8900F0000000000F81F00E4000000", "FF0000640000FF78AA0055005500AAFF")]  // 6 alphas + 0, 255
    [InlineData(60, 1, true, 0, 8, false, 2, "FF0000FF00E40000", "FF0080FF00FF80FFAA55F0FF55AAF0FF")]
    [InlineData(6, 2, true, 0, 2, false, 4, "44112233", "11223344")]
    [InlineData(6, 3, false, 32, 2, false, 32, "11443322", "11223344")]
    public void DecodeReadsKnownBlocks(int fmt, int endian, bool tiled, int pitch, int side, bool packed, int elem, string block, string want)
    {
        byte[] b = Hex(block);
        var t = Tex(fmt, endian, tiled, pitch, side, side, packed, 16384);
        var pk = new Pack2D { Pix = new byte[256 + 16384] };
        b.CopyTo(pk.Pix, 256 + elem * b.Length);
        int row = fmt == 6 ? 1 : 4;
        byte[] got = pk.Decode(t);
        Assert.Equal(side * side * 4, got.Length);
        Assert.Equal(want, BitConverter.ToString(got, row * side * 4, want.Length / 2).Replace("-", ""));
    }

    static void AssertLooksLike(int fmt, byte[] want, byte[] got)
    {
        // Build's rule: alpha equal, RGB equal unless alpha is 0; CTX1 keeps only red and green.
        for (int i = 0; i < want.Length; i += 4)
            Assert.True(fmt == 60 ? want[i] == got[i] && want[i + 1] == got[i + 1]
                : want[i + 3] == got[i + 3] && (want[i + 3] == 0 || want[i] == got[i] && want[i + 1] == got[i + 1] && want[i + 2] == got[i + 2]),
                "texel " + i / 4 + ": " + BitConverter.ToString(want, i, 4) + " != " + BitConverter.ToString(got, i, 4));
    }

    // 130x10 spans two 32-block tile columns and crops the last row and column of blocks.
    [Theory]
    [InlineData(18, 1, true)]
    [InlineData(19, 1, false)]
    [InlineData(20, 1, true)]
    [InlineData(60, 1, true)]
    [InlineData(6, 2, true)]
    public void EncodeWritesEditedBlocksOnly(int fmt, int endian, bool tiled)
    {
        int n = fmt == 6 ? 1 : 4, bpb = fmt == 6 ? 4 : fmt == 18 || fmt == 60 ? 8 : 16, W = 130, H = 10, bw = (W + n - 1) / n, bh = (H + n - 1) / n;
        int size = tiled ? ((bw + 31) & ~31) * ((bh + 31) & ~31) * bpb : bw * bh * bpb;
        var t = Tex(fmt, endian, tiled, 0, W, H, false, size);
        var pk = new Pack2D { Pix = new byte[256 + size + 64] };
        new Random(1).NextBytes(pk.Pix);
        byte[] game = (byte[])pk.Pix.Clone();
        pk.Encode(t, pk.Decode(t));
        Assert.Equal(game, pk.Pix);   // unchanged blocks keep their bytes, cropped texels included

        // Every block a solid colour of its own (so two blocks sharing bytes would show), block
        // (1,1) red, blue, clear, red on each row.
        byte[] img = new byte[W * H * 4];
        byte[][] pattern = { Hex("FF0000FF"), Hex("0000FFFF"), Hex("00000000"), Hex("FF0000FF") };
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int k = y / n * bw + x / n, r = k & 31, g = k >> 5;
                byte[] c = x / n == 1 && y / n == 1 ? pattern[x % 4] : new[] { (byte)(r << 3 | r >> 2), (byte)(g << 2 | g >> 4), (byte)0, (byte)255 };
                c.CopyTo(img, (y * W + x) * 4);
            }
        pk.Encode(t, img);
        AssertLooksLike(fmt, img, pk.Decode(t));
        Assert.Equal(game.Take(256), pk.Pix.Take(256));
        Assert.Equal(game.Skip(256 + size), pk.Pix.Skip(256 + size));

        // Painting the last, cropped block changes its bytes and no others.
        byte[] before = (byte[])pk.Pix.Clone();
        for (int y = (bh - 1) * n; y < H; y++)
            for (int x = (bw - 1) * n; x < W; x++) Hex("FFFFFFFF").CopyTo(img, (y * W + x) * 4);
        pk.Encode(t, img);
        AssertLooksLike(fmt, img, pk.Decode(t));
        Assert.InRange(Enumerable.Range(0, before.Length).Count(i => before[i] != pk.Pix[i]), 1, bpb);
    }

    // A CPK with two 2D packs and a model: pack A gets a PNG at twice its size, pack B an unedited
    // PNG, the model an edited one. Build writes A only; BuildModels writes the model's TEXMOD file.
    [Fact]
    public void BuildWritesEditedTexturesOnly()
    {
        string root = Fixtures.TempDir(), png = Path.Combine(root, "TEXTURAS"), outDir = Path.Combine(root, "out");
        try
        {
            byte[][] a = Fixtures.TexPack(18, 8, 8, true, null), b = Fixtures.TexPack(18, 8, 8, false, null), m = Fixtures.Model(18, 32, 32, false, null);
            var ta = Pack2D.Load("A", a[0], a[1]).Textures[0];
            Be.Put32(a[0], ta.HeaderOffset + 44, 1 << 6);   // MaxMip 1
            File.WriteAllBytes(Path.Combine(root, "layer1.cpk"), Fixtures.Cpk(false, ("COMMON", "COMMON_A.2DV", a[0]), ("COMMON", "COMMON_A.2DP", a[1]),
                ("COMMON", "COMMON_B.2DV", b[0]), ("COMMON", "COMMON_B.2DP", b[1]), ("CHARA", "NIER030.MDV", m[0]), ("CHARA", "NIER030.MDP", m[1])));
            var cpks = new[] { Cpk.Open(Path.Combine(root, "layer1.cpk")) };
            Assert.Equal(new[] { "COMMON_A" }, Program.Packs(cpks, "mon/common_a").Select(p => p.Pack.Name));

            // A: 16x16, left half red; it must come out 8x8 with the left half red.
            byte[] big = new byte[16 * 16 * 4], want = new byte[8 * 8 * 4];
            for (int i = 0; i < 256; i++) Hex(i % 16 < 8 ? "FF0000FF" : "000000FF").CopyTo(big, i * 4);
            for (int i = 0; i < 64; i++) Hex(i % 8 < 4 ? "FF0000FF" : "000000FF").CopyTo(want, i * 4);
            Directory.CreateDirectory(Path.Combine(png, "COMMON", "COMMON_A"));
            PngIo.Save(Path.Combine(png, "COMMON", "COMMON_A", "TEX.png"), big, 16, 16);
            var pb = Pack2D.Load("B", b[0], b[1]);
            Directory.CreateDirectory(Path.Combine(png, "COMMON", "COMMON_B"));
            PngIo.Save(Path.Combine(png, "COMMON", "COMMON_B", "TEX.png"), pb.Decode(pb.Textures[0]), 8, 8);
            // The model: a white 4x4 square at (4,4).
            var pm = Pack2D.Load("NIER030", m[0], m[1]);
            var tm = pm.Textures[0];
            byte[] img = pm.Decode(tm);
            for (int y = 4; y < 8; y++) for (int x = 4; x < 8; x++) Hex("FFFFFFFF").CopyTo(img, (y * 32 + x) * 4);
            Directory.CreateDirectory(Path.Combine(png, "CHARA", "NIER030"));
            PngIo.Save(Path.Combine(png, "CHARA", "NIER030", "TEX_A.png"), img, 32, 32);

            Assert.Equal("1 pacote(s), 1 textura(s)", Program.Build(cpks, png, outDir));
            Assert.Equal("1 modelo(s), 1 textura(s)", Program.BuildModels(cpks, png, outDir));

            Assert.Equal(new[] { "COMMON_A.2DP", "COMMON_A.2DV" }, Directory.GetFiles(Path.Combine(outDir, "COMMON")).Select(Path.GetFileName).OrderBy(x => x));
            var built = Pack2D.Load("A", File.ReadAllBytes(Path.Combine(outDir, "COMMON", "COMMON_A.2DV")), File.ReadAllBytes(Path.Combine(outDir, "COMMON", "COMMON_A.2DP")));
            Assert.Equal(0, built.Textures[0].MaxMip);
            AssertLooksLike(18, want, built.Decode(built.Textures[0]));

            string key = Program.TexKey(m[1], tm.DataOffset, 32, 32, 18).ToString("x16");
            Assert.Equal(new[] { key + ".bin" }, Directory.GetFiles(Path.Combine(outDir, "TEXMOD")).Select(Path.GetFileName));
            File.ReadAllBytes(Path.Combine(outDir, "TEXMOD", key + ".bin")).CopyTo(pm.Pix, tm.DataOffset);
            AssertLooksLike(18, img, pm.Decode(tm));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void PngSavedThenLoadedIsTheSame()
    {
        string f = Path.GetTempFileName();
        try
        {
            // Straight alpha, colour under alpha 0 included.
            byte[] rgba = Hex("FF000000123456017F80FF80FFFFFFFF000000FF0A141E28");
            PngIo.Save(f, rgba, 3, 2);
            int w, h;
            Assert.Equal(rgba, PngIo.Load(f, out w, out h));
            Assert.Equal(3, w); Assert.Equal(2, h);
            // A 2x1 palette PNG with tRNS: red opaque, blue at alpha 0x80.
            File.WriteAllBytes(f, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAMAAADD/I+4AAAABlBMVEX/AAAAAP9sof2OAAAAAnRSTlP/gAgPs2oAAAALSURBVHicY2BgBAAABAACv3o/SgAAAABJRU5ErkJggg=="));
            Assert.Equal(Hex("FF0000FF0000FF80"), PngIo.Load(f, out w, out h));
        }
        finally { File.Delete(f); }
    }
}
