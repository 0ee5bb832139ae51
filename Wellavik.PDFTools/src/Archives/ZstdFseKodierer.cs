using System;
using System.IO;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Schreibt Bits vorwärts, das niederwertigste zuerst; der Decodierer liest den fertigen Strom rückwärts.
/// </summary>
internal sealed class ZstdBitschreiber
{
  private byte[] _daten = new byte[64];
  internal int Bits { get; private set; }

  internal void Schreibe(uint wert, int anzahl)
  {
    if (anzahl <= 0)
      return;
    Sorge(anzahl);
    for (var i = 0; i < anzahl; i++)
    {
      if (((wert >> i) & 1) != 0)
      {
        var s = Bits + i;
        // Bits are only ever ORed in, so bytes beyond Bits must stay zero; Array.Resize fills new
        // space with zeros.
        _daten[s >> 3] |= (byte)(1 << (s & 7));
      }
    }
    Bits += anzahl;
  }

  /// <summary>Schließt den Strom mit einer Endmarke ab.</summary>
  internal byte[] Beende()
  {
    // The end marker is the 1 just above the last data bit. The reader finds it as the highest set
    // bit of the last byte, so that byte is never zero.
    Schreibe(1, 1);
    return BeendeOhneMarke();
  }

  /// <summary>Wie <see cref="Beende"/>, aber ohne die Endmarke.</summary>
  internal byte[] BeendeOhneMarke()
  {
    // Table descriptions are read forwards and end on whole bytes, so they carry no marker.
    var laenge = (Bits + 7) / 8;
    return _daten.AsSpan(0, laenge).ToArray();
  }

  private void Sorge(int zusatz)
  {
    // At least one spare byte is kept beyond the last bit to be written, and the buffer doubles
    // when more is needed.
    var noetig = (Bits + zusatz) / 8 + 2;
    if (noetig <= _daten.Length)
      return;
    var neu = _daten.Length;
    while (neu < noetig)
      neu *= 2;
    Array.Resize(ref _daten, neu);
  }
}

/// <summary>
/// FSE-Kodierer zur Decodiertabelle <see cref="ZstdFseTabelle"/>: schreibt die Zustandsübergänge so, daß der
/// Decodierer sie beim Rückwärtslesen wieder in die Symbolfolge auflöst.
/// </summary>
internal sealed class ZstdFseKodierer
{
  // Je Symbol: zu jedem Zielzustand der Zustand, von dem der Übergang ausgeht.
  private readonly int[][] _vorgaenger;
  // Je Symbol der erste Zustand, der es trägt (–1 sonst).
  private readonly int[] _erster;

  private ZstdFseKodierer(ZstdFseTabelle tabelle, int genauigkeit, int[][] vorgaenger, int[] erster)
  {
    Tabelle = tabelle;
    Genauigkeit = genauigkeit;
    _vorgaenger = vorgaenger;
    _erster = erster;
  }

  internal int Genauigkeit { get; }
  internal ZstdFseTabelle Tabelle { get; }

  /// <summary>Kodierer für eine Tabelle mit nur einem Symbol; er schreibt keine Bits.</summary>
  internal static ZstdFseKodierer Einzelwert(byte symbol)
  {
    var tabelle = ZstdFseTabelle.Einzelwert(symbol);
    var vorgaenger = new int[symbol + 1][];
    // The arrays reach up to the symbol so that lookups by symbol index stay in range.
    vorgaenger[symbol] = new[] { 0 };
    var erster = new int[symbol + 1];
    Array.Fill(erster, -1);
    erster[symbol] = 0;
    return new ZstdFseKodierer(tabelle, 0, vorgaenger, erster);
  }

