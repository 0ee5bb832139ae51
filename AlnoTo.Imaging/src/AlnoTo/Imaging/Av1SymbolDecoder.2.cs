namespace AlnoTo.Imaging;

/// <summary>
///     Der Symboldecodierer nach AV1: Intervallteilung mit 15-Bit-Zaehlern und
///     adaptiven Wahrscheinlichkeiten.
/// </summary>
public sealed class Av1SymbolDecoder : IAv1SymbolCoder
{
  private const Int32 ProbabilityShift = 6;

  private const Int32 MinimumProbability = 4;

  private readonly ReadOnlyMemory<Byte> _data;

  private Int64 _bitPosition;

  private Int64 _value;

  private Int64 _range;

  /// <summary>
  /// Bits still unread in the data, minus the 15 held in the window. It goes negative once reading
  /// runs past the end. While it is not negative, _bitPosition + _maxBits equals data.Length * 8.
  /// </summary>
  private Int64 _maxBits;

  /// <summary>Baut den Decodierer ueber den zu lesenden Byte-Strom.</summary>
  /// <param name="data">Der Bitstrom der Kachel.</param>
  /// <param name="disableCdfUpdate">
  ///     Wahr, wenn die Wahrscheinlichkeiten ueber die Symbole hinweg stehen bleiben.
  /// </param>
  public Av1SymbolDecoder(ReadOnlyMemory<Byte> data, Boolean disableCdfUpdate = false)
  {
    this._data = data;
    this.DisableCdfUpdate = disableCdfUpdate;

    // Das Wertfenster ist bis zu 15 Bits breit: Der Decodierer fuellt es schon vor dem
    // ersten Symbol aus dem Strom; ueber das Ende hinaus wird mit Nullen aufgefuellt.
    Int32 fill = (Int32)Math.Min((Int64)data.Length * 8, 15L);
    UInt32 filled = this.ReadBits(fill);
    // The window is kept inverted by XOR with 32767. With fewer than 15 bits of data, the read
    // bits are shifted up so the missing low bits count as zeros before inversion.
    this._value = 32767L ^ (Int64)filled << 15 - fill;
    this._range = 32768;
    // Negative for streams shorter than 15 bits; e.g. 1 byte gives 8 - 15 = -7, and Decode then
    // reads no further real bits.
    this._maxBits = (Int64)data.Length * 8 - 15;
  }

  /// <summary>Wahr, wenn die Aktualisierung der Wahrscheinlichkeiten abgeschaltet ist.</summary>
  public Boolean DisableCdfUpdate { get; }

  /// <summary>Liest ein Symbol gegen seine Wahrscheinlichkeitstabelle.</summary>
  /// <param name="cdf">Die Kumulativtabelle mit dem nachgestellten Zaehler.</param>
  /// <returns>Der gelesene Symbolwert.</returns>
  public Int32 ReadSymbol(Span<UInt16> cdf)
  {
    if (cdf.Length < 3)
    {
      throw new ArgumentException(
        "AV1: Eine Wahrscheinlichkeitstabelle braucht mindestens zwei Symbole und den Zaehler.",
        nameof(cdf));
    }

    return this.Decode(cdf, update: !this.DisableCdfUpdate);
  }

  /// <summary>Liest ein boolsches Symbol der festen Wahrscheinlichkeit 1/2.</summary>
  public Boolean ReadBool()
  {
    // A new table each call with update off, so bools never adapt; the encoder's WriteBool uses
    // the same fixed table.
    Span<UInt16> cdf = [16384, 32768, 0];
    return this.Decode(cdf, false) is not 0;
  }

  /// <summary>Liest einen fest codierten Wert.</summary>
  /// <param name="bits">Anzahl der Bits, 0 bis 32.</param>
  public UInt32 ReadLiteral(int bits)
  {
    if (bits < 0 || bits > 32)
    {
      throw new ArgumentOutOfRangeException(nameof(bits), bits, "AV1: 0 bis 32 Bit sind erlaubt.");
    }

    UInt32 value = 0;
    for (Int32 index = 0; index < bits; index++)
    {
      // Most significant bit first, matching WriteLiteral; with 32 bits the first bit ends at bit
      // 31, so nothing is lost.
      value = (value * 2) + (this.ReadBool() ? 1u : 0u);
    }

    return value;
  }

  /// <summary>
  ///     Kernschritt des Symboldecodierers: Symbolsuche, Bereichsfortschreibung,
  ///     Normierung und (bei aktivem Update) Wahrscheinlichkeitsanpassung.
  /// </summary>
  private Int32 Decode(Span<UInt16> cdf, Boolean update)
  {
    Int32 n = cdf.Length - 1;
    Int64 range = this._range;
    Int64 value = this._value;

    // Symbolsuche: die Grenzen der Symbole der Reihe nach, bis der Wert nicht mehr darunter liegt.
    Int64 curr = range;
    Int64 v = curr;
    Int32 s = -1;
    // The loop stops at n - 1 at the latest. The last bound uses cdf[n - 1], which UpdateCdf never
    // changes, so a table ending in 32768 gives bound 0 and the last symbol takes every remaining
    // value.
    do
    {
      s++;
      curr = v;

      Int64 cdfValue = 32768 - cdf[s];
      // Same bound as Av1SymbolEncoder.EntropicBound, and the two must change together. Example
      // for the bool table at range 32768: symbol 0 has bound (128 * 256 >> 1) + 4 = 16388 and
      // symbol 1 has 0, so symbol 0 gets 16380 and symbol 1 gets 16388.
      v = ((this._range >> 8) * (cdfValue >> Av1SymbolDecoder.ProbabilityShift) >> 1) + (Av1SymbolDecoder.MinimumProbability * (n - s - 1));
    }
    while (s < n - 1 && value < v);

    this._range = curr - v;
    this._value = value - v;

    // Normierung: den Bereich wieder auf 15 Bits schieben und frische Bits nachlesen.
    if (this._range <= 0)
    {
      // A corrupt stream can leave the range at zero; clamping to 1 keeps FloorLog2 non-negative,
      // so the shift below is at most 15.
      this._range = 1;
    }

    // Brings the range back into 32768..65535; e.g. 16380 has log2 13, so it is shifted by 2 to
    // 65520.
    Int32 bits = 15 - Av1SymbolDecoder.FloorLog2(this._range);
    this._range <<= bits;
    Int32 available = (Int32)Math.Min(bits, Math.Max(0L, this._maxBits));
    UInt32 fresh = this.ReadBits(available);
    // Bits beyond the data enter as zeros through the padding shift and become ones through the
    // inversion. _bitPosition only moves by bits that really exist.
    this._value = ((Int64)fresh << bits - available) ^ ((this._value + 1L << bits) - 1L);
    this._maxBits -= bits;

    if (update)
    {
      // Updated after the symbol is found, as the encoder does, so both sides code each symbol
      // with the same table.
      Av1SymbolDecoder.UpdateCdf(cdf, s, n);
    }

    return s;
  }

