using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>
/// "Compressed RTF" der Microsoft Extended MAPI und die Auflösung
/// zu HTML oder Klartext: die Nutzlast der MAPI-Eigenschaft 0x1009.
/// </summary>
/// <remarks>
/// <para>
/// Der komprimierte Strom beginnt mit 16 Kopf-Bytes (<c>CompressedSize</c>,
/// <c>UncompressedSize</c>, Magic <c>"LZFu"</c> oder <c>"MELA"</c>,
/// <c>CRC32</c>). "MELA" heißt: der RTF-Text ist unkomprimiert. Der Ringpuffer
/// der Dekomprimierung ist mit einem festen Anfangswörterbuch vorbelegt,
/// das kein Teil des RTF ist.
/// </para>
/// <para>
/// Die HTML-Ableitung liest das in RTF eingebettete HTML (<c>\fromhtml</c>,
/// <c>\htmltag</c>, <c>\htmlrtf</c>); die Textableitung liest den sichtbaren Text.
/// Die Codierung folgt <c>\ansicpg</c> und den Zeichensätzen der Schrifttabelle.
/// </para>
/// </remarks>
public static class RtfMail
{
    /// <summary>
    /// The value is read little-endian, so the ASCII bytes appear in this order in the stream.
    /// </summary>
    private const uint KeMagic = 0x75465A4C;       // "LZFu"
    private const uint Unkomprimiert = 0x414C454D; // "MELA"
    private const int Groesse4k = 4096;
    private const int GrenzPuffer = 0xFFF;
    /// <summary>
    /// The stored length is the copy count minus 2, so every reference copies at least 2 bytes.
    /// </summary>
    private const int RefOffset = 2;

    private const string BdE = "\u00A0";
    private const string Bindestrich = "-";
    private const string Tabulator = "\t";
    private const string Nl = "\r\n";
    private const string Znl = "\n";
    private const string KopieRFC = "\\htmltag";

