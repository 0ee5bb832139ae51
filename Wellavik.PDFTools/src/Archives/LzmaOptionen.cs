namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Die Einstellungen des LZMA-Packers.
/// </summary>
public sealed class LzmaOptionen
{
  /// <summary>Die Anzahl der Literal-Kontextbits (0–8). Vorgabe 3.</summary>
  public int Lc { get; init; } = 3;

  /// <summary>Die Anzahl der Literal-Positionsbits (0–4). Vorgabe 0.</summary>
  public int Lp { get; init; }

  /// <summary>Die Anzahl der Positionsbits (0–4). Vorgabe 2.</summary>
  public int Pb { get; init; } = 2;

  /// <summary>
  /// Die Größe des Wörterbuchs. 0 wählt die kleinste Zweierpotenz ab 4 KB, die den Inhalt fasst,
  /// hoechstens 64 MB.
  /// </summary>
  public int Woerterbuch { get; init; }

  /// <summary>
  /// Das Eigenschaftsbyte — «lc + 9*lp + 45*pb».
  /// </summary>
  public byte Eigenschaftsbyte
  {
    get
    {
      // The ranges are checked only when the byte is read, so invalid values pass init and fail at
      // first use.
      ArgumentOutOfRangeException.ThrowIfGreaterThan(Lc, 8);
      ArgumentOutOfRangeException.ThrowIfNegative(Lc);
      ArgumentOutOfRangeException.ThrowIfGreaterThan(Lp, 4);
      ArgumentOutOfRangeException.ThrowIfNegative(Lp);
      ArgumentOutOfRangeException.ThrowIfGreaterThan(Pb, 4);
      ArgumentOutOfRangeException.ThrowIfNegative(Pb);

      // The defaults lc 3, lp 0, pb 2 give 3 + 0 + 90 = 93. The maximum, 8 + 36 + 180 = 224, still
      // fits a byte.
      return (byte)(Lc + 9 * Lp + 45 * Pb);
    }
  }
}
