/*
 * Decodes and encodes LZO1X streams and splits or rebuilds a block container made of fixed-stride
 * records. Unpack reads the block stride, block count and output size from the header, then
 * decodes each record's stream with Decompress1X into one shared output buffer at the record's
 * destination offset. Pack does the reverse: it cuts the data into pieces, compresses each with
 * Compress1X, and shrinks a piece until its stream fits the stride taken from a template
 * container. The encoder ends each stream with the bytes 17,0,0, which the decoder treats as its
 * stop signal.
 */
using System;
using System.Collections.Generic;

/// <summary>LZO1X: descompresion y compresion, y manejo del contenedor .lzo
/// por bloques (desempaquetar y reempaquetar con los strides del
/// original).</summary>
public static class Lzo
{
    // ---- DESCOMPRESOR ----

    public static byte[] Decompress1X(byte[] src, int pos, out int endPos, int expected = 0)
    {
        // Only a capacity hint; the list grows past it if needed.
        var o = new List<byte>(expected > 0 ? expected : 64 * 1024);
        int ip = pos;
        int state = 0;
        // A first byte above 17 starts with a literal run of t-17 bytes; for example, 20 gives 3
        // literals and state 1.
        int t = src[ip];
        if (t > 17)
        {
            ip++;
            t -= 17;
            for (int i = 0; i < t; i++) o.Add(src[ip++]);
            // State counts the literals just emitted: 1 means 1-3 and 2 means 4 or more. This
            // changes what opcodes below 16 mean.
            state = t < 4 ? 1 : 2;
        }
        while (true)
        {
            t = src[ip++];
            int nextState;
            if (t >= 64)
            {
                // Match of 3-8 bytes at a distance of 1-2048. For example, t=0x44 followed by 0x01
                // gives dist 1+1+8=10 and length 2-1+2=3.
                int dist = 1 + ((t >> 2) & 7) + (src[ip++] << 3);
                CopyBack(o, dist, (t >> 5) - 1 + 2);
                nextState = t & 3;
            }
            else if (t >= 32)
            {
                int len = t & 31;
                // A zero length field means the length is extended: each zero byte adds 255, then
                // the next byte plus 31 is added.
                if (len == 0) { while (src[ip] == 0) { len += 255; ip++; } len += 31 + src[ip++]; }
                len += 2;
                // The 14-bit distance spans two bytes, and the low two bits of the first byte give
                // the trailing literal count.
                int dist = 1 + ((src[ip] >> 2) | (src[ip + 1] << 6));
                nextState = src[ip] & 3; ip += 2;
                CopyBack(o, dist, len);
            }
            else if (t >= 16)
            {
                int len = t & 7;
                if (len == 0) { while (src[ip] == 0) { len += 255; ip++; } len += 7 + src[ip++]; }
                len += 2;
                // Bit 3 of t is distance bit 14, and 0x4000 is added afterwards. Before that
                // addition, a raw distance of zero marks the end of the stream.
                int dist = (t & 8) << 11;
                dist += (src[ip] >> 2) | (src[ip + 1] << 6);
                nextState = src[ip] & 3; ip += 2;
                // The encoder's 17,0,0 arrives here as length 3 with distance 0, and endPos points
                // just past those bytes.
                if (dist == 0) { endPos = ip; return o.ToArray(); } // fin de stream
                dist += 0x4000;
                CopyBack(o, dist, len);
            }
            else
            {
                if (state == 0)
                {
                    int len = t;
                    // An extended literal run ends up as 255 per zero byte plus 15, plus the final
                    // byte, plus 3.
                    if (len == 0) { while (src[ip] == 0) { len += 255; ip++; } len += 15 + src[ip++]; }
                    len += 3;
                    for (int i = 0; i < len; i++) o.Add(src[ip++]);
                    state = 2;
                    continue;
                }
                if (state == 1)
                {
                    // Right after 1-3 literals, a short opcode is a 2-byte match within 1024
                    // bytes.
                    int dist = 1 + (t >> 2) + (src[ip++] << 2);
                    CopyBack(o, dist, 2);
                    nextState = t & 3;
                }
                else
                {
                    // After a run of 4 or more literals, a short opcode is a 3-byte match at
                    // distance 0x801 to 0xC00.
                    int dist = 0x801 + (t >> 2) + (src[ip++] << 2);
                    CopyBack(o, dist, 3);
                    nextState = t & 3;
                }
            }
            // literales post-match
            for (int i = 0; i < nextState; i++) o.Add(src[ip++]);
            // With no trailing literals, the next short opcode is read as a literal run again.
            state = nextState > 0 ? 1 : 0;
        }
    }