  /// <summary>
  ///     Prueft die Endauffuellung des Symbolstroms: nach den gelesenen Bits ein gesetztes
  ///     Bit, danach bis zum Ende nur Nullen.
  /// </summary>
  internal Boolean HasConformantPadding()
  {
    // More than 14 bits were consumed past the end, so no data bit is left in the window to check.
    if (this._maxBits < -14)
    {
      return false;
    }

    // Position of the oldest data bit still in the window; bitsLast always works out to
    // data.Length * 8.
    Int64 bhwOffset = this._bitPosition - Math.Min(15L, this._maxBits + 15);
    Int64 bitsLast = this._bitPosition + Math.Max(0L, this._maxBits);

    // BitAt gives -1 outside the data, which also fails here.
    if (this.BitAt(bhwOffset) is not 1)
    {
      return false;
    }

    for (Int64 position = bhwOffset + 1; position < bitsLast; position++)
    {
      if (this.BitAt(position) is not 0)
      {
        return false;
      }
    }

    return true;
  }

  /// <summary>
  /// The value argument is ignored, and the result comes from the stream; the shared interface lets
  /// the same calling code drive either coder.
  /// </summary>
  int IAv1SymbolCoder.Symbol(Span<UInt16> cdf, int value) => this.ReadSymbol(cdf);

  bool IAv1SymbolCoder.Bool(bool value) => this.ReadBool();

  uint IAv1SymbolCoder.Literal(int bits, uint value) => this.ReadLiteral(bits);

  /// <summary>Liest das Bit an einer Bitposition des Stroms; ausserhalb des Strompuffers -1.</summary>
  private Int32 BitAt(Int64 position)
  {
    ReadOnlySpan<Byte> stream = this._data.Span;
    Int64 byteIndex = position >> 3;
    return position >= 0 && byteIndex < stream.Length ? (stream[(Int32)byteIndex] >> 7 - (Int32)(position & 7) & 1) : -1;
  }

  /// <summary>
  ///     Wahrscheinlichkeitsanpassung nach einem Symbol und Fortschreibung des
  ///     Benutzungszaehlers; der Codierer nutzt dieselbe Rechnung.
  /// </summary>
  internal static void UpdateCdf(Span<UInt16> cdf, Int32 symbol, Int32 n)
  {
    // Geschwindigkeit: abhaengig vom Zaehler und von der Alphabetgroesse.
    Int32 speed = 3 + ((cdf[n] > 15 ? 1 : 0) + (cdf[n] > 31 ? 1 : 0)) + Math.Min(Av1SymbolDecoder.FloorLog2(n), 2);
    // Speed examples: a fresh two-symbol table gives 3 + 0 + 1 = 4, and a 16-symbol table used 32
    // times gives 3 + 2 + 2 = 7, so adaptation slows as the counter grows.
    Int32 target = 0;
    for (Int32 index = 0; index < n - 1; index++)
    {
      if (index == symbol)
      {
        // From the coded symbol onward, entries move toward 32768, and below it toward 0, each by
        // the gap shifted right by speed; cdf[n - 1] is left out.
        target = 32768;
      }

      UInt16 current = cdf[index];
      cdf[index] = target < current ? (UInt16)(current - ((current - target) >> speed)) : (UInt16)(current + ((target - current) >> speed));
    }

    // The counter stops at 32, which caps its part of the speed.
    if (cdf[n] < 32)
    {
      cdf[n]++;
    }
  }

  /// <summary>Ganzzahliger dualer Logarithmus; fuer nicht positive Eingaben -1.</summary>
  private static Int32 FloorLog2(Int64 value) => value <= 0 ? -1 : System.Numerics.BitOperations.Log2((UInt64)value);

  /// <summary>Liest die naechsten Bits des Strompuffers als vorzeichenlose Zahl.</summary>
  private UInt32 ReadBits(Int32 count)
  {
    UInt32 result = 0;
    ReadOnlySpan<Byte> stream = this._data.Span;
    for (Int32 index = 0; index < count; index++)
    {
      UInt32 bit = 0;
      Int32 byteIndex = (Int32)(this._bitPosition >> 3);
      if (byteIndex < stream.Length)
      {
        bit = (UInt32)((stream[byteIndex] >> 7 - (Int32)(this._bitPosition & 7)) & 1);
      }

      result = (result << 1) | bit;
      this._bitPosition++;
    }

    return result;
  }
}
