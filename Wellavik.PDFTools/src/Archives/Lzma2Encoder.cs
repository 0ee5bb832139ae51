namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Packt Daten zu einem LZMA2-Strom — das Gegenstueck zu <see cref="Lzma2Decoder"/>.
/// </summary>
public static class Lzma2Encoder
{
  /// <summary>
  /// Both limits match 16-bit length fields that store length minus one, so at most 65536 bytes
  /// each.
  /// </summary>
  private const int MaxChunkLaenge = 1 << 16;
  private const int MaxKomprimierteChunkLaenge = 1 << 16;

  public static byte[] Encode(ReadOnlySpan<byte> daten, LzmaOptionen? optionen = null)
  {
    optionen ??= new LzmaOptionen();
    var eigenschaften = optionen.Eigenschaftsbyte;
    // The packer is handed the whole input as an array, and each chunk is addressed by offsets
    // into it.
    var original = daten.ToArray();
    var woerterbuch = LzmaCodec.WoerterbuchFuer(optionen, original.Length);

    using var ausgabe = new MemoryStream();
    // Empty input produces only the 0x00 end mark.
    if (original.Length != 0)
    {
      // Ein Packer fuer den ganzen Strom; vor jedem weiteren Abschnitt wird sein Zustand zurueckgesetzt.
      var packer = new LzmaPacker(original, eigenschaften, woerterbuch);
      var erster = true;
      var eigenschaftenGeschrieben = false;

      for (var offset = 0; offset < original.Length;)
      {
        var aussenLaenge = Math.Min(MaxChunkLaenge, original.Length - offset);
        var aussenStart = offset;
        var aussenEnde = offset + aussenLaenge;
        // Every chunk after the first starts from a reset state. The decoder resets its state for
        // both raw chunks and mode 1 to 3 chunks.
        if (!erster)
          packer.SetzeZustandZurueck();
        var gepackt = packer.PackeAbschnitt(aussenStart, aussenEnde, false);

        // The chunk is stored raw when packing gains nothing or the packed size cannot fit the
        // 16-bit field.
        if (gepackt.Length >= aussenLaenge || gepackt.Length > MaxKomprimierteChunkLaenge)
        {
          // Unkomprimiert. <c>0x01</c> leert das Wörterbuch — nur am Strom-Anfang.
          SchreibeUnkomprimiertenChunk(ausgabe, original.AsSpan(aussenStart, aussenLaenge), erster);
          erster = false;
        }
        else
        {
          // After a raw first chunk no properties have been written yet, so the next packed chunk
          // must use mode 2.
          var modus = erster ? 3 : (!eigenschaftenGeschrieben ? 2 : 1);
          // Modus 3: Woerterbuch, Eigenschaften und Zustand neu. Modus 2: Eigenschaften und
          // Zustand neu. Modus 1: nur der Zustand.
          SchreibeKomprimiertenChunk(ausgabe, gepackt, aussenLaenge, eigenschaften, modus);
          erster = false;
          eigenschaftenGeschrieben = true;
        }

        offset = aussenEnde;
      }
    }

    // Steuerabschnitt 0x00: Endmarke.
    ausgabe.WriteByte(0x00);
    return ausgabe.ToArray();
  }

  private static void SchreibeUnkomprimiertenChunk(
    Stream ausgabe, ReadOnlySpan<byte> daten, bool woerterbuchZuruecksetzen)
  {
    ausgabe.WriteByte(woerterbuchZuruecksetzen ? (byte)0x01 : (byte)0x02);
    // The length is stored minus one in big-endian order.
    var laenge = daten.Length - 1;
    ausgabe.WriteByte((byte)((laenge >> 8) & 0xFF));
    ausgabe.WriteByte((byte)(laenge & 0xFF));
    ausgabe.Write(daten);
  }

  private static void SchreibeKomprimiertenChunk(
    Stream ausgabe, byte[] komprimiert, int entpackteLaenge, byte eigenschaften, int modus)
  {
    var entpackteLaengeMinus1 = entpackteLaenge - 1;
    var komprimierteLaengeMinus1 = komprimiert.Length - 1;

    // Steuerbyte: 1, zwei Bits Modus, die oberen fuenf Bits der entpackten Laenge.
    var steuer = 0x80 | (modus << 5) | ((entpackteLaengeMinus1 >> 16) & 0x1F);
    ausgabe.WriteByte((byte)steuer);
    ausgabe.WriteByte((byte)((entpackteLaengeMinus1 >> 8) & 0xFF));
    ausgabe.WriteByte((byte)(entpackteLaengeMinus1 & 0xFF));
    ausgabe.WriteByte((byte)((komprimierteLaengeMinus1 >> 8) & 0xFF));
    ausgabe.WriteByte((byte)(komprimierteLaengeMinus1 & 0xFF));
    if (modus is 2 or 3)
      ausgabe.WriteByte(eigenschaften);
    ausgabe.Write(komprimiert);
  }
}
