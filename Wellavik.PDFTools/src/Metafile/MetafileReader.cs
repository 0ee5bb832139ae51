/*
 * Detects whether a byte buffer holds a placeable WMF, a plain WMF or an EMF, and replays its
 * records into a flat list of rectangles, ellipses, lines, polygons and text. Each shape carries
 * the fill, stroke, line width and font size that were selected when it was drawn. Read tests the
 * signatures and hands the span to ReadWmf or ReadEmf. Both walk the records by their size fields
 * and update a GraphicsState through an object table. The WMF table is a list whose freed slots
 * are reused lowest first; the EMF table is a dictionary keyed by handle, plus stock objects.
 * Field reads past the end of the data yield 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Wellavik.PDFTools.Metafile;

/// <summary>
/// Liest die Vektor-Metadateien WMF (16 Bit, auch mit vorangestelltem "Placeable"-Kopf) und EMF (32 Bit). Beides sind
/// Aufzeichnungs-Dateien, die auf einem Malgerät abgespielt werden; hier werden die Aufzeichnungen zu einer
/// geräteunabhängigen Zeichenliste.
/// <para>
/// Im WMF legen die Aufzeichnungen Malwerkzeuge (Pinsel, Stift, Schrift) in eine durchnummerierte Objekttabelle, aus
/// der sie später ausgewählt werden. Die Koordinaten sind ganze 16-Bit-Zahlen mit Vorzeichen; die Maße der Zeichnung
/// kommen aus dem Placeable-Kopf oder aus der Fensterausdehnung.
/// </para>
/// <para>
/// Im EMF liefert der Rahmen im Kopf die Maße; danach folgen Einträge mit einem 8-Byte-Kopf aus Typ und Länge.
/// Stifte, Pinsel und Schriften werden über ihre Kennung ausgewählt; Bitmaps und Pfade werden übergangen und vermerkt.
/// </para>
/// </summary>
public static class MetafileReader
{
    /// <summary>
    /// Compared with the first four bytes read little-endian; when it matches, a 22-byte placeable
    /// header comes before the ordinary 18-byte WMF header.
    /// </summary>
    private const uint PlaceableKey = 0x9AC6CDD7u;
    /// <summary>
    /// IsEmf checks this value at byte 40, together with record type 1 at byte 0.
    /// </summary>
    private const uint EmfSignature = 0x464D4520u; // "EMF "
    /// <summary>
    /// A brush with this style gets a null colour, so shapes drawn with it have no fill.
    /// </summary>
    private const int BrushNull = 1;
    /// <summary>
    /// A pen with this style gets a null colour; GraphicsState.Apply then clears the stroke but
    /// keeps the previous line width.
    /// </summary>
    private const int PenNull = 5;

    /// <summary>Liest ein WMF oder EMF anhand seiner Kennung.</summary>
    public static MetafileDrawing Read(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        // The placeable key is tested first, because such a file does not begin with the type word
        // and 768 that the plain WMF test looks for.
        if (span.Length >= 4 && ReadU32(span, 0) == PlaceableKey)
            return ReadWmf(span, placeable: true);
        // A plain WMF needs type 1 or 2 in its first word, 768 at byte 4, and at least the 18
        // bytes of its header.
        if (span.Length >= 4 && (ReadU16(span, 0) == 1 || ReadU16(span, 0) == 2) && span.Length >= 18 && ReadU16(span, 4) == 768)
            return ReadWmf(span, placeable: false);
        if (IsEmf(span))
            return ReadEmf(span);
        // MetafileToPdf.Convert catches this exception and produces an empty page instead.
        throw new InvalidDataException("Weder WMF noch EMF: die Kennung passt zu keinem der beiden.");
    }

    /// <summary>Erkennt ein EMF am Kopfschlüsselwort.</summary>
    public static bool IsEmf(ReadOnlySpan<byte> data)
        => data.Length >= 44 && ReadU32(data, 0) == 1u && ReadU32(data, 40) == EmfSignature;

    // ---------------------------------------------------------------- WMF

    private static MetafileDrawing ReadWmf(ReadOnlySpan<byte> span, bool placeable)
    {
        double width = 0, height = 0;
        var offset = 0;
        if (placeable)
        {
            // The bounding box is made of signed 16-bit values, so for example left -100 and right
            // 300 give a width of 400.
            var left = (short)ReadU16(span, 6);
            var top = (short)ReadU16(span, 8);
            var right = (short)ReadU16(span, 10);
            var bottom = (short)ReadU16(span, 12);
            width = Math.Abs(right - left);
            height = Math.Abs(bottom - top);
            // The 22 bytes skip the placeable header; the 18 added below then skip the normal
            // header that follows it.
            offset = 22;
        }

        // Den 18-Byte-Kopf der Datei überspringen.
        offset += 18;

        var operations = new List<MetafileOperation>();
        var notes = new List<string>();
        var state = new GraphicsState();
        // The list position is the object index that SELECTOBJECT and DELETEOBJECT refer to; a
        // null entry marks a freed slot.
        var objects = new List<MetaObject?>();

        // Six bytes are needed to read the 32-bit size and the 16-bit function number.
        while (offset + 6 <= span.Length)
        {
            // The size counts 16-bit words and includes the 6-byte header. Fewer than 3 words
            // could not hold that header and would not move the offset forward, so the loop stops
            // instead.
            var words = (int)ReadU32(span, offset);
            var function = ReadU16(span, offset + 4);
            if (words < 3 || offset + words * 2 > span.Length)
                break;
            // arg points at the first parameter after the record header.
            var arg = offset + 6;

            switch (function)
            {
                case 0x0000: // META_EOF
                    // Setting the offset to the end stops the loop, and continue skips the usual
                    // advance.
                    offset = span.Length;
                    continue;
                case 0x020C: // META_SETWINDOWEXT: Geräteeinheiten; maßgeblich für die Proportion
                {
                    // The parameters are stored with y first, then x.
                    var y = (short)ReadU16(span, arg);
                    var x = (short)ReadU16(span, arg + 2);
                    // A zero extent is ignored so an earlier size stays in force. A nonzero extent
                    // overrides the placeable size: a placeable width of 400 followed by an extent
                    // x of 1000 gives a width of 1000.
                    if (x != 0 && y != 0) { width = Math.Abs(x); height = Math.Abs(y); }
                    break;
                }
                // ColourFrom uses only the low three bytes of the 32-bit colour read at arg+2.
                case 0x02FC: // META_CREATEBRUSHINDIRECT
                    // The style comes first and the colour follows. The table index is the
                    // lowest free slot at the time the object is created.
                    AddObject(objects, new MetaObject(MetaObjectKind.Brush, ReadU16(span, arg) == BrushNull ? null : ColourFrom(ReadU32(span, arg + 2))));
                    break;
                // The width is the x of a point at arg+2; its y word at arg+4 is not used, which
                // puts the colour at arg+6.
                case 0x02FA: // META_CREATEPENINDIRECT: Stil, Breite (x), Farbe
                    AddObject(objects, new MetaObject(MetaObjectKind.Pen, ReadU16(span, arg) == PenNull ? null : ColourFrom(ReadU32(span, arg + 6)), Math.Abs((short)ReadU16(span, arg + 2))));
                    break;
                // Font objects keep width 1 and take the absolute height, so -16 and 16 both give
                // a font size of 16.
                case 0x02FB: // META_CREATEFONTINDIRECT: Höhe ist der erste Wert
                    AddObject(objects, new MetaObject(MetaObjectKind.Font, null, 1, Math.Abs((short)ReadU16(span, arg))));
                    break;
                case 0x012D: // META_SELECTOBJECT
                {
                    var index = ReadU16(span, arg);
                    // An index beyond the table or a freed slot is ignored and leaves the state
                    // unchanged.
                    if (index < objects.Count && objects[index] is { } obj)
                        state.Apply(obj);
                    break;
                }
                case 0x01F0: // META_DELETEOBJECT
                {
                    var index = ReadU16(span, arg);
                    if (index < objects.Count)
                        objects[index] = null;
                    break;
                }
                // These objects are never drawn, but each must take a table slot, or the indices
                // of objects created later would shift.
                case 0x00F7: // META_CREATEPALETTE
                case 0x06FF: // META_CREATEREGION
                case 0x01F9: // META_CREATEPATTERNBRUSH
                case 0x0142: // META_DIBCREATEPATTERNBRUSH
                    AddObject(objects, new MetaObject(MetaObjectKind.Other, null));
                    break;
                // The four values come in reverse order, so the first point is (left, top) from
                // arg+6 and arg+4, and the second is (right, bottom) from arg+2 and arg.
                case 0x041B: // META_RECTANGLE: unten, rechts, oben, links
                    operations.Add(new MetafileOperation(MetafileOperationKind.Rectangle,
                        new[] { new MetafilePoint((short)ReadU16(span, arg + 6), (short)ReadU16(span, arg + 4)),
                                new MetafilePoint((short)ReadU16(span, arg + 2), (short)ReadU16(span, arg)) },
                        state.Fill, state.Stroke, state.LineWidth));
                    break;
                // The ellipse is given by its bounding box, with the same reversed order as the
                // rectangle.
                case 0x0418: // META_ELLIPSE
                    operations.Add(new MetafileOperation(MetafileOperationKind.Ellipse,
                        new[] { new MetafilePoint((short)ReadU16(span, arg + 6), (short)ReadU16(span, arg + 4)),
                                new MetafilePoint((short)ReadU16(span, arg + 2), (short)ReadU16(span, arg)) },
                        state.Fill, state.Stroke, state.LineWidth));
                    break;
                case 0x0324: // META_POLYGON
                case 0x0325: // META_POLYLINE
                {
                    // The count word is followed by x,y pairs of 4 bytes each. Only polygons take
                    // the brush. Without a pen both kinds are stroked in black, and fewer than two
                    // points draws nothing.
                    var count = ReadU16(span, arg);
                    var points = new List<MetafilePoint>();
                    // The bound is the end of the data, not the end of the record. With count 3,
                    // the points are read at arg+2, arg+6 and arg+10.
                    for (var i = 0; i < count && arg + 2 + i * 4 + 3 < span.Length; i++)
                        points.Add(new MetafilePoint((short)ReadU16(span, arg + 2 + i * 4), (short)ReadU16(span, arg + 4 + i * 4)));
                    if (points.Count >= 2)
                        operations.Add(new MetafileOperation(function == 0x0324 ? MetafileOperationKind.Polygon : MetafileOperationKind.Polyline,
                            points, function == 0x0324 ? state.Fill : null, state.Stroke ?? new[] { 0d, 0, 0 }, state.LineWidth));
                    break;
                }
                case 0x0A32: // META_EXTTEXTOUT: y, x, Zeichenzahl, Optionen, ggf. Rechteck, Text
                {
                    // The layout is y at arg, x at arg+2, count at arg+4 and options at arg+6. If
                    // either bit of mask 6 is set, an 8-byte rectangle comes before the text, so
                    // options 4 moves the text to arg+16.
                    var count = ReadU16(span, arg + 4);
                    var options = ReadU16(span, arg + 6);
                    var textStart = arg + 8 + ((options & 6) != 0 ? 8 : 0);
                    // Zero-length text, or text that would run past the data, is skipped.
                    if (count > 0 && textStart + count <= span.Length)
                        operations.Add(TextAt(Latin1(span.Slice(textStart, count)), (short)ReadU16(span, arg + 2), (short)ReadU16(span, arg), state));
                    break;
                }
                case 0x0521: // META_TEXTOUT: Zeichenzahl, Text (auf gerade Länge aufgefüllt), dann y, x
                {
                    var count = ReadU16(span, arg);
                    // The text is padded to an even byte count: count 5 gives 6 padded bytes, so y
                    // is read at arg+8 and x at arg+10.
                    var padded = count + (count & 1);
                    // This check makes sure the x word after the padded text still lies inside the
                    // data.
                    if (count > 0 && arg + 2 + padded + 3 < span.Length)
                        operations.Add(TextAt(Latin1(span.Slice(arg + 2, count)), (short)ReadU16(span, arg + 2 + padded + 2), (short)ReadU16(span, arg + 2 + padded), state));
                    break;
                }
                case 0x0940: // META_DIBBITBLT
                case 0x0F43: // META_STRETCHDIB
                case 0x0B41: // META_DIBSTRETCHBLT
                    // Bitmaps are not drawn; the note lets callers see that the drawing is
                    // incomplete.
                    notes.Add("WMF: eine Bitmap-Aufzeichnung wurde uebergangen.");
                    break;
            }

            // Every record, whether handled or not, is skipped by its full declared length.
            offset += words * 2;
        }

        return new MetafileDrawing(width > 0 ? width : 100, height > 0 ? height : 100, operations, notes);
    }

    // ---------------------------------------------------------------- EMF

    private static MetafileDrawing ReadEmf(ReadOnlySpan<byte> span)
    {
        // Aufzeichnungsrahmen: links, oben, rechts, unten.
        var recLeft = ReadI32(span, 8);
        var recTop = ReadI32(span, 12);
        var recRight = ReadI32(span, 16);
        var recBottom = ReadI32(span, 20);
        // The frame sits at bytes 8 to 20 of the header, and each edge is at least 1: left 10 and
        // right 10 give a width of 1.
        var width = Math.Max(1, Math.Abs(recRight - recLeft));
        var height = Math.Max(1, Math.Abs(recBottom - recTop));

        var operations = new List<MetafileOperation>();
        var notes = new List<string>();
        var state = new GraphicsState();
        // Objects are keyed by the handle stored in the record, so creating the same handle again
        // replaces the earlier object.
        var objects = new Dictionary<uint, MetaObject>();

        // Starts at the origin; MOVETOEX and LINETO update it, and LINETO draws from it.
        var current = new MetafilePoint(0, 0);
        // The 32-bit value at byte 4 is the header size, so the first record begins right after
        // the header.
        var offset = (int)ReadU32(span, 4);
        while (offset + 8 <= span.Length)
        {
            var function = ReadU32(span, offset);
            var size = (int)ReadU32(span, offset + 4);
            // A size under 8 could not cover the record's own type and size fields and would not
            // move the offset forward.
            if (size < 8 || offset + size > span.Length) break;
            var data = offset + 8;

            switch (function)
            {
                case 14: // EMR_EOF
                    offset = span.Length;
                    continue;
                case 39: // EMR_CREATEBRUSHINDIRECT: Kennung, Stil, Farbe
                    // The handle is at data, the style at data+4 and the colour at data+8.
                    objects[ReadU32(span, data)] = new MetaObject(MetaObjectKind.Brush,
                        ReadU32(span, data + 4) == BrushNull ? null : ColourFrom(ReadU32(span, data + 8)));
                    break;
                case 38: // EMR_CREATEPEN: Kennung, Stil, Breite (zwei Werte), Farbe
                    // The width is taken from the first of its two 32-bit values at data+8; the
                    // colour follows at data+16.
                    objects[ReadU32(span, data)] = new MetaObject(MetaObjectKind.Pen,
                        ReadU32(span, data + 4) == PenNull ? null : ColourFrom(ReadU32(span, data + 16)), Math.Abs(ReadI32(span, data + 8)));
                    break;
                case 82: // EMR_EXTCREATEFONTINDIRECTW: Höhe ist der erste Wert
                    objects[ReadU32(span, data)] = new MetaObject(MetaObjectKind.Font, null, 1, Math.Abs(ReadI32(span, data + 4)));
                    break;
                case 37: // EMR_SELECTOBJECT
                {
                    var handle = ReadU32(span, data);
                    // A set top bit marks a stock object, which StockObject looks up by the
                    // remaining bits; unknown stock numbers are ignored.
                    if ((handle & 0x80000000u) != 0)
                    {
                        if (StockObject(handle) is { } stock)
                            state.Apply(stock);
                    }
                    else if (objects.TryGetValue(handle, out var selected))
                        state.Apply(selected);
                    break;
                }
                // The corners are given as 32-bit signed left, top, right and bottom, in reading
                // order, unlike the WMF layout.
                case 43: // EMR_RECTANGLE
                    operations.Add(new MetafileOperation(MetafileOperationKind.Rectangle,
                        new[] { new MetafilePoint(ReadI32(span, data), ReadI32(span, data + 4)), new MetafilePoint(ReadI32(span, data + 8), ReadI32(span, data + 12)) },
                        state.Fill, state.Stroke, state.LineWidth));
                    break;
                case 42: // EMR_ELLIPSE
                    operations.Add(new MetafileOperation(MetafileOperationKind.Ellipse,
                        new[] { new MetafilePoint(ReadI32(span, data), ReadI32(span, data + 4)), new MetafilePoint(ReadI32(span, data + 8), ReadI32(span, data + 12)) },
                        state.Fill, state.Stroke, state.LineWidth));
                    break;
                case 27: // EMR_MOVETOEX
                    current = new MetafilePoint(ReadI32(span, data), ReadI32(span, data + 4));
                    break;
                case 54: // EMR_LINETO
                {
                    // Each LINETO becomes its own two-point polyline, drawn in black when no pen
                    // colour is set.
                    var end = new MetafilePoint(ReadI32(span, data), ReadI32(span, data + 4));
                    operations.Add(new MetafileOperation(MetafileOperationKind.Polyline, new[] { current, end },
                        null, state.Stroke ?? new[] { 0d, 0, 0 }, state.LineWidth));
                    current = end;
                    break;
                }
                case 3: // EMR_POLYGON
                case 4: // EMR_POLYLINE
                {
                    // The first 16 bytes hold bounds that are skipped; the count sits at data+16
                    // and the points follow from data+20, 8 bytes each.
                    var count = (int)ReadU32(span, data + 16);
                    var points = new List<MetafilePoint>();
                    for (var i = 0; i < count && data + 20 + i * 8 + 7 < span.Length; i++)
                        points.Add(new MetafilePoint(ReadI32(span, data + 20 + i * 8), ReadI32(span, data + 24 + i * 8)));
                    if (points.Count >= 2)
                        operations.Add(new MetafileOperation(
                            function == 3 ? MetafileOperationKind.Polygon : MetafileOperationKind.Polyline,
                            points, function == 3 ? state.Fill : null, state.Stroke ?? new[] { 0d, 0, 0 }, state.LineWidth));
                    break;
                }
                case 83: // EMR_EXTTEXTOUTA
                case 84: // EMR_EXTTEXTOUTW
                {
                    // center skips the 28 bytes named in the comment; from it come the reference x
                    // and y, the character count at +8 and the string offset at +12.
                    var center = data + 28; // Rahmen, Grafikmodus, Maßstab x/y
                    var chars = (int)ReadU32(span, center + 8);
                    var inset = (int)ReadU32(span, center + 12);
                    // The string offset is measured from the start of the record: a record at 1000
                    // with offset 76 has its text at 1076.
                    var strOffset = offset + inset;
                    // The wide variant uses two bytes per character, so 5 characters take 10
                    // bytes.
                    var strBytes = function == 84 ? chars * 2 : chars;
                    // An offset of 0 is treated as having no string.
                    if (chars > 0 && inset > 0 && strOffset + strBytes <= span.Length)
                        operations.Add(TextAt(function == 84 ? Utf16(span.Slice(strOffset, strBytes)) : Latin1(span.Slice(strOffset, strBytes)),
                            ReadI32(span, center), ReadI32(span, center + 4), state));
                    break;
                }
                case 76: case 77: case 81: // EMR_BITBLT / EMR_STRETCHBLT / EMR_STRETCHDIBITS
                    notes.Add("EMF: eine Bitmap-Aufzeichnung wurde uebergangen.");
                    break;
                case 35: // EMR_SETWORLDTRANSFORM: nicht nachgehalten
                case 60: case 61: case 62: // EMR_ENDPATH, EMR_CLOSEFIGURE, EMR_FILLPATH: Pfade werden nicht gezeichnet.
                    // World transforms and paths are not applied, so the note names the record
                    // number that was skipped.
                    notes.Add(string.Create(CultureInfo.InvariantCulture, $"EMF: Aufzeichnung {function} (Pfad/Clip) uebergangen."));
                    break;
            }

            // Unknown records are skipped by their declared size.
            offset += size;
        }

        return new MetafileDrawing(width, height, operations, notes);
    }

    // ---------------------------------------------------------------- gemeinsames

    private static double[] ColourFrom(uint colour)
        => new[] { (colour & 0xFF) / 255.0, ((colour >> 8) & 0xFF) / 255.0, ((colour >> 16) & 0xFF) / 255.0 };

    private static void AddObject(List<MetaObject?> objects, MetaObject item)
    {
        // The new object goes into the lowest freed slot, so [A, null, C] puts it at index 1;
        // without a free slot it is appended.
        var free = objects.IndexOf(null);
        if (free < 0) objects.Add(item);
        else objects[free] = item;
    }

    /// <summary>
    /// Numbers 0 to 4 are brushes from white to black, 5 is a brush without colour, 6 and 7 are
    /// white and black pens, and 8 is a pen without colour; anything else gives null.
    /// </summary>
    private static MetaObject? StockObject(uint handle) => (handle & 0x7FFFFFFFu) switch
    {
        0 => new MetaObject(MetaObjectKind.Brush, ColourFrom(0xFFFFFF)),
        1 => new MetaObject(MetaObjectKind.Brush, ColourFrom(0xC0C0C0)),
        2 => new MetaObject(MetaObjectKind.Brush, ColourFrom(0x808080)),
        3 => new MetaObject(MetaObjectKind.Brush, ColourFrom(0x404040)),
        4 => new MetaObject(MetaObjectKind.Brush, ColourFrom(0x000000)),
        5 => new MetaObject(MetaObjectKind.Brush, null),
        6 => new MetaObject(MetaObjectKind.Pen, ColourFrom(0xFFFFFF)),
        7 => new MetaObject(MetaObjectKind.Pen, ColourFrom(0x000000)),
        8 => new MetaObject(MetaObjectKind.Pen, null),
        _ => null,
    };

    private static int ReadU16(ReadOnlySpan<byte> span, int at)
        => at < 0 || at + 1 >= span.Length ? 0 : span[at] | (span[at + 1] << 8);

    private static uint ReadU32(ReadOnlySpan<byte> span, int at)
        => at < 0 || at + 3 >= span.Length ? 0 : (uint)(span[at] | (span[at + 1] << 8) | (span[at + 2] << 16) | (span[at + 3] << 24));

    /// <summary>
    /// Reinterprets the 32 bits as a signed value, so 0xFFFFFFFF becomes -1.
    /// </summary>
    private static int ReadI32(ReadOnlySpan<byte> span, int at) => (int)ReadU32(span, at);

    private static MetafileOperation TextAt(string text, double x, double y, GraphicsState state)
        => new(MetafileOperationKind.Text, new[] { new MetafilePoint(x, y) }, state.Fill ?? new[] { 0d, 0, 0 }, null, 1, text, state.FontSize);

    /// <summary>Latin-1: das WMF und die ANSI-Varianten der EMF-Aufzeichnungen rechnen mit Bytes.</summary>
    private static string Latin1(ReadOnlySpan<byte> bytes)
    {
        var chars = new char[bytes.Length];
        var n = 0;
        foreach (var b in bytes)
            if (b != 0) chars[n++] = (char)b;
        return new string(chars, 0, n);
    }

    /// <summary>UTF-16LE für EMR_EXTTEXTOUTW; Nullzeichen fallen weg.</summary>
    private static string Utf16(ReadOnlySpan<byte> bytes)
    {
        // Two bytes form one little-endian character; an odd last byte is ignored.
        var chars = new char[bytes.Length / 2];
        var n = 0;
        for (var p = 0; p + 1 < bytes.Length; p += 2)
        {
            var c = (char)(bytes[p] | (bytes[p + 1] << 8));
            if (c != 0) chars[n++] = c;
        }
        return new string(chars, 0, n);
    }

    // ---------------------------------------------------------------- Malzustand

    private enum MetaObjectKind { Brush, Pen, Font, Other }

    /// <summary>Ein von der Datei in die Objekttabelle gelegtes Werkzeug; eine fehlende Farbe meint einen leeren Pinsel bzw. Stift.</summary>
    private readonly record struct MetaObject(MetaObjectKind Kind, double[]? Colour, double Width = 1, double FontHeight = 0);

    /// <summary>Das gerade gewählte Malwerkzeug je Aufgabe.</summary>
    private sealed class GraphicsState
    {
        /// <summary>
        /// Null means no fill or no stroke; both stay null until a brush or pen is selected.
        /// </summary>
        public double[]? Fill { get; set; }
        public double[]? Stroke { get; set; }
        /// <summary>
        /// These defaults of 1 and 12 stay in place until a pen or font sets other values.
        /// </summary>
        public double LineWidth { get; set; } = 1;
        public double FontSize { get; set; } = 12;

        public void Apply(MetaObject selected)
        {
            // Objects of kind Other change nothing. A pen without colour keeps the earlier width,
            // and a font height of 0 keeps the earlier size.
            switch (selected.Kind)
            {
                case MetaObjectKind.Brush:
                    Fill = selected.Colour;
                    break;
                case MetaObjectKind.Pen:
                    Stroke = selected.Colour;
                    if (selected.Colour != null && selected.Width > 0)
                        LineWidth = selected.Width;
                    break;
                case MetaObjectKind.Font:
                    if (selected.FontHeight > 0) FontSize = selected.FontHeight;
                    break;
            }
        }
    }
}
