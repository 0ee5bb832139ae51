/*
 * Turns text or bytes into a PDF417 codeword sequence and wraps it in a Pdf417Symbol with rows,
 * columns and an error correction level. The string overload converts to UTF-8 or Latin-1 bytes
 * and hands off to the byte overload. That overload validates the options, builds data codewords
 * from optional ECI codewords plus Pdf417Compaction output, and takes optional macro codewords
 * from Pdf417SegmentEncoder. It picks a level before the grid, because the level fixes how many
 * correction codewords must fit, then fills padding and appends ErrorCorrector output.
 */
using System.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Kodiert kulturneutralen Text oder rohe Bytes in ein PDF417-Modulraster.
/// </summary>
/// <remarks>
/// Die Codewortsequenz besteht aus der Längenangabe, optionalen ECI-Codewörtern, den kompaktierten Daten,
/// Padding mit Codewort 900, einem optionalen Makroblock und der Reed-Solomon-Fehlerkorrektur über <c>GF(929)</c>.
/// </remarks>
public static class Pdf417Encoder
{
    /// <summary>
    /// Upper bound on rows times columns; the final grid is checked against it again, because
    /// ceiling rounding and the 3-row minimum can push a fixed-row or fixed-column grid past the
    /// required count.
    /// </summary>
    private const int MaxCodewoerter = 928;
    /// <summary>
    /// Fills the unused data slots, and also serves as the base 900 when splitting large ECI
    /// values.
    /// </summary>
    private const int LatchTextzustand = 900;

    /// <summary>
    /// Kodiert einen kulturneutral gesetzten Text mit der vollständigen <see cref="Pdf417Encoder.Encode(byte[], Pdf417Options?)"/>-Überladung.
    /// </summary>
    public static Pdf417Symbol Encode(string text, Pdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Only an explicit UTF-8 choice takes this path; null options fall through to the Latin-1
        // check.
        if (options?.Zeichensatz == Pdf417Zeichensatz.Utf8)
        {
            return Encode(Encoding.UTF8.GetBytes(text), options);
        }

        foreach (var _sa_zeichen in text)
        {
            // Latin-1 maps only code points 0 to 255 to single bytes, so a higher char would be
            // lost by GetBytes.
            if (_sa_zeichen > 255)
            {
                throw new BarcodeEncodingException($"Das Zeichen '{_sa_zeichen}' (U+{(int)_sa_zeichen:X4}) gehört nicht zum ECI-000003-Zeichensatz Latin-1 und kann nicht als verlustfreie PDF417-Sequenz kodiert werden.");
            }
        }

        return Encode(Encoding.Latin1.GetBytes(text), options);
    }

    /// <summary>
    /// Kodiert beliebige Bytes als ISO-8859-1-Nutzdatenabbildung.
    /// </summary>
    public static Pdf417Symbol Encode(byte[] data, Pdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Der leere Dateninhalt ist unzulässig.");
        }

        var _sa_optionen = options ?? new Pdf417Options();
        _sa_options_pruefen(_sa_optionen);

        // ECI codewords come first and count as data for the level choice and sizing.
        var _sa_datenpelotons = new List<int>(_sa_ecipelotons(_sa_optionen.Eci));
        _sa_datenpelotons.AddRange(Pdf417Compaction.EncodeCodewords(data, _sa_optionen.Kompaktierung));

        var _sa_makropelotons = _sa_optionen.Makro is { } _sa_makro ? Pdf417SegmentEncoder.EncodeSegment(_sa_makro) : new List<int>();

        // The automatic level counts data, macro and the one length codeword; 10 data codewords
        // and no macro give 11, which selects level 2 with 8 correction codewords.
        var _sa_fehlerstufe = _sa_optionen.ErrorCorrectionLevel
            ?? _sa_fehlerkorrekturstufe(_sa_datenpelotons.Count + _sa_makropelotons.Count + 1);
        var _sa_worte = ErrorCorrector.GetEcCodewordCount(_sa_fehlerstufe);
        // Required capacity is data + macro + length + correction, so that example needs 19 cells.
        var (_sa_zeilen, _sa_spalten) = _sa_dimensionen_bestimmen(
            _sa_datenpelotons.Count + _sa_makropelotons.Count + 1 + _sa_worte,
            _sa_optionen,
            _sa_datenpelotons.Count,
            _sa_fehlerstufe);
        var _sa_gesamt = _sa_zeilen * _sa_spalten;
        if (_sa_gesamt > MaxCodewoerter)
        {
            throw new BarcodeEncodingException($"Die Symboldimension {_sa_zeilen} Zeilen x {_sa_spalten} Spalten liefert {_sa_gesamt} Codewörter und überschreitet die normative Symbolgröße von {MaxCodewoerter} Codewörtern.");
        }

        // The first codeword announces the size of the whole data region: itself, data, padding
        // and macro, everything before the correction codewords.
        var _sa_datenmaximum = _sa_gesamt - _sa_worte;
        var _sa_sequenz = new int[_sa_gesamt];
        _sa_sequenz[0] = _sa_datenmaximum;

