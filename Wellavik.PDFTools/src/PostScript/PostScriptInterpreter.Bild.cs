/*
 * Implements PostScript's image, filter, shading, function and pattern operators. The handlers
 * bound in RegisterBild pop operands and pass them to Bild, Maske or Verlauf. Those read samples
 * through Bildquelle, turn them into gray, RGB or alpha bytes, and hand a finished element to Male
 * together with the current CTM and a copy of the clip list. Filter decodes string sources at
 * once; for procedure, file and filter sources it attaches a Lader closure that calls Dekodiere
 * later. Verlauf samples functions through Funktion, and MaleMuster tiles a PaintProc or delegates
 * shading patterns to Verlauf, all bounded by MaxFilterBytes for decoded data.
 */
using System.Text;
using AlnoTo.Imaging;
using AlnoTo.Kompression;

namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Der Bildteil des Auswerters: <c>image</c>, <c>colorimage</c> und <c>imagemask</c> mit Zeichenketten-,
/// Prozedur- und Dateiquellen, die Filter (ueber den Kompressionsteil und den JPEG-Dekoder),
/// <c>shfill</c> mit Funktionen und die Muster.
/// </summary>
internal sealed partial class PostScriptInterpreter
{
    /// <summary>Obergrenze fuer die Ausgabe eines Filters.</summary>
    private const long MaxFilterBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Each handler pops its operands top-first, so the operand pushed last is popped first and the
    /// width, pushed first, comes off last.
    /// </summary>
    private void RegisterBild()
    {
        D("image", p =>
        {
            // A dictionary on top selects the one-operand form; otherwise the five-operand form
            // width height bits matrix source is expected.
            if (p.Peek() is PsDict dict)
            {
                p.Pop();
                p.BildAusDict(dict, false);
                return;
            }
            PostScriptValue quelle = p.Pop();
            PsArray matrix = p.PopArray();
            int bits = p.PopInt();
            int hoehe = p.PopInt();
            int breite = p.PopInt();
            // The five-operand form always paints in DeviceGray, whatever the current color space
            // is, and passes a null Decode so Bild builds the default ranges.
            p.Bild(breite, hoehe, bits, AlsMatrix(matrix), [quelle], new PsName("DeviceGray", false), null);
        });
        D("colorimage", p =>
        {
            int anzahl = p.PopInt();
            bool mehrere = p.PopBool();
            // With multi false there is one interleaved source; with multi true there is one
            // source per component. The array is filled from the back so index 0 holds the first
            // source pushed. For example, with anzahl 3 the blue source goes into slot 2 and the
            // red source into slot 0.
            var quellen = new PostScriptValue[mehrere ? anzahl : 1];
            for (int i = quellen.Length - 1; i >= 0; i--) quellen[i] = p.Pop();
            PsArray matrix = p.PopArray();
            int bits = p.PopInt();
            int hoehe = p.PopInt();
            int breite = p.PopInt();
            // The component count is checked only after every operand has been popped, so a
            // rangecheck here leaves them off the stack.
            string raum = anzahl switch
            {
                1 => "DeviceGray",
                3 => "DeviceRGB",
                4 => "DeviceCMYK",
                _ => throw new PsFehler("rangecheck", "colorimage")
            };
            p.Bild(breite, hoehe, bits, AlsMatrix(matrix), quellen, new PsName(raum, false), null);
        });
        D("imagemask", p =>
        {
            if (p.Peek() is PsDict dict)
            {
                p.Pop();
                p.BildAusDict(dict, true);
                return;
            }
            PostScriptValue quelle = p.Pop();
            PsArray matrix = p.PopArray();
            // The operand order for imagemask is width height polarity matrix source.
            bool polaritaet = p.PopBool();
            int hoehe = p.PopInt();
            int breite = p.PopInt();
            p.Maske(breite, hoehe, AlsMatrix(matrix), quelle, polaritaet);
        });
        // The spread builds a new list, so clips added to the graphics state later do not reach
        // the shading already handed over.
        D("shfill", p => p.Verlauf(p.PopDict(), p._gs.Ctm, [.. p._gs.Clips]));
    }

    // ------------------------------------------------------------------
    //  Filter
    // ------------------------------------------------------------------

