namespace AlnoTo.Imaging;

/// <summary>
/// Die Aufteilung einer Ganzzahl in eine Kommazahl und zusaetzliche Bits.
/// </summary>
internal readonly record struct JpegXlHybridUintConfig(int SplitExponent, int MsbInToken, int LsbInToken)
{
	/// <summary>Kommazahl, ab der die Trennstufe beginnt (2 hoch <see cref="SplitExponent"/>).</summary>
	public int SplitToken => 1 << SplitExponent;
}

/// <summary>
/// Die Lempel-Ziv-Angaben des Entropiecodes.
/// </summary>
internal sealed class JpegXlLz77Params
{
	public bool Enabled { get; set; }
	/// <summary>
	/// The default of 1 &lt;&lt; 20 (1048576) applies until it is set from the stream.
	/// </summary>
	public uint MinSymbol { get; set; } = 1 << 20;
	public uint MinLength { get; set; }
	public JpegXlHybridUintConfig LengthConfig { get; set; }
	public int DistanceContext { get; set; }
}

/// <summary>
/// Die Histogramme eines Entropiecodes samt Kontextzuordnung.
/// </summary>
internal sealed class JpegXlAnsCode
{
	/// <summary>Merkmale der gemeinsamen Histogrammtabellen.</summary>
	public JpegXlLz77Params Lz77 { get; } = new();
	public JpegXlHybridUintConfig[] UintConfig { get; set; } = [];
	public const int LogTabSize = 12;
	/// <summary>
	/// 1 &lt;&lt; 12 gives 4096 table entries.
	/// </summary>
	public const int TabSize = 1 << LogTabSize;
	public const uint Signature = 19; // 0x13
	public bool UsePrefixCode { get; set; }
	public int LogAlphaSize { get; set; }
	public JpegXlAliasEntry[] AliasTables { get; set; } = [];
	public JpegXlPrefixCode[] PrefixCodes { get; set; } = [];
	public byte[] ContextMap { get; set; } = [];
	public int[] DegenerateSymbols { get; set; } = [];
}