        for (var _sa_index = 0; _sa_index < _sa_datenpelotons.Count; _sa_index++)
        {
            _sa_sequenz[_sa_index + 1] = _sa_datenpelotons[_sa_index];
        }

        // Padding runs from just after the data to where the macro block starts; with 20 cells, 8
        // correction and 10 data codewords the region is 12, so only index 11 gets 900.
        for (var _sa_index = _sa_datenpelotons.Count + 1; _sa_index < _sa_datenmaximum - _sa_makropelotons.Count; _sa_index++)
        {
            _sa_sequenz[_sa_index] = LatchTextzustand;
        }

        // The macro block sits at the end of the data region, directly before the correction
        // codewords.
        for (var _sa_index = 0; _sa_index < _sa_makropelotons.Count; _sa_index++)
        {
            _sa_sequenz[_sa_datenmaximum - _sa_makropelotons.Count + _sa_index] = _sa_makropelotons[_sa_index];
        }

        // Correction covers the length codeword, data, padding and macro, so none of them may
        // change after this point.
        var _sa_fehlerkorrektur = ErrorCorrector.ComputeErrorCodewords(_sa_sequenz[.._sa_datenmaximum], _sa_fehlerstufe);

        for (var _sa_index = 0; _sa_index < _sa_fehlerkorrektur.Count; _sa_index++)
        {
            _sa_sequenz[_sa_datenmaximum + _sa_index] = _sa_fehlerkorrektur[_sa_index];
        }

