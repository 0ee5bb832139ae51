using System.Buffers.Binary;

namespace Wellavik.PDFTools.Archives;

/// <summary>Die Einstellungen eines LZ4-Rahmens beim Packen.</summary>
public sealed class Lz4FrameOptions
{
  /// <summary>Die Blockgroesse: 65536, 262144, 1048576 oder 4194304 Bytes.</summary>
  public int BlockGroesse { get; init; } = 65536;

  /// <summary>Ob jeder Block eine eigene Pruefsumme bekommt.</summary>
  public bool MitBlockPruefsumme { get; init; }

  /// <summary>Ob der Rahmen die Pruefsumme ueber den ganzen Inhalt traegt.</summary>
  public bool MitInhaltsPruefsumme { get; init; } = true;

  /// <summary>Ob der Rahmenkopf die Inhaltsgroesse nennt.</summary>
  public bool MitInhaltsgroesse { get; init; }
}

/// <summary>Der wachsende Ausgabepuffer beim Entpacken, gedeckelt auf eine Hoechstgroesse.</summary>
internal sealed class Lz4Ausgabe(int hoechstens)
{
  private byte[] _puffer = new byte[Math.Min(hoechstens, 64 * 1024)];

  /// <summary>Die Zahl der geschriebenen Bytes.</summary>
  public int Laenge { get; private set; }

  private void Platz(int mehr)
  {
    if ((long)Laenge + mehr > hoechstens)
      throw new InvalidDataException($"Der entpackte LZ4-Inhalt uebersteigt die Obergrenze von {hoechstens} Bytes.");
    if (Laenge + mehr > _puffer.Length)
      Array.Resize(ref _puffer, (int)Math.Min(hoechstens, Math.Max((long)_puffer.Length * 2, (long)Laenge + mehr)));
  }

  /// <summary>Haengt Bytes unveraendert an.</summary>
  public void SchreibeLiterale(ReadOnlySpan<byte> bytes)
  {
    Platz(bytes.Length);
    bytes.CopyTo(_puffer.AsSpan(Laenge));
    Laenge += bytes.Length;
  }

  /// <summary>Kopiert <paramref name="laenge"/> Bytes von <paramref name="abstand"/> Bytes zurueck, auch ueberlappend.</summary>
  public void Kopiere(int abstand, int laenge)
  {
    Platz(laenge);
    int von = Laenge - abstand;
    for (int i = 0; i < laenge; i++)
      _puffer[Laenge + i] = _puffer[von + i];
    Laenge += laenge;
  }

  /// <summary>Die Bytes ab einer Stelle bis zum Ende.</summary>
  public ReadOnlySpan<byte> Ausschnitt(int anfang) => _puffer.AsSpan(anfang, Laenge - anfang);

  /// <summary>Der Inhalt als eigenes Feld.</summary>
  public byte[] ToArray() => _puffer.AsSpan(0, Laenge).ToArray();
}

/// <summary>
/// Der nackte LZ4-Block: Folgen aus Literalen und einer Rueckverweisung, ohne Laenge des Ergebnisses
/// und ohne Pruefsumme.
/// </summary>
public static class Lz4BlockCodec
{
  private const int MinVerweis = 4;
  private const int LetzteLiterale = 5;
  private const int LetzterVerweisAbstand = 12;
  private const int HashBits = 16;

  /// <summary>Packt einen Block (gierig, ein Treffer je Hashplatz).</summary>
  public static byte[] Encode(ReadOnlySpan<byte> daten)
  {
    using var aus = new MemoryStream(daten.Length / 2 + 16);
    var tabelle = new int[1 << HashBits];
    Array.Fill(tabelle, -1);
    int anker = 0;
    int p = 0;
    int grenze = daten.Length - LetzterVerweisAbstand;
    while (p < grenze)
    {
      uint vier = BinaryPrimitives.ReadUInt32LittleEndian(daten[p..]);
      int h = (int)((vier * 2654435761U) >> (32 - HashBits));
      int kandidat = tabelle[h];
      tabelle[h] = p;
      if (kandidat < 0 || p - kandidat > 65535 || BinaryPrimitives.ReadUInt32LittleEndian(daten[kandidat..]) != vier)
      {
        p++;
        continue;
      }
      int laenge = MinVerweis;
      int hoechst = daten.Length - LetzteLiterale - p;
      while (laenge < hoechst && daten[kandidat + laenge] == daten[p + laenge])
        laenge++;
      Sequenz(aus, daten[anker..p], p - kandidat, laenge);
      p += laenge;
      anker = p;
    }
    Sequenz(aus, daten[anker..], 0, 0);
    return aus.ToArray();
  }