    public static bool IsContainer(byte[] d)
    {
        // The input must be longer than 48 bytes and start with the four-byte signature.
        return d.Length > 48 && d[0] == 0x6C && d[1] == 0x7A && d[2] == 0x6F && d[3] == 0x00;
    }

    public static byte[] Unpack(byte[] d)
    {
        // Header fields at offsets 8, 12 and 16 are the record stride, the block count and the
        // total output size.
        int blockStride = (int)Be.U32(d, 8);
        int blockCount = (int)Be.U32(d, 12);
        int outSize = (int)Be.U32(d, 16);
        if (blockStride <= 0 || blockCount < 0 || outSize < 0)
            throw new Exception("LZO: cabecera invalida");
        byte[] o = new byte[outSize];
        for (int n = 0; n < blockCount; n++)
        {
            // Record 0 sits right after the 32-byte header inside the first stride. Record n sits
            // at n*stride and holds dst, raw length and packed length, followed by the stream at
            // +12.
            long recL = n == 0 ? 32L : (long)n * blockStride;
            // Blocks whose record lies past the input are never written, so their part of the
            // output stays zero.
            if (recL + 12 > d.Length) break;
            int rec = (int)recL;
            int dst = (int)Be.U32(d, rec);
            int expBytes = (int)Be.U32(d, rec + 4);
            int packedLen = (int)Be.U32(d, rec + 8);
            if (expBytes <= 0 || dst < 0 || (long)dst + expBytes > outSize) continue;
            if (packedLen >= expBytes)
            {
                // el tamaño del stream no es menor que el crudo: se intenta
                // descomprimir y, si no da exactamente expBytes, se copia
                // tal cual
                try
                {
                    var raw = Decompress1X(d, rec + 12, out _, expBytes);
                    if (raw.Length == expBytes)
                    {
                        Array.Copy(raw, 0, o, dst, expBytes);
                        continue;
                    }
                }
                catch (Exception) { }
                // The stored bytes are copied as they are, clipped to what remains in the input.
                Array.Copy(d, rec + 12, o, dst, Math.Min(expBytes, d.Length - rec - 12));
            }
            else
            {
                // bloque comprimido: el decompress se para solo en su fin de
                // stream (distancia 0); se copia como mucho expBytes
                int endPos;
                byte[] raw = Decompress1X(d, rec + 12, out endPos, expBytes);
                // Longer output is cut to expBytes, and shorter output leaves the rest of the
                // range zero.
                Array.Copy(raw, 0, o, dst, Math.Min(raw.Length, expBytes));
            }
        }
        return o;
    }

    private static void CopyBack(List<byte> o, int dist, int len)
    {
        // Copies one byte at a time, so overlapping copies repeat recent output; for example, dist
        // 1 with len 5 repeats the last byte five times.
        int from = o.Count - dist;
        if (from < 0) throw new Exception("LZO: distancia invalida");
        for (int i = 0; i < len; i++) o.Add(o[from + i]);
    }

    // ---- COMPRESOR (Compress1X greedy) ----