  internal static ZstdFseKodierer Baue(short[] haeufigkeiten, int maxSymbol, int genauigkeit)
  {
    var tabelle = ZstdFseTabelle.Baue(haeufigkeiten, maxSymbol, genauigkeit);
    var groesse = 1 << genauigkeit;
    var vorgaenger = new int[maxSymbol + 1][];
    var erster = new int[maxSymbol + 1];
    Array.Fill(erster, -1);
    //
    // Jeder Zustand führt mit seinen Zusatzbits in einen Bereich von Zielzuständen; dort wird er als Vorgänger vermerkt.
    //
    for (var zustand = 0; zustand < groesse; zustand++)
    {
      var eintrag = tabelle.Eintraege[zustand];
      var sym = eintrag.Symbol;
      if (sym > maxSymbol)
        throw new InvalidDataException("Die FSE-Tabelle traegt ein Symbol ausserhalb des Alphabets.");
      // Only present symbols get an array; for any other symbol Schreibe throws.
      vorgaenger[sym] ??= new int[groesse];
      if (erster[sym] < 0)
        erster[sym] = zustand;
      var bereich = 1 << eintrag.Bits;
      for (var k = 0; k < bereich; k++)
        vorgaenger[sym][eintrag.NeuerZustand + k] = zustand;
    }
    return new ZstdFseKodierer(tabelle, genauigkeit, vorgaenger, erster);
  }

  /// <summary>Ein Zustand, der das Symbol trägt (Anfangszustand der Kodierung).</summary>
  internal int IrgendeinZustand(byte symbol)
  {
    if (symbol >= _erster.Length || _erster[symbol] < 0)
      throw new InvalidDataException($"Das Symbol {symbol} kommt in der FSE-Tabelle nicht vor.");
    // Encoding may start in any state of the symbol; the first one is taken.
    return _erster[symbol];
  }

  /// <summary>Schreibt die Bits, mit denen der Decodierer vom Zustand des Symbols in den Zielzustand gelangt, und liefert diesen Ausgangszustand.</summary>
  internal int Schreibe(ZstdBitschreiber schreiber, byte symbol, int zielZustand)
  {
    // RLE tables carry no state bits.
    if (Genauigkeit == 0)
      return 0;
    var vorg = symbol < _vorgaenger.Length ? _vorgaenger[symbol] : null;
    if (vorg == null)
      throw new InvalidDataException($"Das Symbol {symbol} kommt in der FSE-Tabelle nicht vor.");
    var startzustand = vorg[zielZustand];
    var eintrag = Tabelle.Eintraege[startzustand];
    // The decoder adds these bits to the start state's NeuerZustand and so arrives at zielZustand.
    schreiber.Schreibe((uint)(zielZustand - eintrag.NeuerZustand), eintrag.Bits);
    return startzustand;
  }

  /// <summary>Normiert die Häufigkeiten auf eine Tabelle von 2^Genauigkeit Einträgen. Die Genauigkeit sinkt von <paramref name="maxGenauigkeit"/> bis höchstens 5, solange die halbe Tabelle noch alle Symbole und die Gesamtzahl faßt; jedes vorkommende Symbol bekommt wenigstens eins. Liefert die Genauigkeit.</summary>
  internal static int Normiere(int[] zaehler, int maxSymbol, int gesamt, int maxGenauigkeit, short[] norm)
  {
    var vorhanden = 0;
    for (var i = 0; i <= maxSymbol; i++)
      if (zaehler[i] > 0)
        vorhanden++;
    if (vorhanden == 0 || gesamt <= 0)
      throw new InvalidDataException("Es gibt keine Haeufigkeiten zu normieren.");
    var genauigkeit = maxGenauigkeit;
    // The accuracy drops, never below 5, while half the table still holds both the distinct
    // symbols and the total count. For example, 100 sequences with a maximum of 9 give 7, a table
    // of 128 entries.
    while (genauigkeit > 5 && (1 << (genauigkeit - 1)) >= vorhanden && (1 << (genauigkeit - 1)) >= gesamt)
      genauigkeit--;
    var zieleSumx = 1 << genauigkeit;
    Array.Clear(norm);
    var summe = 0;
    var groesstes = -1;
    for (var i = 0; i <= maxSymbol; i++)
    {
      if (zaehler[i] <= 0)
        continue;
      // For example, counts 90, 9 and 1 out of 100 on 128 entries scale to 115, 11 and 1; the
      // missing 1 goes to the largest, making it 116.
      var n = (int)((long)zaehler[i] * zieleSumx / gesamt);
      if (n < 1)
        n = 1;
      norm[i] = (short)n;
      summe += n;
      if (groesstes < 0 || n > norm[groesstes])
        groesstes = i;
    }
    // Raising small counts to 1 can overshoot; the excess is taken one unit at a time from the
    // largest entry above 1.
    while (summe > zieleSumx)
    {
      var k = -1;
      for (var i = 0; i <= maxSymbol; i++)
        if (norm[i] > 1 && (k < 0 || norm[i] > norm[k]))
          k = i;
      if (k < 0)
        throw new InvalidDataException("Die FSE-Tabelle ist zu klein fuer die vorkommenden Symbole.");
      norm[k]--;
      summe--;
    }
    if (summe < zieleSumx)
      norm[groesstes] = (short)(norm[groesstes] + (zieleSumx - summe)); // Den Rest bekommt das häufigste Symbol.
    return genauigkeit;
  }

