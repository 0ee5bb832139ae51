/*
 * Decodes LZMA packets into a shared LzmaFenster. Each step reads an is-match bit, then either a
 * literal, a short repeat, a repeat of one of four remembered distances, or a new match. The state
 * number and the four distances persist between Entpacke calls, which lets LZMA2 chunks continue
 * one another. SetzeEigenschaften must come before Entpacke.
 */
namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Der Entpacker des LZMA-Stroms: liest Zeichen, Treffer und Wiederholungen aus dem Bereichsdecoder und
/// schreibt sie in das <see cref="LzmaFenster"/>.
/// </summary>
internal sealed class LzmaEntpacker
{
  private readonly LzmaFenster _fenster;

  private readonly LzmaModell _modell;
  /// <summary>
  /// Ranges from 0 to 11; below 7 the last packet was a literal, and together with the position
  /// bits it picks the probability context.
  /// </summary>
  private int _zustand;
  /// <summary>
  /// Distances are kept minus one, so 0 means the byte just written.
  /// </summary>
  private int _wiederholung0;
  private int _wiederholung1;
  private int _wiederholung2;
  private int _wiederholung3;

  /// <summary>Ob schon Eigenschaften gesetzt wurden.</summary>
  private bool _eigenschaftenGesetzt;

  /// <param name="fenster">
  /// Das Fenster, in das entpackt wird; es bleibt ueber mehrere Abschnitte erhalten (LZMA2).
  /// </param>
  public LzmaEntpacker(LzmaFenster fenster)
  {
    _fenster = fenster;
    _modell = new LzmaModell();
  }

  public bool EigenschaftenGesetzt => _eigenschaftenGesetzt;

  /// <summary>
  /// Setzt das Eigenschaftsbyte (lc, lp, pb) des Modells.
  /// </summary>
  public void SetzeEigenschaften(byte eigenschaften)
  {
    _modell.SetzeEigenschaften(eigenschaften);
    _eigenschaftenGesetzt = true;
  }

  /// <summary>
  /// Setzt Zustand, Wiederholungsabstaende und Wahrscheinlichkeiten zurueck.
  /// </summary>
  public void SetzeZustandZurueck()
  {
    _zustand = 0;
    _wiederholung0 = 0;
    _wiederholung1 = 0;
    _wiederholung2 = 0;
    _wiederholung3 = 0;
    _modell.SetzeZurueck();
  }

  /// <summary>
  /// Entpackt <paramref name="anzahl"/> Bytes, oder bis zur Endmarke, wenn <paramref name="anzahl"/>
  /// negativ ist.
  /// </summary>
  public void Entpacke(ReadOnlySpan<byte> gepackt, long anzahl)
  {
    if (!_eigenschaftenGesetzt)
      throw new InvalidDataException("Der LZMA-Strom nennt keine Eigenschaften.");

    var leser = new LzmaRangeDecoder(gepackt);
    // An unknown size runs until the end marker; otherwise the target is absolute, e.g. 100 bytes
    // already in the window and 50 requested give 150.
    var ende = anzahl < 0 ? long.MaxValue : _fenster.Laenge + anzahl;

    while (_fenster.Laenge < ende)
    {
      var positionsbit = _fenster.Verfuegbar & _modell.PositionsMaske;

      if (leser.LiesBit(_modell.IstTreffer, (_zustand << 4) + positionsbit) == 0)
      {
        LiesZeichen(leser);
        continue;
      }

      int laenge;
      if (leser.LiesBit(_modell.IstWiederholung, _zustand) != 0)
      {
        if (_fenster.Verfuegbar == 0)
          throw new InvalidDataException("Ein LZMA-Rueckgriff steht vor dem ersten Byte.");

        if (leser.LiesBit(_modell.IstWiederholungG0, _zustand) == 0)
        {
          if (leser.LiesBit(_modell.IstWiederholung0Lang, (_zustand << 4) + positionsbit) == 0)
          {
            // Ein-Byte-Wiederholung an derselben Entfernung.
            _zustand = _zustand < 7 ? 9 : 11;
            _fenster.Schreibe(_fenster.Zurueck(_wiederholung0 + 1));
            continue;
          }
        }
        else
        {
          int entfernung;
          if (leser.LiesBit(_modell.IstWiederholungG1, _zustand) == 0)
            entfernung = _wiederholung1;
          else
          {
            if (leser.LiesBit(_modell.IstWiederholungG2, _zustand) == 0)
              entfernung = _wiederholung2;
            else
            {
              entfernung = _wiederholung3;
              _wiederholung3 = _wiederholung2;
            }

            _wiederholung2 = _wiederholung1;
          }

          // The chosen distance moves to the front and the ones before it move back: choosing rep2
          // turns (r0, r1, r2, r3) into (r2, r0, r1, r3).
          _wiederholung1 = _wiederholung0;
          _wiederholung0 = entfernung;
        }

        laenge = _modell.WiederholLaenge.Lies(leser, positionsbit) + 2;
        _zustand = _zustand < 7 ? 8 : 11;
      }
      else
      {
        // A new match pushes the distances back and drops the oldest; rep0 is set only once the
        // new distance has been read.
        _wiederholung3 = _wiederholung2;
        _wiederholung2 = _wiederholung1;
        _wiederholung1 = _wiederholung0;

        laenge = _modell.Laenge.Lies(leser, positionsbit) + 2;
        _zustand = _zustand < 7 ? 7 : 10;

        var abstand = LiesAbstand(leser, laenge);
        // A distance of all ones is the end marker, accepted only when the size is unknown or has
        // been reached exactly.
        if (abstand == uint.MaxValue)
        {
          if (anzahl >= 0 && _fenster.Laenge != ende)
            throw new InvalidDataException("Der LZMA-Strom endet vor der angekuendigten Groesse.");
          return;
        }

        if (abstand >= _fenster.Verfuegbar)
          throw new InvalidDataException(
            $"Der LZMA-Rueckgriff um {abstand + 1u} zeigt vor den Anfang des Woerterbuchs.");

        _wiederholung0 = (int)abstand;
      }

      // Die Laenge an der angekuendigten Groesse kappen.
      if (anzahl >= 0 && _fenster.Laenge + laenge > ende)
        laenge = (int)(ende - _fenster.Laenge);
      // Copying byte by byte lets a match overlap its own output: distance 1 with length 5 repeats
      // the last byte five times.
      _fenster.Kopiere(_wiederholung0 + 1, laenge);
    }
  }

