namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>Die Zahlen im Bau einer Cabinet-Datei nach der frei einsehbaren Paketbeschreibung.</summary>
internal static class CabKonstanten
{
    /// <summary>Die Signatur am Dateianfang, MSCF.</summary>
    public static ReadOnlySpan<byte> Signatur => "MSCF"u8;

    /// <summary>Die Laenge des Kopfes, vorausgesetzt die optionalen Felder fehlen.</summary>
    public const int KopfLaenge = 36;

    /// <summary>Die Laenge eines Ordnereintrags.</summary>
    public const int OrdnerLaenge = 8;

    /// <summary>Die Laenge eines Dateieintrags im Verzeichnis, vor dem Dateinamen.</summary>
    public const int DateiLaenge = 16;

    /// <summary>Die Laenge eines Datenblockkopfes.</summary>
    public const int BlockKopfLaenge = 8;

    /// <summary>Die Groesse des entpackten Datenkastens ohne den letzten Block.</summary>
    public const int BlockGroesse = 0x8000;

    /// <summary>Bit 0x0001 im Kopf, eine vorige Datei beginnt hier.</summary>
    public const ushort KennzeichenVorigeDatei = 0x0001;

    /// <summary>Bit 0x0002 im Kopf, eine folgende Datei endet hier.</summary>
    public const ushort KennzeichenNaechsteDatei = 0x0002;

    /// <summary>Bit 0x0004 im Kopf, Zusatzfelder stehen dort.</summary>
    public const ushort KennzeichenZusatzfelder = 0x0004;

    /// <summary>Das Archivattribut in den Dateiattributen.</summary>
    public const ushort AttributArchiv = 0x0020;

    /// <summary>Im Dateinamen sind die Zeichen als UTF-8 geschrieben, Unicode-Attribut im Eintrag.</summary>
    public const ushort AttributNameIstUtf8 = 0x0080;

    /// <summary>Ordnerindex, die der Dateiteil fortsetzt, die vorige Cabinet-Datei enthaelt den Anfang mit dabei.</summary>
    public const ushort OrdnerFortsetzungVorher = 0xFFFD;
    /// <summary>Ordnerindex, die der Dateiteil fortsetzt, die naechste Cabinet-Datei enthaelt den weiteren Teil mit dabei.</summary>
    public const ushort OrdnerFortsetzungNachher = 0xFFFE;
    /// <summary>Ordnerindex, die der Dateiteil fortsetzt, sowohl vorige als auch naechste Cabinet-Datei enthalten Teile mit dabei.</summary>
    public const ushort OrdnerFortsetzungBeide = 0xFFFF;

    /// <summary>Macht aus zwei DOS-Datums-/Zeitfeldern einen Zeitpunkt, die Zeitzone ist unbekannt wird UTC genommen.</summary>
    public static DateTimeOffset AusDosZeit(ushort datum, ushort zeit)
    {
        // The date word holds the year since 1980 in bits 15-9, the month in bits 8-5 and the day
        // in bits 4-0. The time word holds the hour in bits 15-11, the minute in bits 10-5 and the
        // seconds halved in bits 4-0.
        var jahr = 1980 + ((datum >> 9) & 0x7F);
        var monat = (datum >> 5) & 0x0F;
        var tag = datum & 0x1F;
        var stunde = (zeit >> 11) & 0x1F;
        var minute = (zeit >> 5) & 0x3F;
        // Time 0x7C1E gives 15:32 with a seconds field of 30, so 60 seconds.
        var sekunde = (zeit & 0x1F) * 2;
        // Ungueltige Felder finden sich in manchen Archiven trotz der Regel.
        try
        {
            // The seconds field can reach 62, so the value is capped at 59. The offset is always
            // zero.
            return new DateTimeOffset(new DateTime(jahr, monat, tag, stunde, minute, Math.Min(sekunde, 59), DateTimeKind.Unspecified),
                TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException)
        {
            // A month or day of 0, an hour over 23 or a minute over 59 ends up here, so a bad
            // field never throws out of this method.
            return new DateTimeOffset(new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Unspecified), TimeSpan.Zero);
        }
    }

    /// <summary>Das Gegenteil: macht aus einem Zeitpunkt DOS-Datum und -Zeit fuers Hineinschreiben.</summary>
    public static (ushort Datum, ushort Zeit) NachDosZeit(DateTimeOffset zeitpunkt)
    {
        // DateTime is the wall-clock value in the offset's own zone; it is not converted to UTC
        // first.
        var lokal = zeitpunkt.DateTime;
        // Das DOS-Jahr laeuft von 1980 bis 2107, darueber kommt es nicht hinaus.
        if (lokal.Year < 1980) lokal = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
        else if (lokal.Year > 2107) lokal = new DateTime(2107, 12, 31, 23, 59, 58, DateTimeKind.Unspecified);
        // The year offset fits its 7 bits only because of the clamp above.
        var datum = (ushort)(((lokal.Year - 1980) << 9) | (lokal.Month << 5) | lokal.Day);
        // Seconds are halved, so an odd second is written one lower. That is why the upper clamp
        // uses 58.
        var zeit = (ushort)((lokal.Hour << 11) | (lokal.Minute << 5) | (lokal.Second / 2));
        return (datum, zeit);
    }

    /// <summary>Benennt das Kompressionsverfahren eines Ordners als lesbaren Text.</summary>
    public static string BenenneKompression(ushort typeCompress)
    {
        // Only the low 4 bits name the method. For LZX, bits 8-12 carry the window exponent.
        var verfahren = (CabKompression)(typeCompress & 0x000F);
        return verfahren switch
        {
            CabKompression.Store => "Store",
            CabKompression.MsZip => "MSZIP",
            CabKompression.Quantum => "Quantum",
            CabKompression.Lzx => $"LZX:{(typeCompress >> 8) & 0x1F}",
            _ => $"Unbekannt(0x{typeCompress:X4})",
        };
    }
}
