using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Imaging;

namespace Wellavik.PDFTools.Printing;

/// <summary>
/// Interpreter for HP <b>PCL5</b> print jobs: turns a PCL5 byte stream into pages of
/// text runs, raster images and HP-GL/2 drawings.
///
/// PCL-XL (PCL 6, a separate binary language) is rejected explicitly rather than
/// mis-painted. The interpreter renders text, cursor and margin control, page sizes and
/// orientation, HP-GL/2 vector drawings, uncompressed or RLE/TIFF-packbits/delta-row
/// compressed raster graphics and downloaded bitmap soft fonts, and skips (but records
/// for the caller as a note) what it does not.
/// </summary>
internal static class PclInterpreter
{
    // Left edge of the logical page: 1/4 inch in points.
    private const double LogicalPageLeftPt = 18.0;

    // Top edge of the logical page: 1/2 inch in points.
    private const double LogicalPageTopPt = 36.0;

    private const int LetterWidthPt = 612;
    private const int LetterHeightPt = 792;

    public static PclDocument Run(byte[] pcl)
    {
        ArgumentNullException.ThrowIfNull(pcl);
        try
        {
            return RunCore(pcl);
        }
        catch (NotSupportedException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            throw new InvalidDataException("Der PCL-Datenstrom liess sich nicht auswerten.", ex);
        }
    }

