/*
 * Unpacks an LZMA2 stream chunk by chunk. Each control byte marks either a stored chunk or an LZMA
 * chunk, and for an LZMA chunk it also says what to reset first. One LzmaFenster gathers the
 * output of all chunks and serves as the dictionary. One LzmaEntpacker carries properties, state
 * and probabilities from chunk to chunk until a chunk resets them.
 */
namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Dekodiert einen LZMA2-Strom aus unkomprimierten und LZMA-komprimierten Abschnitten.
/// </summary>
public static class Lzma2Decoder
{
  /// <summary>
  /// Entpackt einen LZMA2-Strom bis zum Steuerabschnitt <c>0x00</c> oder bis zum Ende der Daten.
  /// </summary>
  public static byte[] Decode(ReadOnlySpan<byte> daten, int hoechstens = LzmaCodec.VorgabeDeckel)
  {
    var fenster = new LzmaFenster(hoechstens);
    var entpacker = new LzmaEntpacker(fenster);
    var ip = 0;

    while (ip < daten.Length)
    {
      var steuer = daten[ip++];
      if (steuer == 0)
        break;

      // Only 1 and 2 pass here, since 0 has already ended the loop; 1 also empties the dictionary,
      // while 2 keeps it.
      if ((uint)(steuer - 1) <= 1)
      {
        if (ip + 2 > daten.Length)
          throw new InvalidDataException("LZMA2 unkomprimierter Abschnitt bricht im Laengenkopf ab.");
        // The length is big-endian and stored minus one, so bytes 00 05 give 6 bytes and a stored
        // chunk holds 1 to 65536 bytes.
        var laenge = ((daten[ip] << 8) | daten[ip + 1]) + 1;
        ip += 2;
        if (ip + laenge > daten.Length)
          throw new InvalidDataException("LZMA2 unkomprimierter Abschnitt bricht vor Datenende ab.");
        if (steuer == 0x01)
          fenster.SetzeWoerterbuchZurueck();
        fenster.Schreibe(daten.Slice(ip, laenge));
        ip += laenge;
        entpacker.SetzeZustandZurueck();
        continue;
      }

      if (steuer < 0x80)
        throw new InvalidDataException($"Unbekannter LZMA2-Steuerabschnitt: 0x{steuer:X2}");

      if (ip + 4 > daten.Length)
        throw new InvalidDataException("LZMA2 komprimierter Abschnitt bricht im Laengenkopf ab.");

      // Bits 5 and 6 pick the reset: 0 resets nothing, 1 resets the state, 2 also reads new
      // properties, and 3 also empties the dictionary; control 0xE0 gives 3.
      var resetModus = (steuer >> 5) & 0x03;
      // The low five control bits extend the two bytes to 21 bits, plus one: control 0xE0 followed
      // by FF FF gives 65536.
      var entpackteLaenge = (((steuer & 0x1F) << 16) | (daten[ip] << 8) | daten[ip + 1]) + 1;
      ip += 2;
      var gepackteLaenge = ((daten[ip] << 8) | daten[ip + 1]) + 1;
      ip += 2;

      if (resetModus == 3)
      {
        if (ip >= daten.Length)
          throw new InvalidDataException("LZMA2 Modus 3 erwartet ein Eigenschaftsbyte.");
        fenster.SetzeWoerterbuchZurueck();
        var eigenschaften = daten[ip++];
        entpacker.SetzeEigenschaften(eigenschaften);
        entpacker.SetzeZustandZurueck();
      }
      else if (resetModus == 2)
      {
        if (ip >= daten.Length)
          throw new InvalidDataException("LZMA2 Modus 2 erwartet ein Eigenschaftsbyte.");
        var eigenschaften = daten[ip++];
        entpacker.SetzeEigenschaften(eigenschaften);
        entpacker.SetzeZustandZurueck();
      }
      else if (resetModus == 1)
      {
        entpacker.SetzeZustandZurueck();
      }

      if (gepackteLaenge < 0 || ip + gepackteLaenge > daten.Length)
        throw new InvalidDataException("LZMA2 komprimierter Abschnitt reicht ueber den Strom hinaus.");

      var nutzlast = daten.Slice(ip, gepackteLaenge);
      ip += gepackteLaenge;
      entpacker.Entpacke(nutzlast, entpackteLaenge);
    }

    return fenster.Ergebnis();
  }
}
