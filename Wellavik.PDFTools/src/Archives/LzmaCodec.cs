using System.Buffers.Binary;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// LZMA im Aufbau der Dateien <c>.lzma</c>: ein Eigenschaftsbyte, die Groesse des Wörterbuchs (4 Bytes),
/// die Groesse des Ergebnisses (8 Bytes, oder alle Bits auf eins, wenn der Strom mit der Endmarke
/// abschließt), dann der reine Strom.
/// </summary>
public static class LzmaCodec
{
  /// <summary>Die Vorgabe fuer die Obergrenze des entpackten Inhalts: 2²⁹ Bytes.</summary>
  public const int VorgabeDeckel = 536_870_912;

  private const long LaengeUnbekannt = -1;

  /// <summary>
  /// Entpackt eine <c>.lzma</c>-Datei.
  /// </summary>
  /// <param name="hoechstens">Die Obergrenze des entpackten Inhalts in Bytes.</param>
  public static byte[] Entpacke(ReadOnlySpan<byte> daten, int hoechstens = VorgabeDeckel)
  {
    // The header is 13 = 1 + 4 + 8 bytes. The four dictionary-size bytes are not read when
    // unpacking.
    if (daten.Length < 13)
      throw new InvalidDataException("Der LZMA-Kopf ist unvollstaendig (13 Bytes erwartet).");

    var eigenschaften = daten[0];
    // A stated size is checked against the cap before anything is unpacked.
    var entpackteGroesse = BinaryPrimitives.ReadUInt64LittleEndian(daten.Slice(5, 8));
    // Alle Bits auf eins: Der Strom schließt mit der Endmarke.
    var entpackteLaenge = entpackteGroesse == ulong.MaxValue
      ? LaengeUnbekannt
      : entpackteGroesse <= (ulong)hoechstens
        ? (long)entpackteGroesse
        : throw new InvalidDataException(
            $"Die LZMA-Datei nennt {entpackteGroesse} Bytes und ueberschreitet die Grenze von {hoechstens}.");

    return EntpackeRoh(eigenschaften, daten[13..], entpackteLaenge, hoechstens);
  }

  /// <summary>
  /// Entpackt die reine LZMA-Nutzlast ohne Kopf; eine negative <paramref name="entpackteGroesse"/> heisst,
  /// dass der Strom mit der Endmarke schliesst.
  /// </summary>
  public static byte[] EntpackeRoh(
    byte eigenschaften, ReadOnlySpan<byte> gepackt, long entpackteGroesse, int hoechstens = VorgabeDeckel)
  {
    var fenster = new LzmaFenster(hoechstens);
    var entpacker = new LzmaEntpacker(fenster);
    entpacker.SetzeEigenschaften(eigenschaften);
    entpacker.SetzeZustandZurueck();
    entpacker.Entpacke(gepackt, entpackteGroesse);
    return fenster.Ergebnis();
  }

  /// <summary>
  /// Packt Daten zu einem vollstaendigen <c>.lzma</c>-Paket (Eigenschaftsbyte, vier Bytes Wörterbuchgröße,
  /// acht Bytes Inhaltsgröße, dann der Strom).
  /// </summary>
  public static byte[] Packe(ReadOnlySpan<byte> daten, LzmaOptionen? optionen = null)
  {
    optionen ??= new LzmaOptionen();
    var woerterbuch = WoerterbuchFuer(optionen, daten.Length);
    // No end mark is written, because the header carries the exact size.
    var nutzlast = PackeRoh(daten, optionen, endmarke: false);

    var ausgabe = new byte[13 + nutzlast.Length];
    ausgabe[0] = optionen.Eigenschaftsbyte;
    // The dictionary size written here is the same value the packer was given.
    BinaryPrimitives.WriteUInt32LittleEndian(ausgabe.AsSpan(1, 4), (uint)woerterbuch);
    BinaryPrimitives.WriteUInt64LittleEndian(ausgabe.AsSpan(5, 8), (ulong)daten.Length);
    nutzlast.CopyTo(ausgabe.AsSpan(13));
    return ausgabe;
  }

  /// <summary>
  /// Packt Daten zu einer reinen LZMA-Nutzlast ohne Kopf.
  /// Mit <paramref name="endmarke"/> wird die Endmarke angefügt; fehlt sie, braucht
  /// der Entpacker die entpackte Groesse.
  /// </summary>
  public static byte[] PackeRoh(ReadOnlySpan<byte> daten, LzmaOptionen? optionen = null, bool endmarke = true)
  {
    optionen ??= new LzmaOptionen();
    var original = daten.ToArray();
    var packer = new LzmaPacker(original, optionen.Eigenschaftsbyte, WoerterbuchFuer(optionen, original.Length));
    return packer.PackeAbschnitt(0, original.Length, endmarke);
  }

  /// <summary>
  /// An explicit positive size is used unchanged. Otherwise, for example, 10000 bytes gives 4096,
  /// 8192, then 16384. Empty input gives 4096, and inputs of 64 MB or more stay at 1 &lt;&lt; 26.
  /// </summary>
  internal static int WoerterbuchFuer(LzmaOptionen optionen, int laenge)
  {
    if (optionen.Woerterbuch > 0)
      return optionen.Woerterbuch;

    // Die kleinste Zweierpotenz ab 4 KB, die den Inhalt fasst, hoechstens 64 MB.
    var woerterbuch = 4096;
    while (woerterbuch < laenge && woerterbuch < 1 << 26)
      woerterbuch <<= 1;
    return woerterbuch;
  }
}
