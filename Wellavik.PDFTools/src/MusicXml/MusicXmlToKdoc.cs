namespace Wellavik.PDFTools.MusicXml
{
    using System;
    using AlnoTo.Layout.Kdoc;
    using Wellavik.PDFTools.DocumentImport;

    /// <summary>Das .kdoc einer MusicXML-Datei samt Bericht des Lesens.</summary>
    public sealed record MusicXmlKdocResult(KdocDocument Kdoc, MusicXmlReport Report);

    /// <summary>Liest MusicXML (auch komprimiert als .mxl) und setzt die Partitur in ein .kdoc.</summary>
    public static class MusicXmlToKdoc
    {
        public static MusicXmlKdocResult Convert(byte[] bytes)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            MusicXmlReadResult result = MusicXmlReader.Read(bytes);
            return new(new KdocDocument(ScoreExport.ToDocument(result.Score)), result.Report);
        }
    }
}
