namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Textvorlagen: ein im Fluss-Dokument verfasster Satz wird mit Platzhaltern und
/// Sichtbarkeitsbedingungen zu einem PDF gesetzt.
/// </summary>
public static class TextvorlagenPdf
{
  /// <summary>Setzt die Vorlage unter den Sichtbarkeitsbedingungen zu einer PDF-Datei zusammen.</summary>
  public static byte[] Build(
      FlowDocument template,
      System.Collections.Generic.IEnumerable<TextCondition> conditions)
  {
    ArgumentNullException.ThrowIfNull(template);
    ArgumentNullException.ThrowIfNull(conditions);
    // Names match case-insensitively; a later condition with the same name overrides an earlier
    // one.
    var visibility = new System.Collections.Generic.Dictionary<string, bool>(
        System.StringComparer.OrdinalIgnoreCase);
    foreach (TextCondition condition in conditions)
    {
      // Null conditions and conditions without a name are skipped.
      if (condition?.Name is { } name)
      {
        visibility[name] = condition.Visible;
      }
    }

    // A single record, so the template is rendered once with no page break.
    return FlowDocumentPdf.RenderMerged(template, [(text) =>
        ConditionalText.Apply(text, visibility)]);
  }

    /// <summary>Setzt die Vorlage mit den Platzhalterwerten zu einer PDF-Datei zusammen.</summary>
    public static byte[] Build(
      FlowDocument template,
      System.Collections.Generic.IReadOnlyDictionary<string, string> variables)
  {
    ArgumentNullException.ThrowIfNull(template);
    ArgumentNullException.ThrowIfNull(variables);
    var lookup = new System.Collections.Generic.Dictionary<string, string>(
        System.StringComparer.OrdinalIgnoreCase);
    foreach ((string? key, string? value) in variables)
    {
      if (key is not null)
      {
        // Keys are trimmed and matched case-insensitively; colliding keys keep the last value, and
        // a null value becomes an empty string.
        lookup[key.Trim()] = value ?? string.Empty;
      }
    }

    return FlowDocumentPdf.RenderMerged(template, [(text) =>
        TextVariables.Substitute(text, lookup)]);
  }
}
