using System.Collections.Generic;

using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Erstellt das PDF einer Layout-Vorlage (<see cref="FlowDocument"/>): bedingte Blöcke werden
/// entfernt/behalten (<see cref="Layout.Vorlagen.ConditionalText"/>) oder die Textvariablen per
/// Suchen-und-Ersetzen gesetzt (<see cref="Layout.Vorlagen.TextVariables"/>). Das PDF selbst
/// entsteht über <see cref="FlowDocumentPdf"/>.
/// </summary>
public static class TextvorlagenPdf
{
    /// <summary>Erzeugt das PDF aus der Layout-Vorlage mit gewählten Textbedingungen.</summary>
    /// <param name="template">Layout-Vorlage mit <c>{{if:Name}}</c>/<c>{{end}}</c>-Markierungen.</param>
    /// <param name="conditions">Textbedingungen; je Name der autoritative Sichtbarkeits-Wert.</param>
    public static byte[] Build(FlowDocument template, IEnumerable<TextCondition> conditions)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(conditions);

        // Lookup ignores case, so conditions whose names differ only in case share one entry and
        // the last one in the sequence wins. Null conditions and conditions without a name are
        // skipped.
        Dictionary<string, bool> visible = new(StringComparer.OrdinalIgnoreCase);
        foreach (TextCondition condition in conditions)
        {
            if (condition?.Name is { } name)
            {
                visible[name] = condition.Visible;
            }
        }

        // The template passes through the condition filter before the PDF is built. The lambda
        // captures the finished visibility table.
        return FlowDocumentPdf.Build(template, content => ConditionalText.Apply(content, visible));
    }

    /// <summary>Erzeugt das PDF aus der Layout-Vorlage mit gewählten Variablenwerten.</summary>
    /// <param name="template">Layout-Vorlage mit Textvariablen.</param>
    /// <param name="variables">Variablenwerte; je Name der autoritative Ersatzwert.</param>
    public static byte[] Build(FlowDocument template, IReadOnlyDictionary<string, string> variables)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(variables);

        Dictionary<string, string> substitutions = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> pair in variables)
        {
            if (pair.Key is { } name)
            {
                // Keys are trimmed, so " Name" and "name" collide and the later pair wins. A null
                // value becomes an empty string, so that variable is replaced with nothing.
                substitutions[name.Trim()] = pair.Value ?? string.Empty;
            }
        }

        return FlowDocumentPdf.Build(template, content => TextVariables.Substitute(content, substitutions));
    }
}