    /// <summary>
    /// Entpackt den komprimierten Strom in den rohen RTF-Text.
    /// </summary>
    /// <param name="daten">Der komprimierte Strom (die Nutzlast der MAPI-Eigenschaft 0x1009).</param>
    /// <returns>Der rohe RTF-Text als Bytes.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="daten"/> ist <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">
    /// <paramref name="daten"/> ist kürzer als der 16-Byte-Kopf oder trägt eine unbekannte Magic.
    /// </exception>
    public static byte[] Entpacke(byte[] daten)
    {
        ArgumentNullException.ThrowIfNull(daten);
        if (daten.Length < 16)
        {
            throw new InvalidDataException("Der RTF-Strom ist kürzer als sein 16-Byte-Kopf.");
        }

        uint komprimiert = BinaryPrimitives.ReadUInt32LittleEndian(daten);
        uint unkomprimiert = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(4));
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(8));

        if (magic == Unkomprimiert)
        {
            // The raw text follows the header. Its length is clamped to the bytes actually
            // present, so a short stream returns what it holds.
            return daten.AsSpan(16, (int)Math.Min(unkomprimiert, daten.Length - 16)).ToArray();
        }
        if (magic != KeMagic)
        {
            throw new InvalidDataException("Unbekannte Magic des komprimierten RTF-Stroms.");
        }

        // Der Ringpuffer ist mit dem Anfangswörterbuch vorbelegt.
        DecodeBuffer zustand = new()
        {
            window = new byte[Groesse4k],
            windowPosition = 0,
        };
        AnfangDictionary.CopyTo(zustand.window, 0);
        // Writing starts right after the dictionary, so the first references can point into it.
        zustand.windowPosition = AnfangDictionary.Length;
        // The capacity is capped at 1 MiB so a header's claimed size cannot force a large
        // allocation. The list still grows past it when needed.
        zustand.Output = new List<byte>((int)Math.Min(unkomprimiert, 1 << 20));

        // CompressedSize counts every byte after its own 4-byte field, so the data ends at offset
        // 4 + CompressedSize. The long sum cannot overflow, and a stream shorter than it claims
        // simply ends at the array end.
        int ende = (int)Math.Min(daten.Length, 4 + (long)komprimiert);
        int i = 16;
        while (i < ende)
        {
            // Each flag byte governs up to eight following tokens, lowest bit first. A clear bit
            // means a literal byte, a set bit means a 2-byte reference.
            byte flags = daten[i++];
            for (int bit = 0; bit < 8 && i < ende; bit++)
            {
                if ((flags & (1 << bit)) == 0)
                {
                    // Literal: das Byte wird Teil des Ausgabestroms und steht im Puffer.
                    Schreibe(daten[i++], ref zustand);
                    continue;
                }

                // A reference needs two bytes. If only one remains, the output decoded so far is
                // returned.
                if (i + 1 >= ende)
                {
                    return zustand.Output.ToArray();
                }

                // A reference is a big-endian word whose upper 12 bits are a window offset and
                // lower 4 bits are the length minus RefOffset. For example, bytes 0x12 0x34 give
                // offset 0x123 (291) and copy 4 + 2 = 6 bytes.
                int wort = (daten[i] << 8) | daten[i + 1];
                i += 2;
                int offset = wort >> 4;
                int läng = wort & 0xF;

                // A reference whose offset equals the current write position marks the end of the
                // stream. Decoding stops there even if input bytes remain.
                if (offset == zustand.windowPosition)
                {
                    return zustand.Output.ToArray();
                }

                // Ringpuffer-Zugriff mit Übertrag.
                for (int kopie = 0, anzahl = läng + RefOffset; kopie < anzahl; kopie++)
                {
                    // Copying one byte at a time through Schreibe lets a reference overlap the
                    // bytes it is writing, which repeats a run. The mask wraps the offset around
                    // the 4096-byte window.
                    Schreibe(zustand.window[(offset + kopie) & GrenzPuffer], ref zustand);
                }
            }
        }

        return zustand.Output.ToArray();
    }

    /// <summary>
    /// Kodiert rohen RTF-Text als komprimierten Strom — verlustfrei; die
    /// Dekomprimierung nach <see cref="Entpacke"/> liefert die Eingabe
    /// unverändert zurück.
    /// </summary>
    /// <param name="rtf">Der rohe RTF-Text als Bytes.</param>
    /// <returns>Der komprimierte Strom; die Nutzlast der MAPI-Eigenschaft 0x1009.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="rtf"/> ist <see langword="null"/>.</exception>
    /// <remarks>
    /// Der Strom liegt unkomprimiert unter der "MELA"-Magic.
    /// </remarks>
    public static byte[] Verpacke(byte[] rtf)
    {
        ArgumentNullException.ThrowIfNull(rtf);

        byte[] ergebnis = new byte[16 + rtf.Length];
        // CompressedSize counts the 12 header bytes after the size field plus the payload. For
        // example, 100 RTF bytes give 112. The CRC field stays zero.
        BinaryPrimitives.WriteUInt32LittleEndian(ergebnis, (uint)(rtf.Length + 12));
        BinaryPrimitives.WriteUInt32LittleEndian(ergebnis.AsSpan(4), (uint)rtf.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(ergebnis.AsSpan(8), Unkomprimiert);
        rtf.CopyTo(ergebnis, 16);
        return ergebnis;
    }

    /// <summary>
    /// Die Eigenschaften geben den RTF-Text: die erste <see cref="MapiProperty"/> mit der
    /// Id 0x1009, entpackt — sonst <see langword="null"/>.
    /// </summary>
    /// <param name="eigenschaften">Die bereits geparsten MAPI-Properties.</param>
    /// <returns>Der rohe RTF-Text; <see langword="null"/>, wenn die Eigenschaft fehlt oder nicht dekomprimierbar ist.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="eigenschaften"/> ist <see langword="null"/>.</exception>
    public static byte[] ExtractRtf(IReadOnlyList<MapiProperty> eigenschaften)
    {
        ArgumentNullException.ThrowIfNull(eigenschaften);

        // Only the first property with Id 0x1009 is used. A value that is not a byte array, or is
        // empty, yields null.
        if (eigenschaften.FirstOrDefault(m => m.PropertyId == 0x1009)?.Value
                is not byte[] strom
            || strom.Length == 0)
        {
            return null;
        }

        try
        {
            byte[] rtf = Entpacke(strom);
            // An empty decoding result is reported as null, the same as a missing property.
            return rtf.Length > 0 ? rtf : null;
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException from a bad header is turned into null.
            return null;
        }
    }

    /// <summary>
    /// Rohen RTF-Text als HTML-Body: das im RTF eingebettete HTML.
    /// </summary>
    /// <param name="rtf">Der rohe RTF-Text als Bytes.</param>
    /// <returns>Der HTML-Body; <see langword="null"/>, wenn das RTF kein HTML einbettet.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="rtf"/> ist <see langword="null"/>.</exception>
    public static string ToHtml(byte[] rtf)
    {
        ArgumentNullException.ThrowIfNull(rtf);
        RtfTextConverter deutung = new(rtf, html: true);
        string ergebnis = deutung.Convert();

        // The whole text is still converted. The result is discarded when no \fromhtml switched
        // Succeeded on.
        return deutung.Succeeded ? ergebnis : null;
    }

    /// <summary>
    /// Rohen RTF-Text als Klartext, ohne abschließende Zeilenumbrüche und Leerzeichen.
    /// </summary>
    /// <param name="rtf">Der rohe RTF-Text als Bytes.</param>
    /// <returns>Der Klartext.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="rtf"/> ist <see langword="null"/>.</exception>
    public static string TextAus(byte[] rtf)
    {
        ArgumentNullException.ThrowIfNull(rtf);
        // Only trailing newlines and spaces are trimmed. Trailing tabs remain.
        return new RtfTextConverter(rtf, html: false).Convert().TrimEnd('\n', '\r', ' ');
    }

    /// <summary>
    /// Die Codeseite zu einem RTF-Zeichensatz (<c>\fcharset</c>).
    /// </summary>
    /// <param name="c">Der Zeichensatz-Wert.</param>
    /// <returns>Die Codeseite; <c>0</c>, wenn keine zugeordnet ist.</returns>
    private static int KodeknrAusZeichensatz(int c) => c switch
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

    /// <summary>
    /// Das Anfangswörterbuch, mit dem der Ringpuffer der Dekomprimierung vorbelegt ist.
    /// </summary>
    private static readonly byte[] AnfangDictionary =
        Encoding.ASCII.GetBytes(
            "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern " +
            "\\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0" +
            "\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");

    /// <summary>
    /// Ziele, deren Gruppeninhalt nicht in den Text gehört.
    /// </summary>
    private static readonly HashSet<string> BereichNichts = new(StringComparer.Ordinal)
    {
        "fonttbl",
        "colortbl",
        "stylesheet",
        "info",
        "pict",
        "object",
        "objdata",
        "datafield",
        "fldinst",
        "header",
        "footer",
        "footnote",
        "xe",
        "tc",
        "atnid",
        "annotation",
        "generator",
        "listtable",
        "listoverridetable",
        "rsidtbl",
        "themedata",
        "colorschememapping",
        "latentstyles",
    };

    /// <summary>
    /// DecodeBuffer is a struct, so it is passed by ref for the position update to persist.
    /// </summary>
    private static void Schreibe(byte c, ref DecodeBuffer z)
    {
        z.Output.Add(c);
        z.window[z.windowPosition] = c;
        // The mask keeps the position in 0..4095, wrapping the window.
        z.windowPosition = (z.windowPosition + 1) & GrenzPuffer;
    }

    private struct DecodeBuffer
    {
        public List<byte> Output;
        public byte[] window;
        public int windowPosition;
    }

    /// <summary>
    /// Liest den RTF-Text und schreibt den HTML- oder Klartext.
    /// </summary>
    private sealed class RtfTextConverter
    {
        private readonly byte[] _text;
        private readonly bool _html;
        private readonly StringBuilder _werk;
        private readonly List<byte> _code;
        private readonly Dictionary<int, int> _kodeverteilung;
        private readonly Stack<ControlState> _sicherung;
        private ControlState _bereich;
        private int _standardcodeknr;
        private int _codeslot;
        private int _ignorieren;
        private int _offset;

        public RtfTextConverter(byte[] text, bool html)
        {
            _text = text;
            _html = html;
            _werk = new StringBuilder();
            _code = new List<byte>();
            _kodeverteilung = new Dictionary<int, int>();
            _sicherung = new Stack<ControlState>();
            _bereich = new ControlState { UnicodeFallbackCount = 1 };
            _standardcodeknr = 1252;
            // -1 means no font entry has been selected yet.
            _codeslot = -1;
        }

        /// <summary>
        /// Ob der RTF-Text HTML einbettet (<c>\fromhtml</c>).
        /// </summary>
        public bool Succeeded { get; private set; }

        public string Convert()
        {
            while (_offset < _text.Length)
            {
                byte e = _text[_offset++];
                switch (e)
                {
                    case 0x7B: // {
                        // Pending bytes are flushed before the state changes, so they decode with
                        // the code page and visibility of the group they were read in.
                        this.Umschreibung();
                        // ControlState is a struct, so the pushed copy is untouched by changes
                        // inside the group, and the closing brace restores it exactly. Visible is
                        // reset for each new group, while the other fields are inherited.
                        _sicherung.Push(_bereich);
                        _bereich.Visible = false;
                        break;

                    case 0x7D: // }
                        this.Umschreibung();
                        // An unmatched closing brace leaves the outer state in place.
                        if (_sicherung.Count > 0)
                        {
                            _bereich = _sicherung.Pop();
                        }

                        break;

                    case 0x5C: // \
                        this.Steuerfolge();
                        break;

                    case 0x0A:
                    case 0x0D:
                        // Rohe Zeilenumbrüche im RTF tragen keinen Inhalt.
                        break;

                    default:
                        this.Zeichen((char)e);
                        break;
                }
            }

            // Bytes still pending at the end of the text are flushed here.
            this.Umschreibung();
            return _werk.ToString();
        }

        private void Zeichen(char c)
        {
            this.Umschreibung();
            if (_ignorieren > 0)
            {
                // Ersatzzeichen nach \u werden übersprungen.
                _ignorieren--;
                return;
            }

            if (this.SagungOderUnwichtig())
            {
                _werk.Append(c);
            }
        }

        private void Zeichenkette(string s)
        {
            this.Umschreibung();
            if (this.SagungOderUnwichtig())
            {
                _werk.Append(s);
            }
        }

        private bool SagungOderUnwichtig()
        {
            // Text mode only honours Ignored. HTML mode additionally drops \htmlrtf content unless
            // it lies inside a \htmltag group.
            return !_bereich.Ignored && (!_html || _bereich.Visible || !_bereich.Hidden);
        }

        private void Umschreibung()
        {
            if (_code.Count == 0)
            {
                return;
            }

            int seite = _bereich.FontCodePage > 0 ? _bereich.FontCodePage : _standardcodeknr;
            // EncodingProvider.GetEncoding returns null for code pages it does not provide, so the
            // chain falls back to 1252 and then Latin-1.
            string buchstabe = (CodePagesEncodingProvider
                                .Instance.GetEncoding(seite)
                ?? CodePagesEncodingProvider.Instance.GetEncoding(1252)
                ?? Encoding.Latin1).GetString(CollectionsMarshal.AsSpan(_code));
            _code.Clear();
            if (this.SagungOderUnwichtig())
            {
                _werk.Append(buchstabe);
            }
        }

        /// <summary>
        /// Liest die Steuerfolge nach einem Rückstrich.
        /// </summary>
        private void Steuerfolge()
        {
            if (_offset >= _text.Length)
            {
                return;
            }

            byte e = _text[_offset];

            if (IstBuchstabe(e))
            {
                int start = _offset;
                while (_offset < _text.Length && IstBuchstabe(_text[_offset]))
                {
                    _offset++;
                }

                string wort = Encoding.ASCII.GetString(_text, start, _offset - start);
                int? parameter = null;
                if (_offset < _text.Length && (_text[_offset] == '-' || IstZiffer(_text[_offset])))
                {
                    int pstart = _offset;
                    _offset++;
                    while (_offset < _text.Length && IstZiffer(_text[_offset]))
                    {
                        _offset++;
                    }

                    // A lone "-" or a value beyond int range fails to parse and becomes 0.
                    parameter = int.TryParse(Encoding.ASCII.GetString(_text, pstart, _offset - pstart), out int p)
                        ? p
                        : 0;
                }

                // Ein einzelnes Leerzeichen nach dem Steuerwort gehört zum Steuerwort.
                if (_offset < _text.Length && _text[_offset] == 0x20)
                {
                    // This space is a delimiter and does not become text.
                    _offset++;
                }

                this.Grundwortschluss(wort, parameter);
                return;
            }

            _offset++;
            switch (e)
            {
                case 0x27: // '
                    // \' needs two following bytes. If they are missing or not hex, only the quote
                    // is consumed and the following bytes are read as ordinary text.
                    if (_offset + 1 >= _text.Length)
                    {
                        break;
                    }

                    int? hoch = Keele(_text[_offset]);
                    if (hoch is null)
                    {
                        break;
                    }

                    int tief = hoch.GetValueOrDefault();
                    int? hoch2 = Keele(_text[_offset + 1]);
                    if (hoch2 is null)
                    {
                        break;
                    }

                    int tief2 = hoch2.GetValueOrDefault();
                    _offset += 2;
                    if (_ignorieren > 0)
                    {
                        _ignorieren--;
                        return;
                    }

                    if (_bereich.Ignored)
                    {
                        break;
                    }

                    // Bytes from \'hh are gathered and decoded together in Umschreibung, so
                    // multi-byte code pages such as 932 see a whole character rather than single
                    // halves.
                    _code.Add((byte)((tief << 4) | tief2));
                    return;

                case 0x5C: // '\'
                case 0x7B: // '{'
                case 0x7D: // '}'
                    this.Zeichen((char)e);
                    return;

                case 0x7E: // '~'
                    this.Zeichenkette(BdE);
                    return;

                case 0x5F: // '_'
                    this.Zeichenkette(Bindestrich);
                    return;

                case 0x2A: // '*'
                    // In HTML mode a \* directly followed by \htmltag does not ignore the group,
                    // so the embedded HTML survives. In text mode every \* destination is dropped.
                    if (_html && this.Nachlass(KopieRFC))
                    {
                        break;
                    }

                    _bereich.Ignored = true;
                    break;

                case 0x0A:
                case 0x0D:
                    // An escaped raw line break acts like \par.
                    this.Zeichenkette(_html ? Nl : Znl);
                    break;
            }
        }

        private void Grundwortschluss(string wort, int? parameter)
        {
            switch (wort)
            {
                case "fromhtml":
                    // A bare \fromhtml with no parameter also counts, because null is not 0.
                    this.Succeeded = parameter is not 0;
                    break;

                case "htmltag":
                    // In HTML mode \htmltag also clears Ignored, which a preceding \* may have set,
                    // and makes the rest of the group output even under \htmlrtf.
                    _bereich.Visible = true;
                    if (_html)
                    {
                        _bereich.Ignored = false;
                    }
                    break;

                case "htmlrtf":
                    // The flush must come first, so bytes read before the switch follow the old
                    // Hidden value.
                    this.Umschreibung();
                    _bereich.Hidden = parameter is not 0;
                    break;

                case "ansicpg":
                    // \ansicpg0 or a missing parameter falls back to 1252.
                    _standardcodeknr = parameter is > 0 ? parameter.GetValueOrDefault() : 1252;
                    break;

                case "fonttbl":
                    // Nested font entry groups inherit both flags through the push in Convert.
                    _bereich.InFontTable = true;
                    _bereich.Ignored = true;
                    break;

                case "f":
                    if (parameter is null)
                    {
                        break;
                    }

                    int id = parameter.GetValueOrDefault();
                    if (_bereich.InFontTable)
                    {
                        // Inside the font table, \fN only selects the entry that a following
                        // \fcharset fills. Without a prior \f, _codeslot stays -1 and \fcharset is
                        // dropped.
                        _codeslot = id;
                        return;
                    }

                    this.Umschreibung();
                    // A font with no charset mapping yields 0, which selects the \ansicpg code
                    // page.
                    _bereich.FontCodePage = _kodeverteilung.GetValueOrDefault(id);
                    break;

                case "fcharset":
                    if (parameter is null)
                    {
                        break;
                    }

                    int knr = parameter.GetValueOrDefault();
                    if (!_bereich.InFontTable || _codeslot < 0)
                    {
                        break;
                    }

                    // Charsets without a mapping store 0, meaning the default code page.
                    _kodeverteilung[_codeslot] = KodeknrAusZeichensatz(knr);
                    break;

                case "uc":
                    // A missing parameter means 1, and negative counts are clamped to 0.
                    _bereich.UnicodeFallbackCount = Math.Max(0, parameter ?? 1);
                    break;

                case "u":
                    if (parameter is null)
                    {
                        break;
                    }

                    int wert = parameter.GetValueOrDefault();
                    this.Zeichenkette(((char)(wert < 0 ? wert + 65536 : wert)).ToString());
                    // The fallback count is taken from the current group. Plain characters and
                    // \'hh bytes then consume it one by one.
                    _ignorieren = _bereich.UnicodeFallbackCount;
                    break;

                case "par":
                case "line":
                case "page":
                case "sect":
                    this.Zeichenkette(_html ? Nl : Znl);
                    break;

                case "tab":
                    this.Zeichenkette(Tabulator);
                    break;

                case "bullet":
                    this.Zeichenkette("\u2022");
                    break;

                case "endash":
                    this.Zeichenkette("\u2013");
                    break;

                case "emdash":
                    this.Zeichenkette("\u2014");
                    break;

                case "lquote":
                    this.Zeichenkette("\u2018");
                    break;

                case "rquote":
                    this.Zeichenkette("\u2019");
                    break;

                case "ldblquote":
                    this.Zeichenkette("\u201C");
                    break;

                case "rdblquote":
                    this.Zeichenkette("\u201D");
                    break;

                case "bin":
                    if (parameter is not null)
                    {
                        // \binN skips N raw bytes. Negative counts skip nothing, and the long sum
                        // is clamped to the end of the text.
                        _offset = (int)Math.Min(_text.Length, (long)_offset + Math.Max(0, parameter.GetValueOrDefault()));
                    }

                    break;

                default:
                    if (BereichNichts.Contains(wort))
                    {
                        _bereich.Ignored = true;
                    }

                    break;
            }
        }

        private bool Nachlass(string c)
        {
            if (_offset + c.Length > _text.Length)
            {
                return false;
            }

            for (int i = 0; i < c.Length; i++)
            {
                if (_text[_offset + i] != c[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IstBuchstabe(byte c)
        {
            return c is >= (byte)'a' and <= (byte)'z' || c is >= (byte)'A' and <= (byte)'Z';
        }

        private static bool IstZiffer(byte c)
        {
            return c is >= (byte)'0' and <= (byte)'9';
        }

        private static int? Keele(byte c)
        {
            return c switch
            {
                >= (byte)'0' and <= (byte)'9' => c - (byte)'0',
                >= (byte)'a' and <= (byte)'f' => c - (byte)'a' + 10,
                >= (byte)'A' and <= (byte)'F' => c - (byte)'A' + 10,
                _ => null,
            };
        }

        private struct ControlState
        {
            /// Der Gruppeninhalt gehört nicht in den Text.
            public bool Ignored;

            /// Der Inhalt gehört nur zur RTF-Darstellung (<c>\htmlrtf</c>).
            public bool Hidden;

            /// Der Inhalt ist eingebettetes HTML (<c>\htmltag</c>).
            public bool Visible;

            /// Die Gruppe liegt in der Schrifttabelle.
            public bool InFontTable;

            /// Die Anzahl der Ersatzzeichen nach <c>\u</c> (<c>\uc</c>).
            public int UnicodeFallbackCount;

            /// Die Codeseite der aktuellen Schrift; <c>0</c> für die Vorgabe.
            public int FontCodePage;
        }
    }
}
