namespace Wellavik.PDFTools.MusicXml
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using AlnoTo.Layout;
    using Wellavik.PDFTools.DocumentFormat;
    using Wellavik.PDFTools.Layout;
    using Wellavik.PDFTools.Music;

    /// <summary>
    /// Ergebnis der MusicXML-Aufbereitung eines <c>.kdoc</c>-Arbeitsstands:
    /// das geschriebene Dokument und das <see cref="Weggelassen"/>-Protokoll
    /// &#8211; was im Arbeitsstand dargestellt, in MusicXML aber nicht
    /// exportierbar ist.
    /// </summary>
    /// <param name="MusicXml">Das geschriebene MusicXML-Dokument.</param>
    /// <param name="Weggelassen">
    /// Menschenlesbare Hinweise auf im
    /// Arbeitsstand dargestellte, in MusicXML aber nicht exportierbare
    /// Inhalte.
    /// </param>
    public sealed record KdocToMusicXmlResult(byte[] MusicXml, IReadOnlyList<string> Weggelassen);

    /// <summary>
    /// Bereitet einen <c>.kdoc</c>-Arbeitsstand fuer MusicXML auf: extrahiert die
    /// <see cref="Score"/> des Dokuments ueber
    /// <see cref="MusicKdocBuilder.ScoreOf"/> und schreibt sie ueber
    /// <see cref="MusicXmlWriter"/> als MusicXML.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Was der .kdoc-Arbeitsstand darstellt, in MusicXML aber nicht exportiert
    /// werden kann,
    /// landet in <see cref="KdocToMusicXmlResult.Weggelassen"/>: die
    /// Darstellungsangaben
    /// einer gespeicherten <see cref="MusicScoreInfo"/> (Seitenformat, Rand,
    /// <c>StaffSpacePoints</c>, Titelblock), alle Objekte der Seiten, die
    /// keine <see cref="MusicFrame"/>-Objekte sind, und die Hinweise des
    /// Writer-Berichts. Ein Dokument ohne vorhandene Partitur ergibt
    /// <see langword="null"/>.
    /// </para>
    /// </remarks>
    public static class KdocToMusicXml
    {
        /// <summary>
        /// Wandelt den Score des Dokuments in MusicXML und protokolliert alles,
        /// was nicht übertragbar ist.
        /// </summary>
        /// <param name="document">Dokument mit optionalem Score.</param>
        /// <returns>
        /// <see cref="KdocToMusicXmlResult"/> oder <see langword="null"/>,
        /// wenn das Dokument keine Partitur enthält.
        /// </returns>
        public static KdocToMusicXmlResult? Convert(LayoutDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);
            // Without a score no hints are collected and null is returned.
            Score? Score = MusicKdocBuilder.ScoreOf(document);
            if (Score is null)
            { return null; }
            List<string> Hints = [];
            MusicScoreInfo? Info = document.MusicScore;
            // Zero sizes mean unset. Any positive page size, margin or staff space, or a
            // switched-off title, adds the hint.
            if (Info is not null
                && (Info.PageWidthPoints > 0 || Info.PageHeightPoints > 0 || Info.MarginPoints > 0
                    || Info.StaffSpacePoints > 0 || !Info.DrawTitle))
            {
                Hints.Add(
                    "Die Darstellungsangaben des Arbeitsstands (Seitenformat, Rand, Notenzeilenabstand, Titelblock) kennt MusicXML in dieser Form nicht; sie bleiben im .kdoc.");
            }
            // Every non-MusicFrame object on every page is counted.
            int Unsupported = document.Pages
                .SelectMany(static seite => seite.Objects)
                .Count(static objekt => objekt is not MusicFrame);
            if (Unsupported > 0)
            {
                Hints.Add(
                    $"{Unsupported} Objekt(e) der Seiten (Text, Bilder, Formen) gehoeren nicht zur "
                    + "Partitur und werden nicht geschrieben.");
            }
            MusicXmlWriteResult Result = MusicXmlWriter.WriteWithReport(Score);
            // Writer notes follow the hints above, formatted as "Code: Message".
            Hints.AddRange(Result.Report.Notes.Select(static note => note.Code + ": " + note.Message));
            return new KdocToMusicXmlResult(Result.Bytes, Hints);
        }
    }
}