    private static PclDocument RunCore(byte[] pcl)
    {
        RejectPclXl(pcl);

        var notes = new List<string>();
        var notedKinds = new HashSet<string>();
        void Note(string kind, string text)
        {
            if (notedKinds.Add(kind)) notes.Add(text);
        }

        var pages = new List<PclPage>();
        var elements = new List<object>();

        // Current paper/layout state (mutable as the stream sets things).
        double basePortraitWidthPt = LetterWidthPt, basePortraitHeightPt = LetterHeightPt;
        bool landscape = false;
        double pageWidthPt = basePortraitWidthPt, pageHeightPt = basePortraitHeightPt;
        double leftMarginPt = LogicalPageLeftPt, topMarginPt = LogicalPageTopPt;
        double? rightMarginPt = null;
        bool lineWrapEnabled = true;
        double? textLengthPt = null;
        double cursorX = LogicalPageLeftPt, cursorY = LogicalPageTopPt, lineHeightPt = 12.0;
        double dotsPerInch = 300.0;

        void EmitPage()
        {
            pages.Add(new PclPage(pageWidthPt, pageHeightPt, elements.ToArray()));
            elements = new List<object>();
        }

        void ApplyOrientationSwap()
        {
            pageWidthPt = landscape
                ? Math.Max(basePortraitWidthPt, basePortraitHeightPt)
                : Math.Min(basePortraitWidthPt, basePortraitHeightPt);
            pageHeightPt = landscape
                ? Math.Min(basePortraitWidthPt, basePortraitHeightPt)
                : Math.Max(basePortraitWidthPt, basePortraitHeightPt);
        }

        void ApplyPageSize(int code)
        {
            (double width, double height)? dims = code switch
            {
                1 => (522, 756),            // Executive
                2 => (612, 792),            // Letter
                3 => (612, 1008),           // Legal
                6 => (792, 1224),           // Ledger
                26 => (210.0 / 25.4 * 72.0, 297.0 / 25.4 * 72.0),  // A4 portrait
                27 => (297.0 / 25.4 * 72.0, 420.0 / 25.4 * 72.0),  // A3 portrait
                80 => (279, 540),           // Monarch envelope
                81 => (297, 684),           // Com 10 envelope
                90 => (110.0 / 25.4 * 72.0, 220.0 / 25.4 * 72.0),  // DL envelope
                91 => (162.0 / 25.4 * 72.0, 229.0 / 25.4 * 72.0),  // C5 envelope
                _ => null,
            };
            if (dims is null)
            {
                Note("pagesize", $"Unbekannter Seitenformat-Code {code} — die bisherige Groesse bleibt bestehen.");
                return;
            }

            (basePortraitWidthPt, basePortraitHeightPt) = dims.Value;
            ApplyOrientationSwap();
        }

        // Text is buffered into runs of equal font and size, so HP-GL/2 drawings and
        // raster images keep their order relative to the text on the page.
        var textBuffer = new StringBuilder();
        double runStartX = 0, runStartY = 0, runSizePt = 0;
        StandardFont runFont = default;

        void FlushText()
        {
            if (textBuffer.Length == 0) return;
            elements.Add(new PclTextElement(runStartX, runStartY, textBuffer.ToString(), runFont, runSizePt));
            textBuffer.Clear();
        }

        PclFontState activeFont = new();
        IReadOnlyDictionary<byte, char>? activeSymbolSet = null;
        var downloadSoftFonts = new Dictionary<int, PclSoftFont>();
        int? downloadFontId = null;
        int? downloadCharCode = null;
        int? activeSoftFontId = null;

        // PCL raster graphics: ESC * r A / ESC * b <n> W / ESC * r B.
        // Positioned at the current cursor, then advances the text cursor by its own
        // height so following text lines up under it.
        bool rasterActive = false;
        double rasterStartX = 0, rasterStartY = 0;
        List<byte[]>? rasterRows = null;
        int? rasterWidthPixels = null;
        int? rasterWidthSetting = null;
        int rasterCompression = 0;
        byte[]? deltaPreviousRow = null;
        double rasterDpiSetting = 300;
        double RasterDpi() => rasterDpiSetting > 0 ? rasterDpiSetting : 300;

        // Raster data cannot extend beyond the page: the width is clipped to the page width
        // at the current raster resolution.
        int MaxRasterWidthPx()
        {
            double pagePixels = Math.Ceiling(pageWidthPt * RasterDpi() / 72.0);
            return (int)Math.Clamp(pagePixels, 0.0, int.MaxValue - 7.0);
        }

        void StartRaster()
        {
            FlushText();
            rasterActive = true;
            rasterStartX = cursorX;
            rasterStartY = cursorY;
            rasterRows = new List<byte[]>();
            deltaPreviousRow = null;
        }

        void AddRasterRow(ReadOnlySpan<byte> raw)
        {
            if (!rasterActive) return;
            int maxWidthPx = MaxRasterWidthPx();
            if (rasterWidthPixels is { } setWidthPx)
            {
                rasterWidthPixels = Math.Clamp(setWidthPx, 0, maxWidthPx);
            }

            byte[] row;
            switch (rasterCompression)
            {
                case 0:
                    row = raw.ToArray();
                    break;
                case 1:
                    row = DecodePclRunLength(raw);
                    break;
                case 2:
                    row = DecodeTiffPackBits(raw);
                    break;
                case 3:
                    if (rasterWidthPixels is { } deltaWidthPx && deltaWidthPx > 0)
                    {
                        row = DecodeDeltaRow(raw, deltaPreviousRow, (deltaWidthPx + 7) / 8);
                        deltaPreviousRow = row;
                        break;
                    }

                    Note("rastercompression-delta", "Delta-Row-Kompression (Art 3) ohne vorher per ESC*r#S gesetzte Rasterbreite wird als leere Zeile behandelt.");
                    row = Array.Empty<byte>();
                    break;
                default:
                    Note("rastercompression", $"PCL-Rasterkompression {rasterCompression} wird nicht unterstuetzt — Zeile bleibt leer (weiss).");
                    row = Array.Empty<byte>();
                    break;
            }

            int widthPx = rasterWidthPixels ??= (int)Math.Min((long)row.Length * 8, maxWidthPx);
            int rowBytes = (widthPx + 7) / 8;
            if (row.Length != rowBytes)
            {
                var resized = new byte[rowBytes];
                Array.Copy(row, resized, Math.Min(row.Length, rowBytes));
                row = resized;
            }

            rasterRows!.Add(row);
        }

        void FlushRaster()
        {
            if (!rasterActive) return;
            int widthPx = rasterWidthPixels ?? 0;
            int rowCount = rasterRows!.Count;
            if (widthPx > 0 && rowCount > 0)
            {
                var gray = new byte[checked(widthPx * rowCount)];
                for (int row = 0; row < rowCount; row++)
                {
                    var raw = rasterRows[row];
                    for (int x = 0; x < widthPx; x++)
                    {
                        int byteIndex = x / 8;
                        int bitInByte = 7 - (x % 8);
                        bool black = byteIndex < raw.Length && (raw[byteIndex] >> bitInByte & 1) != 0;
                        // 1-bit black-and-white mode: 1 = black; DeviceGray 0 = black, 255 = white.
                        gray[row * widthPx + x] = black ? (byte)0 : (byte)255;
                    }
                }

                byte[] png = PngEncoder.WriteTrueColor(widthPx, rowCount, gray, 1, default, null, false);
                double dpi = RasterDpi();
                double widthPt = widthPx * 72.0 / dpi;
                double heightPt = rowCount * 72.0 / dpi;
                elements.Add(new PclRasterElement(rasterStartX, rasterStartY, widthPt, heightPt, png));
                cursorX = rasterStartX;
                cursorY = rasterStartY + heightPt;
            }

            rasterActive = false;
            rasterWidthPixels = rasterWidthSetting;
            rasterRows = null;
        }

        // Font descriptor of a downloaded soft font (ESC ) s # W); only bitmap fonts are kept.
        void DefineSoftFont(ReadOnlySpan<byte> data)
        {
            if (!PclSoftFontReader.IsBitmapFontDescriptor(data))
            {
                int headerFormat = PclSoftFontReader.HeaderFormat(data) ?? -1;
                Note("loadfont-outline", $"Umriss-Ladeschrift (Kopf-Format {headerFormat}) wird nicht unterstuetzt — Text faellt auf die naechste Standard-14-Schrift zurueck.");
                return;
            }

            if (downloadFontId is { } fontId)
            {
                downloadSoftFonts[fontId] = new PclSoftFont();
                return;
            }

            Note("loadfont-noid", "Ein Schrift-Deskriptor ohne vorher per ESC*c#D gesetzte Font-ID wird uebersprungen.");
        }

        // Character data of a downloaded soft font (ESC ( s # W) for the code set by ESC * c # E.
        void DefineSoftGlyph(ReadOnlySpan<byte> data)
        {
            if (downloadFontId is not { } fontId || !downloadSoftFonts.TryGetValue(fontId, out var softFont))
            {
                Note("loadfont-chardata", "Zeichendaten fuer eine unbekannte oder nicht unterstuetzte Ladeschrift werden uebersprungen.");
                return;
            }

            if (downloadCharCode is not { } charCode)
            {
                Note("loadfont-nocode", "Zeichendaten ohne vorher per ESC*c#E gesetzten Zeichencode werden uebersprungen.");
                return;
            }

            var glyph = PclSoftFontReader.TryReadCharacterData(data);
            if (glyph is not null)
            {
                softFont.Glyphs[charCode] = glyph;
                return;
            }

            Note("loadfont-charformat", "Eine nicht unterstuetzte Zeichen-Kodierung (z.B. komprimiert oder Umriss) in einer Ladeschrift wird uebersprungen.");
        }

        // Soft-font (downloaded bitmap font) glyph: the glyph's 1-bit bitmap is drawn as a
        // DeviceGray PNG, then the cursor advances by its delta-x; all glyph metrics are
        // pixels at 300 dpi.
        void DrawSoftGlyph(PclSoftGlyph g)
        {
            FlushText();
            int rowBytes = (g.WidthPx + 7) / 8;
            var gray = new byte[g.WidthPx * g.HeightPx];
            for (int row = 0; row < g.HeightPx; row++)
            {
                for (int x = 0; x < g.WidthPx; x++)
                {
                    int byteIndex = row * rowBytes + (x / 8);
                    int bitInByte = 7 - (x % 8);
                    bool black = byteIndex < g.Rows.Length && (g.Rows[byteIndex] >> bitInByte & 1) != 0;
                    gray[row * g.WidthPx + x] = black ? (byte)0 : (byte)255;
                }
            }

            byte[] png = PngEncoder.WriteTrueColor(g.WidthPx, g.HeightPx, gray, 1, default, null, false);
            const double pixelsToPoints = 72.0 / 300.0;
            double dx = g.LeftOffsetPx * pixelsToPoints;
            double dyUp = g.TopOffsetPx * pixelsToPoints;
            double widthPt = g.WidthPx * pixelsToPoints;
            double heightPt = g.HeightPx * pixelsToPoints;
            elements.Add(new PclRasterElement(cursorX + dx, cursorY - dyUp, widthPt, heightPt, png));
            cursorX += g.DeltaXPx * pixelsToPoints;
        }

        void Newline()
        {
            cursorY += lineHeightPt;
            cursorX = leftMarginPt;
            if (textLengthPt is { } textLength && (cursorY >= topMarginPt + textLength))
            {
                FlushRaster();
                EmitPage();
                cursorY = topMarginPt;
            }
        }

        void HandlePrimaryCommand(char parameterChar, char groupChar, char terminatorUpper, double value)
        {
            char term = char.ToUpperInvariant(terminatorUpper);
            switch (parameterChar)
            {
                case '&':
                    switch (groupChar)
                    {
                        case 'l': // Page size, orientation, line spacing, top margin, text length
                            switch (term)
                            {
                                case 'A': ApplyPageSize((int)value); break;
                                case 'O': landscape = (int)value is 1 or 3; ApplyOrientationSwap(); break;
                                case 'C':
                                    if (value > 0)
                                    {
                                        lineHeightPt = (value / 48.0) * 72.0;
                                    }
                                    break;
                                case 'D':
                                    if (value > 0)
                                    {
                                        lineHeightPt = 72.0 / value;
                                    }
                                    break;
                                case 'E':
                                    topMarginPt = LogicalPageTopPt + Math.Max(0, value) * lineHeightPt;
                                    if (cursorY < topMarginPt) cursorY = topMarginPt;
                                    break;
                                case 'F':
                                    textLengthPt = Math.Max(0, value) * lineHeightPt;
                                    break;
                            }
                            break;

                        case 'a': // Cursor position in decipoints, left and right margin in columns
                            switch (term)
                            {
                                case 'H':
                                    FlushText();
                                    cursorX = LogicalPageLeftPt + value / 10;
                                    break;
                                case 'V':
                                    FlushText();
                                    cursorY = LogicalPageTopPt + value / 10;
                                    break;
                                case 'L':
                                    leftMarginPt = LogicalPageLeftPt + Math.Max(0, value) * HorizontalCellWidthPt();
                                    if (cursorX < leftMarginPt) cursorX = leftMarginPt;
                                    break;
                                case 'M':
                                    rightMarginPt = LogicalPageLeftPt + Math.Max(0, value) * HorizontalCellWidthPt();
                                    break;
                            }
                            break;

                        case 'u': // Unit of Measure
                            if (term == 'D' && value > 0) dotsPerInch = value;
                            break;

                        case 's': // Line wrap: 0 = on, 1 = off
                            if (term == 'C') lineWrapEnabled = (int)value == 0;
                            break;
                    }

                    break;

                case '*':
                    switch (groupChar)
                    {
                        case 'p': // Cursor position in PCL units
                            switch (term)
                            {
                                case 'X':
                                    FlushText();
                                    cursorX = LogicalPageLeftPt + value * 72.0 / dotsPerInch;
                                    break;
                                case 'Y':
                                    FlushText();
                                    cursorY = LogicalPageTopPt + value * 72.0 / dotsPerInch;
                                    break;
                            }
                            break;

                        case 'c': // Soft-font download: ESC * c # D (font ID) / # E (character code)
                            switch (term)
                            {
                                case 'D':
                                    downloadFontId = (int)value;
                                    break;
                                case 'E':
                                    downloadCharCode = (int)value;
                                    break;
                            }

                            break;

                        case 't': // Raster Graphics Resolution
                            if (term == 'R')
                            {
                                if (value > 0)
                                {
                                    rasterDpiSetting = value;
                                }
                            }

                            break;

                        case 'r': // Raster Graphics width, start and end
                            switch (term)
                            {
                                case 'S':
                                    rasterWidthPixels = rasterWidthSetting = (int)value;
                                    break;
                                case 'A': // Start Raster Graphics at the current cursor
                                    StartRaster();
                                    break;
                                case 'B' or 'C': // End Raster Graphics
                                    FlushRaster();
                                    break;
                            }

                            break;

                        case 'b': // Raster Graphics Compression Method: 0 = uncompressed,
                                  // 1 = run-length, 2 = TIFF PackBits, 3 = delta row
                            if (term == 'M')
                            {
                                rasterCompression = (int)value;
                            }

                            break;
                    }

                    break;

                case '(':
                    switch (groupChar)
                    {
                        case 's': // Primary font characteristics
                            if (term == 'V')
                            {
                                FlushText();
                                activeSoftFontId = null;
                                if (value > 0) activeFont.SizePt = value;
                            }
                            else if (term == 'S')
                            {
                                FlushText();
                                activeSoftFontId = null;
                                activeFont.Italic = value != 0;
                            }
                            else if (term == 'B')
                            {
                                FlushText();
                                activeSoftFontId = null;
                                activeFont.Bold = value >= 1;
                            }
                            else if (term == 'T')
                            {
                                FlushText();
                                activeSoftFontId = null;
                                activeFont.TypefaceFamily = (int)value;
                            }
                            else if (term == 'P')
                            {
                                FlushText();
                                activeSoftFontId = null;
                                activeFont.Proportional = value != 0;
                            }
                            else if (term == 'H')
                            {
                                FlushText();
                                activeSoftFontId = null;
                                if (value > 0) activeFont.PitchCpi = value;
                            }

                            break;
                    }

                    break;
            }
        }

        double HorizontalCellWidthPt()
        {
            // The column width follows the current font's fixed pitch ('(s#H') and
            // falls back to the 10-cpi cell width (7.2pt) otherwise.
            if (!activeFont.Proportional && activeFont.PitchCpi is { } cpi && cpi > 0)
            {
                return 72.0 / cpi;
            }

            return 72.0 / 10.0;
        }

        // ESC E: printer reset — finishes the current page and restores the default layout and font.
        void Reset()
        {
            FlushText();
            FlushRaster();
            if (elements.Count > 0) EmitPage();
            basePortraitWidthPt = LetterWidthPt;
            basePortraitHeightPt = LetterHeightPt;
            landscape = false;
            ApplyOrientationSwap();
            leftMarginPt = LogicalPageLeftPt;
            topMarginPt = LogicalPageTopPt;
            rightMarginPt = null;
            lineWrapEnabled = true;
            textLengthPt = null;
            cursorX = leftMarginPt;
            cursorY = topMarginPt;
            lineHeightPt = 12.0;
            dotsPerInch = 300.0;
            activeFont = new PclFontState();
            activeSymbolSet = null;
            activeSoftFontId = null;
        }

        int i = 0;
        while (i < pcl.Length)
        {
            byte b = pcl[i];

            if (b == 0x1B)
            {
                // Escape sequence: two-character (ESC E) or parameterized (ESC %, &l, *p, *c, *t, *r, *b, (s, ...).
                i++;
                if (i >= pcl.Length) break;
                byte introducer = pcl[i];

                // Two-character escape: only the printer reset ESC E is acted upon.
                if (introducer < 0x21 || introducer > 0x2F)
                {
                    if (introducer == (byte)'E') Reset();
                    i++;
                    continue;
                }

                i++;
                if (i >= pcl.Length) break;
                byte second = pcl[i];
                bool hasGroup = second >= 'a' && second <= 'z';
                char groupChar = hasGroup ? (char)second : '\0';
                if (hasGroup) i++;

                char parameterChar = (char)introducer;
                if (!hasGroup && parameterChar == '%')
                {
                    var (_, action, afterHeader) = ReadValueAndTerminator(pcl, i);
                    i = afterHeader;
                    if (action == 'B') // Enter HP-GL/2 mode
                    {
                        // The HP-GL/2 interpreter advances the position past the plot data.
                        var ops = HpglInterpreter.Run(pcl, ref i, LogicalPageLeftPt, pageHeightPt - LogicalPageTopPt, Note);
                        if (ops.Count > 0)
                        {
                            FlushText();
                            elements.Add(new PclHpglElement(ops));
                        }
                    }

                    continue;
                }

                if (!hasGroup && (parameterChar == '(' || parameterChar == ')'))
                {
                    // Symbol set selection (e.g. ESC ( 10U) or soft-font selection by ID (ESC ( # X).
                    var (value, term, next) = ReadValueAndTerminator(pcl, i);
                    i = next;
                    if (parameterChar == '(' && term == 'X')
                    {
                        FlushText();
                        var id = (int)value;
                        if (downloadSoftFonts.ContainsKey(id))
                        {
                            activeSoftFontId = id;
                        }
                        else
                        {
                            activeSoftFontId = null;
                            Note("loadfont-select", $"Die Ladeschrift mit der ID {id} ist nicht als Bitmap-Ladeschrift geladen — Text faellt auf die naechste Standard-14-Schrift zurueck.");
                        }

                        continue;
                    }

                    string symbolSetCode = ((int)value).ToString(CultureInfo.InvariantCulture) + term;
                    var resolvedSymbolSet = PclSymbolSets.Resolve(symbolSetCode);
                    if (resolvedSymbolSet is not null)
                    {
                        activeSymbolSet = resolvedSymbolSet;
                        continue;
                    }

                    Note("symbolset-" + symbolSetCode, $"Symbolsatz \"{symbolSetCode}\" wird nicht unterstuetzt — hohe Bytes (0x80-0xFF) bleiben uebersprungen.");
                    continue;
                }

                if (!hasGroup)
                {
                    // Any other escape without group character is ignored: skip its value and terminator.
                    (_, _, i) = ReadValueAndTerminator(pcl, i);
                    continue;
                }

                // Parameterized escape: lowercase terminators chain further parameters of the same group,
                // a 'W' terminator is followed by the given number of data bytes.
                bool more = true;
                while (more && i < pcl.Length)
                {
                    var (paramValue, paramTerm, paramNext) = ReadValueAndTerminator(pcl, i);
                    i = paramNext;
                    if (paramTerm == 'W')
                    {
                        int count = Math.Max(0, (int)Math.Round(paramValue, MidpointRounding.AwayFromZero));
                        count = Math.Min(count, pcl.Length - i);
                        var payload = pcl.AsSpan(i, count);
                        i += count;
                        if (parameterChar == '*' && groupChar == 'b')
                        {
                            AddRasterRow(payload);
                        }
                        else if (parameterChar == ')' && groupChar == 's')
                        {
                            DefineSoftFont(payload);
                        }
                        else if (parameterChar == '(' && groupChar == 's')
                        {
                            DefineSoftGlyph(payload);
                        }
                        else
                        {
                            Note("softdata", "Eingebettete Makro-/sonstige Download-Nutzdaten werden uebersprungen.");
                        }

                        break;
                    }

                    HandlePrimaryCommand(parameterChar, groupChar, paramTerm, paramValue);
                    more = char.IsLower(paramTerm);
                }

                continue;
            }

            if (b == 0x0D || b == 0x0A || b == 0x0C)
            {
                FlushText();
                if (b == 0x0D)
                {
                    cursorX = leftMarginPt;
                }
                else if (b == 0x0A)
                {
                    cursorY += lineHeightPt;
                    if (textLengthPt is { } textLength && cursorY >= topMarginPt + textLength)
                    {
                        FlushRaster();
                        EmitPage();
                        cursorX = leftMarginPt;
                        cursorY = topMarginPt;
                    }
                }
                else
                {
                    FlushRaster();
                    EmitPage();
                    cursorX = leftMarginPt;
                    cursorY = topMarginPt;
                }

                i++;
                continue;
            }

            if (activeSoftFontId is { } activeId
                && downloadSoftFonts.TryGetValue(activeId, out var activeSoftFont)
                && activeSoftFont.Glyphs.TryGetValue(b, out var softGlyph))
            {
                DrawSoftGlyph(softGlyph);
                i++;
                continue;
            }

            // 0x20-0x7E maps straight through; 0x80-0xFF resolve through the
            // current symbol set, if the stream picked a supported one.
            char? ch = b switch
            {
                >= 0x20 and <= 0x7E => (char)b,
                >= 0x80 when activeSymbolSet is not null && activeSymbolSet.TryGetValue(b, out var mapped) => mapped,
                _ => null,
            };

            if (ch is { } charToAppend)
            {
                var font = activeFont.ResolveFont();
                double advance = activeFont.AdvanceWidthPt(charToAppend, font);
                if (rightMarginPt is { } rightMargin
                    && lineWrapEnabled
                    && cursorX > leftMarginPt
                    && cursorX + advance > rightMargin)
                {
                    FlushText();
                    Newline();
                }

                if (textBuffer.Length == 0)
                {
                    runStartX = cursorX;
                    runStartY = cursorY;
                    runFont = font;
                    runSizePt = activeFont.SizePt;
                }
                else if (font != runFont || Math.Abs(activeFont.SizePt - runSizePt) > 0.0001)
                {
                    FlushText();
                    runStartX = cursorX;
                    runStartY = cursorY;
                    runFont = font;
                    runSizePt = activeFont.SizePt;
                }

                textBuffer.Append(charToAppend);
                cursorX += advance;
            }

            i++;
        }

        FlushText();
        FlushRaster();
        if (elements.Count > 0 || pages.Count == 0) EmitPage();
        return new PclDocument(pages, notes);
    }