  private static void Sequenz(MemoryStream aus, ReadOnlySpan<byte> literale, int abstand, int laenge)
  {
    int litKurz = Math.Min(literale.Length, 15);
    int verweisKurz = laenge == 0 ? 0 : Math.Min(laenge - MinVerweis, 15);
    aus.WriteByte((byte)(litKurz << 4 | verweisKurz));
    if (literale.Length >= 15)
      Verlaengerung(aus, literale.Length - 15);
    aus.Write(literale);
    if (laenge == 0)
      return;
    aus.WriteByte((byte)abstand);
    aus.WriteByte((byte)(abstand >> 8));
    if (laenge - MinVerweis >= 15)
      Verlaengerung(aus, laenge - MinVerweis - 15);
  }

  private static void Verlaengerung(MemoryStream aus, int rest)
  {
    while (rest >= 255)
    {
      aus.WriteByte(255);
      rest -= 255;
    }
    aus.WriteByte((byte)rest);
  }

  /// <summary>Entpackt einen Block, dessen Ergebnis genau <paramref name="groesse"/> Bytes lang ist.</summary>
  public static byte[] Decode(ReadOnlySpan<byte> block, int groesse)
  {
    var ziel = new Lz4Ausgabe(groesse);
    DecodeInto(block, ziel, 0, groesse);
    if (ziel.Laenge != groesse)
      throw new InvalidDataException($"Der LZ4-Block ergibt {ziel.Laenge} statt {groesse} Bytes.");
    return ziel.ToArray();
  }

  /// <summary>
  /// Entpackt einen Block ans Ende von <paramref name="ziel"/>. Verweise duerfen nicht vor
  /// <paramref name="untergrenze"/> reichen, der Block ergibt hoechstens <paramref name="hoechstens"/> Bytes.
  /// </summary>
  internal static void DecodeInto(ReadOnlySpan<byte> block, Lz4Ausgabe ziel, int untergrenze, int hoechstens)
  {
    int anfang = ziel.Laenge;
    int ip = 0;
    while (true)
    {
      if (ip >= block.Length)
        throw new InvalidDataException("Der LZ4-Block endet vor seiner letzten Sequenz.");
      int marke = block[ip++];
      int literale = marke >> 4;
      if (literale == 15)
        literale += LiesVerlaengerung(block, ref ip);
      if (literale > block.Length - ip)
        throw new InvalidDataException("Die Literale einer LZ4-Sequenz reichen ueber das Blockende.");
      if ((long)ziel.Laenge - anfang + literale > hoechstens)
        throw new InvalidDataException("Der LZ4-Block ergibt mehr Bytes als erlaubt.");
      ziel.SchreibeLiterale(block.Slice(ip, literale));
      ip += literale;
      if (ip == block.Length)
        return; // die letzte Sequenz hat keinen Verweis
      if (ip + 2 > block.Length)
        throw new InvalidDataException("Der Abstand einer LZ4-Sequenz ist abgeschnitten.");
      int abstand = block[ip] | block[ip + 1] << 8;
      ip += 2;
      if (abstand == 0 || ziel.Laenge - abstand < untergrenze)
        throw new InvalidDataException($"Ein LZ4-Verweis zeigt {abstand} Bytes zurueck, vor den erlaubten Anfang.");
      int laenge = marke & 0x0F;
      if (laenge == 15)
        laenge += LiesVerlaengerung(block, ref ip);
      laenge += MinVerweis;
      if ((long)ziel.Laenge - anfang + laenge > hoechstens)
        throw new InvalidDataException("Der LZ4-Block ergibt mehr Bytes als erlaubt.");
      ziel.Kopiere(abstand, laenge);
    }
  }

  private static int LiesVerlaengerung(ReadOnlySpan<byte> block, ref int ip)
  {
    int summe = 0;
    byte b;
    do
    {
      if (ip >= block.Length)
        throw new InvalidDataException("Eine LZ4-Laenge ist abgeschnitten.");
      b = block[ip++];
      summe += b;
      if (summe > int.MaxValue / 2)
        throw new InvalidDataException("Eine LZ4-Laenge ist unsinnig gross.");
    } while (b == 255);
    return summe;
  }
}
