using System;
using System.IO;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// FSE-Decodiertabelle: je Zustand Symbol, Zusatzbitanzahl und Grundwert des neuen Zustands, aus den normierten
/// Häufigkeiten gebaut.
/// </summary>
internal sealed class ZstdFseTabelle
{
  internal int Genauigkeit { get; private init; }
  internal ZstdFseEintrag[] Eintraege { get; private init; } = Array.Empty<ZstdFseEintrag>();

  /// <summary>
  /// Used for RLE mode: accuracy 0, one entry and zero bits, so the state never leaves 0.
  /// </summary>
  internal static ZstdFseTabelle Einzelwert(byte symbol)
  {
    return new ZstdFseTabelle
    {
      Genauigkeit = 0,
      Eintraege = new[] { new ZstdFseEintrag { Symbol = symbol, Bits = 0, NeuerZustand = 0 } },
    };
  }

  /// <summary>
  /// Baut die Tabelle aus den normierten Häufigkeiten: Symbole mit –1 von hinten in die Tabelle, die übrigen
  /// mit der Schrittweite <c>(Tabellengröße / 2) + (Tabellengröße / 8) + 3</c> verteilt, dann je Zustand die
  /// Bitanzahl und der Grundwert des neuen Zustands.
  /// </summary>
  internal static ZstdFseTabelle Baue(short[] haeufigkeiten, int maxSymbol, int genauigkeit)
  {
    if (genauigkeit < 1 || genauigkeit > 12)
      throw new InvalidDataException($"Unzulaessige FSE-Genauigkeit {genauigkeit}.");
    var tabellengroesse = 1 << genauigkeit;
    var symbole = new byte[tabellengroesse];
    var vorhandenZaehler = new int[maxSymbol + 1];
    var hakenOben = tabellengroesse - 1;
    for (var s = 0; s <= maxSymbol; s++)
    {
      // Symbols with -1 take one cell each from the top and count as occurrence 1. Their single
      // state therefore reads all accuracy bits, starting from 0.
      if (haeufigkeiten[s] == -1)
      {
        symbole[hakenOben--] = (byte)s;
        vorhandenZaehler[s] = 1;
      }
      else
      {
        vorhandenZaehler[s] = haeufigkeiten[s];
      }
    }
    // For 32 entries the step is 16 + 4 + 3 = 23; for 512 entries it is 323.
    var schrittweite = (tabellengroesse >> 1) + (tabellengroesse >> 3) + 3;
    var maske = tabellengroesse - 1;
    var platz = 0;
    for (var s = 0; s <= maxSymbol; s++)
    {
      for (var i = 0; i < haeufigkeiten[s]; i++)
      {
        symbole[platz] = (byte)s;
        platz = (platz + schrittweite) & maske;
        // Cells above hakenOben belong to -1 symbols and are skipped.
        while (platz > hakenOben)
          platz = (platz + schrittweite) & maske;
      }
    }
    // The spread ends back at cell 0 only when the counts exactly fill the remaining cells.
    if (platz != 0)
      throw new InvalidDataException("Die FSE-Haeufigkeiten fuellen die Tabelle nicht genau aus.");
    var eintraege = new ZstdFseEintrag[tabellengroesse];
    for (var u = 0; u < tabellengroesse; u++)
    {
      var symbol = symbole[u];
      // A symbol's states run from its count up to twice the count minus one. With count 3 at 32
      // entries, state 3 reads 4 bits from 16, and states 4 and 5 read 3 bits from 0 and from 8,
      // together covering all 32 targets.
      var zustand = vorhandenZaehler[symbol]++;
      if (zustand <= 0)
        throw new InvalidDataException("Unbrauchbarer FSE-Zustand beim Tabellenbau.");
      var bits = genauigkeit - ZstdRueckwaertsleser.HoechstesBit((uint)zustand);
      eintraege[u] = new ZstdFseEintrag
      {
        Symbol = symbol,
        Bits = (byte)bits,
        NeuerZustand = (ushort)((zustand << bits) - tabellengroesse),
      };
    }
    return new ZstdFseTabelle
    {
      Genauigkeit = genauigkeit,
      Eintraege = eintraege,
    };
  }

