/*
 * Parses a recurrence blob into a Terminserie by walking it with one running offset o, which the
 * local readers advance. The fixed recurrence pattern comes first: a version check, the pattern
 * type and its type-specific fields, the end type, the occurrence count, the first weekday, the
 * deleted dates, and the start and end dates. If bytes remain, the appointment part follows with
 * the daily start, the duration and the exceptions. A later Unicode block overrides the
 * exceptions' ANSI subject and location when the writer version allows it. Fields the result does
 * not keep are still read, so o stays in step.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>Das Lesen der Binärdaten, die <see cref="Schreibe"/> schreibt (RecurrencePattern mit
/// AppointmentRecurrencePattern, MS-OXOCAL 2.2.1.44).</summary>
public sealed partial class Terminserie
{
    /// <summary>Liest die Binärdaten einer Serie; Unbrauchbares wirft.</summary>
    private static Terminserie LiesOderWirf(byte[] daten)
    {
        int o = 0;
        ushort U16() { ushort z = BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(o)); o += 2; return z; }
        uint U32() { uint z = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(o)); o += 4; return z; }
        // Times in the blob are minutes counted from Basis.
        DateTime Zeit(uint minuten) => Basis.AddMinutes(minuten);
        // Ein Block mit vorangestellter Länge wird übergangen.
        void Ueberspringe() { int laenge = (int)U32(); o += laenge; }

        // The reader and writer versions must both be 0x3004; the second read is skipped when the
        // first one already fails.
        if (U16() != 0x3004 || U16() != 0x3004)
            throw new InvalidDataException("Keine Terminserie (Fassung 0x3004 erwartet).");
        U16(); // RecurFrequency; die Art folgt genauer
        int art = U16();
        if (art is not (ArtTaeglich or ArtWoechentlich or ArtMonatlich or ArtMonatlichNter or ArtMonatlichLetzter
            or ArtHijriMonatlich or ArtHijriNter or ArtHijriLetzter))
            throw new InvalidDataException($"Unbekannte Serienart {art}.");
        U16(); // CalendarType
        U32(); // FirstDateTime
        uint periode = U32();
        U32(); // SlidingFlag
        uint tage = 0, wert = 0;
        // Daily patterns carry no specific field; weekly ones carry a day mask, Nth patterns a
        // mask and the N, and the remaining types one value.
        switch (art)
        {
            case ArtWoechentlich:
                tage = U32(); break;
            case ArtMonatlich or ArtMonatlichLetzter or ArtHijriMonatlich or ArtHijriLetzter:
                wert = U32(); break;
            case ArtMonatlichNter or ArtHijriNter:
                tage = U32(); wert = U32(); break;
        }
        // A zero period is accepted only for daily series.
        if (periode == 0 && art != ArtTaeglich)
            throw new InvalidDataException("Die Periode einer Serie ist 0.");
        uint endeArt = U32();
        uint anzahl = U32();
        // Modulo 7 keeps any stored value within the range of DayOfWeek.
        var ersterTag = (DayOfWeek)(U32() % 7);
        var weg = new HashSet<DateTime>();
        for (uint i = U32(), n = 0; n < i; n++)
            weg.Add(Zeit(U32()).Date);
        for (uint i = U32(), n = 0; n < i; n++)
            U32(); // die geänderten Tage ergeben sich aus den Ausnahmen
        DateTime start = Zeit(U32()).Date;
        DateTime ende = Zeit(U32()).Date;

        TimeSpan beginn = TimeSpan.Zero, dauer = TimeSpan.Zero;
        var ausnahmen = new List<Serienvorkommen>();
        // The appointment part is optional; without it the start time and duration stay zero and
        // there are no exceptions.
        if (o < daten.Length)
        {
            U32(); // ReaderVersion2
            uint schreiber = U32();
            uint von = U32(), bis = U32();
            beginn = TimeSpan.FromMinutes(von);
            // The offsets are minutes after midnight; for example, 540 and 600 give a 9:00 start
            // and 60 minutes, while an end before the start gives zero duration.
            dauer = TimeSpan.FromMinutes(bis < von ? 0 : bis - von);
            // Code page 1252 comes from the code pages provider, with Latin1 used when the
            // provider returns none.
            var ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
            var flaggen = new List<ushort>();
            for (int i = U16(), n = 0; n < i; n++)
            {
                DateTime b = Zeit(U32()), e = Zeit(U32()), original = Zeit(U32());
                ushort f = U16();
                string? betreff = null, ort = null;
                // Each set flag bit adds one field in this order; fields that are not kept are
                // still read to advance o.
                if ((f & 0x0001) != 0) betreff = AnsiText();
                if ((f & 0x0002) != 0) U32(); // MeetingType
                if ((f & 0x0004) != 0) U32(); // ReminderDelta
                if ((f & 0x0008) != 0) U32(); // ReminderSet
                if ((f & 0x0010) != 0) ort = AnsiText();
                if ((f & 0x0020) != 0) U32(); // BusyStatus
                if ((f & 0x0040) != 0) U32(); // Attachment
                if ((f & 0x0080) != 0) U32(); // SubType
                if ((f & 0x0200) != 0) U32(); // AppointmentColor
                flaggen.Add(f);
                // An exception end before its start is replaced by the start.
                ausnahmen.Add(new Serienvorkommen(b, e < b ? b : e, betreff, ort) { Original = original });
            }
            Ueberspringe(); // ReservedBlock1
            // Der erweiterte Teil führt Betreff und Ort als Unicode; er geht den ANSI-Texten vor.
            if (schreiber >= 0x3009 && o < daten.Length)
                for (int n = 0; n < ausnahmen.Count; n++)
                {
                    // ChangeHighlight and ReservedBlockEE1 are present for every exception in the
                    // extended part.
                    Ueberspringe(); // ChangeHighlight
                    Ueberspringe(); // ReservedBlockEE1
                    // An exception that changes neither subject nor location has nothing further
                    // here.
                    if ((flaggen[n] & (0x0001 | 0x0010)) == 0) continue;
                    o += 12; // Beginn, Ende, Original noch einmal
                    string? betreff = (flaggen[n] & 0x0001) != 0 ? UnicodeText() : ausnahmen[n].Betreff;
                    string? ort = (flaggen[n] & 0x0010) != 0 ? UnicodeText() : ausnahmen[n].Ort;
                    // Unicode values replace the ANSI ones, and fields not flagged keep their
                    // earlier value.
                    ausnahmen[n] = ausnahmen[n] with { Betreff = betreff, Ort = ort };
                    Ueberspringe(); // ReservedBlockEE2
                }

            string AnsiText()
            {
                // The first length field is discarded; the second gives the byte count of the
                // text.
                U16();
                int laenge = U16();
                string t = ansi.GetString(daten, o, laenge);
                o += laenge;
                return t;
            }
        }
        // Reads past the end already throw from the span reads, but a length-prefixed skip at the
        // tail only moves o, so this check catches that case.
        if (o > daten.Length)
            throw new InvalidDataException("Die Terminserie ist abgeschnitten.");
        // The raw bytes are kept as a copy alongside the parsed values.
        return new Terminserie(art, periode, tage, wert, ersterTag, start, ende, beginn, dauer, weg, ausnahmen,
            endeArt, anzahl, daten.ToArray());

        string UnicodeText()
        {
            // The length counts UTF-16 code units, two bytes each.
            int laenge = U16() * 2;
            string t = Encoding.Unicode.GetString(daten, o, laenge);
            o += laenge;
            return t;
        }
    }

    /// <summary>Die Serie ohne das Vorkommen des Tages <paramref name="tag"/>.</summary>
    private Terminserie OhneTag(DateTime tag) =>
        new(_art, _periode, _tage, _wert, _ersterTag, _start, _ende, _beginn, _dauer,
            new(_weg) { tag.Date }, _ausnahmen, _endeArt, _anzahl);
}
