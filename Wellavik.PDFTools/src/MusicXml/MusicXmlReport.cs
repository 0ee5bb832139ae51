using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.MusicXml;

/// <summary>Eine Notiz beim Lesen oder Schreiben von MusicXML: Kennung und Meldung.</summary>
public sealed record MusicXmlNote(string Code, string Message);

/// <summary>Die Notizen in der Reihenfolge ihrer Entstehung.</summary>
public sealed record MusicXmlReport(IReadOnlyList<MusicXmlNote> Notes)
{
    /// <summary>Gibt es eine Notiz mit der Kennung <paramref name="code"/>.</summary>
    public bool Has(string code) => Notes.Any(n => n.Code == code);
}

/// <summary>Das Ergebnis von <see cref="MusicXmlReader.Read"/>: die Partitur samt Bericht.</summary>
public sealed record MusicXmlReadResult(Score Score, MusicXmlReport Report);

/// <summary>Das Ergebnis von <see cref="MusicXmlWriter.WriteWithReport"/>: das MusicXML samt Bericht.</summary>
public sealed record MusicXmlWriteResult(byte[] Bytes, MusicXmlReport Report);
