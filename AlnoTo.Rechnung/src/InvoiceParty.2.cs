namespace AlnoTo.Rechnung;

using System.Collections.Generic;
using System.Linq;

using AlnoTo.Barcode;

/// <summary>
/// Name und Anschrift einer Partei der Rechnung, also des Absenders oder des
/// Empfaengers.
/// </summary>
/// <remarks>
/// Nur <see cref="Name"/> ist ein Pflichtfeld. Fuer den Zahlteil muessen PLZ,
/// Ort und Land aber zusammen vorhanden sein, siehe
/// <see cref="ToQrAddress"/>.
/// </remarks>
public sealed record InvoiceParty
{
    public required string Name { get; init; }

    public string? Street { get; init; }

    public string? HouseNumber { get; init; }

    public string? PostalCode { get; init; }

    public string? Town { get; init; }

    public string? Country { get; init; }

    public string? VatNumber { get; init; }

    public IReadOnlyList<string> ContactLines { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Die Anschrifteneile in der Reihenfolge, in der sie auf der Rechnung
    /// stehen: Name oder Firma zuerst, das Land nur wenn es nicht die Schweiz
    /// ist, denn auf einer Schweizer Rechnung waere «CH» bloss Rauschen.
    /// </summary>
    /// <returns>
    /// Die gefuellten Zeilen; leere Eintraege fehlen.
    /// </returns>
    public IReadOnlyList<string> AddressLines()
    {
        var lines = new List<string> { this.Name };

        // Blank parts are dropped before joining with one space. A house number without a street
        // gives a line with just the number, and neither part gives no line.
        var street = string.Join(' ', new[] { this.Street, this.HouseNumber }.Where(
            s => !string.IsNullOrWhiteSpace(s)));
        if (street.Length > 0)
        {
            lines.Add(street);
        }

        var place = string.Join(' ', new[] { this.PostalCode, this.Town }.Where(
            s => !string.IsNullOrWhiteSpace(s)));
        if (place.Length > 0)
        {
            lines.Add(place);
        }

        // The check ignores case, so "ch" is left out as well. Any other country is printed
        // uppercased, for example "de" as "DE".
        if (!string.IsNullOrWhiteSpace(this.Country)
            && !this.Country!.Equals("CH", System.StringComparison.OrdinalIgnoreCase))
        {
            lines.Add(this.Country.ToUpperInvariant());
        }

        return lines;
    }

    /// <summary>
    /// Die strukturierte Anschrift dieser Partei fuer den Zahlteil.
    /// </summary>
    /// <returns>
    /// Die strukturierte <see cref="SwissQrAddress"/>.
    /// </returns>
    /// <exception cref="System.InvalidOperationException">
    /// Eine der Anschrifteneile fehlt; ohne PLZ, Ort und Land gibt es keine
    /// gueltige strukturierte Anschrift. Die Meldung nennt, wer betroffen ist,
    /// damit die Rechnung reparabel bleibt.
    /// </exception>
    public SwissQrAddress ToQrAddress()
    {
        // Whitespace-only values count as missing here too, so the QR address never gets a blank
        // postal code, town or country. The message still prints such values as they are; only
        // null shows as a dash.
        if (string.IsNullOrWhiteSpace(this.PostalCode)
            || string.IsNullOrWhiteSpace(this.Town)
            || string.IsNullOrWhiteSpace(this.Country))
        {
            throw new System.InvalidOperationException(
                $"Die Anschrift von «{this.Name}» taugt nicht fuer den Zahlteil: " +
                $"Postleitzahl, Ort und Land sind dort Pflicht (vorhanden: " +
                $"PLZ={this.PostalCode ?? "—"}, Ort={this.Town ?? "—"}, Land={this.Country ?? "—"}).");
        }

        // Null street and house number become empty strings. Country goes in as stored, without
        // the uppercasing that AddressLines applies.
        return SwissQrAddress.Structured(
            this.Name,
            this.Street ?? string.Empty,
            this.HouseNumber ?? string.Empty,
            this.PostalCode,
            this.Town,
            this.Country);
    }
}