    /// <summary><c>filter</c>: liest die Quelle bis zu ihrem Ende (EOD) und dekodiert sofort.</summary>
    private void Filter()
    {
        string name = Schluessel(Pop());
        PsDict? unterdatei = null;
        // A string directly below the name means the form source [dict] EODCount EODString; both
        // values are stored in a fresh dictionary.
        if (name == "SubFileDecode" && Peek() is PsString)
        {
            // source [dict] EODCount EODString /SubFileDecode filter
            unterdatei = NeuesDict();
            unterdatei.Entries["EODString"] = Pop();
            unterdatei.Entries["EODCount"] = new PsInt(PopInt());
        }
        // An explicit dictionary receives the SubFileDecode entries, overwriting those keys in the
        // caller's dictionary. Without one, the fresh dictionary, or else an empty one, becomes
        // the parameter set.
        PsDict parameter = Peek() is PsDict ? PopDict() : unterdatei ?? NeuesDict();
        // When no explicit dictionary was given, parameter is the same object as unterdatei, and
        // the merge is skipped.
        if (unterdatei is not null && !ReferenceEquals(parameter, unterdatei))
        {
            foreach (var paar in unterdatei.Entries) parameter.Entries[paar.Key] = paar.Value;
        }
        // Encode filters are rejected before the source operand is popped, so the source stays on
        // the stack.
        if (name is "ASCIIHexEncode" or "ASCII85Encode" or "RunLengthEncode" or "LZWEncode" or "FlateEncode" or "DCTEncode" or "NullEncode")
        {
            throw new NotSupportedException($"PostScript: Ausgabefilter {name} wird nicht unterstuetzt.");
        }
        PostScriptValue quelle = Pop();
        // A string source is decoded at once. ausDatei is false, so SubFileDecode still applies
        // its EOD rules to the bytes.
        if (quelle is PsString s)
        {
            Push(new PsFilterFile(name, Dekodiere(name, parameter, s.Value, false)));
            return;
        }
        if (quelle is not (PsFilterFile or PsArray or PsFile))
        {
            throw new PsFehler("typecheck", "filter");
        }
        // Procedure, file and filter sources get an empty filter file whose Lader closure captures
        // the source, name and parameters. A PsFile source reads from the current input through
        // AusDatei and passes ausDatei true, because AusDatei has already cut the data at the EOD
        // marker.
        var datei = new PsFilterFile(name, []);
        Zustand(datei).Lader = () => quelle switch
        {
            PsFilterFile f => Dekodiere(name, parameter, RestVon(f), false),
            PsArray proc => Dekodiere(name, parameter, AusProzedur(proc), false),
            _ => Dekodiere(name, parameter, AusDatei(name, parameter), true)
        };
        Push(datei);
    }

    /// <summary>
    /// Dispatches on the filter name; each decoder is capped at MaxFilterBytes except DCTDecode.
    /// The predictor runs only after LZWDecode and FlateDecode, and EarlyChange defaults to 1.
    /// </summary>
    private static byte[] Dekodiere(string name, PsDict parameter, byte[] daten, bool ausDatei)
    {
        try
        {
            return name switch
            {
                "ASCIIHexDecode" => AsciiHexDecoder.Decode(daten, MaxFilterBytes),
                "ASCII85Decode" => Ascii85Decoder.Decode(daten, MaxFilterBytes),
                "RunLengthDecode" => RunLengthDecoder.Decode(daten, MaxFilterBytes),
                "LZWDecode" => Vorhersage(LzwDecoder.Decode(daten, MaxFilterBytes, Zahl(Hole(parameter, "EarlyChange"), 1) != 0), parameter),
                "FlateDecode" => Vorhersage(Zlib.Inflate(daten, MaxFilterBytes), parameter),
                "DCTDecode" => JpegDecoder.Decode(daten).Pixels.ToArray(),
                "SubFileDecode" => ausDatei ? daten : Unterdatei(daten, parameter),
                "CCITTFaxDecode" => Fax(daten, parameter),
                _ => throw new PsFehler("undefined", name)
            };
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException becomes a PostScript ioerror. Other exceptions, such as
            // the NotSupportedException from Fax, pass through unchanged.
            throw new PsFehler("ioerror", name);
        }
    }

    private static byte[] Fax(byte[] daten, PsDict parameter)
    {
        // Defaults are K 0, Columns 1728, Rows 0, and false for BlackIs1 and EncodedByteAlign; a
        // boolean counts only when it is a PsBool with true.
        var optionen = new CcittFaxOptions((int)Zahl(Hole(parameter, "K"), 0), (int)Zahl(Hole(parameter, "Columns"), 1728),
            (int)Zahl(Hole(parameter, "Rows"), 0), Hole(parameter, "BlackIs1") is PsBool { Value: true },
            Hole(parameter, "EncodedByteAlign") is PsBool { Value: true });
        // A negative K selects Group 4, zero selects one-dimensional Group 3, and positive K is
        // refused.
        return optionen.K switch
        {
            < 0 => CcittFaxDecoder.DecodeGroup4(daten, optionen, MaxFilterBytes),
            0 => CcittFaxDecoder.DecodeGroup3OneDimensional(daten, optionen, MaxFilterBytes),
            _ => throw new NotSupportedException("PostScript: CCITTFaxDecode mit K > 0 wird nicht unterstuetzt.")
        };
    }

    private static byte[] Vorhersage(byte[] daten, PsDict parameter)
    {
        int praediktor = (int)Zahl(Hole(parameter, "Predictor"), 1);
        // A missing Predictor reads as 1, so the data is returned unchanged unless a value of 2 or
        // more is given.
        if (praediktor <= 1) return daten;
        // The defaults are Colors 1, BitsPerComponent 8 and Columns 1.
        return Predictor.Apply(daten, praediktor, (int)Zahl(Hole(parameter, "Colors"), 1),
            (int)Zahl(Hole(parameter, "BitsPerComponent"), 8), (int)Zahl(Hole(parameter, "Columns"), 1));
    }

    private byte[] AusProzedur(PsArray proc)
    {
        var daten = new List<byte>();
        // The procedure is run repeatedly, and each run must leave a string; an empty string ends
        // the data. The limit is checked before each run, so the total can exceed MaxFilterBytes
        // by up to one chunk.
        while (daten.Count < MaxFilterBytes)
        {
            FuehreProzedurAus(proc);
            byte[] teil = PopString().Value;
            if (teil.Length == 0) break;
            daten.AddRange(teil);
        }
        return daten.ToArray();
    }

