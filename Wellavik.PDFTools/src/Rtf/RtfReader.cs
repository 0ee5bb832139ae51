/*
 * Converts an RTF byte array into a FlowDocument and a report in one forward pass over the bytes.
 * Read creates a Parser whose Run loop sends braces to PushGroup and CloseGroup, backslashes to
 * ReadControl and Apply, and other bytes to AppendByte. A stack of cloned GroupState objects gives
 * each brace group its own character state, which is restored when the group closes. AppendByte
 * routes each character into a picture, a stylesheet entry, the font table, an info field or the
 * running text. In the running text, AppendChar groups equally formatted characters into
 * StyledRuns, and FlushParagraph turns the collected runs into a heading or a paragraph at \par,
 * \row and the end of input.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Rtf;

/// <summary>
/// Liest RTF in ein <see cref="FlowDocument"/>. Ein Hand-Parser ohne Fremdabhaengigkeit;
/// was beim Einlesen verloren geht (Tabellengitter, Kopf-/Fusszeilen, Fussnoten),
/// meldet die <see cref="RtfReadReport"/>.
/// </summary>
public static partial class RtfReader
  {
    /// <summary>
    /// Liest RTF in ein <see cref="FlowDocument"/>.
    /// Lauftext mit Absaetzen, fett, kursiv, unterstrichen, durchgestrichen,
    /// hoch-/tiefgestellt, Kapitaelchen, Schriftgroesse und Ausrichtung bleibt erhalten;
    /// Tabellen (<c>\trowd</c> → Absaetze) und uebergangene Teile meldet die
    /// <see cref="RtfReadReport"/>.
    /// </summary>
    public static RtfReadResult Read(byte[] rtf)
      {
        // A null array throws ArgumentNullException; an empty array yields an empty document,
        // because the Run loop never starts.
        ArgumentNullException.ThrowIfNull(rtf);
        // Each call gets a fresh Parser, so no state carries over between reads.
        Parser parser = new(rtf);
        return parser.Run();
      }

    /// <summary>
    /// Zeichenformatierung eines Laufs. Aufeinanderfolgende Zeichen mit gleicher
    /// Formatierung landen im selben <see cref="StyledRun"/>.
    /// </summary>
    private readonly record struct Fmt(bool Bold, bool Italic, bool Underline,
        bool Strike, bool SmallCaps, int Vertical, double Size, double R, double G, double B,
        int FontId);

    /// <summary>Schriftdefinition aus der Schriftentabelle (<c>\fonttbl</c>).</summary>
    private sealed record RtfFont(string Name, string? Generic);

    /// <summary>Definition aus dem Stilblatt (<c>\stylesheet</c>), zum Benennen erhalten.</summary>
    private sealed class RtfStyle
      {
        /// <summary>
        /// Built character by character from the entry's text up to ';'; an entry whose name stays
        /// empty is never registered.
        /// </summary>
        public string Name = string.Empty;
        /// <summary>
        /// Set by \b inside the entry: no parameter or any non-zero value turns it on, and \b0
        /// turns it off.
        /// </summary>
        public bool Bold;
        public bool Italic;
        /// <summary><c>\fs</c> in Halben-Punkt → Punkt; fehlt sie, gilt 12 pt.</summary>
        public double? Size;
        /// <summary>
        /// Stays at the enum default unless the entry contains \ql, \qc, \qr or \qj.
        /// </summary>
        public TextAlignment Align;
        /// <summary><c>\li \ri \fi</c> je Stil (Punkt; Erstzeile relativ).</summary>
        public double LeftIndent, RightIndent, FirstLineIndent;
        /// <summary><c>\sb</c> in Punkt: der Abstand vor dem Absatz.</summary>
        public double SpaceBefore;
        /// <summary><c>\f</c> aus der Schriftentabelle: die Schriftart des Stils.</summary>
        public int FontId;
      }

    /// <summary>
    /// Per-group formatting and destination state: PushGroup saves the current instance and works
    /// on a clone, and CloseGroup restores the saved one, so a change such as \b inside {…} ends
    /// with the group.
    /// </summary>
    private sealed class GroupState
      {
        // Ohne \fs gilt 12 pt (24 Halben-Punkt).
        public double Size = 12;
        public int UnicodeSkip = 1;
        /// <summary><c>\sN</c> der Stilblatt-Eintragung.</summary>
        public int StyleId = -1;
        /// <summary>
        /// Non-null while inside one stylesheet entry; the shallow clone lets nested groups of the
        /// entry write into the same object.
        /// </summary>
        public RtfStyle? StyleEntry;
        /// <summary>
        /// Non-null inside a \pict group; nested groups share the same PictureState, so hex data
        /// from all of them collects in one place.
        /// </summary>
        public PictureState? Picture;
        /// <summary>
        /// Null outside \info, "" inside \info but outside a field, and "title", "author",
        /// "subject" or "keywords" while a field's text is being collected.
        /// </summary>
        public string? InfoField;
        /// <summary>
        /// Set by \* and by header, footer and footnote destinations; text in such a group and its
        /// subgroups is dropped.
        /// </summary>
        public bool Ignore;

        /// <summary>Zeichenformatierung in der Buchstabengruppe.</summary>
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public bool Strike;
        /// <summary><c>\scaps</c>: Kapitaelchen.</summary>
        public bool SmallCaps;
        /// <summary><c>\super</c>/<c>\sub</c>: Hoch-/Tiefstellung (1, -1, 0).</summary>
        public int Vertical;
        /// <summary>
        /// Colour components in the range 0..1, taken from the colour table by \cf.
        /// </summary>
        public double R, G, B;
        public TextAlignment Align;
        public int FontId;

        /// <summary>
        /// The comparison key for run splitting: any difference in these fields starts a new
        /// StyledRun.
        /// </summary>
        public Fmt Fmt => new(Bold, Italic, Underline, Strike, SmallCaps, Vertical, Size,
            R, G, B, FontId);

        public GroupState Clone()
          {
            // MemberwiseClone copies the fields shallowly, so the StyleEntry and Picture
            // references are shared with the parent group, while the value fields are independent
            // copies.
            return (GroupState)MemberwiseClone();
          }
      }

    private sealed class PictureState
      {
        /// <summary>
        /// "png", "jpeg" or "metafile", depending on the blip control word; null if none was seen.
        /// </summary>
        public string? Kind;
        /// <summary>
        /// From \picwgoal and \pichgoal, in twips.
        /// </summary>
        public double WidthTwips, HeightTwips;
        /// <summary>
        /// From \picw and \pich.
        /// </summary>
        public double WidthPixels, HeightPixels;
        /// <summary>
        /// Holds only the hex digit characters of the picture data; AppendByte drops every other
        /// character.
        /// </summary>
        public readonly StringBuilder Hex = new();
      }

    /// <summary>
    /// Twips to points: 20 twips make one point, so 720 twips give 36 pt.
    /// </summary>
    private const double TwipsPerPoint = 20d;

    private sealed partial class Parser
      {
        /// <summary>
        /// The raw RTF bytes; _i is the read cursor, and every reading method advances it.
        /// </summary>
        private readonly byte[] _b;
        private int _i;
        /// <summary>
        /// Saved states of the enclosing groups; _st is the state of the innermost group that is
        /// open.
        /// </summary>
        private readonly Stack<GroupState> _stack = new();
        private GroupState _st = new();
        /// <summary>
        /// Colour table as RGB triples in the range 0..1, indexed by \cf.
        /// </summary>
        private readonly List<double[]> _colors = new();
        /// <summary>
        /// Font table keyed by the \fN number; it is filled while _fontTableDepth marks the font
        /// table as open.
        /// </summary>
        private readonly Dictionary<int, RtfFont> _fonts = new();
        /// <summary>
        /// Only stylesheet entries that have both a number and a name; FlushParagraph looks up the
        /// paragraph's \s number here.
        /// </summary>
        private readonly Dictionary<int, RtfStyle> _styles = new();

        /// <summary>
        /// Receives a paragraph style for each registered stylesheet entry; it is attached to the
        /// document only if a paragraph actually used one.
        /// </summary>
        private readonly StyleCatalog _catalog = new();
        /// <summary>
        /// Finished runs of the current paragraph, waiting for FlushParagraph.
        /// </summary>
        private readonly List<StyledRun> _runs = new();
        /// <summary>
        /// Characters of the run being built; _bufFmt is the formatting they share.
        /// </summary>
        private readonly StringBuilder _buf = new();
        private Fmt _bufFmt;
        /// <summary>
        /// Text of the current info field; it is applied and cleared when the field's group closes.
        /// </summary>
        private readonly StringBuilder _info = new();
        /// <summary>
        /// The alignment captured when the latest run of the paragraph began; FlushParagraph
        /// applies it to the whole paragraph.
        /// </summary>
        private TextAlignment _paraAlign;
        // Absatz-Stil: Einzuege und Abstaende in Punkt.
        private double _paraLeft, _paraRight, _paraFirst, _paraBefore, _paraAfter;
        /// <summary>
        /// <c>\sl</c> in Twips; mit <c>\slmult</c> ein Vielfaches der einzeiligen
        /// Zeilenhoehe (240 = einzeilig).
        /// </summary>
        private int _paraLine;
        /// <summary>
        /// Set by \slmult; when true, a positive \sl counts in 240ths of single line spacing
        /// instead of twips.
        /// </summary>
        private bool _paraLineMultiple;
        /// <summary><c>\s</c> des Absatzes → der Name aus <see cref="_styles"/>.</summary>
        private int _paraStyleId = -1;
        /// <summary>
        /// Set by \keep, \keepn and \pagebb; ApplyParagraphBreaks applies them to the block just
        /// added.
        /// </summary>
        private bool _paraKeepTogether, _paraKeepWithNext, _paraBreakBefore;
        /// <summary>
        /// Output document with A4 pages; GenerateOutline is switched on so that headings can
        /// produce an outline.
        /// </summary>
        private readonly FlowDocument _flow = new(PageSize.A4, null)
          {
            GenerateOutline = true,
          };
        /// <summary>
        /// A set, so that a condition met many times is reported only once.
        /// </summary>
        private readonly HashSet<string> _notes = new();
        private int _skipChars;
        /// <summary>
        /// The stack depth at which \fonttbl was seen, or -1; CloseGroup resets it when the stack
        /// drops back to that depth.
        /// </summary>
        private int _fontTableDepth = -1;
        private int _styleSheetDepth = -1;
        /// <summary>
        /// Set once a paragraph has taken over a catalog style; only then is the catalog attached
        /// to the output.
        /// </summary>
        private bool _catalogUsed;

        public Parser(byte[] bytes) { _b = bytes; }

        /// <summary>
        /// The depth fields double as the flags for being inside the font table or the stylesheet.
        /// </summary>
        private bool InFontTable => _fontTableDepth >= 0;
        private bool InStyleSheet => _styleSheetDepth >= 0;

        public RtfReadResult Run()
          {
            // Index 0 is black, so \cf0 works even when the document has no colour table;
            // ReadColorTable replaces this entry.
            _colors.Add(new[] { 0d, 0d, 0d });
            // Main dispatch loop: each branch advances _i, either directly or inside ReadControl.
            while (_i < _b.Length)
              {
                byte c = _b[_i];
                // Braces open and close groups; a '}' with nothing on the stack only runs the
                // closing checks and leaves _st in place.
                if (c == '{') { _i++; PushGroup(); }
                else if (c == '}') { _i++; CloseGroup(); }
                else if (c == '\\') { ReadControl(); }
                else if (c is (byte)'\n' or (byte)'\r') { _i++; }
                else
                  {
                    // Raw CR and LF bytes carry no meaning in RTF and are skipped by the branch
                    // above; other bytes count as text.
                    _i++;
                    if (_skipChars > 0) { _skipChars--; }
                    else { AppendByte((char)c); }
                  }
              }
            // Text after the last \par would otherwise be lost.
            FlushParagraph();
            if (_catalogUsed)
              {
                _flow.UseStyles(_catalog);
              }
            // The report carries the collected notes, one for each distinct condition.
            return new RtfReadResult(_flow, new RtfReadReport(_notes.ToArray()));
          }

        private void PushGroup()
          {
            // The current state is saved and the new group continues with a copy of it.
            _stack.Push(_st);
            _st = _st.Clone();
            // Jede direkte Untergruppe des Stilblatts ist eine eigene Stil-Eintragung.
            if (InStyleSheet && _stack.Count == _styleSheetDepth + 1)
              {
                // Only a child exactly one level below the stylesheet group starts a new entry;
                // deeper groups keep sharing their parent's entry through the clone.
                _st.StyleEntry = new RtfStyle();
                // Cleared so that the entry's own \sN sets it; without one, RegisterStyle skips
                // the entry.
                _st.StyleId = -1;
              }
          }

        private void CloseGroup()
          {
            // The state the closing group returns to; the checks below fire only when the outer
            // state lacks the same object, which means only the outermost group of a picture,
            // stylesheet entry or info field triggers them.
            GroupState? aussen = _stack.Count > 0 ? _stack.Peek() : null;
            if (_st.Picture is { } bild && aussen?.Picture is null)
              {
                // The picture is handed on once, when its \pict group ends, after all of its hex
                // data has been collected.
                EmitPicture(bild);
              }
            // Die Definition des Stilblatts unter ihrer Nummer vergeben.
            if (_st.StyleEntry is { } stil && aussen?.StyleEntry is null)
              {
                // The entry is complete only at its closing brace, since its name ends at ';' and
                // its formatting may follow anywhere within the group.
                RegisterStyle(_st.StyleId, stil);
              }
            // Fires when a {\title …}-style group closes inside \info: the outer state has
            // InfoField "" and the closing one names the field.
            if (_st.InfoField is { Length: > 0 } feld && string.IsNullOrEmpty(aussen?.InfoField))
              {
                ApplyInfo(feld, _info.ToString().Trim());
                _info.Clear();
              }
            // _stack.Count here still includes the outer state; when the font table group itself
            // closes, the count equals the depth recorded by Apply, which ends font table mode.
            if (_fontTableDepth >= 0 && _stack.Count <= _fontTableDepth)
              {
                _fontTableDepth = -1;
              }
            if (_styleSheetDepth >= 0 && _stack.Count <= _styleSheetDepth)
              {
                _styleSheetDepth = -1;
              }
            // Restores the formatting and destination state of the enclosing group.
            if (_stack.Count > 0) { _st = _stack.Pop(); }
          }

        private void ReadControl()
          {
            // Steps over the backslash; a backslash at the very end of the input is ignored.
            _i++;
            if (_i >= _b.Length) { return; }
            byte c = _b[_i];
            // A non-letter after the backslash is a control symbol: exactly one character, with no
            // parameter and no delimiter.
            if (!IsLetter(c))
              {
                _i++;
                char zeichen = (char)c;
                switch (zeichen)
                  {
                    case '\\': case '{': case '}':
                      // Escaped \\, \{ and \} are literal characters.
                      AppendByte((char)c);
                      break;
                    case '~': AppendByte((char)160); break; // nonbreaking space
                    case '_': AppendByte('-'); break; // nonbreaking hyphen
                    // \* marks an optional destination; the rest of its group is dropped as text.
                    case '*': _st.Ignore = true; break;
                    case '\'':
                      // \'hh takes exactly two hex digits; when the input ends earlier, nothing is
                      // read and the loop continues.
                      if (_i + 1 < _b.Length)
                        {
                          int zw0 = HexVal(_b[_i]), zw1 = HexVal(_b[_i + 1]);
                          _i += 2;
                          if (zw0 >= 0 && zw1 >= 0 && _skipChars == 0)
                            {
                              AppendByte(Cp1252((byte)((zw0 << 4) | zw1)));
                            }
                          else if (_skipChars > 0)
                            {
                              _skipChars--;
                            }
                        }
                      break;
                    case '\r':
                    case '\n':
                      // A backslash followed by a line break acts like \par.
                      FlushParagraph();
                      break;
                    case '-': case '|': // optional hyphen, formula character
                      break;
                  }
                return;
              }
            // Control word: ASCII letters, then an optional signed decimal parameter, as in \fs24
            // or \li-360.
            int start = _i;
            while (_i < _b.Length && IsLetter(_b[_i])) { _i++; }
            string word = Encoding.ASCII.GetString(_b, start, _i - start);
            int? param = null;
            if (_i < _b.Length && (_b[_i] == '-' || IsDigit(_b[_i])))
              {
                int begin = _i;
                if (_b[_i] == '-') { _i++; }
                while (_i < _b.Length && IsDigit(_b[_i])) { _i++; }
                // A number that does not fit into int fails to parse and leaves param null, as if
                // no parameter had been given.
                if (int.TryParse(Encoding.ASCII.GetString(_b, begin, _i - begin),
                    NumberStyles.Integer | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out int n))
                  {
                    param = n;
                  }
              }
            // A single space after a control word is its delimiter and is consumed.
            if (_i < _b.Length && _b[_i] == ' ') { _i++; }
            // Control words are applied immediately, so their order in the input matters: \b must
            // come before the text it makes bold.
            Apply(word, param);
          }

        private void Apply(string word, int? param)
          {
            // Inside a picture, only size and format words count; every other control word is
            // ignored until the \pict group closes.
            if (_st.Picture is { } p)
              {
                switch (word)
                  {
                    case "pngblip": p.Kind = "png"; break;
                    case "jpegblip": p.Kind = "jpeg"; break;
                    case "emfblip": case "wbitmap": case "dibitmap":
                    case "wmetafile": p.Kind = "metafile"; break;
                    // A missing parameter counts as 0.
                    case "picw": p.WidthPixels = param ?? 0; break;
                    case "pich": p.HeightPixels = param ?? 0; break;
                    case "picwgoal": p.WidthTwips = param ?? 0; break;
                    case "pichgoal": p.HeightTwips = param ?? 0; break;
                  }
                return;
              }
            // Within a stylesheet entry the ordinary character commands belong to the
            // style, not to the running text — they are captured into the entry.
            RtfStyle? stil = _st.StyleEntry;
            // Inside a stylesheet entry, paragraph-level words such as \par are ignored too,
            // because the block always returns.
            if (stil is not null)
              {
                switch (word)
                  {
                    case "s": _st.StyleId = param ?? 0; return;
                    // A bare \b gives param null, and null != 0 is true, so \b turns bold on and
                    // \b0 turns it off.
                    case "b": stil.Bold = param != 0; return;
                    case "i": stil.Italic = param != 0; return;
                    // \fs counts in half-points: \fs28 gives 14 pt; zero or a missing value leaves
                    // the size unchanged.
                    case "fs": if (param is { } fs and > 0) { stil.Size = fs / 2d; } return;
                    case "f": stil.FontId = param ?? 0; return;
                    case "ql": stil.Align = TextAlignment.Left; return;
                    case "qc": stil.Align = TextAlignment.Center; return;
                    case "qr": stil.Align = TextAlignment.Right; return;
                    case "qj": stil.Align = TextAlignment.Justify; return;
                    case "li": stil.LeftIndent = Points(param); return;
                    case "ri": stil.RightIndent = Points(param); return;
                    case "fi": stil.FirstLineIndent = Points(param); return;
                    case "sb": stil.SpaceBefore = Points(param); return;
                  }
                return;
              }
            // Running text: character words change _st and are therefore scoped to the group,
            // while paragraph words change the _para fields, which persist until \pard.
            switch (word)
              {
                case "par":
                case "row":
                  // \row ends a table row like a paragraph; \cell below becomes a tab, so each row
                  // comes out as one tab-separated paragraph.
                  FlushParagraph(); break;
                case "pard":
                  ResetParagraph();
                  break;
                case "plain":
                  // \plain resets all character formatting to the defaults: 12 pt, black, font 0,
                  // no emphasis.
                  _st.Bold = _st.Italic = _st.Underline = _st.Strike = _st.SmallCaps = false;
                  _st.Vertical = 0;
                  _st.Size = 12;
                  _st.R = _st.G = _st.B = 0;
                  _st.FontId = 0;
                  break;
                case "line":
                  // \line gives a line break inside the paragraph rather than a new paragraph.
                  AppendByte('\n');
                  break;
                case "tab": case "cell": { AppendByte('\t'); break; }
                case "b": _st.Bold = param != 0; break;
                case "i": _st.Italic = param != 0; break;
                case "ul": _st.Underline = param != 0; break;
                case "ulnone": _st.Underline = false; break;
                case "strike": _st.Strike = param != 0; break;
                case "striked": _st.Strike = param != 0; break; // double strike — single line
                case "scaps": _st.SmallCaps = param != 0; break;
                case "super": _st.Vertical = 1; break;
                case "sub": _st.Vertical = -1; break;
                case "nosupersub": _st.Vertical = 0; break;
                case "fs":
                  // Half-points: \fs24 gives 12 pt, and \fs21 gives 10.5 pt.
                  if (param is { } hp and > 0) { _st.Size = hp / 2d; }
                  break;
                // Inside the font table this selects which entry the following name characters and
                // generic class belong to.
                case "f": _st.FontId = param ?? 0; break;
                case "froman": RegisterGeneric("roman"); break;
                case "fswiss": RegisterGeneric("swiss"); break;
                case "fmodern": RegisterGeneric("modern"); break;
                case "fscript": RegisterGeneric("script"); break;
                case "fdecor": RegisterGeneric("decor"); break;
                case "s":
                  // Only the number is stored; FlushParagraph looks up the style when the
                  // paragraph ends.
                  _paraStyleId = param ?? 0; break;
                case "li": _paraLeft = Points(param); break;
                case "ri": _paraRight = Points(param); break;
                case "fi": _paraFirst = Points(param); break;
                case "sb": _paraBefore = Points(param); break;
                case "sa": _paraAfter = Points(param); break;
                case "sl":
                  _paraLine = param ?? 0;
                  break;
                case "slmult": _paraLineMultiple = param != 0; break;
                // A bare \keep turns the flag on, \keep0 turns it off.
                case "keep": _paraKeepTogether = param is null or not 0; break;
                case "keepn": _paraKeepWithNext = param is null or not 0; break;
                case "pagebb": _paraBreakBefore = param is null or not 0; break;
                case "cf":
                  // Without a parameter the colour stays unchanged; an index outside the table is
                  // ignored as well.
                  if (param is not { } ci) { break; }
                  // Example: after a colour table "\red255\green0\blue0;" at index 1, \cf1 gives
                  // R=1, G=0, B=0.
                  if (ci >= 0 && ci < _colors.Count)
                    {
                      _st.R = _colors[ci][0]; _st.G = _colors[ci][1]; _st.B = _colors[ci][2];
                    }
                  break;
                case "ql": _st.Align = TextAlignment.Left; break;
                case "qc": _st.Align = TextAlignment.Center; break;
                case "qr": _st.Align = TextAlignment.Right; break;
                case "qj": _st.Align = TextAlignment.Justify; break;
                case "uc":
                  if (param is { } uc and >= 0) { _st.UnicodeSkip = uc; }
                  break;
                case "u":
                  // RTF stores the UTF-16 code unit (0..65535); the bit pattern of a
                  // negative parameter is the same code unit.
                  if (param is not { } zaehler)
                    {
                      break;
                    }
                  AppendByte((char)(zaehler < 0 ? zaehler + 65536 : zaehler));
                  // The next UnicodeSkip plain or \'hh characters are the fallback for readers
                  // without Unicode and are skipped.
                  _skipChars = _st.UnicodeSkip;
                  break;
                case "colortbl":
                  // Reads the table directly from the byte stream up to its closing '}', which the
                  // main loop then handles as an ordinary group close.
                  ReadColorTable();
                  break;
                case "fonttbl":
                  // Records the current stack depth, which is the depth at which the table's group
                  // will close.
                  _fontTableDepth = _stack.Count;
                  break;
                case "stylesheet":
                  _styleSheetDepth = _stack.Count;
                  break;
                case "pict":
                  // Set on the group state, so the picture ends with the group and CloseGroup can
                  // emit it.
                  _st.Picture = new PictureState();
                  break;
                case "info":
                  // "" marks the info group: plain text in it is dropped until a field word names
                  // what to collect.
                  _st.InfoField = "";
                  break;
                case "author" or "subject" or "title" or "keywords":
                  // These words only start a field inside \info; elsewhere they have no effect.
                  if (_st.InfoField is not null)
                    {
                      _st.InfoField = word;
                      _info.Clear();
                    }
                  break;
                case "header" or "footer" or "footnote" or "headerl" or "headerr" or "headerf"
                    or "footerl" or "footerr" or "footerf":
                  _st.Ignore = true;
                  // The content is dropped, but the report records what kind of content it was.
                  NoteFor(word);
                  break;
                case "trowd":
                  // Row definition: the flattening loses the grid — without this note a
                  // table would read as plain paragraphs with no sign that its structure
                  // is gone.
                  _notes.Add("Tabellen wurden zu Absaetzen verflacht (das Gitter geht verloren).");
                  // Only the note is added here; the cell text still flows through \cell as tabs
                  // and through \row as paragraph ends.
                  break;
              }
          }

        /// <summary><c>\li \ri \fi \sb</c> in Twips → Punkt; beim Wegfallen des Parameters ein Einzug 0.</summary>
        private static double Points(int? twips) => twips is { } t && Math.Abs(t) < 200000
            ? t / TwipsPerPoint : 0;

        private void ResetParagraph()
          {
            // \pard resets the alignment in the group state as well as every paragraph field,
            // including the style number.
            _st.Align = TextAlignment.Left;
            _paraLeft = _paraRight = _paraFirst = _paraBefore = _paraAfter = 0;
            _paraLine = 0;
            _paraLineMultiple = false;
            _paraStyleId = -1;
            _paraKeepTogether = _paraKeepWithNext = _paraBreakBefore = false;
          }

        /// <summary>
        /// Absatzschalter (<c>\keep</c>, <c>\keepn</c>, <c>\pagebb</c>) auf den
        /// zuletzt angefuegten Block anwenden.
        /// </summary>
        private void ApplyParagraphBreaks()
          {
            // Each switch acts on the block just added, so the order is: add the block, then apply
            // the switches.
            if (_paraKeepTogether)
              {
                _flow.KeepTogether();
              }
            if (_paraKeepWithNext)
              {
                _flow.MarkLastBlockKeepWithNext();
              }
            if (_paraBreakBefore)
              {
                _flow.BreakBefore();
              }
          }

        /// <summary>Haengt der aktuellen Schrift der Schriftentabelle ihre generische
        /// Klasse (<c>\froman</c>, <c>\fswiss</c> …) an.</summary>
        private void RegisterGeneric(string generic)
          {
            // Generic class words are used only while the font table is open; anywhere else they
            // are ignored.
            if (!InFontTable) { return; }
            RtfFont? schrift = _fonts.GetValueOrDefault(_st.FontId);
            // The name collected so far is kept; only the generic class is replaced.
            _fonts[_st.FontId] = new RtfFont(schrift?.Name ?? "", generic);
          }

        /// <summary>Vergibt eine abgeschlossene Stilblatt-Eintragung unter ihrer
        /// Nummer und legt sie als Absatzstil im Katalog an.</summary>
        private void RegisterStyle(int id, RtfStyle stil)
          {
            // Entries without an \sN or without a name are discarded, so \s references to them
            // find no style.
            if (id < 0 || stil.Name.Length == 0) { return; }
            // A later entry with the same number replaces the earlier one in both the dictionary
            // and the catalog.
            _styles[id] = stil;
            // Example: "{\s1\b\fs32 heading 1;}" defines "heading 1" in bold 16 pt, and the font
            // falls back to the default 12 pt when \fs is missing.
            _catalog.DefineParagraphStyle(stil.Name, new ParagraphStyle
              {
                Font = Standard14FamilyMap.Map(FontNameOf(stil.FontId), stil.Bold, stil.Italic,
                    GenericOf(stil.FontId)),
                FontSize = stil.Size ?? 12,
                Alignment = stil.Align,
                LeftIndent = stil.LeftIndent,
                RightIndent = stil.RightIndent,
                FirstLineIndent = stil.FirstLineIndent,
                Color = default, EmbeddedFont = default, FontName = default, Rise = default, RenderMode = default, HorizontalScaling = default, Casing = default, SmallCapsScale = default, Tracking = default, Underline = default, OpenTypeFeatures = default,
                BasedOn = null, NextStyle = null, NestedStyles = null, GrepStyles = null, KeepWithNext = false, KeepTogether = false, List = null,
              });
          }

        private void ApplyInfo(string feld, string wert)
          {
            // An empty or whitespace-only field leaves the document property unchanged.
            if (wert.Length == 0) { return; }
            switch (feld)
              {
                case "title": _flow.Title = wert; break;
                case "author": _flow.Author = wert; break;
                case "subject": _flow.Subject = wert; break;
                case "keywords": _flow.Keywords = wert; break;
              }
          }

        /// <summary>
        /// The parser stands just after the word \colortbl; the loop reads components and ends an
        /// entry at each ';'.
        /// </summary>
        private void ReadColorTable()
          {
            // The table's own first entry is the default colour at index 0.
            _colors.Clear();
            // Components start at 0, so an entry with no components, like the usual leading ';',
            // becomes black.
            int r = 0, g = 0, b = 0;
            while (_i < _b.Length)
              {
                byte c = _b[_i];
                // The '}' is not consumed, so the main loop closes the table's group through
                // CloseGroup.
                if (c == '}') { break; }
                if (c == '\\')
                  {
                    _i++;
                    int s = _i;
                    while (_i < _b.Length && IsLetter(_b[_i])) { _i++; }
                    string w = Encoding.ASCII.GetString(_b, s, _i - s);
                    int v = 0;
                    // Only unsigned digits are read as a value; a word without digits gives 0.
                    if (_i < _b.Length && IsDigit(_b[_i]))
                      {
                        int ds = _i;
                        while (_i < _b.Length && IsDigit(_b[_i])) { _i++; }
                        int.TryParse(Encoding.ASCII.GetString(_b, ds, _i - ds),
                            CultureInfo.InvariantCulture, out v);
                      }
                    if (w == "red") { r = v; }
                    else if (w == "green") { g = v; }
                    else if (w == "blue") { b = v; }
                  }
                else if (c == ';')
                  {
                    // Example: "\red255\green128\blue0;" gives the triple 1, about 0.502, 0.
                    _colors.Add(new[] { r / 255d, g / 255d, b / 255d });
                    // Components are reset so that the next entry does not inherit them.
                    r = g = b = 0;
                    _i++;
                  }
                else { _i++; }
              }
          }

        private void NoteFor(string wort)
        {
        // Maps the skipped destination word to the text of its note.
        switch (wort)
        {
            case "header" or "footer" or "headerl" or "headerr" or "headerf"
                or "footerl" or "footerr" or "footerf":
                _notes.Add("Kopf-/Fusszeilen wurden uebergangen.");
                break;
            case "footnote":
                _notes.Add("Fussnoten wurden uebergangen.");
                break;
            default:
                _notes.Add("Ein Ziel wurde uebergangen.");
                break;
        }
        }

        /// <summary>Schreibt ein uebergebenes Zeichen in den richtigen Kasten: Bild-Zustand,
        /// Stilblatt, Schrifttabelle, Info-Feld oder Lauftext.</summary>
        private void AppendByte(char zeichen)
          {
            // The order of the checks below decides where a character goes: a picture comes first,
            // then the stylesheet, the font table, an info field, and the running text last.
            if (_st.Picture is { } bild)
              {
                // Only hex digits become picture data; spaces and other characters between them
                // are dropped.
                if (HexVal((byte)zeichen) >= 0)
                  {
                    bild.Hex.Append(zeichen);
                  }
                return;
              }
            if (InStyleSheet)
              {
                // Text directly in the stylesheet group, outside any subgroup, gets an entry
                // created on demand.
                RtfStyle eintrag = _st.StyleEntry ??= new RtfStyle();
                // ';' ends the entry's name and is not part of it.
                if (zeichen == ';') { return; }
                eintrag.Name += zeichen;
                return;
              }
            if (InFontTable)
              {
                // A ';' ends the font name, and text in \* groups such as alternate names is left
                // out.
                if (zeichen == ';' || _st.Ignore) { return; }
                RtfFont? schrift = _fonts.GetValueOrDefault(_st.FontId);
                // Example: "{\f0\fswiss Arial;}" produces _fonts[0] with the name "Arial" and the
                // class "swiss"; the space after \fswiss is the delimiter, not part of the name.
                _fonts[_st.FontId] = new RtfFont((schrift?.Name ?? "") + zeichen,
                    schrift?.Generic);
                return;
              }
            if (_st.InfoField is { Length: > 0 })
              {
                // The text collects in _info and is applied when the field's group closes.
                _info.Append(zeichen);
                return;
              }
            // Text inside \info but outside a field is dropped.
            if (_st.Ignore || _st.InfoField is not null) { return; }
            AppendChar(zeichen);
          }

        private void AppendChar(char ch)
          {
            Fmt fmt = _st.Fmt;
            // A change in formatting closes the current run before the new character is added, so
            // every run has a single formatting.
            if (_buf.Length > 0 && !fmt.Equals(_bufFmt)) { FlushRun(); }
            // The first character of a run fixes the run's formatting and takes the current
            // alignment as the paragraph alignment.
            if (_buf.Length == 0) { _bufFmt = fmt; _paraAlign = _st.Align; }
            _buf.Append(ch);
          }

        /// <summary>Family name from the font table, trimmed — null when unknown.</summary>
        private string? FontNameOf(int id) =>
            _fonts.GetValueOrDefault(id)?.Name.Trim() is { Length: > 0 } name ? name : null;

        /// <summary>RTF generic font class from the font table — null when unknown.</summary>
        private string? GenericOf(int id) => _fonts.GetValueOrDefault(id)?.Generic;

        private void FlushRun()
          {
            // An empty buffer produces no run.
            if (_buf.Length == 0) { return; }
            // Without a font table, every run uses Helvetica in the matching bold and italic face;
            // with one, the name and generic class of the run's font decide.
            StandardFont font = _fonts.Count > 0
                ? Standard14FamilyMap.Map(FontNameOf(_bufFmt.FontId),
                    _bufFmt.Bold, _bufFmt.Italic, GenericOf(_bufFmt.FontId))
                : Standard14FamilyMap.Compose(StandardFont.Helvetica,
                    _bufFmt.Bold, _bufFmt.Italic);
            // Raised or lowered text is set smaller, at 0.58 of the size: 12 pt gives 6.96 pt.
            double size = _bufFmt.Vertical != 0 ? _bufFmt.Size * 0.58 : _bufFmt.Size;
            // The run's colour becomes the RGB triple of its formatting.
            TextStyle style = new(font, size, new[]
              {
                _bufFmt.R, _bufFmt.G, _bufFmt.B,
              })
          {
            // Superscript is raised by 0.33 of the full size, and subscript lowered by 0.15: at 12
            // pt that is +3.96 pt and -1.8 pt.
            Underline = _bufFmt.Underline,
            LineThrough = _bufFmt.Strike,
            Casing = _bufFmt.SmallCaps ? TextCase.SmallCaps : TextCase.None,
            Rise = _bufFmt.Vertical > 0 ? _bufFmt.Size * 0.33
                         : _bufFmt.Vertical < 0 ? -_bufFmt.Size * 0.15 : 0,
          };
            // Sanitize removes characters the writer cannot encode before the run is stored.
            _runs.Add(new StyledRun(Sanitize(_buf.ToString()), style));
            _buf.Clear();
          }

        private void FlushParagraph()
          {
            // The open run buffer is added first; a paragraph with no runs adds nothing, but its
            // paragraph settings stay in effect.
            FlushRun();
            if (_runs.Count == 0) { return; }
            // \s des Absatzes liefert den Stilnamen aus dem Stilblatt; ein Name wie
            // «Heading N» bestimmt die Ueberschriftenstufe, sonst fetter, grosser Text.
            RtfStyle? absatzStil = _paraStyleId >= 0
                        ? _styles.GetValueOrDefault(_paraStyleId) : null;
            // A stylesheet name such as "heading 2" fixes the level directly.
            int ebene = HeadingLevelOf(absatzStil?.Name);
            // Without such a name, a paragraph counts as a heading only if every run is bold and
            // its largest run is at least 13 pt.
            bool fett = _runs.All(r =>
                Standard14FamilyMap.IsBold(r.Style?.Font ?? StandardFont.TimesRoman));
            // The sizes here are run sizes, so raised or lowered text counts with its reduced
            // size.
            double groesste = _runs.Max(r => r.Style?.FontSize ?? 12);
            if (ebene == 0 && fett && groesste >= 13)
              {
                // Example: a bold 16 pt paragraph gets level 2; sizes of 17 pt and above give 1,
                // 13.5 up to 15 give 3, and 13 up to 13.5 give 4.
                ebene = groesste >= 17 ? 1 : groesste >= 15 ? 2 : groesste >= 13.5 ? 3 : 4;
              }
            if (ebene > 0)
              {
                // A heading keeps only the concatenated text; the formatting of its runs is not
                // passed on.
                _flow.Heading(string.Concat(_runs.Select(r => r.Text)), ebene);
                ApplyParagraphBreaks();
                _runs.Clear();
                return;
              }
            // The base style for body text is Times Roman at 12 pt, with line height and space
            // after from the paragraph fields; negative indents and spacings are raised to 0,
            // except the first-line indent.
            TextStyle stil = new(StandardFont.TimesRoman, 12, null, TextAlignment.Left,
                    LineHeightFor(groesste), Math.Max(0, _paraAfter))
            {
              Alignment = _paraAlign,
              LeftIndent = Math.Max(0, _paraLeft),
              RightIndent = Math.Max(0, _paraRight),
              TextIndent = _paraFirst, // Erstzeile relativ
              SpaceBefore = Math.Max(0, _paraBefore),
            };
            string? belegt = null;
            // A style number that points to no registered entry leaves the paragraph with its own
            // formatting.
            if (absatzStil is not null)
              {
                // Stimmt der Absatz mit dem Katalogstil ueberein, uebernimmt er dessen Stil
                // und Namen.
                TextStyle stammsatz = _catalog.Resolve(absatzStil.Name, null, null).Style;
                // The catalog style is taken over only if alignment, indents and space before
                // agree to within 0.01 pt, and no space after or line spacing is set.
                if (stammsatz.Alignment == stil.Alignment
                    && Math.Abs(stammsatz.LeftIndent - stil.LeftIndent) < 0.01
                    && Math.Abs(stammsatz.RightIndent - stil.RightIndent) < 0.01
                    && Math.Abs(stammsatz.TextIndent - stil.TextIndent) < 0.01
                    && Math.Abs(stammsatz.SpaceBefore - stil.SpaceBefore) < 0.01
                    && _paraAfter <= 0 && LineHeightFor(groesste) == 0)
                  {
                    // From here on, the paragraph's formatting comes from the catalog style.
                    stil = stammsatz;
                    belegt = absatzStil.Name;
                    _catalogUsed = true;
                  }
              }
            // ToList copies the runs, so clearing _runs below does not empty the paragraph.
            _flow.Paragraph(_runs.ToList(), stil);
            // Called only after the paragraph has been added, because the switches apply to the
            // last block.
            ApplyParagraphBreaks();
            if (belegt is not null)
              {
                // Der gebundene Stilname wird am letzten Absatz benannt.
                _flow.MarkLastBlockStyleName(belegt);
              }
            // Only the runs are cleared; the _para fields stay until the next \pard.
            _runs.Clear();
          }

        /// <summary>
        /// <c>\sl</c> → Zeilenhoehe in Punkt oder Vielfaches der Schriftgroesse;
        /// <c>0</c> laesst die Zeilenhoehe unveraendert.
        /// </summary>
        private double LineHeightFor(double groessteSchriftGroesse)
          {
            // \sl0, or no \sl at all, leaves the default line height.
            if (_paraLine == 0)
            {
                return 0;
            }
            // Example: \sl360\slmult1 at a largest size of 12 pt gives 12 × 1.2 × 1.5 = 21.6 pt.
            if (_paraLine > 0 && _paraLineMultiple)
              {
                double proe = (groessteSchriftGroesse > 0 ? groessteSchriftGroesse : 12)
                    * 1.2 * (_paraLine / 240d);
                // Results that are not finite, not positive or 10000 pt or more give 0, which
                // keeps the default.
                return double.IsFinite(proe) && proe > 0 && proe < 10000 ? proe : 0;
              }
            // RTF sl units are 20 per Punkt.
            double punkt = Math.Abs(_paraLine) / TwipsPerPoint;
            // Exact spacing: \sl-360 gives 18 pt, since the sign is dropped here, just as for a
            // negative \sl under \slmult.
            return double.IsFinite(punkt) && punkt > 0 && punkt < 10000 ? punkt : 0;
          }

        /// <summary>«Heading N» / «Überschrift N» → N (1..9), sonst 0.</summary>
        private static int HeadingLevelOf(string? name)
          {
            // Example: "Heading 3" gives 3, and "Überschrift 10" gives 0, because only levels 1 to
            // 9 count.
            if (name is null) { return 0; }
            foreach (string prefix in new[] { "heading ", "überschrift ", "ueberschrift " })
              {
                // The prefix is compared without regard to case, and spaces around the number are
                // trimmed.
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(name.AsSpan(prefix.Length).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out int n) && n is > 0 and <= 9)
                  {
                    return n;
                  }
              }
            return 0;
          }

        /// <summary>Removes characters the text writer cannot encode (anything above 255
        /// except the CP1252 range), so one stray codepoint cannot abort a whole import.</summary>
        private static string Sanitize(string s)
          {
            // Tabs and line breaks are kept, so that \tab, \cell and \line survive in the text.
            StringBuilder sb = new(s.Length);
            const string WinAnsiHigh = "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ";
            foreach (char ch in s)
              {
                // Codes from 32 to 255 and the characters listed in WinAnsiHigh are kept; all
                // other characters, including control characters, are dropped.
                if (ch is '\t' or '\n' || ch >= 32 && ch < 256
                    || WinAnsiHigh.Contains(ch))
                  {
                    sb.Append(ch);
                  }
                else if (ch == ' ') { sb.Append(' '); }
              }
            return sb.ToString();
          }
        /// <summary>
        /// ASCII letters only: the bytes A–Z and a–z.
        /// </summary>
        private static bool IsLetter(byte b) => b is >= 65 and <= 90 or >= 97 and <= 122;
        private static bool IsDigit(byte b) => b is >= 48 and <= 57;

        /// <summary>
        /// Hex digit values: '0'..'9' give 0..9, and 'A'..'F' or 'a'..'f' give 10..15; every other
        /// byte gives -1, which callers treat as no digit.
        /// </summary>
        private static int HexVal(byte b) => b switch
          {
            >= 48 and <= 57 => b - 48,
            >= 65 and <= 70 => b - 65 + 10,
            >= 97 and <= 102 => b - 97 + 10,
            _ => -1,
          };
        /// <summary><c>\'hh</c> → Zeichen der Codeseite 1252.</summary>
        private static char Cp1252(byte b) =>
            AlnoTo.Text.PlainText.SingleByteCharsets.Decode(
                AlnoTo.Text.PlainText.TextEncodingKind.Windows1252, b);
      }
  }
