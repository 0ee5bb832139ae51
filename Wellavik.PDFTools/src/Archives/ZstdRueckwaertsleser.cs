using System.IO;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Liest einen rückwärts laufenden Zstandard-Bitstrom: vom Bit unter der Endmarke im letzten Byte abwärts
/// bis zum Anfang des Abschnitts. Jenseits des Anfangs liefert er Nullen.
/// </summary>
internal sealed class ZstdRueckwaertsleser
{
  private readonly byte[] _daten;
  private readonly int _anfang;
  private int _pos;

  internal ZstdRueckwaertsleser(byte[] daten, int anfang, int laenge)
  {
    if (laenge <= 0)
      throw new InvalidDataException("Ein Zstandard-Bitstrom ist leer.");
    _daten = daten;
    _anfang = anfang;
    var letztes = daten[anfang + laenge - 1];
    if (letztes == 0)
      throw new InvalidDataException("Das letzte Byte eines Zstandard-Bitstroms traegt keine Endmarke.");
    // Reading starts just below the end marker: two bytes ending in 0x05 leave 8 + 2 = 10 bits.
    _pos = (laenge - 1) * 8 + HoechstesBit(letztes);
  }

  /// <summary>Noch nicht gelesene Bits.</summary>
  internal int Rest
  {
    get
    {
      return _pos;
    }
  }

  /// <summary>Die kommenden <paramref name="anzahl"/> Bits, ohne sie zu verbrauchen; das zuerst gelesene ist das höchste.</summary>
  internal uint Schau(int anzahl)
  {
    var wert = 0u;
    for (var i = 0; i < anzahl; i++)
    {
      var stelle = _pos - 1 - i;
      var bit = 0u;
      // Bits before the start of the section read as zero, so reading past the start never leaves
      // the array.
      if (stelle >= 0)
        bit = (uint)((_daten[_anfang + (stelle >> 3)] >> (stelle & 7)) & 1);
      wert = (wert << 1) | bit;
    }
    return wert;
  }

  internal void Ueberspringe(int anzahl)
  {
    _pos -= anzahl;
  }

  internal uint Lies(int anzahl)
  {
    var wert = Schau(anzahl);
    _pos -= anzahl;
    return wert;
  }

  /// <summary>Stelle des höchsten gesetzten Bits (0 für 0 und 1).</summary>
  internal static int HoechstesBit(uint wert)
  {
    var stelle = 0;
    while ((wert >>= 1) != 0)
      stelle++;
    return stelle;
  }
}