    private static byte[] Unterdatei(byte[] daten, PsDict parameter)
    {
        // EODCount defaults to 0, so without further settings the data ends at the first EODString
        // occurrence.
        int anzahl = (int)Zahl(Hole(parameter, "EODCount"), 0);
        byte[] ende = Hole(parameter, "EODString") is PsString s ? s.Value : [];
        // Without an EOD string, a positive EODCount keeps that many leading bytes, and 0 or less
        // keeps everything.
        if (ende.Length == 0) return anzahl > 0 ? daten[..Math.Min(anzahl, daten.Length)] : daten;
        int pos = 0;
        // The data ends just before occurrence number anzahl+1 of the EOD string. For example,
        // with "aXbXc", EOD "X" and count 1, the first X is found at 1 and pos becomes 2. The
        // second X is then found at offset 1, and "aXb" is returned. Too few occurrences return
        // all the data.
        for (int n = 0; n <= anzahl; n++)
        {
            int gefunden = daten.AsSpan(pos).IndexOf(ende);
            if (gefunden < 0) return daten;
            if (n == anzahl) return daten[..(pos + gefunden)];
            pos += gefunden + ende.Length;
        }
        return daten;
    }

    /// <summary>Liest aus der aktuellen Datei bis zum Ende der Filterdaten und setzt die Datei dahinter.</summary>
    private byte[] AusDatei(string filter, PsDict parameter)
    {
        // The source text holds one character per byte, so Latin-1 turns a slice back into the
        // original bytes. Each case moves quelle.Pos past the filter data so reading resumes
        // behind it.
        Quelle quelle = AktuelleQuelle();
        string text = quelle.Text;
        int start = quelle.Pos;
        int ende;
        switch (filter)
        {
            case "ASCII85Decode":
            {
                int marke = text.IndexOf("~>", start, StringComparison.Ordinal);
                // The end includes the "~>" marker; without a marker, everything to the end of the
                // text is consumed.
                ende = marke < 0 ? text.Length : marke + 2;
                break;
            }
            case "ASCIIHexDecode":
            {
                int marke = text.IndexOf('>', start);
                ende = marke < 0 ? text.Length : marke + 1;
                break;
            }
            case "RunLengthDecode":
            {
                ende = start;
                // Walks the run-length records without decoding them. A length byte of 0–127 is
                // followed by length+1 literal bytes, 129–255 by a single repeated byte, and 128
                // ends the data. For example, 02 'a' 'b' 'c' 80 ends five characters after start.
                while (ende < text.Length)
                {
                    int laenge = text[ende] & 0xFF;
                    ende++;
                    if (laenge == 128) break;
                    ende += laenge < 128 ? laenge + 1 : 1;
                }
                // A literal run whose count reaches past the text would leave ende beyond it, so
                // it is clamped.
                ende = Math.Min(ende, text.Length);
                break;
            }
            case "DCTDecode":
            {
                // Searches for the FF D9 end-of-image marker and includes it in the data.
                int marke = text.IndexOf("\u00FF\u00D9", start, StringComparison.Ordinal);
                ende = marke < 0 ? text.Length : marke + 2;
                break;
            }
            case "SubFileDecode":
            {
                // After the cut data, the position skips the EOD string if one was found, or else
                // stops after EODCount characters. If no EOD string is found, Unterdatei returns
                // the whole rest, ende equals text.Length, and nothing is added.
                byte[] daten = Unterdatei(Encoding.Latin1.GetBytes(text[start..]), parameter);
                ende = start + daten.Length;
                int anzahl = (int)Zahl(Hole(parameter, "EODCount"), 0);
                if (Hole(parameter, "EODString") is PsString { Value.Length: > 0 } eod && ende < text.Length) ende += eod.Value.Length;
                else if (anzahl > 0) ende = Math.Min(text.Length, start + anzahl);
                quelle.Pos = ende;
                return daten;
            }
            default:
                throw new NotSupportedException($"PostScript: Filter {filter} direkt auf currentfile wird nicht unterstuetzt.");
        }
        quelle.Pos = ende;
        return Encoding.Latin1.GetBytes(text[start..ende]);
    }

    // ------------------------------------------------------------------
    //  Bilder
    // ------------------------------------------------------------------

    private void BildAusDict(PsDict dict, bool maske)
    {
        // Only ImageType 1 is accepted. A missing Width or Height reads as 0 and is then rejected
        // by the rangecheck in Bild or Maske.
        int typ = (int)Zahl(Hole(dict, "ImageType"), 1);
        if (typ != 1) throw new NotSupportedException($"PostScript: ImageType {typ} wird nicht unterstuetzt.");
        int breite = (int)Zahl(Hole(dict, "Width"), 0);
        int hoehe = (int)Zahl(Hole(dict, "Height"), 0);
        PostScriptMatrix matrix = Hole(dict, "ImageMatrix") is PsArray m ? AlsMatrix(m) : throw new PsFehler("undefined", "ImageMatrix");
        PostScriptValue quelle = Hole(dict, "DataSource") ?? throw new PsFehler("undefined", "DataSource");
        double[] decode = Zahlen(Hole(dict, "Decode"));
        if (maske)
        {
            // For masks, Decode [1 0] selects polarity true; a missing Decode gives false, so 0
            // bits are painted.
            Maske(breite, hoehe, matrix, quelle, decode.Length >= 1 && decode[0] == 1);
            return;
        }
        int bits = (int)Zahl(Hole(dict, "BitsPerComponent"), 8);
        // Separate sources are used only for a literal array with MultipleDataSources true. Any
        // other value, including an executable procedure, is the single source. Unlike the
        // five-operand form, the current color space is used.
        PostScriptValue[] quellen = Hole(dict, "MultipleDataSources") is PsBool { Value: true } && quelle is PsArray { Executable: false } feld
            ? feld.Items.ToArray()
            : [quelle];
        Bild(breite, hoehe, bits, matrix, quellen, _gs.Farbraum, decode.Length > 0 ? decode : null);
    }