    public static byte[] Compress1X(byte[] src, int start, int len)
    {
        var op = new List<byte>(len / 2 + 64);
        // Maps a 14-bit hash of four bytes to the last position where it was seen, with -1 meaning
        // empty.
        int[] dict = new int[1 << 14];
        for (int i = 0; i < dict.Length; i++) dict[i] = -1;

        int ipEnd = start + len;
        // Matching stops 20 bytes before the end, which keeps the four-byte reads in range. The
        // tail is written as literals.
        int ipLimit = ipEnd - 20;
        int ip = start + 4;
        int ii = start;

        // emite n literales (con el cambio de estado), NO avanza el cursor
        Action<int, int> flushLit = (from, n) =>
        {
            if (n == 0) return;
            // The very first output byte can hold the run length as 17+n, which the decoder's t>17
            // path reads. The limit of 238 keeps that byte at 255 or less.
            if (op.Count == 0 && n <= 238)
            {
                op.Add((byte)(17 + n));
            }
            else if (n <= 3)
            {
                // Runs of 1-3 go into the low two bits of the previous match's first distance
                // byte, which the decoder reads as nextState.
                op[op.Count - 2] = (byte)(op[op.Count - 2] | n);
            }
            else if (n <= 18)
            {
                op.Add((byte)(n - 3));
            }
            else
            {
                // Runs longer than 18 use a zero opcode, one zero per 255 extra bytes, then the
                // remainder.
                int z = n - 18;
                op.Add(0);
                while (z > 255) { z -= 255; op.Add(0); }
                op.Add((byte)z);
            }
            for (int q = 0; q < n; q++) op.Add(src[from + q]);
        };

        if (len > 20)
        {
            while (ip < ipLimit)
            {
                uint v = (uint)(src[ip] | (src[ip + 1] << 8) | (src[ip + 2] << 16) | (src[ip + 3] << 24));
                // A multiplicative hash whose shifted product keeps 14 bits.
                int h = (int)((v * 405029533U) >> 18) & 0x3FFF;
                int m = dict[h];
                dict[h] = ip;

                // sin match valido dentro de la ventana: avanzar
                if (m < 0 || ip - m > 0xBFFF || src[m] != src[ip] || src[m + 1] != src[ip + 1]
                    || src[m + 2] != src[ip + 2] || src[m + 3] != src[ip + 3])
                {
                    // The step grows the longer no match is found; for example, 64 bytes since the
                    // last match gives a step of 3.
                    ip += 1 + ((ip - ii) >> 5);   // skiptrigger dinamico
                    continue;
                }

                flushLit(ii, ip - ii);

                // extender el match (greedy)
                int mlen = 4;
                while (ip + mlen < ipEnd && src[m + mlen] == src[ip + mlen]) mlen++;
                int dist = ip - m;
                ip += mlen; ii = ip;

                // Example: mlen 5 at dist 10 becomes 0x84 then 0x01, which the t>=64 decoder
                // branch turns back into length 5 and distance 10.
                if (mlen <= 8 && dist <= 0x800)
                {
                    dist--;
                    op.Add((byte)(((mlen - 1) << 5) | ((dist & 7) << 2)));
                    op.Add((byte)(dist >> 3));
                }
                else if (dist <= 0x4000)
                {
                    dist--;
                    // 33 is 31+2, the largest length that fits the 5-bit field without extension.
                    if (mlen <= 33)
                    {
                        op.Add((byte)(32 | (mlen - 2)));
                    }
                    else
                    {
                        int z = mlen - 33;
                        op.Add(32);
                        while (z > 255) { z -= 255; op.Add(0); }
                        op.Add((byte)z);
                    }
                    // The distance is shifted left by 2, leaving the low two bits free for a later
                    // literal count from flushLit.
                    op.Add((byte)((dist << 2) & 0xFF));
                    op.Add((byte)(dist >> 6));
                }
                else
                {
                    dist -= 0x4000;
                    if (mlen <= 9)
                    {
                        // Distance bit 14 goes into opcode bit 3, matching the decoder's (t & 8)
                        // << 11.
                        op.Add((byte)(16 | ((dist >> 11) & 8) | (mlen - 2)));
                    }
                    else
                    {
                        int z = mlen - 9;
                        op.Add((byte)(16 | ((dist >> 11) & 8)));
                        while (z > 255) { z -= 255; op.Add(0); }
                        op.Add((byte)z);
                    }
                    op.Add((byte)((dist << 2) & 0xFF));
                    op.Add((byte)(dist >> 6));
                }
            }
        }
        // Whatever follows the last match is emitted as literals; for inputs of 20 bytes or less,
        // that is all of it.
        flushLit(ii, ipEnd - ii);
        // marcador de fin de stream
        op.Add(17);
        op.Add(0);
        op.Add(0);
        return op.ToArray();
    }

