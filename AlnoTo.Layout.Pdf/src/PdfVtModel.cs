using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Pdf;

/// <summary>Die von der Datenquelle gelieferten Felder eines Teils einer Druckdaten-Serie.</summary>
/// <remarks>
/// Alle Felder sind optional und init-only.
/// </remarks>
public sealed record PdfVtPartMetadata(
    string? Recipient = null,
    string? RecordId = null,
    string? Edition = null,
    IReadOnlyDictionary<string, string>? AdditionalValues = null)
{
    /// <summary>
    /// Die vorhandenen Werte als Woerterbuch; <c>RecordId</c> erscheint unter dem Schluessel
    /// <c>RecordID</c>, zusaetzliche Werte ueberschreiben gleichnamige Felder.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToDictionary()
    {
        // Ordinal comparison makes keys case-sensitive, so "recordid" and "RecordID" stay separate
        // entries.
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        // When every field is null the result is an empty dictionary.
        if (Recipient is not null)
        {
            result["Recipient"] = Recipient;
        }

        if (RecordId is not null)
        {
            result["RecordID"] = RecordId;
        }

        if (Edition is not null)
        {
            result["Edition"] = Edition;
        }

        // Additional values are applied last. An entry under "RecordID" replaces RecordId, while
        // one under "RecordId" is added next to it.
        if (AdditionalValues is not null)
        {
            foreach ((string key, string value) in AdditionalValues)
            {
                result[key] = value;
            }
        }

        return result;
    }
}

/// <summary>Ein Treffer aus der lokalen PDF/X-Vorpruefung. Kein Preflight-Ersatz.</summary>
/// <remarks>
/// <c>ResourceName</c> bezeichnet das betroffene Objekt so, dass ein Aufrufer den Treffer zuordnen kann.
/// </remarks>
public readonly record struct PdfXViolation(string Code, string Message, string? ResourceName = null);

/// <summary>Ein Hinweis aus der lokalen PDF/X-Vorpruefung.</summary>
/// <remarks>
/// Nicht dasselbe wie <see cref="PdfXViolation"/>: ein Hinweis meldet etwas, das kein Verstoss ist.
/// </remarks>
public readonly record struct PdfXHint(string Code, string Message, string? ResourceName = null);
