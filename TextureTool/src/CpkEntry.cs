public class CpkEntry {
	public string Dir, Name;
	public long Offset, Size, ExtractSize;        // Offset ja absoluto no CPK
	public int SizeLen, ExtractLen, OffsetLen;    // largura em bytes dos campos do TOC
	public long OffsetBase;                       // o FileOffset guardado e relativo a este offset
	public bool TocEncrypted;                     // TOC cifrado com a chave de Cpk.Key
	public long TocTableAt;                       // posicao da tabela de linhas do TOC principal
	/// <summary>
	/// The slash is added even when Dir is empty, giving a leading "/".
	/// </summary>
	public string Path { get { return Dir + "/" + Name; } }
	/// <summary>
	/// -1 means the TOC stores this field as a constant or not at all.
	/// </summary>
	public long SizeAt = -1, ExtractAt = -1, OffsetAt = -1; // posicoes dos campos no CPK
}