  /// <summary>Schreibt die Beschreibung der normierten Häufigkeiten, wie <see cref="ZstdFseTabelle.LiesHaeufigkeiten"/> sie liest; ohne Endmarke.</summary>
  internal static byte[] SchreibeBeschreibung(short[] norm, int maxSymbol, int genauigkeit)
  {
    var schreiber = new ZstdBitschreiber();
    // This mirrors LiesHaeufigkeiten step by step, so any change to the field widths must be made
    // in both places.
    schreiber.Schreibe((uint)(genauigkeit - 5), 4);
    var bilanz = (1 << genauigkeit) + 1; // verbleibende Wahrscheinlichkeit plus eins
    var halbTabelle = 1 << genauigkeit;
    var stellenzahl = genauigkeit + 1;
    var symbol = 0;
    var letztesProbeVornanzahl = false;
    while (bilanz > 1 && symbol <= maxSymbol)
    {
      if (letztesProbeVornanzahl)
      {
        // Lauf von Nullwerten nach einer Null: je 24 als sechzehn Bits 0xFFFF, je drei als zwei Bits mit dem Wert 3, der Rest in zwei Bits.
        var anfang = symbol;
        // Zeros that follow a zero are written as a run count, not one by one.
        while (symbol <= maxSymbol && norm[symbol] == 0)
          symbol++;
        var soviele = symbol - anfang;
        while (soviele >= 24)
        {
          soviele -= 24;
          schreiber.Schreibe(0xFFFF, 16);
        }
        while (soviele >= 3)
        {
          soviele -= 3;
          schreiber.Schreibe(3, 2);
        }
        schreiber.Schreibe((uint)soviele, 2);
        letztesProbeVornanzahl = false;
        if (symbol > maxSymbol)
          break;
      }
      var wert = norm[symbol++];
      // The threshold is taken before this value is subtracted, just as the reader does.
      var ganzezahlBild = 2 * halbTabelle - 1 - bilanz;
      bilanz -= wert < 0 ? -wert : wert;
      var wertOhneMinus = wert + 1; // Geschrieben wird die Häufigkeit plus eins.
      var bitanzahl = stellenzahl;
      // Large values are shifted up by the threshold and small values drop one bit. At accuracy 5,
      // a first count of 10 is written as 11 in 5 bits.
      if (wertOhneMinus >= halbTabelle)
        wertOhneMinus += ganzezahlBild;
      else if (wertOhneMinus < ganzezahlBild)
        bitanzahl--;
      schreiber.Schreibe((uint)wertOhneMinus, bitanzahl);
      letztesProbeVornanzahl = wert == 0;
      while (bilanz < halbTabelle)
      {
        halbTabelle >>= 1;
        stellenzahl--;
      }
    }
    return schreiber.BeendeOhneMarke();
  }
}