    /// <summary>Eine Bilddatenquelle, die Stueck fuer Stueck gelesen wird.</summary>
    private sealed class Bildquelle(PostScriptInterpreter auswerter, PostScriptValue quelle)
    {
        private byte[] _puffer = [];
        private int _pos;
        private bool _ende;

        /// <summary>
        /// Serves bytes one at a time and refills the buffer when it runs dry. A string source
        /// supplies its bytes again from the start on each refill, and a procedure is run again. An
        /// empty result ends the source for good. Other sources go through LiesByte byte by byte
        /// and never fill the buffer.
        /// </summary>
        public int Lies()
        {
            while (_pos >= _puffer.Length)
            {
                if (_ende) return -1;
                switch (quelle)
                {
                    case PsString s:
                        _puffer = s.Value;
                        _ende = s.Value.Length == 0;
                        break;
                    case PsArray proc:
                        auswerter.FuehreProzedurAus(proc);
                        _puffer = auswerter.PopString().Value;
                        _ende = _puffer.Length == 0;
                        break;
                    default:
                        int b = auswerter.LiesByte(quelle);
                        if (b < 0) _ende = true;
                        return b;
                }
                _pos = 0;
            }
            return _puffer[_pos++];
        }
    }

    /// <summary>
    /// Maps the unit square to device space. First (x, y) becomes (x·breite, (1−y)·hoehe) in sample
    /// space, then the inverse image matrix takes it to user space, then the CTM. For a 4×2 image,
    /// (0,1) maps to sample (0,0), so the top edge of the unit square is the first row read.
    /// </summary>
    private static PostScriptMatrix Einheitsquadrat(int breite, int hoehe, PostScriptMatrix bildMatrix, PostScriptMatrix ctm, PostScriptInterpreter p) =>
        new PostScriptMatrix(breite, 0, 0, -hoehe, 0, hoehe).Then(p.Invertiere(bildMatrix)).Then(ctm);

    private void Bild(int breite, int hoehe, int bits, PostScriptMatrix bildMatrix, PostScriptValue[] quellen, PostScriptValue raum, double[]? decode)
    {
        if (breite <= 0 || hoehe <= 0) throw new PsFehler("rangecheck", "image");
        if (bits is not (1 or 2 or 4 or 8 or 12 or 16)) throw new PsFehler("rangecheck", "image");
        // The default Decode is [0 1] per component. For Indexed it is [0 maxWert], so a raw
        // sample passes through as the palette index.
        int n = Komponenten(raum);
        int maxWert = (1 << bits) - 1;
        if (decode is null)
        {
            decode = new double[2 * n];
            for (int i = 0; i < n; i++)
            {
                decode[2 * i] = 0;
                decode[2 * i + 1] = Art(raum) == PsColorSpaceKind.Indexed ? maxWert : 1;
            }
        }
        var leser = quellen.Select(q => new Bildquelle(this, q)).ToArray();
        // Rows are padded to whole bytes. With one interleaved source, 5 pixels of 3 components at
        // 4 bits make 60 bits, which is 8 bytes. With separate sources each row holds one
        // component.
        int zeilenBytes = quellen.Length > 1 ? (breite * bits + 7) / 8 : (breite * n * bits + 7) / 8;
        var rohwerte = new int[breite * hoehe * n];
        if (quellen.Length > 1)
        {
            // Separate sources are read plane by plane: every row of component k comes from its
            // source before the next component is read. If there are fewer sources than
            // components, the last source supplies the rest.
            for (int k = 0; k < n; k++)
            {
                for (int y = 0; y < hoehe; y++)
                {
                    byte[] zeile = LiesZeile(leser[Math.Min(k, leser.Length - 1)], zeilenBytes);
                    for (int x = 0; x < breite; x++) rohwerte[(y * breite + x) * n + k] = Probe(zeile, x, bits);
                }
            }
        }
        else
        {
            for (int y = 0; y < hoehe; y++)
            {
                byte[] zeile = LiesZeile(leser[0], zeilenBytes);
                for (int i = 0; i < breite * n; i++) rohwerte[y * breite * n + i] = Probe(zeile, i, bits);
            }
        }

        // Farbumrechnung, mit Zwischenspeicher je Probenwert bei einkomponentigen Raeumen.
        string familie = Familie(raum);
        // Output is single-channel gray for DeviceGray and CIEBasedA, for a Separation whose
        // initial color maps to one device value, and for an Indexed space whose one-component
        // base maps to one value; every other space becomes RGB.
        bool grau = familie is "DeviceGray" or "CIEBasedA"
            || Art(raum) == PsColorSpaceKind.Separation && ZuGeraet(raum, AnfangsFarbe(raum)).Length == 1
            || Art(raum) == PsColorSpaceKind.Indexed && Komponenten(((PsArray)raum).Items[1]) == 1 && ZuGeraet(((PsArray)raum).Items[1], [0]).Length == 1;
        int aus = grau ? 1 : 3;
        var proben = new byte[breite * hoehe * aus];
        var zwischen = new Dictionary<long, byte[]>();
        var farbe = new double[n];
        for (int pixel = 0; pixel < breite * hoehe; pixel++)
        {
            long schluessel = 0;
            // The key packs the raw components in base maxWert+1. For 8 bits, (1,2,3) gives
            // (1·256+2)·256+3 = 66051.
            for (int k = 0; k < n; k++) schluessel = schluessel * (maxWert + 1) + rohwerte[pixel * n + k];
            // The cache is skipped when there are more than three components of more than 8 bits:
            // four 16-bit components would need 64 bits, which no longer fit the signed key. &&
            // binds tighter than ||.
            if (n > 3 && bits > 8 || !zwischen.TryGetValue(schluessel, out byte[]? wert))
            {
                for (int k = 0; k < n; k++)
                {
                    double dmin = decode[2 * k], dmax = decode[2 * k + 1];
                    // Linear Decode mapping. With 8 bits and [0 1], a raw 51 becomes 0.2; with the
                    // Indexed default [0 255] it stays 51.
                    farbe[k] = dmin + rohwerte[pixel * n + k] * (dmax - dmin) / maxWert;
                }
                double[] geraet = ZuGeraet(raum, farbe);
                double[] ziel = grau ? [geraet[0]] : AlsRgb(geraet);
                // Clamped to 0–1 and rounded to a byte, so 0.2 becomes 51. The cache stops growing
                // at 65536 entries, after which new values are computed each time.
                wert = ziel.Select(f => (byte)Math.Round(Math.Clamp(f, 0, 1) * 255)).ToArray();
                if (zwischen.Count < 65536) zwischen[schluessel] = wert;
            }
            wert.CopyTo(proben, pixel * aus);
        }
        Male(PostScriptElement.OfImage(new PostScriptImage(breite, hoehe, !grau, proben,
            Einheitsquadrat(breite, hoehe, bildMatrix, _gs.Ctm, this), [.. _gs.Clips])));
    }

