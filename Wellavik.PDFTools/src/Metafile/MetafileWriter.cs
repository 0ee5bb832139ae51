/*
 * Turns a MetafileDrawing into EMF bytes. Each operation becomes one or more records, each of
 * which carries its own size. The header is built last because it needs the total byte count and
 * the record count, and it is then written ahead of the records. Pen, brush and font each reuse
 * one fixed handle number, and Neu selects a stock object and deletes the old handle before that
 * number is created again. Coordinates pass through Einheit and colours through Farbe, and
 * Schreiber writes every field little-endian.
 */
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.PDFTools.Metafile;

/// <summary>
/// Schreibt eine <see cref="MetafileDrawing"/> als EMF, mit dem Aufzeichnungsvorrat, den
/// <see cref="MetafileReader"/> liest: Kopf, Stift, Pinsel, Schrift, Auswahl, Rechteck, Ellipse, Vieleck,
/// Linienzug, Text und Ende. Eine Einheit der Zeichnung wird zu 20 logischen Einheiten.
/// </summary>
public static class MetafileWriter
{
    /// <summary>
    /// One drawing unit becomes 20 logical units, so a width of 595 gives a device size of 11900.
    /// </summary>
    private const int Skala = 20;
    /// <summary>
    /// These fixed handle numbers are reused for every pen, brush and font.
    /// </summary>
    private const uint StiftKennung = 1, PinselKennung = 2, SchriftKennung = 3;
    // Stock objects selected before a handle is deleted and made anew.
    private const uint NullPinsel = 0x80000005, SchwarzerStift = 0x80000007, Systemschrift = 0x8000000D;

