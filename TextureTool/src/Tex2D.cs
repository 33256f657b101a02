/*
 * Holds one texture's header values and derives from them its mip bits, format label, support
 * flag, top-level byte size and packed-tail start. Callers fill the public fields first, and each
 * member recomputes from them on every call.
 */
using System;

/// <summary>One texture's header fields, and the sizes read from them.</summary>
public class Tex2D
{
    public string Name;
    public int EntryOffset;
    public int HeaderOffset;
    public int DataOffset;
    public int DataSize;
    public uint F0;
    public uint F1;
    public uint F2;
    public uint F3;
    public uint F4;
    public uint F5;
    public int Format;
    public int Endian;
    public int Width;
    public int Height;
    public int Pitch;
    public bool Tiled;

    public int MaxMip
    {
        // Bits 6 to 9 of F4, so 0 to 15.
        get { return (int)(F4 >> 6 & 15); }
    }

    public bool PackedMips
    {
        // Bit 11 of F5.
        get { return (F5 >> 11 & 1u) != 0u; }
    }

    /// <summary>Where the packed mip tail starts, in blocks, for a texture of 16 texels or less on a side.</summary>
    public void TailOffset(out int xBlocks, out int yBlocks)
    {
        xBlocks = yBlocks = 0;
        int w = 1, h = 1;
        // Rounds each side up to a power of two: 24x10 becomes 32x16, which passes the check below
        // because h is not over 16, and a block format then gives yBlocks 4.
        while (w < Width) { w <<= 1; }
        while (h < Height) { h <<= 1; }
        if (!PackedMips || (w > 16 && h > 16)) { return; }
        // Format 6 counts single texels, the others 4x4 blocks.
        int block = Format == 6 ? 1 : 4;
        if (h < w) { yBlocks = 16 / block; return; }
        xBlocks = 16 / block;
    }

    public string FormatName
    {
        get
        {
            switch (Format)
            {
                case 18: return "DXT1";
                case 19: return "DXT3";
                case 20: return "DXT5";
                case 60: return "CTX1";
                case 6: return "ARGB8888";
                default: return "0x" + Format.ToString("X");
            }
        }
    }

    public bool Supported
    {
        get { return Format == 18 || Format == 19 || Format == 20 || Format == 6 || Format == 60; }
    }

    /// <summary>The byte size of the top mip level.</summary>
    public int BaseSize
    {
        get
        {
            int blockBytes = Format == 18 || Format == 60 ? 8 : Format == 6 ? 4 : 16;
            // Rows use Pitch when it exceeds Width.
            if (Format == 6) { return RowTexels() * Height * 4; }
            // Rounds up to whole 4x4 blocks: a 10x6 DXT1 texture gives 3*2*8 = 48 bytes.
            int bw = (Width + 3) / 4;
            int bh = (Height + 3) / 4;
            return bw * bh * blockBytes;
        }
    }

    int RowTexels()
    {
        return Math.Max(Pitch, Width);
    }

    public bool HasMips
    {
        get { return false; }
    }
}
