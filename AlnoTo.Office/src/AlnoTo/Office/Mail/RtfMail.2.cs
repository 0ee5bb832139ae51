/*
 * Decompresses the RTF body stored in a message property and extracts either the HTML embedded in
 * it or its plain text. Rtf takes the property from a property list and passes it to Entpacke,
 * which expands LZFu data or strips the MELA header; Verpacke builds the MELA form. HtmlAus and
 * TextAus both run a Leser over the decompressed bytes. A Leser reads forward once, keeps a stack
 * of per-group Zustand values, and holds hex-escaped bytes until the next text or state change,
 * then decodes them with the current font's code page. Position and output live in fields, so each
 * Leser serves one call only.
 */
namespace AlnoTo.Office.Mail;

/// <summary>
/// Entpackt das zusammengepresste Nachrichtenformat, das Office in der RTF-Eigenschaft 0x1009
/// ablegt, und liest daraus den eingebetteten HTML-Text oder — wo es keinen gibt — den Text des
/// RTF ([MS-OXRTFCP] und [MS-OXRTFEX]). LZFu ist ein Wörterbuchverdichter für komprimiertes RTF:
/// ein 16-Bit-Wort aus Position im Ringpuffer von 4096 Bytes und Länge; Merkerbytes bestimmen,
/// welche Einträge direkt übernommen werden. MELA stellt die RTF-Zeichenkette unverändert dar.
/// </summary>
public static class RtfMail
{
    private const uint Lzfu = 0x75465A4C; // 'LZFu'
    private const uint Mela = 0x414C454D; // 'MELA'
    /// <summary>
    /// Preset dictionary that fills the start of the ring buffer before LZFu decoding; writing
    /// begins right after it, so references in the first blocks can point into this text.
    /// </summary>
    private static readonly byte[] Vorgabe = System.Text.Encoding.ASCII.GetBytes(
        "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern " +
        "\\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier" +
        "{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");