    public static byte[] WriteEmf(MetafileDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        // Width and height are at least 1, so an empty drawing still has a valid size.
        int breite = Math.Max(1, Einheit(drawing.Width)), hoehe = Math.Max(1, Einheit(drawing.Height));
        List<byte[]> records = [];
        // These two state records come first, so they apply to every later drawing record.
        records.Add(Record(18, w => w.U32(1)));            // EMR_SETBKMODE: TRANSPARENT
        records.Add(Record(22, w => w.U32(0)));            // EMR_SETTEXTALIGN: TA_TOP | TA_LEFT
        bool stift = false, pinsel = false, schrift = false;

        foreach (MetafileOperation op in drawing.Operations)
        {
            if (op.Kind == MetafileOperationKind.Text)
            {
                // Text with no characters or no anchor point writes no records at all.
                if (string.IsNullOrEmpty(op.Text) || op.Points.Count == 0) continue;
                Neu(records, ref schrift, SchriftKennung, Systemschrift);
                // The font height is scaled like coordinates; 12 becomes 240.
                int groesse = Math.Max(1, Einheit(op.FontSize));
                records.Add(Record(82, w =>
                {
                    w.U32(SchriftKennung);
                    // A negative lfHeight sets character height rather than cell height, and 400
                    // is the normal weight.
                    w.I32(-groesse); w.I32(0); w.I32(0); w.I32(0); w.I32(400);
                    w.Bytes(new byte[8]);
                    // The face name field is 64 bytes (32 UTF-16 characters), zero-padded after
                    // the name.
                    byte[] name = new byte[64];
                    Encoding.Unicode.GetBytes("Arial").CopyTo(name, 0);
                    w.Bytes(name);
                }));
                // Record 37 selects the new font; text colour comes from op.Fill, with null giving
                // black.
                records.Add(Record(37, w => w.U32(SchriftKennung)));
                records.Add(Record(24, w => w.U32(Farbe(op.Fill))));   // EMR_SETTEXTCOLOR
                records.Add(Text(op, groesse));
                continue;
            }

            // Every non-text operation creates a fresh pen and brush, even when the switch below
            // writes no shape for it.
            Neu(records, ref stift, StiftKennung, SchwarzerStift);
            records.Add(Record(38, w =>
            {
                w.U32(StiftKennung);
                // A null stroke gives a null pen and a null fill a null brush, so only the painted
                // parts are drawn.
                w.U32(op.Stroke is null ? 5u : 0u);                     // PS_NULL or PS_SOLID
                w.I32(Math.Max(1, Einheit(op.LineWidth))); w.I32(0);
                w.U32(Farbe(op.Stroke));
            }));
            records.Add(Record(37, w => w.U32(StiftKennung)));
            Neu(records, ref pinsel, PinselKennung, NullPinsel);
            records.Add(Record(39, w =>
            {
                w.U32(PinselKennung);
                w.U32(op.Fill is null ? 1u : 0u);                       // BS_NULL or BS_SOLID
                w.U32(Farbe(op.Fill));
                w.U32(0);
            }));
            records.Add(Record(37, w => w.U32(PinselKennung)));

            switch (op.Kind)
            {
                // Rectangle and ellipse use the first two points as opposite corners; with fewer
                // points nothing is drawn.
                case MetafileOperationKind.Rectangle or MetafileOperationKind.Ellipse when op.Points.Count >= 2:
                    records.Add(Record(op.Kind == MetafileOperationKind.Rectangle ? 43u : 42u, w =>
                    {
                        w.I32(Einheit(op.Points[0].X)); w.I32(Einheit(op.Points[0].Y));
                        w.I32(Einheit(op.Points[1].X)); w.I32(Einheit(op.Points[1].Y));
                    }));
                    break;
                case MetafileOperationKind.Polygon or MetafileOperationKind.Polyline when op.Points.Count >= 2:
                    // Polygon (3) and polyline (4) records carry a bounding box, the count and
                    // 32-bit points.
                    records.Add(Record(op.Kind == MetafileOperationKind.Polygon ? 3u : 4u, w =>
                    {
                        Rahmen(w, op.Points);
                        w.U32((uint)op.Points.Count);
                        foreach (MetafilePoint p in op.Points) { w.I32(Einheit(p.X)); w.I32(Einheit(p.Y)); }
                    }));
                    break;
            }
        }
        // The end record lists no palette entries; 16 is the palette offset and 20 this record's
        // own size.
        records.Add(Record(14, w => { w.U32(0); w.U32(16); w.U32(20); }));   // EMR_EOF

        const int kopfGroesse = 108;
        // The header's nBytes needs the total of the header and every record, so the header is
        // written last.
        int gesamt = kopfGroesse + records.Sum(r => r.Length);
        Schreiber kopf = new();
        kopf.U32(1); kopf.U32(kopfGroesse);
        kopf.I32(0); kopf.I32(0); kopf.I32(breite - 1); kopf.I32(hoehe - 1);                  // rclBounds
        // Drawing units are taken as 1/72 inch: 72 gives 2540 hundredths of a millimetre, and 595
        // gives 20990.
        int mmBreite = (int)Math.Round(drawing.Width * 2540 / 72), mmHoehe = (int)Math.Round(drawing.Height * 2540 / 72);
        kopf.I32(0); kopf.I32(0); kopf.I32(mmBreite); kopf.I32(mmHoehe);                      // rclFrame, 0.01 mm
        kopf.U32(0x464D4520); kopf.U32(0x10000);
        // The record count includes the header itself.
        kopf.U32((uint)gesamt); kopf.U32((uint)(records.Count + 1));
        // A handle count of 4 covers the three handle numbers plus the reserved index zero.
        kopf.U16(4); kopf.U16(0);
        kopf.U32(0); kopf.U32(0); kopf.U32(0);
        kopf.I32(breite); kopf.I32(hoehe);                                                    // szlDevice
        kopf.I32(Math.Max(1, mmBreite / 100)); kopf.I32(Math.Max(1, mmHoehe / 100));          // szlMillimeters
        kopf.U32(0); kopf.U32(0); kopf.U32(0);
        // With a width of 595 the millimetre size is 209 and the micrometre size 209900.
        kopf.I32(mmBreite * 10); kopf.I32(mmHoehe * 10);                                      // szlMicrometers

        using MemoryStream ausgabe = new(gesamt);
        ausgabe.Write(kopf.ToArray());
        foreach (byte[] r in records) ausgabe.Write(r);
        return ausgabe.ToArray();
    }