    private void Maske(int breite, int hoehe, PostScriptMatrix bildMatrix, PostScriptValue quelle, bool polaritaet)
    {
        if (breite <= 0 || hoehe <= 0) throw new PsFehler("rangecheck", "imagemask");
        var leser = new Bildquelle(this, quelle);
        int zeilenBytes = (breite + 7) / 8;
        // The current color is converted to RGB once and copied into every pixel; the mask bits
        // only decide alpha.
        double[] rgb = AlsRgb(Geraetefarbe());
        byte[] farbe = rgb.Select(f => (byte)Math.Round(Math.Clamp(f, 0, 1) * 255)).ToArray();
        var proben = new byte[breite * hoehe * 3];
        var alpha = new byte[breite * hoehe];
        for (int y = 0; y < hoehe; y++)
        {
            byte[] zeile = LiesZeile(leser, zeilenBytes);
            for (int x = 0; x < breite; x++)
            {
                int pixel = y * breite + x;
                farbe.CopyTo(proben, pixel * 3);
                bool eins = Probe(zeile, x, 1) == 1;
                // A pixel is opaque when its bit equals the polarity and fully transparent
                // otherwise. With polarity false, 0 bits paint.
                alpha[pixel] = eins == polaritaet ? (byte)255 : (byte)0;
            }
        }
        Male(PostScriptElement.OfImage(new PostScriptImage(breite, hoehe, true, proben,
            Einheitsquadrat(breite, hoehe, bildMatrix, _gs.Ctm, this), [.. _gs.Clips], alpha)));
    }

    /// <summary>
    /// If the source ends early, the remaining bytes of the row stay zero, so a short source pads
    /// its rows with zero samples.
    /// </summary>
    private static byte[] LiesZeile(Bildquelle leser, int anzahl)
    {
        var zeile = new byte[anzahl];
        for (int i = 0; i < anzahl; i++)
        {
            int b = leser.Lies();
            if (b < 0) break;
            zeile[i] = (byte)b;
        }
        return zeile;
    }

    /// <summary>
    /// Samples are packed most significant bit first. The 16-bit case is big-endian.
    /// </summary>
    private static int Probe(byte[] zeile, int index, int bits)
    {
        switch (bits)
        {
            case 8:
                return zeile[index];
            case 16:
                return zeile[2 * index] << 8 | zeile[2 * index + 1];
            case 12:
            {
                int bit = index * 12;
                int b0 = zeile[bit / 8], b1 = bit / 8 + 1 < zeile.Length ? zeile[bit / 8 + 1] : 0;
                // Two 12-bit samples share three bytes. For bytes AB CD EF, index 0 gives ABC from
                // the first byte and the high nibble of the second; index 1 gives DEF from the low
                // nibble of CD and all of EF.
                return bit % 8 == 0 ? b0 << 4 | b1 >> 4 : (b0 & 0x0F) << 8 | b1;
            }
            default:
            {
                int bit = index * bits;
                int b = zeile[bit / 8];
                // For 1, 2 and 4 bits, the sample is shifted down from its place in the byte. With
                // 2 bits, index 1 starts at bit 2, so the byte is shifted right by 4 and masked
                // with 3.
                return b >> (8 - bits - bit % 8) & ((1 << bits) - 1);
            }
        }
    }