    /// <summary>Repack de un contenedor .lzo respetando el stride del
    /// header ORIGINAL (like). Cada bloque comprimido tiene que caber en su
    /// stride; si no cabe, se recomprime con menos datos crudos hasta
    /// caber.</summary>
    public static byte[] Pack(byte[] data, byte[] like)
    {
        // The stride comes from the template's header at offset 8.
        int stride = (int)Be.U32(like, 8);
        var blocks = new List<byte[]>();
        var offsets = new List<int>();
        var rawLens = new List<int>();
        int o = 0;
        while (o < data.Length)
        {
            // The first block shares its stride with the 32-byte header and its own 12-byte record
            // header; later blocks only need the 12 bytes.
            int avail = blocks.Count == 0 ? stride - 44 : stride - 12;
            int rawLen = Math.Min(data.Length - o, 256 * 1024);
            byte[] c;
            while (true)
            {
                c = Compress1X(data, o, rawLen);
                // A stream is accepted when it fits and is smaller than its raw data. At the
                // 8192-byte floor, fitting is enough, and Unpack can still decode a stream that is
                // not smaller.
                if (c.Length <= avail && (c.Length < rawLen || rawLen <= 8192)) break;
                if (rawLen <= 8192) throw new Exception("LZO: bloco nao cabe");
                // Shrinks by a quarter and rounds down to a multiple of 8192: 262144 becomes
                // 196608, and 10000 drops to 0, which is raised to 8192.
                rawLen = Math.Max(8192, (rawLen * 3 / 4) & ~8191);
            }
            blocks.Add(c);
            offsets.Add(o);
            rawLens.Add(rawLen);   // bytes crudos que abarca el bloque
            // Prints per-block sizes in hex only when the NT_LZODBG environment variable is set.
            if (Environment.GetEnvironmentVariable("NT_LZODBG") != null)
                Console.WriteLine("  bloco " + blocks.Count + " @" + o.ToString("X") + " " + rawLen.ToString("X") + " -> " + c.Length.ToString("X"));
            o += rawLen;
        }
        // The output is exactly one stride per block, with unused bytes left at zero.
        byte[] outc = new byte[blocks.Count * stride];
        // Every other header byte keeps the template's value; the count, the total size and the
        // field at offset 20 are then overwritten.
        Array.Copy(like, 0, outc, 0, 32);   // cabecera del contenedor original
        Be.Put32(outc, 12, (uint)blocks.Count);
        Be.Put32(outc, 16, (uint)data.Length);
        int maxRawLen = 0;
        foreach (int t in rawLens) maxRawLen = Math.Max(maxRawLen, t);
        Be.Put32(outc, 20, (uint)maxRawLen);   // el bloque mas grande
        for (int n = 0; n < blocks.Count; n++)
        {
            // Same record layout that Unpack reads, so a packed result unpacks to data.
            int rec = n == 0 ? 32 : n * stride;
            Be.Put32(outc, rec, (uint)offsets[n]);
            Be.Put32(outc, rec + 4, (uint)rawLens[n]);
            Be.Put32(outc, rec + 8, (uint)blocks[n].Length);
            blocks[n].CopyTo(outc, rec + 12);
        }
        return outc;
    }
}
