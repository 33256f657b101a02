using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Leitor read-only do CPK (CRIWARE). Le o cabecalho e o TOC (@UTF, que pode vir cifrado com a
// chave miojo), lista os arquivos e extrai os dados (descomprimindo CRILAYLA quando preciso).
public class Cpk
{
	class Row
	{
		public Dictionary<string, ulong> Num = new Dictionary<string, ulong>();
		public Dictionary<string, string> Str = new Dictionary<string, string>();
		public Dictionary<string, int[]> Pos = new Dictionary<string, int[]>(); // nome -> [posAbs, len]
	}

	public List<CpkEntry> Files = new List<CpkEntry>();
	public string FilePath;
	public long Base, Length;          // o CPK pode estar embutido num arquivo maior (DLC .bin)
	public string Name;

	// estado da ultima tabela lida (por thread, como cpkBase)
	[ThreadStatic] static bool lastEncrypted, lastChunkEncrypted;
	[ThreadStatic] static long lastChunkTableAt;

	// offset absoluto do CPK dentro do arquivo (thread-local)
	[ThreadStatic] static long cpkBase;

	// chave miojo: byte baixo de 25951 * 16661^i, com wraparound uint a cada passo
	public static byte Key(int i)
	{
		uint key = 25951;
		// This is the same key sequence ParseUtf uses incrementally; it costs i multiplications
		// per call.
		for (int k = 0; k < i; k++) key *= 16661;
		return (byte)key;
	}

	// le uma tabela @UTF em `offset` (cada chunk carrega a propria)
	static List<Row> ReadChunk(FileStream f, long offset)
	{
		byte[] hdr = new byte[16];
		// Offsets are relative to the CPK start, so cpkBase must already hold this CPK's position
		// in the file.
		f.Position = cpkBase + offset;
		f.Read(hdr, 0, 16);
		// The chunk header size is little-endian, unlike the big-endian table body. A size of
		// zero, a negative size or more than 64 MiB yields an empty list.
		long size = BitConverter.ToInt64(hdr, 8);
		if (size <= 0 || size > 64 * 1024 * 1024) {
			return new List<Row>();
		}
		byte[] t = new byte[size];
		f.Read(t, 0, (int)size);
		List<Row> rows = ParseUtf(t);
		// This copies the flag now, before a later ParseUtf call resets lastEncrypted.
		lastChunkEncrypted = lastEncrypted;
		// The table body starts after the 16-byte chunk header, so a Pos offset plus this value
		// gives a position relative to the CPK start.
		lastChunkTableAt = offset + 16;
		return rows;
	}

	// Parser @UTF: se o magic nao for "@UTF", decifra com byte[i] ^= Key(i) e tenta de novo.
	static List<Row> ParseUtf(byte[] t)
	{
		List<Row> rows = new List<Row>();
		lastEncrypted = false;
		if (t.Length < 32) {
			return rows;
		}
		if (t[0] != 0x40 || t[1] != 0x55 || t[2] != 0x54 || t[3] != 0x46) {
			// This decrypts t in place, so on success the caller's buffer holds plaintext.
			uint key = 25951;
			for (int i = 0; i < t.Length; i++) {
				t[i] ^= (byte)key;
				key *= 16661;
			}
			lastEncrypted = true;
			if (t[0] != 0x40 || t[1] != 0x55 || t[2] != 0x54 || t[3] != 0x46) {
				return rows;
			}
		}
		// Header offsets count from byte 8, after the magic and the size field, hence the +8.
		int row0Off = (int)Be.U32(t, 8) + 8;
		int strOff = (int)Be.U32(t, 12) + 8;
		int nFields = Be.U16(t, 24), rowLen = Be.U16(t, 26);
		uint nRows = Be.U32(t, 28);
		// A string runs to a NUL byte or to the end of the table.
		Func<uint, string> str = off => {
			int a = strOff + (int)off, e = a;
			while (e < t.Length && t[e] != 0) e++;
			return Encoding.UTF8.GetString(t, a, e - a);
		};
		// valor e tamanho (em bytes) consumido por cada coluna
		Func<byte, int, Tuple<ulong, string, int>> val = (type, o) => {
			switch (type & 0x0F) {
				case 0x0: case 0x1: return Tuple.Create((ulong)t[o], (string)null, 1);
				case 0x2: case 0x3: return Tuple.Create((ulong)Be.U16(t, o), (string)null, 2);
				case 0x4: case 0x5: return Tuple.Create((ulong)Be.U32(t, o), (string)null, 4);
				case 0x6: case 0x7: return Tuple.Create(Be.U64(t, o), (string)null, 8);
				case 0x8: return Tuple.Create((ulong)Be.U32(t, o), (string)null, 4); // float, guardado como bits
				case 0xA: return Tuple.Create(0UL, str(Be.U32(t, o)), 4);
				// This column type skips 8 bytes and stores 0.
				case 0xB: return Tuple.Create(0UL, (string)null, 8);
				// Unknown types consume 0 bytes, so the following columns read from the wrong
				// place.
				default: return Tuple.Create(0UL, (string)null, 0);
			}
		};
		// colunas do schema: (tipo, nome, num, strVal)
		List<Tuple<byte, string, ulong, string>> schema = new List<Tuple<byte, string, ulong, string>>();
		int p = 32;
		for (int i = 0; i < nFields && p + 5 <= t.Length; i++) {
			byte type = t[p];
			string name = str(Be.U32(t, p + 1));
			p += 5;
			ulong num = 0;
			string strVal = null;
			// Only constant columns carry a value inside the schema entry; the others take exactly
			// 5 bytes.
			if ((type & 0xF0) == 0x30) { // STORAGE_CONSTANT: valor no schema
				Tuple<ulong, string, int> v = val(type, p);
				num = v.Item1; strVal = v.Item2;
				p += v.Item3;
			}
			schema.Add(Tuple.Create(type, name, num, strVal));
		}
		for (uint r = 0; r < nRows; r++) {
			// Each row start comes from rowLen, so a short row does not shift the rows after it.
			int q = row0Off + (int)r * rowLen;
			Row row = new Row();
			foreach (Tuple<byte, string, ulong, string> col in schema) {
				ulong num = col.Item3;
				string s = col.Item4;
				if ((col.Item1 & 0xF0) == 0x50) { // STORAGE_PERROW: valor na linha
					// This always asks for 8 bytes, whatever the column width; stopping leaves the
					// row partial, but it is still added.
					if (q + 8 > t.Length) { break; }
					Tuple<ulong, string, int> v = val(col.Item1, q);
					num = v.Item1; s = v.Item2;
					// This records where the value sits in t so the TOC field can be located again
					// later.
					row.Pos[col.Item2] = new int[]{q, v.Item3};
					q += v.Item3;
				} else if ((col.Item1 & 0xF0) != 0x30) {
					continue; // STORAGE_NONE
				}
				if ((col.Item1 & 0x0F) == 0xA) {
					row.Str[col.Item2] = s;
				} else {
					row.Num[col.Item2] = num;
				}
			}
			rows.Add(row);
		}
		return rows;
	}

	public static Cpk Open(string path)
	{
		return Open(path, 0, new FileInfo(path).Length, Path.GetFileName(path));
	}

	public static Cpk Open(string path, long at, long length, string name)
	{
		Cpk cpk = new Cpk();
		cpk.FilePath = path;
		cpk.Base = at;
		cpk.Length = length;
		cpk.Name = name;
		// This must be set before any ReadChunk for this CPK on this thread.
		cpkBase = at;
		using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			List<Row> rows = ReadChunk(fs, 0);
			if (rows.Count == 0 || !rows[0].Num.ContainsKey("TocOffset")) {
				throw new Exception("CPK sem TocOffset: " + path);
			}
			ulong tocOff = rows[0].Num["TocOffset"];
			ulong tocContentOffset = rows[0].Num.ContainsKey("ContentOffset") ? rows[0].Num["ContentOffset"] : tocOff;
			// Example: TocOffset 0x800 and ContentOffset 0x1000 give a base of 0x800. Without
			// ContentOffset, TocOffset itself is the base.
			long contentOff = (long)Math.Min(tocOff, tocContentOffset);
			List<Row> rows2 = ReadChunk(fs, (long)tocOff);
			// This is captured immediately, before anything else reads a table.
			bool tocEncrypted = lastChunkEncrypted;
			long tocTableAt = lastChunkTableAt;
			foreach (Row r in rows2)
			{
				CpkEntry e = new CpkEntry();
				e.TocEncrypted = tocEncrypted;
				e.TocTableAt = tocTableAt;
				int[] pos;
				if (r.Pos.TryGetValue("FileSize", out pos)) {
					// The position is relative to the CPK start, not to the host file.
					e.SizeAt = tocTableAt + pos[0];
					e.SizeLen = pos[1];
				}
				if (r.Pos.TryGetValue("ExtractSize", out pos)) {
					e.ExtractAt = tocTableAt + pos[0];
					e.ExtractLen = pos[1];
				}
				if (r.Pos.TryGetValue("FileOffset", out pos)) {
					e.OffsetAt = tocTableAt + pos[0];
					e.OffsetLen = pos[1];
				}
				e.OffsetBase = contentOff;
				e.Dir = r.Str.ContainsKey("DirName") ? r.Str["DirName"] : "";
				e.Name = r.Str.ContainsKey("FileName") ? r.Str["FileName"] : "";
				// FileOffset and FileSize are required; a row missing either throws.
				e.Offset = (long)r.Num["FileOffset"] + contentOff;
				e.Size = (long)r.Num["FileSize"];
				// When ExtractSize is missing it equals Size, so Read returns the bytes without
				// decompressing.
				e.ExtractSize = r.Num.ContainsKey("ExtractSize") ? (long)r.Num["ExtractSize"] : e.Size;
				cpk.Files.Add(e);
			}
		}
		return cpk;
	}

	// CRILAYLA: "CRILAYLA" + u32 tamanho-descomprimido + u32 tamanho-comprimido + dados + cabecalho de 0x100 bytes
	public static byte[] Crilayla(byte[] src)
	{
		// 272 is the 16-byte header plus the 0x100-byte raw header.
		if (src.Length < 272 || Encoding.ASCII.GetString(src, 0, 8) != "CRILAYLA") {
			throw new Exception("nao e CRILAYLA");
		}
		int uncSize = BitConverter.ToInt32(src, 8);
		int compOff = BitConverter.ToInt32(src, 12);
		// compOff must leave 0x100 bytes to copy from 0x10 + compOff.
		if (uncSize < 0 || uncSize > int.MaxValue - 0x100 || compOff < 0 || compOff > src.Length - 0x110) {
			throw new Exception("CRILAYLA invalido");
		}
		// The output is the 0x100-byte raw header followed by the decompressed data.
		byte[] result = new byte[uncSize + 0x100];
		Array.Copy(src, 0x10 + compOff, result, 0, 0x100);
		// bitstream MSB-first, lido do FIM do arquivo
		int inPos = src.Length - 0x100 - 1;
		// Output is filled backwards from the end, and outPos counts bytes produced.
		int outEnd = 0x100 + uncSize - 1;
		int pool = 0, left = 0;
		Func<int, int> readBits = n => {
			int v = 0;
			for (int done = 0; done < n; ) {
				if (left == 0) {
					if (inPos < 0) {
						throw new Exception("CRILAYLA invalido");
					}
					pool = src[inPos--];
					left = 8;
				}
				int take = Math.Min(left, n - done);
				v = (v << take) | ((pool >> (left - take)) & ((1 << take) - 1));
				left -= take;
				done += take;
			}
			return v;
		};
		int outPos = 0;
		int[] lenBits = new int[]{2, 3, 5, 8};
		while (outPos < uncSize) {
			if (readBits(1) != 0) {
				// The distance ranges from 3 to 8194.
				int backDist = readBits(13) + 3;
				int len = 3, v = 0;
				bool lenDone = false;
				// Example: fields 3, 7 and 4 give 3+3+7+4 = 17. An all-ones field continues the
				// length.
				for (int i = 0; i < 4 && !lenDone; i++) {
					v = readBits(lenBits[i]);
					len += v;
					if (v != (1 << lenBits[i]) - 1) {
						lenDone = true;
					}
				}
				if (!lenDone) {
					do {
						v = readBits(8);
						len += v;
					} while (v == 255);
				}
				// A copy may only read bytes that have already been produced.
				if (backDist > outPos) {
					throw new Exception("CRILAYLA invalido");
				}
				for (int v2 = 0; v2 < len && outPos < uncSize; outPos++, v2++) {
					// The copy goes byte by byte because the source may overlap bytes written in
					// this same copy.
					result[outEnd - outPos] = result[outEnd - outPos + backDist];
				}
			} else {
				result[outEnd - (outPos++)] = (byte)readBits(8);
			}
		}
		return result;
	}

	// extrai arquivo -> bytes decomprimidos (ou brutos se nao comprimido)
	public byte[] Read(CpkEntry e)
	{
		// Compression is detected only by Size differing from ExtractSize.
		if (e.Size != e.ExtractSize) {
			return Crilayla(ReadRaw(e));
		}
		return ReadRaw(e);
	}

	/// Le os bytes brutos do arquivo (sem descomprimir).
	public byte[] ReadRaw(CpkEntry e)
	{
		using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
			byte[] buf = new byte[e.Size];
			// Offset already includes the content base, and Base adds the CPK's position inside
			// the host file.
			fs.Position = Base + e.Offset;
			int off = 0;
			// If the file ends early, the remaining bytes of buf stay zero.
			while (off < buf.Length) {
				int read = fs.Read(buf, off, buf.Length - off);
				if (read <= 0) {
					break;
				}
				off += read;
			}
			return buf;
		}
	}
}
