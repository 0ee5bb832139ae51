namespace AlnoTo.Imaging;

// Bits lesend ueber eine Byte-Tafel gehen, von der oberen Kante jedes Bytes aus; die Daten werden beim Anlegen kopiert.
internal sealed class BitReader(ReadOnlySpan<byte> data)
{
  private readonly ReadOnlyMemory<byte> _data = data.ToArray();
  private int _bytePos;
  private int _bitPos; // 0..7, von der oberen Kante aus

  /// <summary>
  /// A partly read last byte still counts as not exhausted.
  /// </summary>
  public bool Exhausted => _bytePos >= _data.Length;

  /// <summary>
  /// Drops the rest of a partly read byte; on a byte boundary nothing moves.
  /// </summary>
  public void AlignToByte()
  {
    if (_bitPos != 0)
    {
      _bitPos = 0;
      _bytePos++;
    }
  }

  // Die Lage als (Byte, Bit), lesbar und setzbar — so laesst sich ein Leseversuch zuruecknehmen.
  public (int Byte, int Bit) Position { get => (_bytePos, _bitPos); set => (_bytePos, _bitPos) = value; }

  // Der Zeilenanfang: mindestens elf Nullen, gefolgt von einer Eins. Passt es nicht — zu wenige oder mehr als 64 Nullen, oder die
  // Tafel ist aus — geht die Lage zurueck und es gibt kein EOL.
  public bool TrySkipEndOfLine()
  {
    var restore = Position;
    int zeros = 0;
    // At most 65 zeros are read, and the 65th is rejected below; a match also consumes the closing
    // one, so 000000000001 is the shortest accepted line end.
    do
    {
      int bit = ReadBit();
      if (bit < 0)
      {
        Position = restore; // die Tafel ist aus; den Kandidaten gibt es nicht hier
        return false;
      }

      if (bit != 0)
      {
        break;
      }

      zeros++;
    }
    while (zeros <= 64);

    if (zeros < 11 || zeros > 64)
    {
      Position = restore;
      return false;
    }

    return true;
  }

  public int ReadBitPublic() => ReadBit();

  // -1 bei Erschoepfung
  private int ReadBit()
  {
    if (_bytePos >= _data.Length)
    {
      return -1;
    }

    int bit = (_data.Span[_bytePos] >> (7 - _bitPos)) & 1;
    _bitPos++;
    if (_bitPos == 8)
    {
      _bitPos = 0;
      _bytePos++;
    }

    return bit;
  }

  public CcittMode ReadMode()
  {
    // Starting at 1 keeps leading zeros in the key: bits 0, 0, 1 give 0b1001 = 9, a lone 1 gives
    // 0b11 = 3. Running out, or no match within 14 bits, gives EndOfBlock without putting the bits
    // back.
    int code = 1;
    for (int i = 0; i < 14; i++)
    {
      int bit = ReadBit();
      if (bit < 0)
      {
        return CcittMode.EndOfBlock;
      }

      code = (code << 1) | bit;
      if (CcittCodes.Modes.TryGetValue(code, out CcittMode mode))
      {
        return mode;
      }

      if (code == 0x1001) // 000000000001, das EOL
      {
        return CcittMode.EndOfBlock;
      }
    }

    return CcittMode.EndOfBlock;
  }

  // -1 bei Erschoepfung
  public int ReadRun(int color)
  {
    IReadOnlyDictionary<int, int> table = color == 0 ? CcittCodes.WhiteRuns : CcittCodes.BlackRuns;
    int length = 0;
    int part;
    // Parts of 64 or more are followed by another code and summed: parts 128 and 5 give 133. A
    // failed part returns -1 with its bits consumed.
    do
    {
      part = ReadCode(table);
      if (part < 0)
      {
        return -1;
      }

      length += part;
    }
    while (part >= 64); // makeup-Codes melden 64, 128, ... — der abschliessende ist kuerzer

    return length;
  }

  private int ReadCode(IReadOnlyDictionary<int, int> table)
  {
    // Same key scheme as ReadMode: a leading 1 followed by up to 14 bits read.
    int code = 1;
    for (int i = 0; i < 14; i++)
    {
      int bit = ReadBit();
      if (bit < 0)
      {
        return -1;
      }

      code = (code << 1) | bit;
      if (table.TryGetValue(code, out int value))
      {
        return value;
      }
    }

    return -1;
  }
}