    // ------------------------------------------------------------------
    //  Verlaeufe und Funktionen
    // ------------------------------------------------------------------

    /// <summary><c>shfill</c> oder ein Verlaufsmuster: ein Verlauf im Raum der Matrix, beschnitten auf die Clips.</summary>
    private void Verlauf(PsDict dict, PostScriptMatrix m, List<PostScriptClip> clips)
    {
        // A missing ShadingType reads as 0 and ends in the unsupported branch.
        int typ = (int)Zahl(Hole(dict, "ShadingType"), 0);
        PostScriptValue raum = Hole(dict, "ColorSpace") ?? throw new PsFehler("undefined", "ColorSpace");
        // Device space names are replaced by a new PsName of the same value built with false, the
        // same form this file uses for device spaces elsewhere.
        if (raum is PsName { Value: var kurz } && kurz is "DeviceGray" or "DeviceRGB" or "DeviceCMYK")
        {
            raum = new PsName(kurz, false);
        }
        switch (typ)
        {
            case 2:
            case 3:
            {
                double[] coords = Zahlen(Hole(dict, "Coords"));
                double[] domain = Zahlen(Hole(dict, "Domain"));
                // Domain defaults to [0 1] and Extend to false at both ends.
                if (domain.Length < 2) domain = [0, 1];
                PostScriptValue funktion = Hole(dict, "Function") ?? throw new PsFehler("undefined", "Function");
                bool[] extend = Hole(dict, "Extend") is PsArray ext
                    ? ext.Items.Select(e => e is PsBool { Value: true }).ToArray()
                    : [false, false];
                // An exponential function with N 1 in a device space is linear in t, so two stops,
                // at i = 0 and 1, describe it exactly. Any other case is sampled at 65 evenly
                // spaced points.
                bool einfach = funktion is PsDict fd && Zahl(Hole(fd, "FunctionType"), 0) == 2 && Zahl(Hole(fd, "N"), 1) == 1
                    && Art(raum) == PsColorSpaceKind.Device;
                int schritte = einfach ? 1 : 64;
                var stops = new List<PostScriptShadingStop>();
                int komponenten = 0;
                for (int i = 0; i <= schritte; i++)
                {
                    // Stop offsets always run from 0 to 1 whatever the Domain is. With Domain [0
                    // 1] and 64 steps, stop 16 has t = 0.25 and offset 0.25.
                    double t = domain[0] + (domain[1] - domain[0]) * i / schritte;
                    double[] geraet = ZuGeraet(raum, Funktion(funktion, [t]));
                    komponenten = geraet.Length;
                    stops.Add(new PostScriptShadingStop((double)i / schritte, geraet));
                }
                double[] geraeteCoords;
                if (typ == 2)
                {
                    (double x0, double y0) = m.Apply(coords[0], coords[1]);
                    (double x1, double y1) = m.Apply(coords[2], coords[3]);
                    geraeteCoords = [x0, y0, x1, y1];
                }
                else
                {
                    (double x0, double y0) = m.Apply(coords[0], coords[1]);
                    (double x1, double y1) = m.Apply(coords[3], coords[4]);
                    // Radial Coords are x0 y0 r0 x1 y1 r1. The centers are transformed, and both
                    // radii are multiplied by the single factor ScaleMagnitude.
                    double s = m.ScaleMagnitude;
                    geraeteCoords = [x0, y0, coords[2] * s, x1, y1, coords[5] * s];
                }
                Male(PostScriptElement.OfShading(new PostScriptShading(typ == 3, geraeteCoords, komponenten, stops,
                    extend.Length > 0 && extend[0], extend.Length > 1 && extend[1], clips)));
                break;
            }
            case 4:
            case 5:
            {
                // Mesh shadings are limited to device spaces without Function, so the packed data
                // carries final device colors.
                if (Art(raum) != PsColorSpaceKind.Device || Hole(dict, "Function") is not null)
                {
                    throw new NotSupportedException("PostScript: Gitterverlaeufe nur in Geraetefarbraeumen ohne Funktion.");
                }
                byte[] daten = Hole(dict, "DataSource") switch
                {
                    PsString s => s.Value,
                    PsFilterFile f => RestVon(f),
                    _ => throw new NotSupportedException("PostScript: Gitterverlauf ohne Zeichenkette oder Datei als Datenquelle.")
                };
                // The packed vertex data goes to the mesh element together with the matrix and
                // clips. Bit widths default to 8, and VerticesPerRow defaults to 2 only for type
                // 5.
                Male(PostScriptElement.OfMesh(new PostScriptMeshShading(typ, Komponenten(raum),
                    (int)Zahl(Hole(dict, "BitsPerCoordinate"), 8), (int)Zahl(Hole(dict, "BitsPerComponent"), 8),
                    (int)Zahl(Hole(dict, "BitsPerFlag"), 8), Zahlen(Hole(dict, "Decode")),
                    typ == 5 ? (int)Zahl(Hole(dict, "VerticesPerRow"), 2) : null, daten, m, clips)));
                break;
            }
            default:
                throw new NotSupportedException($"PostScript: ShadingType {typ} wird nicht unterstuetzt.");
        }
    }

