using System.Buffers.Binary;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Das LZ4-Rahmenformat: Kennung, beschreibende Bytes mit Pruefsumme, Bloecke, Endmarke und die
/// Pruefsumme ueber den unkomprimierten Inhalt.
/// </summary>
/// <remarks>
/// <para>
/// <b>Warum das Rahmenformat und nicht der nackte LZ4-Block.</b> Der Block (<see cref="Lz4BlockCodec"/>) kennt
/// keine Länge des Ergebnisses und keine Prüfsumme. Der Rahmen liefert beides: die beschreibenden Bytes,
/// geprüft mit <see cref="XxHash32"/> (ausgewertet in dessen zweitem Byte), die Prüfsumme jedes Blocks
/// (Seed 0), die Endmarke aus vier Nullbytes und die Summe über den <em>gesamten unkomprimierten</em> Inhalt.
/// </para>
/// <para>
/// Ueberspringbare Rahmen (Kennungen <c>0x184D2A50</c> bis <c>0x184D2A5F</c>) werden beim Lesen übergangen.
/// Die Blockgröße muss eine der vier Standardgrößen sein.
/// </para>
/// </remarks>
public static class Lz4FrameCodec
{
  /// <summary>Die Vorgabe fuer die Obergrenze des entpackten Inhalts: 2³⁰ Bytes.</summary>
  public const int StandardDeckel = 1_073_741_824;

  /// <summary>Die Kennung eines LZ4-Rahmens: 0x184D2204.</summary>
  private const uint Kennung = 0x184D2204;

  /// <summary>
  /// Die Kennung des veralteten Legacy-Formats: 0x184C2102. Ein solcher Rahmen wird benannt abgelehnt — er
  /// hat weder Pruefsummen noch eine Blockgroessen-Angabe.
  /// </summary>
  private const uint LegacyKennung = 0x184C2102;

  /// <summary>
  /// Die erste Kennung der ueberspringbaren Rahmen; die Reihe reicht von 0x184D2A50 bis 0x184D2A5F.
  /// </summary>
  private const uint UeberspringbarUnten = 0x184D2A50;

  /// <summary>
  /// Wie weit ein abhaengiger Block in die vorigen Bloecke zurueckgreifen darf: 64 KB.
  /// </summary>
  private const int VerkettungsFenster = 0x10000;

  /// <summary>
  /// Prüft, ob ein LZ4-Rahmen vorliegt.
  /// </summary>
  public static bool IstRahmen(ReadOnlySpan<byte> daten)
    => daten.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(daten) == Kennung;

  /// <summary>
  /// Entpackt eine <c>.lz4</c>-Datei — <em>alle</em> ihre Rahmen. Ueberspringbare Rahmen der Kennungen
  /// 0x184D2A50 bis 0x184D2A5F werden uebergangen. Steht sonst etwas hinter den Rahmen, wird die Datei
  /// benannt abgelehnt.
  /// </summary>
  /// <remarks>
  /// Rahmen im Legacy-Format (<see cref="LegacyKennung"/>) werden nicht entpackt, sondern benannt abgelehnt.
  /// Der entpackte Inhalt geht gegen <paramref name="hoechstens"/>.
  /// </remarks>
  public static byte[] Decode(ReadOnlySpan<byte> daten, int hoechstens = StandardDeckel)
  {
    // A negative cap is refused before any input is read.
    ArgumentOutOfRangeException.ThrowIfNegative(hoechstens);

    var ziel = new Lz4Ausgabe(hoechstens);
    var ip = 0;
    // Fewer than four bytes cannot hold a magic number, so empty input is rejected here rather
    // than returning an empty array.
    if (daten.Length < 4)
      throw new InvalidDataException("Kein LZ4-Rahmen — die Kennung 04 22 4D 18 fehlt.");
    // Each pass reads one magic number at ip. The loop continues while at least four bytes remain,
    // so one to three trailing bytes fall through to the check below the loop.
    do
    {
      var kennung = BinaryPrimitives.ReadUInt32LittleEndian(daten[ip..]);
      if (kennung == Kennung)
      {
        ip = EinenRahmen(daten, ip + 4, ziel);
        continue;
      }
      // Masking the low four bits matches all sixteen skippable magic numbers, 0x184D2A50 through
      // 0x184D2A5F, with one comparison.
      if ((kennung & 0xFFFFFFF0) == UeberspringbarUnten)
      {
        ip = Ueberspringen(daten, ip + 4);
        continue;
      }

      // Ein Rahmen in der Legacy-Fassung 0x184C2102 traegt keine Pruefsummen und keine
      // Blockgroessen-Angabe; er wird benannt abgewiesen.
      if (kennung == LegacyKennung)
        throw new NotSupportedException(
          "Der Rahmen ist im veralteten Legacy-Format (Kennung 02 21 4C 18). Es traegt weder Pruefsummen " +
          "noch eine Blockgroessen-Angabe und wird hier nicht gelesen; ein neueres lz4 schreibt es auch nicht mehr.");

      // At offset 0 the input never began as a frame. That case gets a different message from
      // unknown bytes after a valid frame.
      if (ip == 0)
        throw new InvalidDataException("Kein LZ4-Rahmen — die Kennung 04 22 4D 18 fehlt.");

      throw new InvalidDataException(
        $"Hinter dem Rahmen stehen ab Versatz {ip} Bytes, die kein Rahmen sind.");
    }
    while (ip + 4 <= daten.Length);

    // This catches the one to three bytes the loop condition left unread.
    if (ip != daten.Length)
      throw new InvalidDataException(
        $"Hinter dem Rahmen stehen {daten.Length - ip} unerklaerte Bytes.");

    return ziel.ToArray();
  }