    /// <summary>Entpackt zusammengepresstes RTF; unkomprimiertes bleibt unverändert.</summary>
    public static byte[] Entpacke(byte[] daten)
    {
        // Header layout is four little-endian 32-bit fields: size counted from offset 4,
        // uncompressed size, method, and a fourth field at offset 12 that is never read.
        System.ArgumentNullException.ThrowIfNull(daten);
        if (daten.Length < 16)
        {
            throw new System.IO.InvalidDataException("Komprimiertes RTF braucht einen Kopf von 16 Bytes.");
        }

        uint groesse = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(daten);
        uint rohgroesse = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(4));
        uint verfahren = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(8));

        if (verfahren == Mela)
        {
            // MELA carries raw RTF; the copy takes rohgroesse bytes, clipped to what actually
            // follows the header.
            return daten.AsSpan(16, (int)System.Math.Min(rohgroesse, (uint)(daten.Length - 16))).ToArray();
        }
        if (verfahren != Lzfu)
        {
            throw new System.IO.InvalidDataException("Unbekannte Art von komprimiertem RTF.");
        }

        var woerter = new byte[4096];
        Vorgabe.CopyTo(woerter, 0);
        int schreib = Vorgabe.Length;
        // The header size only sets the initial capacity, capped at 1 MiB so a large header value
        // does not reserve a large list up front.
        var aus = new System.Collections.Generic.List<byte>((int)System.Math.Min(rohgroesse, 1024 * 1024));

        // Each output byte is also written into the ring, wrapping at 4096. References are copied
        // one byte at a time through this function, so a reference that starts just before the
        // write position repeats bytes it has only just produced.
        void Lege(byte r)
        {
            aus.Add(r);
            woerter[schreib] = r;
            schreib = (schreib + 1) & 4095;
        }

        // The size field counts from offset 4, so the data ends at 4 + groesse. The sum is taken
        // in long so that a size near uint.MaxValue cannot overflow, and it is clipped to the
        // array.
        int ende = (int)System.Math.Min((long)daten.Length, 4L + groesse);
        int i = 16;
        while (i < ende)
        {
            // One flag byte governs up to eight entries, lowest bit first: a 0 bit is a literal
            // byte, a 1 bit is a two-byte reference.
            byte merker = daten[i++];
            for (int bit = 0; bit < 8 && i < ende; bit++)
            {
                if ((merker & (1 << bit)) == 0)
                {
                    Lege(daten[i++]);
                    continue;
                }
                // A reference needs two bytes; if only one remains, the output so far is returned.
                if (i + 1 >= ende)
                {
                    return aus.ToArray();
                }

                // Big-endian word: upper 12 bits are the ring offset, lower 4 bits the length
                // minus 2. Example: 0x0123 gives offset 0x012 = 18 and length 3 + 2 = 5.
                int wort = (daten[i] << 8) | daten[i + 1];
                i += 2;
                int anfang = wort >> 4;
                // A reference pointing at the current write position marks the end of the stream.
                if (anfang == schreib)
                {
                    return aus.ToArray();
                }
                for (int k = 0, l = (wort & 15) + 2; k < l; k++)
                {
                    Lege(woerter[(anfang + k) & 4095]);
                }
            }
        }
        return aus.ToArray();
    }

    /// <summary>Verpackt RTF als unkomprimiertes MELA.</summary>
    public static byte[] Verpacke(byte[] rtf)
    {
        System.ArgumentNullException.ThrowIfNull(rtf);
        byte[] ergebnis = new byte[16 + rtf.Length];
        // First field counts the twelve remaining header bytes plus the data; the fourth header
        // field is not written and stays zero.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(ergebnis, (uint)(rtf.Length + 12));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(ergebnis.AsSpan(4), (uint)rtf.Length);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(ergebnis.AsSpan(8), Mela);
        rtf.CopyTo(ergebnis, 16);
        return ergebnis;
    }

    /// <summary>Holt das RTF aus einem Nachrichteneigenschaftssatz; Eigenschaft 0x1009.</summary>
    public static byte[]? Rtf(System.Collections.Generic.IReadOnlyList<MapiProperty> eigenschaften)
    {
        System.ArgumentNullException.ThrowIfNull(eigenschaften);
        // Returns null when the property is missing, not a byte array, or empty.
        if (eigenschaften.FirstOrDefault(p => p.PropertyId == 0x1009)?.Value is not byte[] roh || roh.Length == 0)
        {
            return null;
        }
        try
        {
            // Only InvalidDataException from Entpacke is caught; an empty result is also reported
            // as null.
            byte[] rtf = Entpacke(roh);
            return rtf.Length > 0 ? rtf : null;
        }
        catch (System.IO.InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Liest den eingebetteten HTML-Text; ohne «fromhtml» kommt <c>null</c>.</summary>
    public static string? HtmlAus(byte[] rtf)
    {
        System.ArgumentNullException.ThrowIfNull(rtf);
        var leser = new Leser(rtf, true);
        string text = leser.Lies();
        // \fromhtml with no number or any nonzero number counts as set; the text read is discarded
        // when it was never seen.
        return leser.AusHtml ? text : null;
    }

    /// <summary>Liest den Text des RTF.</summary>
    public static string TextAus(byte[] rtf)
    {
        System.ArgumentNullException.ThrowIfNull(rtf);
        // Trailing line breaks and spaces, including those produced by \par, are cut off.
        return new Leser(rtf, false).Lies().TrimEnd('\n', '\r', ' ');
    }

    /// <summary>
    /// Formatting state of one RTF group. Being a struct, it is copied whole when pushed, so
    /// changes inside a group are undone when it closes.
    /// </summary>
    private struct Zustand
    {
        public bool Ueberspringen;
        public bool HtmlRtf;
        public bool HtmlTag;
        public bool Schrifttabelle;
        public int Uc;
        public int Codepage;
    }

    private sealed class Leser
    {
        /// <summary>
        /// Destination words whose group content is not output.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Uebergehen = new(System.StringComparer.Ordinal)
        {
            "fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "headerl", "headerr",
            "headerf", "footer", "footerl", "footerr", "footerf", "footnote", "listtable",
            "listoverridetable", "rsidtbl", "xmlnstbl", "themedata", "colorschememapping",
            "latentstyles", "datastore", "object", "fldinst", "filetbl", "revtbl", "generator",
            "mhtmltag"
        };

        private readonly byte[] _rtf;
        private readonly bool _html;
        private readonly System.Text.StringBuilder _aus = new();
        /// <summary>
        /// Bytes from \'hh escapes waiting to be decoded together, so multi-byte code page
        /// characters are joined correctly.
        /// </summary>
        private readonly System.Collections.Generic.List<byte> _bytes = [];
        /// <summary>
        /// Font number to code page, filled from \fcharset entries in the font table.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, int> _schriften = [];
        private readonly System.Collections.Generic.Stack<Zustand> _stapel = [];
        private Zustand _z = new() { Uc = 1 };
        private int _ansi = 1252;
        /// <summary>
        /// Font number currently being defined in the font table; -1 until the first \f there.
        /// </summary>
        private int _schrift = -1;
        private int _ersatz;
        private int _i;

        public Leser(byte[] rtf, bool html)
        {
            _rtf = rtf;
            _html = html;
        }

        public bool AusHtml { get; private set; }
        /// <summary>
        /// Text is always written unless the group is skipped. In HTML mode it is also written
        /// inside a \htmltag group or while \htmlrtf is off, so the RTF-only parts are left out.
        /// </summary>
        private bool Schreibt => !_z.Ueberspringen && (!_html || _z.HtmlTag || !_z.HtmlRtf);

        public string Lies()
        {
            while (_i < _rtf.Length)
            {
                byte merker = _rtf[_i++];
                switch (merker)
                {
                    // Pending bytes are decoded before the state changes. The copy pushed keeps
                    // HtmlTag, but the new group starts without it, so a \htmltag applies only to
                    // its own group.
                    case (byte)'{':
                        Leere();
                        _stapel.Push(_z);
                        _z.HtmlTag = false;
                        break;
                    case (byte)'}':
                        Leere();
                        // A closing brace with no matching open one is ignored.
                        if (_stapel.Count > 0)
                        {
                            _z = _stapel.Pop();
                        }
                        break;
                    case (byte)'\\':
                        Steuer();
                        break;
                    case (byte)'\n':
                    case (byte)'\r':
                        break;
                    default:
                        // A raw byte becomes the char with the same value, with no code page
                        // decoding.
                        Zeichen((char)merker);
                        break;
                }
            }
            Leere();
            return _aus.ToString();
        }

        private void Zeichen(char c)
        {
            // Pending escaped bytes are flushed first so they keep their place before this
            // character.
            Leere();
            if (_ersatz > 0)
            {
                _ersatz--;
                return;
            }
            if (Schreibt)
            {
                _aus.Append(c);
            }
        }

        private void Text(string s)
        {
            Leere();
            if (Schreibt)
            {
                _aus.Append(s);
            }
        }

        private void Leere()
        {
            if (_bytes.Count == 0)
            {
                return;
            }
            // Font code page first, else the \ansicpg value. GetEncoding of the provider returns
            // null for a page it does not know, so the chain falls back to 1252 and then Latin-1.
            int kc = _z.Codepage > 0 ? _z.Codepage : _ansi;
            string decodiert = (System.Text.CodePagesEncodingProvider.Instance.GetEncoding(kc)
                               ?? System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252)
                               ?? System.Text.Encoding.Latin1).GetString(_bytes.ToArray());
            _bytes.Clear();
            if (Schreibt)
            {
                _aus.Append(decodiert);
            }
        }

        private void Steuer()
        {
            if (_i >= _rtf.Length)
            {
                return;
            }
            byte n = _rtf[_i];
            if (!IstBuchstabe(n))
            {
                _i++;
                switch (n)
                {
                    case (byte)'\'':
                        if (_i + 1 < _rtf.Length && Hex(_rtf[_i]) is { } hoch && Hex(_rtf[_i + 1]) is { } tief)
                        {
                            _i += 2;
                            if (_ersatz > 0)
                            {
                                _ersatz--;
                                return;
                            }
                            if (!_z.Ueberspringen)
                            {
                                _bytes.Add((byte)((hoch << 4) | tief));
                            }
                        }
                        return;
                    case (byte)'\\':
                    case (byte)'{':
                    case (byte)'}':
                        Zeichen((char)n);
                        return;
                    case (byte)'~':
                        Text("\u00A0");
                        return;
                    case (byte)'_':
                        Text("-");
                        return;
                    case (byte)'*':
                        // In HTML mode \*\htmltag is not skipped: this returns, and the next pass
                        // reads \htmltag as an ordinary control word.
                        if (_html && Folgt("\\htmltag"))
                        {
                            return; // der Zielwert wird wie ein Steuerwort gelesen
                        }
                        // Any other \* destination hides its whole group.
                        _z.Ueberspringen = true;
                        return;
                    case (byte)'\n':
                    case (byte)'\r':
                        Text(_html ? "\r\n" : "\n");
                        return;
                    case (byte)'|':
                        return;
                }
                return;
            }

            int anfang = _i;
            while (_i < _rtf.Length && IstBuchstabe(_rtf[_i]))
            {
                _i++;
            }
            string wort = System.Text.Encoding.ASCII.GetString(_rtf, anfang, _i - anfang);
            int? zahl = null;
            // A lone minus or a number too large for int yields 0.
            if (_i < _rtf.Length && (_rtf[_i] == '-' || IstZiffer(_rtf[_i])))
            {
                int beginn = _i;
                _i++;
                while (_i < _rtf.Length && IstZiffer(_rtf[_i]))
                {
                    _i++;
                }
                zahl = int.TryParse(System.Text.Encoding.ASCII.GetString(_rtf, beginn, _i - beginn), out int x) ? x : 0;
            }
            // One space after a control word is a delimiter and is consumed, not output.
            if (_i < _rtf.Length && _rtf[_i] == ' ')
            {
                _i++;
            }
            Wort(wort, zahl);
        }

        private void Wort(string wort, int? zahl)
        {
            switch (wort)
            {
                case "fromhtml":
                    AusHtml = zahl != 0;
                    return;
                case "ansicpg":
                    _ansi = zahl is > 0 ? zahl.Value : 1252;
                    return;
                // Only inside the font table and after a font number has been seen.
                case "fcharset" when zahl is { } cs && _z.Schrifttabelle && _schrift >= 0:
                    _schriften[_schrift] = Codepage(cs);
                    return;
                case "f" when zahl is { } n:
                    // Inside the font table \f names the font being defined; elsewhere it selects
                    // a font, and an unknown number gives 0, so Leere falls back to the document
                    // code page.
                    if (_z.Schrifttabelle)
                    {
                        _schrift = n;
                    }
                    else
                    {
                        // Bytes already buffered are decoded with the old font before the switch.
                        Leere();
                        _z.Codepage = _schriften.GetValueOrDefault(n);
                    }
                    return;
                case "uc":
                    // No number means 1; negative values become 0.
                    _z.Uc = System.Math.Max(0, zahl ?? 1);
                    return;
                case "u" when zahl is { } u:
                    {
                        char zeichen = (char)(u < 0 ? u + 0x10000 : u);
                        Text(zeichen.ToString());
                        // The next Uc plain characters or \'hh escapes are the fallback for this
                        // character and are dropped.
                        _ersatz = _z.Uc;
                        return;
                    }
                case "htmltag":
                    _z.HtmlTag = true;
                    // Clears the skip set for this group, so the tag text is written in HTML mode.
                    if (_html) _z.Ueberspringen = false;
                    return;
                case "htmlrtf":
                    Leere();
                    _z.HtmlRtf = zahl != 0;
                    return;
                case "fonttbl":
                    // The font table is skipped as text but still parsed; nested groups inherit
                    // the flag, so their \f and \fcharset words fill _schriften.
                    _z.Schrifttabelle = true;
                    _z.Ueberspringen = true;
                    return;
                case "par" or "line" or "sect" or "page":
                    Text(_html ? "\r\n" : "\n");
                    return;
                case "tab":
                    Text("\t");
                    return;
                case "emdash":
                    Text("—");
                    return;
                case "endash":
                    Text("–");
                    return;
                case "bullet":
                    Text("•");
                    return;
                case "lquote":
                    Text("‘");
                    return;
                case "rquote":
                    Text("’");
                    return;
                case "ldblquote":
                    Text("“");
                    return;
                case "rdblquote":
                    Text("”");
                    return;
                case "bin" when zahl is { } b:
                    // Skips the binary bytes that follow, clamped to the end of the data; a
                    // negative count skips nothing.
                    _i = (int)System.Math.Min((long)_rtf.Length, (long)_i + System.Math.Max(0, b));
                    return;
            }
            // Reached by words no case above handles, and by guarded cases whose condition failed.
            if (Uebergehen.Contains(wort))
            {
                _z.Ueberspringen = true;
            }
        }

        private bool Folgt(string text)
        {
            // Compares the bytes at the current position with ASCII text without moving the
            // position.
            if (_i + text.Length > _rtf.Length)
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (_rtf[_i + i] != text[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IstBuchstabe(byte b) => (b is >= (byte)'a' and <= (byte)'z') || (b is >= (byte)'A' and <= (byte)'Z');
        private static bool IstZiffer(byte b) => b is >= (byte)'0' and <= (byte)'9';
        private static int? Hex(byte b) => b switch
        {
            >= (byte)'0' and <= (byte)'9' => b - '0',
            >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
            >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
            _ => null,
        };
    }

    /// <summary>
    /// Maps an RTF \fcharset value to a code page; 0 for all other values means the document code
    /// page is used.
    /// </summary>
    private static int Codepage(int zeichensatz) => zeichensatz switch
    {
        0x80 => 932,
        0x81 => 949,
        0x86 => 936,
        0x88 => 950,
        0xA1 => 1253,
        0xA2 => 1254,
        0xA3 => 1258,
        0xB1 => 1255,
        0xB2 => 1256,
        0xBA => 1257,
        0xCC => 1251,
        0xDE => 874,
        0xEE => 1250,
        _ => 0,
    };
}