  private void LiesZeichen(LzmaRangeDecoder leser)
  {
    var vorigesByte = _fenster.VorigesByte;
    // The lc high bits of the previous byte and the masked position bits pick one 0x300-entry
    // table: lc 3, previous byte 0xA5 and position mask 0 give context 5 and base 3840.
    var zeichenZustand = ((_fenster.Verfuegbar & _modell.ZeichenPositionsMaske) << _modell.Lc)
                       + (vorigesByte >> (8 - _modell.Lc));
    var basis = 0x300 * zeichenZustand;
    var symbol = 1;

    // After a match, the byte at rep0 steers the probabilities through offset 0x100 or 0x200 by
    // its bit until a decoded bit differs; then the plain tree continues.
    if (_zustand >= 7)
    {
      // Nach einem Treffer wird das Zeichen gegen das Byte an der letzten Entfernung gelesen,
      // bis das erste Bit abweicht.
      var treffer = _fenster.Zurueck(_wiederholung0 + 1);
      var bit = 7;
      while (bit >= 0)
      {
        var offen = (treffer >> bit) & 1;
        var versatz = basis + ((1 + offen) << 8) + symbol;
        int knoten = leser.LiesBit(_modell.Zeichen, versatz);
        symbol = (symbol << 1) | knoten;
        if (offen != knoten)
        {
          bit--;
          break;
        }

        bit--;
      }

      while (bit >= 0)
      {
        symbol = (symbol << 1) | leser.LiesBit(_modell.Zeichen, basis + symbol);
        bit--;
      }
    }
    else
    {
      for (var bit = 7; bit >= 0; bit--)
        symbol = (symbol << 1) | leser.LiesBit(_modell.Zeichen, basis + symbol);
    }

    // The leading 1 ends up at bit 8 and falls off in the cast, so symbol 0x141 yields 0x41.
    _fenster.Schreibe((byte)symbol);
    _zustand = LzmaModell.NachZeichen(_zustand);
  }

  private uint LiesAbstand(LzmaRangeDecoder leser, int laenge)
  {
    var steckplatz = leser.LiesBaum(_modell.PosSteckplatz, LzmaModell.LaengeZuPosZustand(laenge) << 6, 6);
    if (steckplatz < 4)
      return (uint)steckplatz;

    var bits = (steckplatz >> 1) - 1;
    // Slot 9 gives 3 extra bits on base (2|1)<<3 = 24, so distances 24 to 31. Slots below 14 read
    // these bits in reverse; higher slots read direct bits plus four alignment bits.
    var abstand = (uint)((2 | (steckplatz & 1)) << bits);

    if (steckplatz < 14)
    {
      abstand += (uint)leser.LiesBaumRueckwaerts(_modell.SpezialPos, (int)abstand - steckplatz, bits);
    }
    else
    {
      abstand += leser.LiesDirekteBits(bits - 4) << 4;
      abstand += (uint)leser.LiesBaumRueckwaerts(_modell.Ausrichtung, 0, 4);
    }

    return abstand;
  }
}