  /// <summary>
  /// Packt genau einen Rahmen mit unabhaengigen Bloecken.
  /// </summary>
  /// <remarks>
  /// Blockpruefsummen, Inhaltsgroesse und Inhaltspruefsumme haengen an <paramref name="optionen"/>. Die
  /// Blockgroesse muss 65536, 262144, 1048576 oder 4194304 Bytes betragen; eine andere Groesse wird abgelehnt.
  /// </remarks>
  public static byte[] Encode(ReadOnlySpan<byte> daten, Lz4FrameOptions? optionen = null)
  {
    var o = optionen ?? new Lz4FrameOptions();
    // The block size is checked before anything is written, so an unsupported size throws without
    // producing partial output.
    var kennung = Groessenkennung(o.BlockGroesse);

    using var ausgabe = new MemoryStream();

    // Die Kennung.
    Span<byte> zahl = stackalloc byte[4];
    BinaryPrimitives.WriteUInt32LittleEndian(zahl, Kennung);
    ausgabe.Write(zahl);

    // Die beschreibenden Bytes — und die Pruefsumme ueber sie. Keine Woerterbuchkennung.
    var kopf = new byte[o.MitInhaltsgroesse ? 10 : 2];
    // Bit 1 and the dictionary bit 0 stay clear. The reader rejects bit 1 and refuses frames that
    // name a dictionary.
    kopf[0] = (byte)(
      (1 << 6)                     // Fassung
      | 0x20                       // unabhaengige Bloecke
      | (o.MitBlockPruefsumme ? 0x10 : 0)
      | (o.MitInhaltsgroesse ? 0x08 : 0)
      | (o.MitInhaltsPruefsumme ? 0x04 : 0));
    // BD holds the size code in bits 4 to 6. For 65536 bytes that is 4 << 4 = 0x40.
    kopf[1] = (byte)(kennung << 4);
    if (o.MitInhaltsgroesse)
      BinaryPrimitives.WriteUInt64LittleEndian(kopf.AsSpan(2), (uint)daten.Length);
    ausgabe.Write(kopf);
    // The header checksum is bits 8 to 15 of XxHash32 with seed 0 over FLG, BD and the optional
    // size. The reader recomputes it over exactly this slice.
    ausgabe.WriteByte((byte)((XxHash32.Compute(kopf, 0) >> 8) & 0xFF));

    // Die Bloecke.
    for (var o_ = 0; o_ < daten.Length; o_ += o.BlockGroesse)
    {
      // Only the last block can be shorter than BlockGroesse.
      var block = daten.Slice(o_, Math.Min(o.BlockGroesse, daten.Length - o_));
      var gepackt = Lz4BlockCodec.Encode(block);

      // Ein Block, der nicht kleiner wird, wird unkomprimiert abgelegt: das hoechste Bit
      // der Laenge im Blockkopf ist dann gesetzt.
      var unkomprimiert = gepackt.Length >= block.Length;
      var abzulegen = unkomprimiert ? block : gepackt;
      BinaryPrimitives.WriteUInt32LittleEndian(
        zahl, (uint)abzulegen.Length | (unkomprimiert ? 0x80000000U : 0));
      ausgabe.Write(zahl);
      ausgabe.Write(abzulegen);
      if (o.MitBlockPruefsumme)
      {
        BinaryPrimitives.WriteUInt32LittleEndian(zahl, XxHash32.Compute(abzulegen, 0));
        ausgabe.Write(zahl);
      }
    }

    // Die Endmarke und die Pruefsumme ueber den ganzen unkomprimierten Inhalt.
    BinaryPrimitives.WriteUInt32LittleEndian(zahl, 0);
    ausgabe.Write(zahl);
    if (o.MitInhaltsPruefsumme)
    {
      BinaryPrimitives.WriteUInt32LittleEndian(zahl, XxHash32.Compute(daten, 0));
      ausgabe.Write(zahl);
    }

    return ausgabe.ToArray();
  }

