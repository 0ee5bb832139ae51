using System.Text.Json;

namespace AlnoTo.Imaging.Bearbeitung;

/* Zweck: gespeicherte Sortimente; die Wahl der Ordner wird benannt, abgelegt und
 * zu einem spaeteren Zeitpunkt wieder hergestellt.
 *
 * Kernobjekte: PhotoCollection, PhotoCollectionDto.
 * Kernfunktionen: Add, Remove, Serialize, Parse. */

/* PhotoCollection ist eine Menge von Ordnern unter einem Namen. Die Menge
 * veraendert sich nicht; Add und Remove geben eine neue Sammlung zurueck.
 *
 * Namensvergleiche sind ordinal unabhaengig von der Kultur (CA1310). */
public sealed record PhotoCollection(
    string Name,
    IReadOnlyList<string> Paths)
{
  /// <summary>
  ///   Liefert eine neue Sammlung; ein bereits enthaltener Ordner bleibt
  ///   unveraendert.
  /// </summary>
  public PhotoCollection Add(string path)
  {
    ArgumentNullException.ThrowIfNull(path);

    // A path already present in any casing returns this same instance, and the first spelling is
    // kept.
    if (Paths.Contains(path, StringComparer.OrdinalIgnoreCase))
      return this;

    // The with expression keeps Name and builds a fresh list, leaving this collection's list
    // unchanged.
    var neu = this with { Paths = [.. Paths, path] };

    return neu;
  }

  /// <summary>
  ///   Liefert eine neue Sammlung ohne den genannten Ordner.
  /// </summary>
  public PhotoCollection Remove(string path)
  {
    ArgumentNullException.ThrowIfNull(path);

    // This removes every case-insensitive match and returns a new instance even when nothing was
    // found.
    var neu = this with
    {
      Paths = [.. Paths.Where(p =>
        !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))]
    };

    return neu;
  }

  /// <summary>
  ///   Schreibt die Sammlungen als JSON.
  /// </summary>
  public static string Serialize(IEnumerable<PhotoCollection> collections)
  {
    ArgumentNullException.ThrowIfNull(collections);

    // Paths are copied into a List because the DTO field is a List.
    var worte = collections
      .Select(c => new PhotoCollectionDto(c.Name, [.. c.Paths]))
      .ToList();

    return JsonSerializer.Serialize(
      worte,
      PhotoCollectionJson.Default.ListPhotoCollectionDto);
  }

  /// <summary>
  ///   Laedt Sammlungen aus JSON.
  /// </summary>
  public static IReadOnlyList<PhotoCollection> Parse(string json)
  {
    ArgumentNullException.ThrowIfNull(json);

    try
    {
      var worte = JsonSerializer.Deserialize(
        json,
        PhotoCollectionJson.Default.ListPhotoCollectionDto);

      // A JSON null literal gives an empty result; a missing name becomes empty and missing paths
      // become an empty list.
      return worte is null
        ? []
        : worte
            .Select(w => new PhotoCollection(
              w.Name ?? string.Empty,
              w.Paths ?? []))
            .ToList();
    }
    catch (JsonException fehler)
    {
      // Only JsonException is wrapped; callers get InvalidDataException with the parse error
      // inside it, and other exceptions pass through.
      throw new InvalidDataException(
        "Die Sammlungsdatei ist kein gueltiges JSON.",
        fehler);
    }
  }
}

/* Die Abbildung fuer die Ablage; ueber den Quellgenerator, damit trimmen und
   AOT sie zuverlaessig uebernehmen. */
internal sealed record PhotoCollectionDto(string? Name, List<string>? Paths);
