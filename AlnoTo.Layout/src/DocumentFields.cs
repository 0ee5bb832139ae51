using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>A document field — a page number, a page count, today's date, or one uniform
/// custom-value field: a name, its kind, where its value comes from, and its cached value.
/// The placeholder convention is ≪NAME≫ (see <see cref="DocumentFields.Placeholder"/>).</summary>
public sealed record DocumentField(
    string Name,
    DocumentFieldKind Kind,
    string Instruction,
    string CachedValue);

/// <summary>Pure functions over document text fields: the placeholder convention and the
/// Name → value dictionary built from a set of fields.</summary>
public static class DocumentFields
{
    /// <summary>The in-document placeholder for a field name (the trimmed name between
    /// the placeholder marks).</summary>
    public static string Placeholder(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The name is trimmed the same way as the keys in ToVariableValues, so a placeholder built
        // from " Total " finds the value stored for "Total".
        return "\u226a" + name.Trim() + "\u226b";
    }

    /// <summary>Name → cached value for every named field. Names are trimmed and compared
    /// case-insensitively, so a later field with the same name wins; a missing cached value
    /// becomes the empty string.</summary>
    public static IReadOnlyDictionary<string, string> ToVariableValues(IEnumerable<DocumentField> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        // Names match ordinally and case-insensitively, independent of the current culture.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DocumentField field in fields)
        {
            // A null element, or one with a null or empty name, is skipped rather than thrown on.
            string? name = field?.Name;
            if (name != null && name.Length > 0)
            {
                result[name.Trim()] = field!.CachedValue ?? string.Empty;
            }
        }

        return result;
    }
}