    /// <summary>Wertet eine Funktion (Typ 0, 2, 3, 4 oder ein Feld von Funktionen) aus.</summary>
    private double[] Funktion(PostScriptValue funktion, double[] eingabe)
    {
        if (funktion is PsArray { Executable: false } feld)
        {
            // A literal array evaluates each function on the same input and concatenates the
            // outputs in order.
            return feld.Items.SelectMany(f => Funktion(f, eingabe)).ToArray();
        }
        if (funktion is PsArray { Executable: true } proc)
        {
            // A procedure is evaluated with a count of 1, whereas type 4 below passes the number
            // of Range pairs.
            return RufeFarbfunktion(proc, eingabe, 1);
        }
        if (funktion is not PsDict dict) throw new PsFehler("typecheck", "Function");
        double[] domain = Zahlen(Hole(dict, "Domain"));
        double x = eingabe[0];
        // Only the first input is used. Clamping with Min and Max also works for a Domain given
        // high to low.
        if (domain.Length >= 2) x = Math.Clamp(x, Math.Min(domain[0], domain[1]), Math.Max(domain[0], domain[1]));
        double[] ergebnis;
        switch ((int)Zahl(Hole(dict, "FunctionType"), -1))
        {
            case 0:
                ergebnis = Abtastfunktion(dict, x, domain);
                break;
            case 2:
            {
                double[] c0 = Zahlen(Hole(dict, "C0"));
                double[] c1 = Zahlen(Hole(dict, "C1"));
                if (c0.Length == 0) c0 = [0];
                if (c1.Length == 0) c1 = [1];
                double nExp = Zahl(Hole(dict, "N"), 1);
                double f = Math.Pow(x, nExp);
                // Output length follows C0, and a shorter C1 reuses its last element. With C0 [1 0
                // 0], C1 [0 0 1], N 1 and x 0.25 the result is [0.75 0 0.25].
                ergebnis = c0.Select((c, i) => c + f * (c1[Math.Min(i, c1.Length - 1)] - c)).ToArray();
                break;
            }
            case 3:
            {
                PsArray teile = Hole(dict, "Functions") as PsArray ?? throw new PsFehler("undefined", "Functions");
                double[] grenzen = Zahlen(Hole(dict, "Bounds"));
                double[] encode = Zahlen(Hole(dict, "Encode"));
                int k = 0;
                while (k < grenzen.Length && x >= grenzen[k]) k++;
                double links = k == 0 ? domain[0] : grenzen[k - 1];
                double rechts = k == grenzen.Length ? domain[1] : grenzen[k];
                double e0 = encode.Length > 2 * k ? encode[2 * k] : 0, e1 = encode.Length > 2 * k + 1 ? encode[2 * k + 1] : 1;
                // The input is mapped from its subdomain to the Encode pair, which defaults to 0
                // and 1. With Domain [0 1], Bounds [0.5], Encode [0 1 0 1] and x 0.75, k is 1 and
                // t is 0.25·1/0.5 = 0.5. A zero-width subdomain yields e0.
                double t = rechts == links ? e0 : e0 + (x - links) * (e1 - e0) / (rechts - links);
                ergebnis = Funktion(teile.Items[Math.Min(k, teile.Items.Count - 1)], [t]);
                break;
            }
            case 4:
            {
                PsArray code = Hole(dict, "Function") as PsArray ?? throw new PsFehler("undefined", "Function");
                double[] range = Zahlen(Hole(dict, "Range"));
                // The PostScript calculator code is stored under Function; the output count is the
                // number of Range pairs, at least 1.
                ergebnis = RufeFarbfunktion(code, [x], Math.Max(1, range.Length / 2));
                break;
            }
            default:
                throw new NotSupportedException("PostScript: Funktionstyp wird nicht unterstuetzt.");
        }
        double[] bereich = Zahlen(Hole(dict, "Range"));
        // Outputs are clamped to Range only where a matching pair exists; extra outputs stay
        // unchanged.
        for (int i = 0; i < ergebnis.Length && 2 * i + 1 < bereich.Length; i++)
        {
            ergebnis[i] = Math.Clamp(ergebnis[i], bereich[2 * i], bereich[2 * i + 1]);
        }
        return ergebnis;
    }

    private double[] Abtastfunktion(PsDict dict, double x, double[] domain)
    {
        double[] groesse = Zahlen(Hole(dict, "Size"));
        double[] range = Zahlen(Hole(dict, "Range"));
        int bits = (int)Zahl(Hole(dict, "BitsPerSample"), 8);
        int ausgaben = range.Length / 2;
        // Only one input dimension is handled: Size[0], defaulting to 2. Encode defaults to [0
        // Size−1], Decode defaults to Range, and the output count is the number of Range pairs.
        int anzahl = groesse.Length > 0 ? (int)groesse[0] : 2;
        double[] encode = Zahlen(Hole(dict, "Encode"));
        if (encode.Length < 2) encode = [0, anzahl - 1];
        double[] decode = Zahlen(Hole(dict, "Decode"));
        if (decode.Length < 2 * ausgaben) decode = range;
        byte[] daten = Hole(dict, "DataSource") switch
        {
            PsString s => s.Value,
            PsFilterFile f => Daten(f),
            _ => throw new PsFehler("typecheck", "DataSource")
        };
        // Maps x from Domain to the sample index and interpolates linearly between neighbours.
        // With Size 3, Domain [0 1] and x 0.75, e is 1.5, so samples 1 and 2 are mixed half and
        // half.
        double e = encode[0] + (x - domain[0]) * (encode[1] - encode[0]) / (domain[1] - domain[0]);
        e = Math.Clamp(e, 0, anzahl - 1);
        int i0 = (int)Math.Floor(e), i1 = Math.Min(i0 + 1, anzahl - 1);
        double anteil = e - i0;
        int maxWert = (1 << bits) - 1;
        var werte = new double[ausgaben];
        for (int j = 0; j < ausgaben; j++)
        {
            // Samples are stored interleaved: output j of sample i sits at index i·ausgaben+j and
            // is read with the same bit packing as image data.
            double a = Probe(daten, i0 * ausgaben + j, bits), b = Probe(daten, i1 * ausgaben + j, bits);
            double roh = a + (b - a) * anteil;
            werte[j] = decode[2 * j] + roh * (decode[2 * j + 1] - decode[2 * j]) / maxWert;
        }
        return werte;
    }

