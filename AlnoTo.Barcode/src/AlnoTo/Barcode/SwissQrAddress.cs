/*
 * Validates and holds one payment-code address, structured or combined, created only through two
 * static factories that reject nulls with ArgumentNullException and reject blank required fields,
 * bad country codes, characters outside TextValidator's set and overlong fields with
 * SwissQrBillException. Once built, the instance cannot change. AppendFields writes its seven
 * values into a list the caller owns, in a fixed order. AppendEmptyFields writes seven empty
 * strings, so an absent address keeps the same field positions.
 */
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Represents a creditor or debtor address as encoded in a Swiss payment code.
/// </summary>
public sealed class SwissQrAddress
{
    /// <summary>
    /// Name, street and both combined lines share this limit; building number reuses the postal
    /// code limit.
    /// </summary>
    private const int AddressLineMaximumLength = 70;
    private const int PostalCodeMaximumLength = 16;
    private const int TownMaximumLength = 35;

    /// <summary>
    /// Chooses the address type marker that AppendFields writes first.
    /// </summary>
    private readonly bool isStructured;
    private readonly string name;
    private readonly string addressLine1;
    private readonly string addressLine2;
    private readonly string postalCode;
    private readonly string town;
    private readonly string country;

    private SwissQrAddress(
        bool isStructured,
        string name,
        string addressLine1,
        string addressLine2,
        string postalCode,
        string town,
        string country)
    {
        this.isStructured = isStructured;
        this.name = name;
        this.addressLine1 = addressLine1;
        this.addressLine2 = addressLine2;
        this.postalCode = postalCode;
        this.town = town;
        this.country = country;
    }

    /// <summary>
    /// Gets whether address elements are encoded separately.
    /// </summary>
    public bool IsStructured => isStructured;

    /// <summary>
    /// Gets the creditor or debtor name.
    /// </summary>
    public string Name => name;

    /// <summary>
    /// Gets the first address line, or the street name for structured addresses.
    /// </summary>
    public string AddressLine1 => addressLine1;

    /// <summary>
    /// Gets the second combined address line, or the building number for structured addresses.
    /// </summary>
    public string AddressLine2 => addressLine2;

    /// <summary>
    /// Gets the postal code for structured addresses.
    /// </summary>
    public string PostalCode => postalCode;

    /// <summary>
    /// Gets the town or city for structured addresses.
    /// </summary>
    public string Town => town;

    /// <summary>
    /// Gets the two-letter country code.
    /// </summary>
    public string Country => country;

    /// <summary>
    /// Creates a structured address.
    /// </summary>
    public static SwissQrAddress Structured(
        string name,
        string street,
        string buildingNumber,
        string postalCode,
        string town,
        string country)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(street);
        ArgumentNullException.ThrowIfNull(buildingNumber);
        ArgumentNullException.ThrowIfNull(postalCode);
        ArgumentNullException.ThrowIfNull(town);
        ArgumentNullException.ThrowIfNull(country);

        // Street and building number are not checked for blankness, so either may be empty.
        RequireNotBlank(name, nameof(name));
        RequireNotBlank(postalCode, nameof(postalCode));
        RequireNotBlank(town, nameof(town));
        // The country code skips RequireMaximumLength; its own check admits only A to Z, which the
        // character table allows anyway.
        RequireTwoCharacterCountryCode(country);

        // Blank checks run before these, so a whitespace-only town reports "must not be empty"
        // rather than a character or length error.
        RequireMaximumLength(name, AddressLineMaximumLength, nameof(name));
        RequireMaximumLength(street, AddressLineMaximumLength, nameof(street));
        RequireMaximumLength(buildingNumber, PostalCodeMaximumLength, nameof(buildingNumber));
        RequireMaximumLength(postalCode, PostalCodeMaximumLength, nameof(postalCode));
        RequireMaximumLength(town, TownMaximumLength, nameof(town));

        return new SwissQrAddress(true, name, street, buildingNumber, postalCode, town, country);
    }

    /// <summary>
    /// Creates a combined address.
    /// </summary>
    public static SwissQrAddress Combined(
        string name,
        string addressLine1,
        string addressLine2,
        string country)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(addressLine1);
        ArgumentNullException.ThrowIfNull(addressLine2);
        ArgumentNullException.ThrowIfNull(country);

        // Both address lines may be empty; only the name and country are required.
        RequireNotBlank(name, nameof(name));
        RequireTwoCharacterCountryCode(country);

        RequireMaximumLength(name, AddressLineMaximumLength, nameof(name));
        RequireMaximumLength(addressLine1, AddressLineMaximumLength, nameof(addressLine1));
        RequireMaximumLength(addressLine2, AddressLineMaximumLength, nameof(addressLine2));

        // Postal code and town are stored empty so that AppendFields still yields the same seven
        // entries as a structured address.
        return new SwissQrAddress(
            false,
            name,
            addressLine1,
            addressLine2,
            string.Empty,
            string.Empty,
            country);
    }

    internal void AppendFields(List<string> fields)
    {
        fields.Add(isStructured ? SwissQrBillAddressType.Structured : SwissQrBillAddressType.Combined);
        fields.Add(name);
        fields.Add(addressLine1);
        fields.Add(addressLine2);
        fields.Add(postalCode);
        fields.Add(town);
        fields.Add(country);
    }

    internal static void AppendEmptyFields(List<string> fields)
    {
        // This count must stay equal to the number of values AppendFields adds, or later fields in
        // the list would shift position.
        for (int index = 0; index < 7; index++)
        {
            fields.Add(string.Empty);
        }
    }

    private static void RequireNotBlank(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new SwissQrBillException("The " + name + " must not be empty.");
        }
    }

    private static void RequireMaximumLength(string value, int maximumLength, string name)
    {
        // Characters are checked before length, so a short value with a disallowed character fails
        // here first. Length counts UTF-16 code units.
        TextValidator.RequireValidText(value, name);
        if (value.Length > maximumLength)
        {
            throw new SwissQrBillException(
                $"The {name} is too long. Actual length: {value.Length}. The maximum length is {maximumLength}.");
        }
    }

    private static void RequireTwoCharacterCountryCode(string value)
    {
        // The message uses nameof(Country), so an empty value reads "The Country must not be
        // empty."
        RequireNotBlank(value, nameof(Country));
        // Example: "CH" passes; "ch" fails on the letter range and "CHE" fails on length.
        if (value.Length != 2 ||
            value[0] is < 'A' or > 'Z' ||
            value[1] is < 'A' or > 'Z')
        {
            throw new SwissQrBillException(FormattableString.Invariant(
                $"The address country code must be two uppercase Latin letters. Actual value: '{value}'."));
        }
    }
}
