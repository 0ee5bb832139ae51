using System;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
/// Die Markenbytes der Kopfeintraege und die Kennungen der Packverfahren nach <c>7zFormat.txt</c>.
/// </summary>
internal static class SevenZipKennungen
{
    /// <summary>Die Signatur am Dateianfang.</summary>
    public static ReadOnlySpan<byte> Signatur => new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };

    /// <summary>Die 32 Bytes der Signaturkopflaenge.</summary>
    public const int SignaturKopfLaenge = 32;

    /// <summary>Das Markenbyte des Endes.</summary>
    public const int Ende = 0x00;

    /// <summary>Das Markenbyte des Kopfes.</summary>
    public const int Kopf = 0x01;

    /// <summary>Das Markenbyte der Archiveigenschaften.</summary>
    public const int ArchivEigenschaften = 0x02;

    /// <summary>Das Markenbyte der zusaetzlichen Stroeme.</summary>
    public const int ZusatzStroeme = 0x03;

    /// <summary>Das Markenbyte der Archivstroeme.</summary>
    public const int HauptStroeme = 0x04;

    /// <summary>Das Markenbyte der Dateiinfo.</summary>
    public const int Dateien = 0x05;

    /// <summary>Das Markenbyte der Packinfo.</summary>
    public const int PackInfo = 0x06;

    /// <summary>Das Markenbyte der Entpackinfo.</summary>
    public const int EntpackInfo = 0x07;

    /// <summary>Das Markenbyte der Teilstrominfo.</summary>
    public const int TeilstromInfo = 0x08;

    /// <summary>Das Markenbyte der Groesse.</summary>
    public const int Groesse = 0x09;

    /// <summary>Das Markenbyte der Pruefsumme.</summary>
    public const int Pruefsumme = 0x0a;

    /// <summary>Das Markenbyte des Ordners.</summary>
    public const int Ordner = 0x0b;

    /// <summary>Das Markenbyte der Ordnerausgangsgroessen.</summary>
    public const int OrdnerAusgangsGroessen = 0x0c;

    /// <summary>Das Markenbyte der Teilstromanzahl.</summary>
    public const int TeilstromAnzahl = 0x0d;

    /// <summary>Das Markenbyte des leeren Stroms.</summary>
    public const int LeererStrom = 0x0e;

    /// <summary>Das Markenbyte der leeren Datei.</summary>
    public const int LeereDatei = 0x0f;

    /// <summary>Das Markenbyte der Loeschmarke.</summary>
    public const int Loeschmarke = 0x10;

    /// <summary>Das Markenbyte der Namensliste.</summary>
    public const int Name = 0x11;

    /// <summary>Das Markenbyte der Erzeugungszeiten.</summary>
    public const int ErzeugtAm = 0x12;

    /// <summary>Das Markenbyte der Zugriffszeiten.</summary>
    public const int ZugegriffenAm = 0x13;

    /// <summary>Das Markenbyte der Aenderungszeiten.</summary>
    public const int GeaendertAm = 0x14;

    /// <summary>Das Markenbyte der Attribute.</summary>
    public const int Attribute = 0x15;

    /// <summary>Das Markenbyte des Kommentars.</summary>
    public const int Kommentar = 0x16;

    /// <summary>Das Markenbyte des kodierten Kopfes.</summary>
    public const int KodierterKopf = 0x17;

    /// <summary>Das Markenbyte der Startstelle.</summary>
    public const int StartStelle = 0x18;

    /// <summary>Das Markenbyte des Fuellers.</summary>
    public const int Fueller = 0x19;

    /// <summary>Die Kennung LZMA: 3, 1, 1.</summary>
    public static ReadOnlySpan<byte> VerfahrenLzma => new byte[] { 0x03, 0x01, 0x01 };

    /// <summary>Die Kennung Speichern: 0.</summary>
    public static ReadOnlySpan<byte> VerfahrenSpeichern => new byte[] { 0x00 };

    /// <summary>Die Kennung LZMA2: 33.</summary>
    public static ReadOnlySpan<byte> VerfahrenLzma2 => new byte[] { 0x21 };

    /// <summary>Die Kennung BCJ Intel-x86 einfach: 4.</summary>
    public static ReadOnlySpan<byte> VerfahrenBcjX86Kurz => new byte[] { 0x04 };

    /// <summary>Die Kennung BCJ Intel-x86 umstaendlich: 3, 3, 1, 3.</summary>
    public static ReadOnlySpan<byte> VerfahrenBcjX86 => new byte[] { 0x03, 0x03, 0x01, 0x03 };

    /// <summary>Die Kennung Delta: 3.</summary>
    public static ReadOnlySpan<byte> VerfahrenDelta => new byte[] { 0x03 };

    /// <summary>Die Kennung AES-256-SHA-256-7z: 6, F1, 7, 1.</summary>
    public static ReadOnlySpan<byte> VerfahrenAes256 => new byte[] { 0x06, 0xF1, 0x07, 0x01 };

    /// <summary>Der lesbare Name einer Verfahrenskennung fuer Fehlermeldungen.</summary>
    public static string VerfahrensName(ReadOnlySpan<byte> kennung)
    {
        // SequenceEqual also compares lengths, so the one-byte Delta id 03 is never taken for
        // LZMA's 03 01 01.
        if (kennung.SequenceEqual(VerfahrenSpeichern)) return "Speichern";
        if (kennung.SequenceEqual(VerfahrenLzma)) return "LZMA";
        if (kennung.SequenceEqual(VerfahrenLzma2)) return "LZMA2";
        // Both the short and the long BCJ x86 id map to the same name.
        if (kennung.SequenceEqual(VerfahrenBcjX86) || kennung.SequenceEqual(VerfahrenBcjX86Kurz)) return "BCJ x86";
        if (kennung.SequenceEqual(VerfahrenDelta)) return "Delta";
        if (kennung.SequenceEqual(VerfahrenAes256)) return "AES-256";
        // Convert.ToHexString gives upper-case hex without separators, so the keys below have to
        // be written the same way.
        string hex = Convert.ToHexString(kennung);
        // Unknown ids fall through to their hex text, so the message still shows which method was
        // found.
        return hex switch
        {
            "0303011B" => "BCJ2",
            "040202" => "BZIP2",
            "040108" => "Deflate",
            "030401" => "PPMd",
            "05" => "BCJ PowerPC",
            "06" => "BCJ IA-64",
            "07" => "BCJ ARM",
            "08" => "BCJ ARM-Thumb",
            "09" => "BCJ SPARC",
            "0A" => "BCJ ARM64",
            _ => hex,
        };
    }
}
