using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging.Bearbeitung
{
    /// <summary>
    /// Boolesche Kriterien zum Abfragen eines <see cref="PhotoCatalog"/>. Alle Kriterien werden mit
    /// UND verknuepft; eine nicht gesetzte Kriteriums-Eigenschaft matcht jeden Eintrag.
    /// </summary>
    /// <param name="MinRating">Mindestbewertung (0–5) oder <see langword="null"/>.</param>
    /// <param name="MaxRating">Höchstbewertung (0–5) oder <see langword="null"/>.</param>
    /// <param name="Rejected">Aussortiert-Flag oder <see langword="null"/>.</param>
    /// <param name="Label">Farblabel oder <see langword="null"/>.</param>
    /// <param name="Keywords">
    /// Stichworte; jedes muss flach am Bild vorkommen (Groß-/Kleinschreibung wird ignoriert).
    /// <see langword="null"/> oder eine leere Liste überspringt dieses Kriterium.
    /// </param>
    /// <param name="HierarchicalKeyword">
    /// Pfadpräfix eines Baumknotens oder <see langword="null"/>. Ein Bild stimmt überein, wenn seine
    /// Schlagworte den Knoten <b>oder einen seiner Nachkommen</b> enthalten (Groß-/Kleinschreibung
    /// wird ignoriert).
    /// </param>
    /// <param name="Text">
    /// Freitext-Teilstring, der irgendwo in den durchsuchbaren Feldern eines Bildes vorkommen muss —
    /// Dateiname, Titel, Urheber, Kameramarke/-modell und jedes Schlagwort (flach <i>und</i>
    /// hierarchisch); Groß-/Kleinschreibung wird ignoriert. <see langword="null"/> überspringt dieses
    /// Kriterium.
    /// </param>
    /// <param name="Camera">
    /// Kameramodell-Teilstring (ohne Groß-/Kleinschreibung) oder <see langword="null"/>.
    /// </param>
    /// <param name="From">Frühestgewuenschter Aufnahmezeitpunkt (eingeschlossen) oder <see langword="null"/>.</param>
    /// <param name="To">Spätestgewünschter Aufnahmezeitpunkt (eingeschlossen) oder <see langword="null"/>.</param>
    public sealed record PhotoQuery(
        int? MinRating = null,
        int? MaxRating = null,
        bool? Rejected = null,
        string? Label = null,
        IReadOnlyList<string>? Keywords = null,
        string? HierarchicalKeyword = null,
        string? Text = null,
        DateTime? From = null,
        DateTime? To = null,
        string? Camera = null)
    {
        /// <summary>Gibt die <paramref name="entries"/> zurueck, die <paramref name="query"/> erfuellen.</summary>
        public static IReadOnlyList<PhotoCatalogEntry> Apply(
            IEnumerable<PhotoCatalogEntry> entries, PhotoQuery query)
        {
            ArgumentNullException.ThrowIfNull(entries);
            ArgumentNullException.ThrowIfNull(query);
            return entries.Where(query.Matches).ToList();
        }

        /// <summary>Prueft einen einzelnen <see cref="PhotoCatalogEntry"/> gegen dieses Kriterium.</summary>
        public bool Matches(PhotoCatalogEntry entry)
        {
            ArgumentNullException.ThrowIfNull(entry);

            // A missing rating counts as 0, and -1 marks a rejected entry. Rejected true therefore
            // keeps only rating -1, and false keeps everything else.
            int rating = entry.Rating ?? 0;
            if (Rejected.HasValue && (rating == -1) != Rejected.Value)
            {
                return false;
            }
            // Rejected entries carry -1, so MinRating 0 already excludes them. An unrated entry
            // passes MinRating 0 but fails MinRating 1.
            if (MinRating.HasValue && rating < MinRating.Value)
            {
                return false;
            }
            if (MaxRating.HasValue && rating > MaxRating.Value)
            {
                return false;
            }
            // Only null skips this criterion. An empty Label still filters and matches only
            // entries whose label is the empty string.
            if (Label is not null && !string.Equals(entry.Label, Label, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Every requested keyword must be present among the flat keywords; a hierarchical
            // keyword alone never satisfies this.
            if (Keywords is { Count: > 0 } && !Keywords.All(k =>
                entry.Keywords.Contains(k, StringComparer.OrdinalIgnoreCase)))
            {
                return false;
            }
            // Unlike Label, an empty string skips this and the Camera criterion, just as null
            // does.
            if (!string.IsNullOrEmpty(HierarchicalKeyword) && !MatchesHierarchical(entry, HierarchicalKeyword))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(Camera)
                && (entry.CameraModel is null || !entry.CameraModel.Contains(Camera, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            // With From or To set, entries without a capture time are always excluded. Both bounds
            // are inclusive.
            if (From is { } from && (entry.CaptureTime is null || entry.CaptureTime < from))
            {
                return false;
            }
            if (To is { } to && (entry.CaptureTime is null || entry.CaptureTime > to))
            {
                return false;
            }
            return string.IsNullOrEmpty(Text) || MatchesText(entry, Text);
        }

        /// <summary>
        /// The appended "|" keeps the match on segment boundaries, so prefix "Motiv|Nat" does not
        /// match "Motiv|Natur".
        /// </summary>
        private static bool MatchesHierarchical(PhotoCatalogEntry entry, string prefix)
        {
            // Ein Schlagwort stimmt ueberein, wenn es der Knoten selbst oder ein Nachkomme ist
            // ("Motiv|Natur" gilt auch fuer ein Bild, das nur "Motiv|Natur|Wald" hat).
            return entry.HierarchicalKeywords.Any(hk =>
                hk.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                || hk.StartsWith(prefix + "|", StringComparison.OrdinalIgnoreCase));
        }

        private static bool MatchesText(PhotoCatalogEntry entry, string text)
        {
            // Null fields never match, so an entry without a title or camera data can only match
            // through its other fields.
            bool Contains(string? field) => field is not null
                && field.Contains(text, StringComparison.OrdinalIgnoreCase);
            return Contains(entry.FileName) || Contains(entry.Title) || Contains(entry.Creator)
                || Contains(entry.CameraMake) || Contains(entry.CameraModel)
                || entry.Keywords.Any(Contains) || entry.HierarchicalKeywords.Any(Contains);
        }
    }
}