  /// <summary>Liest die Beschreibung einer FSE-Tabelle und füllt <paramref name="haeufigkeiten"/> mit den normierten Häufigkeiten (–1 für die kleinste Wahrscheinlichkeit). Gibt die Genauigkeit und den letzten gelesenen Symbolindex aus und liefert die Anzahl der verbrauchten Bytes.</summary>
  internal static int LiesHaeufigkeiten(
    ReadOnlySpan<byte> daten,
    int maxSymbol,
    int maxGenauigkeit,
    short[] haeufigkeiten,
    out int genauigkeit,
    out int geleseneSymbole)
  {
    if (daten.Length < 1)
      throw new InvalidDataException("Die FSE-Tabellenbeschreibung ist leer.");
    Array.Clear(haeufigkeiten);
    // The low four bits hold the accuracy minus 5, so values from 5 to 20 are possible before the
    // limit check.
    genauigkeit = (daten[0] & 0x0F) + 5;
    if (genauigkeit > maxGenauigkeit)
      throw new InvalidDataException($"FSE-Genauigkeit {genauigkeit} ueberschreitet die erlaubten {maxGenauigkeit}.");
    var bilanz = (1 << genauigkeit) + 1; // verbleibende Wahrscheinlichkeit plus eins
    var halbTabelle = 1 << genauigkeit;
    var stellenzahl = genauigkeit + 1;
    var symbol = 0;
    var setzeWiederholung = false;
    var bitStelle = 4; // Die ersten vier Bits tragen die Genauigkeit.
    while (bilanz > 1 && symbol <= maxSymbol)
    {
      if (setzeWiederholung)
      {
        // Lauf von Nullwerten: sechzehn Bits 0xFFFF stehen für 24, je zwei Bits mit dem Wert 3 für drei weitere.
        var soviele = symbol;
        while (LiesBits(daten, bitStelle, 16) == 0xFFFF)
        {
          soviele += 24;
          bitStelle += 16;
        }
        while (LiesBits(daten, bitStelle, 2) == 3)
        {
          soviele += 3;
          bitStelle += 2;
        }
        soviele += (int)LiesBits(daten, bitStelle, 2);
        bitStelle += 2;
        if (soviele > maxSymbol + 1)
          throw new InvalidDataException("Der Null-Lauf der FSE-Tabelle laeuft ueber das Alphabet hinaus.");
        while (symbol < soviele)
          haeufigkeiten[symbol++] = 0;
        setzeWiederholung = false;
        if (symbol > maxSymbol)
          break;
      }
      // Values whose low bits fall under this threshold use one bit fewer. At accuracy 5 with
      // nothing yet spent, 63 - 33 = 30, so values below 30 take 5 bits instead of 6.
      var ganzezahlBild = 2 * halbTabelle - 1 - bilanz;
      int wert;
      uint rest = LiesBits(daten, bitStelle, stellenzahl);
      if ((rest & (uint)(halbTabelle - 1)) < (uint)ganzezahlBild)
      {
        wert = (int)(rest & (halbTabelle - 1));
        bitStelle += stellenzahl - 1; // Kleine Werte kommen mit einem Bit weniger aus.
      }
      else
      {
        wert = (int)(rest & (2 * halbTabelle - 1));
        if (wert >= halbTabelle)
          wert -= ganzezahlBild;
        bitStelle += stellenzahl;
      }
      wert--; // Gespeichert ist die Häufigkeit plus eins; –1 steht für die kleinste Wahrscheinlichkeit.
      // A -1 uses one unit, just like a count of 1.
      bilanz -= wert < 0 ? -wert : wert;
      if (bilanz < 0)
        throw new InvalidDataException("Die FSE-Haeufigkeiten ueberschreiten die Tabellengroesse.");
      haeufigkeiten[symbol++] = (short)wert;
      setzeWiederholung = wert == 0;
      // As the remaining total drops, the field narrows, since no larger value can follow.
      while (bilanz < halbTabelle)
      {
        halbTabelle >>= 1;
        stellenzahl--;
      }
    }
    if (bilanz != 1)
      throw new InvalidDataException("Die FSE-Haeufigkeiten fuellen die Tabelle nicht aus.");
    //
    // Die Tabellenbeschreibung endet auf ganzen Bytes.
    //
    geleseneSymbole = symbol - 1;
    // The partial bits of the last byte belong to the description; the next field starts on the
    // following byte.
    var verbraucht = (bitStelle + 7) / 8;
    if (verbraucht > daten.Length)
      throw new InvalidDataException("Die FSE-Tabellenbeschreibung reicht ueber den Abschnitt hinaus.");
    return verbraucht;
  }

  /// <summary>Liest <paramref name="anzahl"/> Bits ab der Bitstelle, das niederwertigste zuerst; jenseits des Endes Nullen.</summary>
  internal static uint LiesBits(ReadOnlySpan<byte> d, int bitStelle, int anzahl)
  {
    uint w = 0;
    for (var i = 0; i < anzahl; i++)
    {
      var s = bitStelle + i;
      var b = s >> 3;
      if (b < d.Length && ((d[b] >> (s & 7)) & 1) != 0)
        w |= 1u << i;
    }
    return w;
  }
}
