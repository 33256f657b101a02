/// <summary>
/// Reads big-endian unsigned 16-, 32- and 64-bit values from a byte array at offset o, and writes
/// 32-bit ones; U64 joins two U32 reads, high word first.
/// </summary>
public static class Be {
	public static uint U32(byte[] d, int o) { return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3]; }
	public static int U16(byte[] d, int o) { return (d[o] << 8) | d[o + 1]; }
	public static ulong U64(byte[] d, int o) { return ((ulong)U32(d, o) << 32) | U32(d, o + 4); }
	public static void Put32(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
}
