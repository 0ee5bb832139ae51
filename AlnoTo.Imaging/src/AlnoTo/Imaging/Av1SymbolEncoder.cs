namespace AlnoTo.Imaging;

/// <summary>
///     Der Symbolcodierer fuer eine Kachel: Bereichscodierer nach AV1, Gegenstueck zu
///     <see cref="Av1SymbolDecoder" />.
/// </summary>
internal sealed class Av1SymbolEncoder : IAv1SymbolCoder
{
  private const Int32 ProbabilityShift = 6;

  private const Int32 MinimumProbability = 4;

  /// <summary>
  /// Entries are 16 bits because an output byte can carry an overflow bit from the range
  /// arithmetic; Finish folds these carries into the earlier bytes.
  /// </summary>
  private readonly List<UInt16> _partitionBuffer = new(1024);

  private Int64 _low;

  private Boolean _finished;

  private Int32 _rangeWindow = 32768;

  /// <summary>
  /// Counts the bits held in _low before a byte is ready. Starting at -9 means the first byte comes
  /// out once the normalisation shifts add up to 9.
  /// </summary>
  private Int32 _outputDelay = -9;

  /// <summary>Neuer Symbolcodierer ohne Symbole.</summary>
  internal Av1SymbolEncoder(Boolean disableCdfUpdate = false) => this.DisableCdfUpdate = disableCdfUpdate;

  /// <summary>Wahr, wenn die Aktualisierung der Wahrscheinlichkeiten abgeschaltet ist.</summary>
  internal Boolean DisableCdfUpdate { get; }

  /// <summary>Schreibt ein Symbol; die Tabelle lernt mit, ausser die Aktualisierung ist abgeschaltet.</summary>
  /// <param name="cdf">Die Kumulativtabelle mit dem nachgestellten Zaehler.</param>
  /// <param name="symbol">Der Symbolwert; das hoechstwertige hat den Wert <c>N - 1</c>.</param>
  internal void WriteSymbol(Span<UInt16> cdf, Int32 symbol)
  {
    if (cdf.Length < 3)
    {
      throw new ArgumentException(
        "AV1: Eine Wahrscheinlichkeitstabelle braucht mindestens zwei Symbole und den Zaehler.",
        nameof(cdf));
    }

    Int32 n = cdf.Length - 1;
    if (symbol < 0 || symbol >= n)
    {
      throw new ArgumentOutOfRangeException(nameof(symbol), symbol, $"AV1: das Alphabet hat {n} Symbole.");
    }

    // Coding happens before the update, the order the decoder uses; swapping them would code
    // against a table the decoder does not have.
    this.Encode(cdf, symbol, n);
    if (!this.DisableCdfUpdate)
    {
      Av1SymbolDecoder.UpdateCdf(cdf, symbol, n);
    }
  }

  /// <summary>Schreibt ein boolsches Symbol der festen Wahrscheinlichkeit 1/2.</summary>
  internal void WriteBool(Boolean bit)
  {
    Span<UInt16> cdf = [16384, 32768, 0];
    // Fixed table and no update, matching ReadBool.
    this.Encode(cdf, bit ? 1 : 0, 2);
  }

  /// <summary>Schreibt einen fest codierten Wert mit der angegebenen Bitmenge.</summary>
  internal void WriteLiteral(Int32 bits, UInt32 value)
  {
    // The bits < 32 guard matters because C# masks a shift count of 32 to 0, so value >> 32 would
    // be the value itself and every non-zero 32-bit value would be rejected. With bits 0, only
    // value 0 passes.
    if (bits < 0 || bits > 32 || (bits < 32 && (value >> bits) != 0))
    {
      throw new ArgumentOutOfRangeException(nameof(value), value, $"AV1: passt nicht in {bits} Bit.");
    }

    // Most significant bit first, as ReadLiteral expects.
    for (Int32 index = bits - 1; index >= 0; index--)
    {
      this.WriteBool(((value >> index) & 1) is not 0);
    }
  }

