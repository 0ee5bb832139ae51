using System;

namespace AlnoTo.Layout
{
    /// <summary>Maße eines layoutierten Elements.</summary>
    public readonly record struct Size(double Width, double Height);

    /// <summary>
    /// Ergebnis von <see cref="LayoutObject.Layout"/>: die platzierte und die
    /// benötigte Größe sowie der nicht untergebrachte Rest (<c>null</c> = alles
    /// untergebracht).
    /// </summary>
    public sealed record LayoutResult(Size PlacedSize, Size NeededSize, LayoutObject Remainder);

    /// <summary>
    /// Überlauf-Eintrag: ein Objekt, das auf seiner Seite nicht mehr vollständig
    /// Platz fand.
    /// </summary>
    public sealed record OverflowEntry(
        LayoutObject Object, int PageIndex, Size NeededSize,
        double OverflowHeight, bool Fits);

    /// <summary>
    /// Aggregierter Layout-Lauf-Bericht über alle Überlauf-Einträge.
    /// </summary>
    public sealed class LayoutReport
    {
        /// <summary>Erzeugt einen Bericht über die angegebenen Überlauf-Einträge.</summary>
        public LayoutReport(System.Collections.Generic.IReadOnlyList<OverflowEntry> overflows)
        {
            ArgumentNullException.ThrowIfNull(overflows);
            // The list is stored as given, so later changes to it show up in this report.
            Overflows = overflows;
        }

        public System.Collections.Generic.IReadOnlyList<OverflowEntry> Overflows { get; }
        /// <summary>
        /// Counts every entry, including those whose Fits is true.
        /// </summary>
        public bool HasOverflow => Overflows.Count > 0;
    }
}
