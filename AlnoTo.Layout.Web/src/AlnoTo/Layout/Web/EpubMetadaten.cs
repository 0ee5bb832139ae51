using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Web;

/// <summary>Metadaten eines EPUB-Werks.</summary>
/// <param name="Titel">Werktitel.</param>
/// <param name="Sprache">Haupt-Sprachschlüssel (zum Beispiel <c>de</c>).</param>
/// <param name="Kennung">Kennung des Werks.</param>
/// <param name="Geaendert">Änderungsstand des Werks.</param>
public sealed record EpubMetadaten(String Titel, String Sprache, String Kennung, DateTimeOffset Geaendert)
{
  /// <summary>Verfasserangabe oder <c>null</c>.</summary>
  public String? Autor { get; init; }

  /// <summary>Zusätzliche EPUB-<c>meta</c>-Eigenschaften (zum Beispiel <c>rendition:layout</c>).</summary>
  public IReadOnlyList<KeyValuePair<String, String>> Eigenschaften { get; init; } = Array.Empty<KeyValuePair<String, String>>();
}