  /// <summary>
  /// Entpackt <b>einen</b> Rahmen, dessen Kennung schon gelesen ist, und haengt den Inhalt an
  /// <paramref name="ziel"/> an.
  /// </summary>
  /// <returns>Der Lesestand hinter dem Rahmen.</returns>
  private static int EinenRahmen(ReadOnlySpan<byte> daten, int ip, Lz4Ausgabe ziel)
  {
    // The smallest header is FLG, BD and the one-byte header checksum.
    if (ip + 3 > daten.Length)
      throw new InvalidDataException("Der Rahmenkopf ist abgeschnitten.");

    var flg = daten[ip];
    var bd = daten[ip + 1];

    // Fassung 01, reservierte Bits und die Blockgroessen-Kennung pruefen.
    if ((flg & 0xC0) >> 6 is var version && version != 1)
      throw new InvalidDataException($"Der Rahmen nennt die Fassung {version}; das Format kennt nur die Fassung 1.");
    if ((flg & 0b0000_0010) != 0)
      throw new InvalidDataException("Im Rahmenkopf ist ein reserviertes Bit gesetzt.");
    // Bit 7 and bits 0 to 3 of BD are reserved.
    if ((bd & 0x8F) != 0)
      throw new InvalidDataException("Im Blockgroessen-Byte des Rahmenkopfs sind reservierte Bits gesetzt.");

    var blockUnabhaengig = (flg & 0b0010_0000) != 0;
    var blockPruefsummen = (flg & 0b0001_0000) != 0;
    var hatInhaltsgroesse = (flg & 0b0000_1000) != 0;
    var inhaltsPruefsumme = (flg & 0b0000_0100) != 0;
    var hatWoerterbuch = (flg & 0b0000_0001) != 0;
    var achtgroessenkennung = (bd & 0b111_0000) >> 4;
    if (achtgroessenkennung < 4)
      throw new InvalidDataException($"Der Rahmen nennt die unzulaessige Blockgroessen-Kennung {achtgroessenkennung}.");

    // Code 4 gives 1 << 16 = 65536 and code 7 gives 1 << 22 = 4194304. Codes below 4 were rejected
    // above, so the shift stays inside int.
    var blockAchtgroesse = 1 << (2 * achtgroessenkennung + 8);

    // Laenge der Kopffelder: FLG und BD, dazu Inhaltsgroesse 8 und Woerterbuchkennung 4 Bytes.
    var feldlaenge = 2 + (hatInhaltsgroesse ? 8 : 0) + (hatWoerterbuch ? 4 : 0);
    if (ip + feldlaenge + 1 > daten.Length)
      throw new InvalidDataException("Der Rahmenkopf ist abgeschnitten.");

    // Ein Woerterbuch ist nicht mitgereicht.
    if (hatWoerterbuch)
      throw new NotSupportedException(
        "Der Rahmen nennt ein Woerterbuch (DictID). Ohne genau dieses Woerterbuch ist er nicht " +
        "entpackbar, und es gibt hier keinen Weg, eines mitzugeben — deshalb wird er benannt abgelehnt statt still falsch gelesen.");

    // Die Prüfsumme des Rahmenkopfs: das zweite Byte von XxHash32 ueber die Kopffelder.
    var erwarteteHeaderpruefsumme = (byte)((XxHash32.Compute(daten.Slice(ip, feldlaenge), 0) >> 8) & 0xFF);
    if (daten[ip + feldlaenge] != erwarteteHeaderpruefsumme)
      throw new InvalidDataException("Die Pruefsumme des Rahmenkopfs stimmt nicht — der Kopf ist verfaelscht.");

    // The content size follows FLG and BD directly, so it is read at ip + 2.
    ulong? inhaltsgroesse = hatInhaltsgroesse ? BinaryPrimitives.ReadUInt64LittleEndian(daten[(ip + 2)..]) : null;
    ip += feldlaenge + 1;

    // Die Bloecke bis zur Endmarke; am Ende die Gesamtgroesse gegenlesen.
    var anfang = ziel.Laenge;
    while (true)
    {
      if (ip + 4 > daten.Length)
        throw new InvalidDataException("Der Rahmen endet ohne Endmarke.");
      var rohkopf = BinaryPrimitives.ReadUInt32LittleEndian(daten[ip..]);
      ip += 4;
      if (rohkopf == 0)
        break; // Endmarke.

      var unkomprimiert = (rohkopf & 0x80000000) != 0;
      var laenge = (int)(rohkopf & 0x7FFFFFFF);
      // A header word of 0x80000000 would give length 0 with the raw bit set. It is rejected here,
      // because only an all-zero word ends the frame.
      if (laenge == 0 || laenge > blockAchtgroesse)
        throw new InvalidDataException(
          $"Ein Block nennt die Laenge {laenge}; zulaessig sind 1 bis {blockAchtgroesse} Bytes.");
      // The block and its optional four-byte checksum must both fit in the remaining input.
      if (ip + laenge + (blockPruefsummen ? 4 : 0) > daten.Length)
        throw new InvalidDataException("Ein Block reicht ueber das Ende der Daten hinaus.");

      var rohblock = daten.Slice(ip, laenge);
      if (blockPruefsummen)
      {
        var erwarteteBlockpruefsumme = BinaryPrimitives.ReadUInt32LittleEndian(daten[(ip + laenge)..]);
        if (erwarteteBlockpruefsumme != XxHash32.Compute(rohblock, 0))
          throw new InvalidDataException("Die Block-Pruefsumme stimmt nicht — der Block ist verfaelscht.");
      }

      // Ein unabhaengiger Block greift nur auf sich selbst zurueck; ein abhaengiger hoechstens
      // 64 KB weit, aber nie vor den Rahmenanfang.
      var ziellaenge = ziel.Laenge;
      // For example, with anfang 0 and ziellaenge 100000, a dependent block may reach back to
      // 34464.
      var untergrenze = blockUnabhaengig ? ziellaenge : Math.Max(anfang, ziellaenge - VerkettungsFenster);

      if (unkomprimiert)
        ziel.SchreibeLiterale(rohblock);
      else
        Lz4BlockCodec.DecodeInto(rohblock, ziel, untergrenze, blockAchtgroesse);
      ip += laenge + (blockPruefsummen ? 4 : 0);
    }

    if (inhaltsgroesse is { } angesagt && (ulong)(ziel.Laenge - anfang) != angesagt)
      throw new InvalidDataException(
        $"Der Rahmen kuendigt {angesagt} Bytes an, entpackt wurden {ziel.Laenge - anfang}.");

    if (inhaltsPruefsumme)
    {
      if (ip + 4 > daten.Length)
        throw new InvalidDataException("Die Inhalts-Pruefsumme fehlt am Ende des Rahmens.");
      var erwartet = BinaryPrimitives.ReadUInt32LittleEndian(daten[ip..]);
      // The content checksum covers this frame's output only, not earlier frames in the same file.
      if (erwartet != XxHash32.Compute(ziel.Ausschnitt(anfang), 0))
        throw new InvalidDataException(
          "Die Inhalts-Pruefsumme stimmt nicht — der entpackte Inhalt weicht vom gepackten ab.");
      ip += 4;
    }

    return ip;
  }