  /// <summary>Schliesst den Symbolstrom ab und liefert die Bytes.</summary>
  internal Byte[] Finish()
  {
    this.EnsureOpen();
    // Set before any output, so a second Finish or any later write throws.
    this._finished = true;

    Int64 low = this._low;
    Int32 bits = this._outputDelay;

    // Die verbliebenen Bits des Bereichswerts ausgeben, mit einem gesetzten Endbit.
    Int32 t = 10 + bits;
    // Rounds low up to a multiple of 0x4000 and sets bit 14 as the end marker.
    Int64 e = low + 0x3fff & ~0x3fffL | 0x4000;
    if (t > 0)
    {
      Int64 m = ((1L << (bits + 16)) - 1);
      do
      {
        this._partitionBuffer.Add((UInt16)(e >> (bits + 16)));
        e &= m;
        t -= 8;
        bits -= 8;
        m >>= 8;
      }
      while (t > 0);
    }

    // Uebertraege von hinten nach vorn in die Bytes einrechnen.
    Byte[] bytes = new Byte[this._partitionBuffer.Count];
    Int32 carry = 0;
    // Entries may exceed 255; e.g. entries 0x12 and 0x1FF give bytes 0x13 and 0xFF, the later
    // entry's overflow adding 1 to the earlier byte.
    for (Int32 index = this._partitionBuffer.Count - 1; index >= 0; index--)
    {
      carry += this._partitionBuffer[index];
      bytes[index] = (Byte)carry;
      carry >>= 8;
    }

    return bytes;
  }

  /// <inheritdoc />
  int IAv1SymbolCoder.Symbol(Span<UInt16> cdf, int value)
  {
    this.WriteSymbol(cdf, value);
    return value;
  }

  /// <inheritdoc />
  bool IAv1SymbolCoder.Bool(bool value)
  {
    this.WriteBool(value);
    return value;
  }

  /// <inheritdoc />
  uint IAv1SymbolCoder.Literal(int bits, uint value)
  {
    this.WriteLiteral(bits, value);
    return value;
  }

  /// <summary>Ein Symbol codieren: Bereichsteilung, dann Normierung.</summary>
  private void Encode(ReadOnlySpan<UInt16> cdf, Int32 symbol, Int32 n)
  {
    this.EnsureOpen();

    Int64 low = this._low;
    Int32 rng = this._rangeWindow;

    // Ableitung der Symbolgrenzen.
    Int32 r = Av1SymbolEncoder.EntropicBound(rng, cdf[symbol], symbol, n);
    // For the bool table at rng 32768, bit 1 adds 32768 - 16388 = 16380 to low and keeps 16388,
    // while bit 0 keeps 16380: the same split the decoder derives.
    if (symbol > 0)
    {
      Int32 l = Av1SymbolEncoder.EntropicBound(rng, cdf[symbol - 1], symbol - 1, n);
      low += rng - l;
      rng = l - r;
    }
    else
    {
      rng -= r;
    }

    this.Normalise(low, rng);
  }

  /// <summary>
  ///     Grenze des Bereichsfensters fuer einen Wert der Kumulativtabelle; dieselbe Rechnung
  ///     wie im Decodierer.
  /// </summary>
  private static Int32 EntropicBound(Int32 rng, UInt16 cdfValue, Int32 s, Int32 n)
  {
    Int32 cur = 32768 - cdfValue;
    // Must stay identical to the bound in Av1SymbolDecoder.Decode; any difference desynchronises
    // the two streams.
    return ((rng >> 8) * (cur >> Av1SymbolEncoder.ProbabilityShift) >> 1) + (Av1SymbolEncoder.MinimumProbability * (n - s - 1));
  }

  /// <summary>
  ///     Normierung des Bereichsfensters: Der Bereich wird wieder auf 15 Bits geschoben,
  ///     fertige Bits des Bereichswerts werden als Bytes ausgegeben.
  /// </summary>
  private void Normalise(Int64 low, Int32 rng)
  {
    Int32 d = 15 - Av1SymbolEncoder.FloorLog2(rng);
    Int32 c = this._outputDelay;
    Int32 s = c + d;
    // A byte is ready once the pending count reaches 0; with 8 or more, two bytes are written.
    if (s >= 0)
    {
      c += 16;
      Int64 m = (1L << c) - 1;
      if (s >= 8)
      {
        // Not masked to 8 bits, so a carry above bit 7 survives until Finish.
        this._partitionBuffer.Add((UInt16)(low >> c));
        low &= m;
        c -= 8;
        m >>= 8;
      }

      this._partitionBuffer.Add((UInt16)(low >> c));
      s = c + d - 24;
      low &= m;
    }

    this._low = low << d;
    // Shifting by d puts rng back into 32768..65535, and low is shifted alike so it keeps its
    // place.
    this._rangeWindow = rng << d;
    this._outputDelay = s;
  }

  /// <summary>Wirft, wenn der Symbolstrom schon abgeschlossen ist.</summary>
  private void EnsureOpen()
  {
    if (this._finished)
    {
      throw new InvalidOperationException("AV1: der Symbolstrom ist schon abgeschlossen.");
    }
  }

  /// <summary>Ganzzahliger dualer Logarithmus; fuer nicht positive Eingaben -1.</summary>
  private static Int32 FloorLog2(Int32 value) => value <= 0 ? -1 : System.Numerics.BitOperations.Log2((UInt32)value);
}
