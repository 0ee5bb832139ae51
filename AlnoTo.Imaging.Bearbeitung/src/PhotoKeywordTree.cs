namespace AlnoTo.Imaging.Bearbeitung;

/* Zweck: Ableitung des Stichwortbaums samt Bildanzahl aus den Zweigen der Katalog-
 * eintraege.
 *
 * Kernobjekte: PhotoKeywordNode, PhotoKeywordTree.
 * Kernfunktion: Build. */

/// <summary>
///   Ein Knoten des Stichwortbaums; Path ist der voll qualifizierte Zweig,
///   Count die Zahl der Aufnahmen unter diesem Zweig samt Unterzweigen.
/// </summary>
public sealed record PhotoKeywordNode(
    string Name,
    string Path,
    int Count,
    IReadOnlyList<PhotoKeywordNode> Children);

/// <summary>
///   Baut den Stichwortbaum deterministisch aus den Zweigen der Eintraege.
/// </summary>
public static class PhotoKeywordTree
{
  /// <summary>
  ///   Baut die Wurzelknoten des Baums. Jeder Zweig zaehlt je Eintrag nur
  ///   einmal, auch wenn ein Eintrag mehrere Zweige traegt.
  /// </summary>
  public static IReadOnlyList<PhotoKeywordNode> Build(
    IEnumerable<PhotoCatalogEntry> entries)
  {
    ArgumentNullException.ThrowIfNull(entries);

    /* Zweig -> Pfade der Aufnahmen, die ihn tragen; eine Menge je Zweig
       vermeidet Doppelzaehlung aus einem Eintrag. */
    var zweige =
      new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

    foreach (var eintrag in entries)
      foreach (var zweig in eintrag.HierarchicalKeywords)
      {
        // Segments are trimmed and empty ones skipped, so " A || B " is stored as "A|B".
        var teile = zweig.Split('|', StringSplitOptions.TrimEntries);
        var aktuell = string.Empty;

        foreach (var teil in teile)
        {
          if (teil.Length == 0)
            continue;

          // Every prefix gets the entry: "A|B|C" adds it to "A", "A|B" and "A|B|C", so a parent
          // counts its descendants and each picture only once.
          aktuell =
            aktuell.Length == 0 ? teil : aktuell + "|" + teil;

          // Keys ignore case, and the first spelling seen becomes the node's Name and Path.
          if (!zweige.TryGetValue(aktuell, out var bilder))
          {
            // Pictures are told apart by exact Path, so the same path listed twice counts once.
            bilder = new HashSet<string>(StringComparer.Ordinal);
            zweige[aktuell] = bilder;
          }

          bilder.Add(eintrag.Path);
        }
      }

    return Baue(string.Empty, zweige);
  }

  /* Die Kinder eines Praefixes, namentlich geordnet; die Bildanzahl ist in
     der Menge des jeweiligen Knotens gesammelt. */
  static IReadOnlyList<PhotoKeywordNode> Baue(
    string praefix,
    Dictionary<string, HashSet<string>> bilder)
  {
    /* Kinder liegen genau eine Tiefe unter dem Praefix. */
    var tiefe = praefix.Length == 0
      ? 1
      : praefix.Count(c => c == '|') + 2;

    // Each call scans all keys. For prefix "A|B" (one separator), the depth is 3 and the children
    // are keys with two separators.
    return bilder.Keys
      .Where(p => praefix.Length == 0
        ? !p.Contains('|')
        : p.StartsWith(praefix + "|", StringComparison.OrdinalIgnoreCase) &&
          p.Count(c => c == '|') + 1 == tiefe)
      .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
      .Select(p => new PhotoKeywordNode(
        p[(p.LastIndexOf('|') + 1)..],
        p,
        bilder[p].Count,
        Baue(p, bilder)))
      .ToList();
  }
}