    /// <summary>Vor dem Neuanlegen einer Kennung: Vorratsobjekt wählen und die alte löschen.</summary>
    private static void Neu(List<byte[]> records, ref bool angelegt, uint kennung, uint vorrat)
    {
        // The first creation only sets the flag. Later ones select the stock object first so the
        // handle is not selected while it is deleted.
        if (angelegt)
        {
            records.Add(Record(37, w => w.U32(vorrat)));
            records.Add(Record(40, w => w.U32(kennung)));   // EMR_DELETEOBJECT
        }
        angelegt = true;
    }

    private static byte[] Text(MetafileOperation op, int groesse)
    {
        string text = op.Text!;
        byte[] zeichen = Encoding.Unicode.GetBytes(text);
        // Text bytes are padded to a multiple of 4: 5 characters give 10 bytes, padded to 12.
        int gepolstert = (zeichen.Length + 3) & ~3;
        // The string offset counts from the record start: 8 bytes of record header, 16 of bounds,
        // 12 of graphics mode and scales, and 40 of EMRTEXT.
        const int offString = 8 + 16 + 12 + 40;
        int x = Einheit(op.Points[0].X), y = Einheit(op.Points[0].Y);
        return Record(84, w =>
        {
            // The bounds assume each character is half the font height wide.
            w.I32(x); w.I32(y); w.I32(x + groesse * text.Length / 2); w.I32(y + groesse);   // rclBounds
            w.U32(1);                                          // GM_COMPATIBLE
            w.F32(1); w.F32(1);
            w.I32(x); w.I32(y);
            w.U32((uint)text.Length); w.U32(offString); w.U32(0);
            w.I32(0); w.I32(0); w.I32(-1); w.I32(-1);
            // The advance array follows the padded string, one value per character.
            w.U32((uint)(offString + gepolstert));             // offDx
            w.Bytes(zeichen); w.Bytes(new byte[gepolstert - zeichen.Length]);
            // Character advances: half the em, as the metafile holds no font metrics.
            foreach (char _ in text) w.U32((uint)Math.Max(1, groesse / 2));
        });
    }

    private static void Rahmen(Schreiber w, IReadOnlyList<MetafilePoint> punkte)
    {
        // A polygon or polyline's bounds are the scaled minima and maxima of its points.
        w.I32(Einheit(punkte.Min(p => p.X))); w.I32(Einheit(punkte.Min(p => p.Y)));
        w.I32(Einheit(punkte.Max(p => p.X))); w.I32(Einheit(punkte.Max(p => p.Y)));
    }

    private static byte[] Record(uint typ, Action<Schreiber> inhalt)
    {
        Schreiber daten = new();
        inhalt(daten);
        byte[] rumpf = daten.ToArray();
        Schreiber record = new();
        record.U32(typ);
        // The size field counts the 8-byte type and size header as well as the body.
        record.U32((uint)(8 + rumpf.Length));
        record.Bytes(rumpf);
        return record.ToArray();
    }

    /// <summary>
    /// Non-finite values become 0. Clamping to half the int range keeps sums such as x plus the
    /// text width in range.
    /// </summary>
    private static int Einheit(double wert) => double.IsFinite(wert) ? (int)Math.Round(Math.Clamp(wert * Skala, int.MinValue / 2.0, int.MaxValue / 2.0)) : 0;

    private static uint Farbe(IReadOnlyList<double>? rgb)
    {
        if (rgb is null || rgb.Count < 3) return 0;
        uint Kanal(double v) => (uint)Math.Round(Math.Clamp(v, 0, 1) * 255);
        // The colour is packed red-low as 0x00BBGGRR: [1, 0.5, 0] gives 0x0080FF, and a list
        // shorter than 3 gives black.
        return Kanal(rgb[0]) | (Kanal(rgb[1]) << 8) | (Kanal(rgb[2]) << 16);
    }

    /// <summary>
    /// Collects the record fields in little-endian order, the byte order EMF uses.
    /// </summary>
    private sealed class Schreiber
    {
        private readonly MemoryStream _daten = new();
        public void U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); _daten.Write(b); }
        public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _daten.Write(b); }
        public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _daten.Write(b); }
        public void F32(float v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteSingleLittleEndian(b, v); _daten.Write(b); }
        public void Bytes(byte[] v) => _daten.Write(v);
        public byte[] ToArray() => _daten.ToArray();
    }
}
