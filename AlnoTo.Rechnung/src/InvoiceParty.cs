/*
 * Holds a supplier or customer address and produces two forms of it: printable address lines,
 * which drop empty parts and show the country only when it differs from one fixed table value, and
 * a structured QR payment address, which throws unless postal code, town and country are present.
 * Both read the same init-only properties, so no call order is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Resources;
namespace AlnoTo.Rechnung;

/// <summary>
/// Supplier or customer block: name, optional address lines and country code.
/// </summary>
public sealed record InvoiceParty
{
    public required string Name { get; init; }
    public string? Street { get; init; }
    public string? HouseNumber { get; init; }
    public string? PostalCode { get; init; }
    public string? Town { get; init; }
    public string? Country { get; init; }

    /// <summary>Swiss UID / VAT registration (for example <c>CHE-123.456.789 MWST</c>).</summary>
    public string? VatNumber { get; init; }

    /// <summary>E-mail, phone and other contact lines.</summary>
    public IReadOnlyList<string> ContactLines { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Formatted address lines: name, street with house number, postal code
    /// with town, and the country when it differs from the home country.
    /// </summary>
    public IReadOnlyList<string> AddressLines()
    {
        // Name is always the first line, even when it is empty; every other line is added only
        // when it has text.
        var lines = new List<string> { Name };
        // Null or whitespace parts are skipped, so a Street of "Hauptstrasse" with no HouseNumber
        // gives "Hauptstrasse" with no trailing space, and when both are missing the join is empty
        // and no line is added.
        var streetLine = string.Join(' ', new[] { Street, HouseNumber }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (streetLine.Length > 0)
        {
            lines.Add(streetLine);
        }
        var townLine = string.Join(' ', new[] { PostalCode, Town }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (townLine.Length > 0)
        {
            lines.Add(townLine);
        }
        // A Country that matches the table value in any letter case adds no line; any other
        // country is printed in upper case.
        if (!string.IsNullOrWhiteSpace(Country)
            && !Country.Equals(StringTable.GetString172(), StringComparison.OrdinalIgnoreCase))
        {
            lines.Add(Country!.ToUpperInvariant());
        }
        return lines;
    }

    /// <summary>
    /// The party as a Swiss-standard (structured) QR address for invoice
    /// payment.
    /// </summary>
    public global::AlnoTo.Barcode.SwissQrAddress ToQrAddress()
    {
        // A whitespace-only value fails this check just as null does.
        if (string.IsNullOrWhiteSpace(PostalCode) || string.IsNullOrWhiteSpace(Town) || string.IsNullOrWhiteSpace(Country))
        {
            // The message contains the name and all three values, with a table placeholder in
            // place of each null, so the missing field can be seen.
            throw new InvalidOperationException(
                $"{StringTable.GetString173()}{Name}{StringTable.GetString174()}{StringTable.GetString175()}{StringTable.GetString176()}{(PostalCode ?? StringTable.GetString177())}{StringTable.GetString178()}{(Town ?? StringTable.GetString177())}{StringTable.GetString179()}{(Country ?? StringTable.GetString177())}{StringTable.GetString180()}");
        }
        // Street and house number are optional here and are passed as empty strings when null.
        return global::AlnoTo.Barcode.SwissQrAddress.Structured(Name, Street ?? string.Empty, HouseNumber ?? string.Empty, PostalCode, Town, Country);
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.GetString181());
        stringBuilder.Append(StringTable.GetString39());
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack if printing
        // recurses too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.GetString182());
        // Appending a null object adds nothing, so a missing field shows as an empty value after
        // its label.
        builder.Append((object?)Name);
        builder.Append(StringTable.GetString183());
        builder.Append((object?)Street);
        builder.Append(StringTable.GetString184());
        builder.Append((object?)HouseNumber);
        builder.Append(StringTable.GetString185());
        builder.Append((object?)PostalCode);
        builder.Append(StringTable.GetString186());
        builder.Append((object?)Town);
        builder.Append(StringTable.GetString187());
        builder.Append((object?)Country);
        builder.Append(StringTable.GetString153());
        builder.Append((object?)VatNumber);
        builder.Append(StringTable.GetString188());
        // This appends the list object, so the text shows that list's own ToString, which for
        // arrays or List<T> is the type name rather than the contact lines.
        builder.Append((object?)ContactLines);
        return true;
    }
}