        return new Pdf417Symbol(_sa_zeilen, _sa_spalten, _sa_fehlerstufe, _sa_sequenz, _sa_optionen.Kompakt);
    }

    /// <summary>
    /// Values below 900 need one codeword after 927; larger ones use 926, the quotient by 900 minus
    /// one and the remainder, so 1000 becomes 926, 0, 100, and the validated maximum 810899 gives
    /// 899, 899.
    /// </summary>
    private static int[] _sa_ecipelotons(int? eci)
    {
        return eci switch
        {
            null => [],
            < LatchTextzustand => [927, eci.Value],
            _ => [926, eci.Value / LatchTextzustand - 1, eci.Value % LatchTextzustand],
        };
    }

    /// <summary>
    /// Thresholds apply to data + macro + length; the automatic choice never goes above level 5.
    /// </summary>
    private static int _sa_fehlerkorrekturstufe(int zielpelotons) => zielpelotons switch
    {
        <= 40 => 2,
        <= 160 => 3,
        <= 320 => 4,
        _ => 5,
    };

    /// <summary>
    /// Every failure throws BarcodeEncodingException before sizing, so an out-of-range level never
    /// reaches the ArgumentOutOfRangeException inside ErrorCorrector.
    /// </summary>
    private static void _sa_options_pruefen(Pdf417Options options)
    {
        if (options.ErrorCorrectionLevel is { } _sa_stufe && (_sa_stufe is < 0 or > ErrorCorrector.MaxSecurityLevel))
        {
            throw new BarcodeEncodingException($"Die Fehlerkorrekturstufe muss im normativen Bereich 0 bis {ErrorCorrector.MaxSecurityLevel} liegen; angegeben wurde {_sa_stufe}.");
        }

        if (options.Columns is { } _sa_spalten && (_sa_spalten is < 1 or > 30))
        {
            throw new BarcodeEncodingException($"Die Spaltenanzahl {_sa_spalten} liegt außerhalb des normativen Bereichs 1 bis 30.");
        }

        if (options.Eci is { } _sa_eci && (_sa_eci is < 0 or > 810899))
        {
            throw new BarcodeEncodingException($"Der ECI-Wert {_sa_eci} liegt außerhalb des normativen Bereichs 000000 bis 810899.");
        }

        if (options.ZeilenhoeheModule < 3)
        {
            throw new BarcodeEncodingException($"Die Zeilenhöhe {options.ZeilenhoeheModule} liegt unter dem normativen Minimum 3 Module.");
        }

        // NaN fails every comparison and would pass the <= 0 test, so it is matched separately;
        // negative infinity is caught by <= 0.
        if (options.Seitenverhaeltnis is <= 0 or double.NaN or double.PositiveInfinity)
        {
            throw new BarcodeEncodingException($"Das Seitenverhältnis {options.Seitenverhaeltnis} muss endlich und positiv sein.");
        }

        if (options.Rows is { } _sa_zeilen && (_sa_zeilen is < 3 or > 90))
        {
            throw new BarcodeEncodingException($"Die Zeilenanzahl {_sa_zeilen} liegt außerhalb des normativen Bereichs 3 bis 90.");
        }
    }

    /// <summary>
    /// Precedence is both fixed, then fixed columns, then fixed rows, else a search for the grid
    /// closest to the aspect ratio.
    /// </summary>
    private static (int Zeilen, int Spalten) _sa_dimensionen_bestimmen(
        int zielpelotons,
        Pdf417Options options,
        int datenpelotons,
        int fehlerkorrekturstufe)
    {
        if (zielpelotons > MaxCodewoerter)
        {
            throw new BarcodeEncodingException($"Die erforderliche Kapazität von {zielpelotons} Codewörtern überschreitet die normative Symbolgröße von {MaxCodewoerter} Codewörtern ({datenpelotons} Datenpelotons, Fehlerkorrekturstufe {fehlerkorrekturstufe}).");
        }

        if (options.Rows is { } _sa_zeilen && options.Columns is { } _sa_spalten)
        {
            if (_sa_zeilen * _sa_spalten < zielpelotons)
            {
                throw new BarcodeEncodingException($"Die angeforderte Symboldimension {_sa_zeilen} Zeilen x {_sa_spalten} Spalten liefert {_sa_zeilen * _sa_spalten} Codewörter und ist für die Sequenzkapazität {zielpelotons} zu klein.");
            }

            return (_sa_zeilen, _sa_spalten);
        }

        // Rows are the ceiling of capacity over columns, raised to the minimum of 3.
        if (options.Columns is { } _sa_fixspalten)
        {
            var _sa_berechnete_zeilen = Math.Max(3, _sa_zeilen_fuer_spalten(zielpelotons, _sa_fixspalten));

            if (_sa_berechnete_zeilen > 90)
            {
                throw new BarcodeEncodingException($"Für {_sa_fixspalten} Spalten sind {_sa_berechnete_zeilen} Zeilen erforderlich; das normative Maximum beträgt 90.");
            }

            return (_sa_berechnete_zeilen, _sa_fixspalten);
        }

        if (options.Rows is { } _sa_fixzeilen)
        {
            // The same ceiling helper divides by the fixed rows here to give columns.
            var _sa_berechnete_spalten = Math.Max(1, _sa_zeilen_fuer_spalten(zielpelotons, _sa_fixzeilen));

            if (_sa_berechnete_spalten > 30)
            {
                throw new BarcodeEncodingException($"Für {_sa_fixzeilen} Zeilen sind {_sa_berechnete_spalten} Spalten erforderlich; das normative Maximum beträgt 30.");
            }

            return (_sa_fixzeilen, _sa_berechnete_spalten);
        }

        return _sa_optimale_dimensionen(zielpelotons, options);
    }

    /// <summary>
    /// Tries every column count from 1 to 30, skipping grids over 90 rows or 928 cells, and keeps
    /// the one whose width-to-height ratio in modules is nearest the requested ratio.
    /// </summary>
    private static (int Zeilen, int Spalten) _sa_optimale_dimensionen(int zielpelotons, Pdf417Options options)
    {
        var _sa_beste_zeilen = 0;
        var _sa_beste_spalten = 0;
        var _sa_kleinste_abweichung = double.MaxValue;

        for (var _sa_spalten = 1; _sa_spalten <= 30; _sa_spalten++)
        {
            var _sa_zeilen = Math.Max(3, _sa_zeilen_fuer_spalten(zielpelotons, _sa_spalten));

            if (_sa_zeilen > 90 || _sa_zeilen * _sa_spalten > MaxCodewoerter)
            {
                continue;
            }

            // Width adds 2 extra columns when compact or 4 otherwise to the data columns, 17
            // modules each, plus one module; 2 data columns non-compact give 17*6+1 = 103.
            double _sa_symbolbeiteModule = 17 * (_sa_spalten + (options.Kompakt ? 2 : 4))
                                       + 1;
            double _sa_symbolhoeheModule = _sa_zeilen * options.ZeilenhoeheModule;
            // For 19 cells, 2 columns need 10 rows; at row height 3 the height is 30, so the ratio
            // is 103/30, about 3.43.
            var _sa_abweichung = Math.Abs(_sa_symbolbeiteModule / _sa_symbolhoeheModule - options.Seitenverhaeltnis);

            // Strict comparison keeps the fewest columns on a tie.
            if (_sa_abweichung < _sa_kleinste_abweichung)
            {
                _sa_kleinste_abweichung = _sa_abweichung;
                _sa_beste_zeilen = _sa_zeilen;
                _sa_beste_spalten = _sa_spalten;
            }
        }

        // Zero columns means every candidate was skipped.
        if (_sa_beste_spalten == 0)
        {
            throw new BarcodeEncodingException($"Die Sequenzkapazität {zielpelotons} erfordert mehr als die normativen 30 Datenspalten mit höchstens 90 Zeilen.");
        }

        return (_sa_beste_zeilen, _sa_beste_spalten);
    }

    /// <summary>
    /// Ceiling division: (19 + 2 - 1) / 2 = 10.
    /// </summary>
    private static int _sa_zeilen_fuer_spalten(int zielpelotons, int spalten) => (zielpelotons + spalten - 1) / spalten;
}
