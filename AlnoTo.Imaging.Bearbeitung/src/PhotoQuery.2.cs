namespace AlnoTo.Imaging.Bearbeitung;

/* Zweck: Formulierung einer Abfrage ueber den Katalog; sie wird gegen jeden Eintrag
 * ausgewertet und trennt die Bestaende in treffend und nicht treffend.
 *
 * Kernobjekte: PhotoQuery.
 * Kernfunktionen: Matches (ein Eintrag), Apply (Anwendung auf eine Folge). */

/* PhotoQuery beschreibt die Bedingungen, denen ein Eintrag genuegen muss. Eine
 * gesetzte Bedingung muss zutreffen; nicht gesetzte Bedingungen wirken nicht mit.
 *
 * Die Bedingungen: eine Wertung von bis zu, eine eigene Markierung, ein Schlagwort,
 * ein Zweig der Hierarchie, eine Textsuche, ein Zeitabschnitt und ein Kamera-Modell.
 *
 * Bedingungen sind Verbund; Schluesselwoerter innerhalb ihrer Liste muessen
 * alle vorhanden sein. Eine zurueckgewiesene Aufnahme gilt als wertung == -1 und
 * wird mit Rejected == true getrennt. */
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
  /// <summary>
  ///   Wendet die Abfrage an und liefert die treffenden Eintraege in ihrer
  ///   urspruenglichen Reihenfolge.
  /// </summary>
  public static IReadOnlyList<PhotoCatalogEntry> Apply(
    IEnumerable<PhotoCatalogEntry> entries,
    PhotoQuery query)
  {
    ArgumentNullException.ThrowIfNull(entries);
    ArgumentNullException.ThrowIfNull(query);

    // ToList runs the filter once, so enumerating the result again does not re-evaluate the query.
    return entries.Where(query.Matches).ToList();
  }

  /// <summary>
  ///   Prueft eine einzelne Aufnahme gegen die Abfrage; alle gesetzten
  ///   Bedingungen muessen zutreffen.
  /// </summary>
  public bool Matches(PhotoCatalogEntry entry)
  {
    ArgumentNullException.ThrowIfNull(entry);

    // An entry without a rating counts as 0, so MinRating 1 excludes unrated pictures while
    // MinRating 0 keeps them.
    var wertung = entry.Rating ?? 0;

    /* Die Zurueckweisung gilt als Wertung -1; das Feld Rejected trennt die
       Aufnahmen mit dieser Markierung von allen anderen. */
    if (Rejected is { } abgewiesen && wertung == -1 != abgewiesen)
      return false;

    // Rejected pictures carry -1, so any MinRating of 0 or more drops them even when Rejected is
    // unset.
    if (MinRating is { } minimum && wertung < minimum)
      return false;
    if (MaxRating is { } maximum && wertung > maximum)
      return false;

    // An empty Label still applies, and an entry whose label is null never matches it.
    if (Label is { } marke &&
        !string.Equals(entry.Label, marke, StringComparison.OrdinalIgnoreCase))
      return false;

    // An empty keyword list sets no condition; each query keyword must equal a whole entry
    // keyword, ignoring case.
    if (Keywords is { Count: > 0 } schlagworte &&
        !schlagworte.All(wort =>
            entry.Keywords.Contains(wort, StringComparer.OrdinalIgnoreCase)))
      return false;

    // A match needs whole segments: "Places|Europe" matches "places|europe|Paris" but not
    // "Places|Europeans". An empty branch sets no condition.
    if (HierarchicalKeyword is { Length: > 0 } zweig &&
        !TrifftZweig(entry, zweig))
      return false;

    // This is a substring match on the model only, and entries without a model never pass a camera
    // filter.
    if (Camera is { Length: > 0 } kamera &&
        (entry.CameraModel is null ||
         !entry.CameraModel.Contains(kamera, StringComparison.OrdinalIgnoreCase)))
      return false;

    // Both bounds are inclusive, and an entry without a capture time fails whenever either bound
    // is set.
    if (From is { } von &&
        (entry.CaptureTime is null || entry.CaptureTime < von))
      return false;
    if (To is { } bis &&
        (entry.CaptureTime is null || entry.CaptureTime > bis))
      return false;

    // Checked last, so any earlier rejection skips the scan over every text field.
    if (Text is { Length: > 0 } suchtext && !TrifftText(entry, suchtext))
      return false;

    return true;
  }

  /* Ein Zweig trifft zu, wenn er selbst oder einer seiner Unterzweige
     vorhanden ist. */
  static bool TrifftZweig(PhotoCatalogEntry entry, string pfad)
    => entry.HierarchicalKeywords.Any(vorhanden =>
         vorhanden.Equals(pfad, StringComparison.OrdinalIgnoreCase) ||
         vorhanden.StartsWith(pfad + "|", StringComparison.OrdinalIgnoreCase));

  /// <summary>
  /// Null fields never match; each flat keyword and each full branch path is searched as a
  /// substring, ignoring case.
  /// </summary>
  static bool TrifftText(PhotoCatalogEntry entry, string text)
  {
    bool Enthaelt(string? wert)
      => wert is not null &&
         wert.Contains(text, StringComparison.OrdinalIgnoreCase);

    return Enthaelt(entry.FileName) ||
           Enthaelt(entry.Title) ||
           Enthaelt(entry.Creator) ||
           Enthaelt(entry.CameraMake) ||
           Enthaelt(entry.CameraModel) ||
           entry.Keywords.Any(Enthaelt) ||
           entry.HierarchicalKeywords.Any(Enthaelt);
  }
}