    /// <summary>
    /// PCL-XL (also known as PCL 6) is a separate language, not PCL5 — its stream
    /// carries an "HP-PCL XL" header near the start. It is rejected explicitly (rather
    /// than read past as unknown bytes) so callers get a precise reason.
    /// </summary>
    private static void RejectPclXl(byte[] pcl)
    {
        int probeLength = Math.Min(pcl.Length, 4096);
        ReadOnlySpan<byte> signature = "HP-PCL XL"u8;
        for (int i = 0; i + signature.Length <= probeLength; i++)
        {
            if (pcl.AsSpan(i, signature.Length).SequenceEqual(signature))
            {
                throw new NotSupportedException(
                    "PCL-XL (PCL 6) wird nicht unterstuetzt — nur PCL5. Der Auftrag muss als PCL5 gesendet werden (beim Windows-Treiber: \"PCL5\" statt \"PCL6\" waehlen).");
            }
        }
    }

    private static (double value, char terminator, int next) ReadValueAndTerminator(byte[] data, int start)
    {
        int j = start;
        int valueStart = j;
        if (j < data.Length && (data[j] == '+' || data[j] == '-')) j++;
        while (j < data.Length && (data[j] >= '0' && data[j] <= '9' || data[j] == '.')) j++;
        double value = 0;
        if (j > valueStart)
        {
            var text = Encoding.ASCII.GetString(data, valueStart, j - valueStart);
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        if (j >= data.Length) return (value, 'X', j);
        char term = (char)data[j];
        return (value, term, j + 1);
    }

    /// <summary>
    /// Decodes the HP PCL run-length encoding of raster compression Method 1: pairs of
    /// a repeat count (plus one) and the data byte to repeat.
    /// </summary>
    private static byte[] DecodePclRunLength(ReadOnlySpan<byte> raw)
    {
        var output = new List<byte>(raw.Length * 2);
        for (int i = 0; i + 1 < raw.Length; i += 2)
        {
            int count = raw[i] + 1;
            byte value = raw[i + 1];
            for (int c = 0; c < count; c++) output.Add(value);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Decodes the HP PCL "delta row" raster compression (Method 3): a command byte's
    /// low five bits count how many bytes of the previous row to keep, and its top three
    /// bits hold one less than the number of literal bytes from <paramref name="raw"/> that
    /// replace the bytes that follow; a keep count at its maximum (31) is extended by
    /// following bytes until one that isn't 255.
    /// </summary>
    private static byte[] DecodeDeltaRow(ReadOnlySpan<byte> raw, byte[]? previousRow, int rowByteWidth)
    {
        // A row with no earlier row behind it diffs against an all-white (cleared) row.
        var output = new byte[rowByteWidth];
        if (previousRow is not null)
        {
            Array.Copy(previousRow, output, Math.Min(previousRow.Length, rowByteWidth));
        }

        int i = 0;
        int o = 0;
        while (i < raw.Length && o < rowByteWidth)
        {
            byte b = raw[i++];
            int literalCount = ((b >> 5) & 0x07) + 1;

            int copyCount = b & 0x1F;
            if (copyCount == 31)
            {
                while (i < raw.Length)
                {
                    byte ext = raw[i++];
                    copyCount += ext;
                    if (ext != 255) break;
                }
            }

            o += copyCount;
            for (int l = 0; l < literalCount && o < rowByteWidth && i < raw.Length; l++, o++)
            {
                output[o] = raw[i++];
            }
        }

        return output;
    }

    /// <summary>
    /// Decodes TIFF PackBits (PCL Raster Graphics Compression Method 2) — byte-oriented:
    /// a non-negative header byte n copies the next n+1 literal bytes verbatim, a
    /// negative one (-1 down to -127) repeats the next byte (1-n) times, and -128 is
    /// a no-op.
    /// </summary>
    private static byte[] DecodeTiffPackBits(ReadOnlySpan<byte> raw)
    {
        var output = new List<byte>(raw.Length * 2);
        int i = 0;
        while (i < raw.Length)
        {
            sbyte header = (sbyte)raw[i++];
            if (header >= 0)
            {
                int literalCount = header + 1;
                for (int c = 0; c < literalCount && i < raw.Length; c++, i++) output.Add(raw[i]);
            }
            else if (header != -128)
            {
                if (i >= raw.Length) break;
                byte repeated = raw[i++];
                int repeatCount = 1 - header;
                for (int c = 0; c < repeatCount; c++) output.Add(repeated);
            }
        }

        return output.ToArray();
    }
}