  /// <summary>
  /// Überspringt einen Rahmen mit einer Kennung von 0x184D2A50 bis 0x184D2A5F.
  /// </summary>
  private static int Ueberspringen(ReadOnlySpan<byte> daten, int ip)
  {
    if (ip + 4 > daten.Length)
      throw new InvalidDataException("Der ueberspringbare Rahmen ist abgeschnitten.");
    var laenge = BinaryPrimitives.ReadUInt32LittleEndian(daten[ip..]);
    ip += 4;
    // Comparing against the remaining length avoids int overflow from a huge stated length. It
    // also makes the cast below fit.
    if (laenge > daten.Length - ip)
      throw new InvalidDataException("Der ueberspringbare Rahmen nennt mehr Bytes, als da sind.");
    return ip + (int)laenge;
  }

  /// <summary>
  /// Die Größenkennung des Rahmenkopfs zu einer der vier Standard-Blockgrößen; andere Größen werden abgelehnt.
  /// </summary>
  private static int Groessenkennung(int blockGroesse) => blockGroesse switch
  {
    1 << 16 => 4, // 65 536.
    1 << 18 => 5, // 262 144.
    1 << 20 => 6, // 1 048 576.
    1 << 22 => 7, // 4 194 304.
    _ => throw new ArgumentException(
      $"Die Blockgroesse {blockGroesse} kennt das LZ4-Rahmenformat nicht. Zulaessig sind genau " +
      "65536, 262144, 1048576 und 4194304 Bytes.",
      nameof(blockGroesse)),
  };
}
