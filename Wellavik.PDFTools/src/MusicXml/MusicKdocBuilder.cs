namespace Wellavik.PDFTools.MusicXml
{
    using AlnoTo.Layout;
    using Wellavik.PDFTools.Layout;
    using Wellavik.PDFTools.Music;

    /// <summary>Die Partitur eines <c>.kdoc</c>-Arbeitsstands.</summary>
    internal static class MusicKdocBuilder
    {
        /// <summary>Die gespeicherte Partitur des Dokuments; null, wenn es keine traegt.</summary>
        public static Score? ScoreOf(LayoutDocument document) => document.MusicScore?.Score;
    }
}
