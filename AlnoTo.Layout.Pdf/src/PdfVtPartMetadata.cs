/*
 * Builds an ordinal-keyed dictionary from the record's non-null named values under Recipient,
 * RecordID and Edition, then merges AdditionalValues.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Recipient, record and edition values written as PDF/VT part metadata.
/// </summary>
public sealed record PdfVtPartMetadata(string? Recipient = null, string? RecordId = null,
    string? Edition = null, IReadOnlyDictionary<string, string>? AdditionalValues = null)
{
    public IReadOnlyDictionary<string, string> ToDictionary()
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Recipient is not null) result["Recipient"] = Recipient;
        if (RecordId is not null) result["RecordID"] = RecordId;
        if (Edition is not null) result["Edition"] = Edition;
        // Additional values are applied last, so a key such as "Recipient" overrides the named
        // field.
        if (AdditionalValues is not null)
            foreach (var (key, value) in AdditionalValues) result[key] = value;
        return result;
    }
}