    // ------------------------------------------------------------------
    //  Muster
    // ------------------------------------------------------------------

    /// <summary>Fuellt eine Flaeche mit dem aktuellen Muster: Kacheln der PaintProc oder ein Verlauf, auf die Flaeche beschnitten.</summary>
    private void MaleMuster(PostScriptClip flaeche)
    {
        if (_gs.Muster is not PsPattern muster) throw new PsFehler("typecheck", "pattern");
        List<PostScriptClip> clips = [.. _gs.Clips, flaeche];
        // A PatternType of 2 fills the area with its shading in pattern space, clipped to the
        // current clips plus the area.
        if (Zahl(Hole(muster.Dict, "PatternType"), 1) == 2)
        {
            PsDict verlauf = Hole(muster.Dict, "Shading") as PsDict ?? throw new PsFehler("undefined", "Shading");
            Verlauf(verlauf, muster.DeviceMatrix, clips);
            return;
        }
        // Tiling patterns with a zero step paint nothing.
        if (muster.XStep == 0 || muster.YStep == 0) return;
        PostScriptMatrix inv = Invertiere(muster.DeviceMatrix);
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        // The area's bounding box is measured in pattern space by mapping every corner point
        // through the inverse pattern matrix.
        foreach ((double X, double Y) punkt in Eckpunkte(flaeche.Subpaths))
        {
            (double x, double y) = inv.Apply(punkt.X, punkt.Y);
            x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
        }
        double xs = Math.Abs(muster.XStep), ys = Math.Abs(muster.YStep);
        double[] bbox = muster.BBox;
        // Kachel i deckt [i*xs + bx0, i*xs + bx1]; nur Kacheln, die die Flaeche schneiden.
        int i0 = (int)Math.Floor((x0 - Math.Max(bbox[0], bbox[2])) / xs) + 1, i1 = (int)Math.Ceiling((x1 - Math.Min(bbox[0], bbox[2])) / xs) - 1;
        int j0 = (int)Math.Floor((y0 - Math.Max(bbox[1], bbox[3])) / ys) + 1, j1 = (int)Math.Ceiling((y1 - Math.Min(bbox[1], bbox[3])) / ys) - 1;
        // The long product keeps the count from overflowing int; more than 10000 tiles is a
        // limitcheck.
        if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 10_000) throw new PsFehler("limitcheck", "pattern");
        // For uncolored patterns the underlying space is the second element of the current Pattern
        // space array, or DeviceGray otherwise, and the current color values are used as the
        // color.
        PostScriptValue untenRaum = _gs.Farbraum is PsArray { Items.Count: > 1 } r ? r.Items[1] : new PsName("DeviceGray", false);
        double[] untenFarbe = _gs.Farbe;
        for (int j = j0; j <= j1; j++)
        {
            for (int i = i0; i <= i1; i++)
            {
                // A for loop has a single variable shared by all iterations, so the closure is
                // given its own copies.
                int spalte = i, zeile = j;
                ImEigenenZustand(() =>
                {
                    // Each tile runs with the CTM set to a translation by the tile offset followed
                    // by the pattern matrix. Its clips are the area clips plus the tile's BBox
                    // rectangle, whose path is cleared again so it does not start the PaintProc's
                    // path.
                    PostScriptMatrix kachel = PostScriptMatrix.Translate(spalte * xs, zeile * ys).Then(muster.DeviceMatrix);
                    _gs.Ctm = kachel;
                    _gs.Clips = [.. clips];
                    NeuerPfad();
                    Rechteck(bbox[0], bbox[1], bbox[2] - bbox[0], bbox[3] - bbox[1], kachel);
                    _gs.Clips.Add(new PostScriptClip(KopiePfad(_gs.Pfad), false));
                    NeuerPfad();
                    // Clearing the pattern keeps paint operators in the PaintProc from seeing this
                    // pattern as current. Colored patterns start in DeviceGray black, and the
                    // pattern dictionary is pushed as the PaintProc's operand.
                    _gs.Muster = null;
                    if (muster.PaintType == 2)
                    {
                        _gs.Farbraum = untenRaum;
                        _gs.Farbe = untenFarbe;
                    }
                    else
                    {
                        _gs.Farbraum = new PsName("DeviceGray", false);
                        _gs.Farbe = [0];
                    }
                    Push(muster.Dict);
                    FuehreProzedurAus(muster.PaintProc);
                });
            }
        }
    }
}
