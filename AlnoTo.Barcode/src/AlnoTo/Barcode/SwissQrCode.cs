/*
 * Builds the Swiss QR bill payload string from a SwissQrBill and optionally encodes it as a QR
 * module matrix. CreatePayload validates and normalizes each field in a fixed order and collects
 * the results in a list. It then joins the list with a separator from the string table and checks
 * the total length. The IBAN is normalized first because the reference rules depend on whether it
 * falls in the QR-IBAN institution range. Every validation failure raises SwissQrBillException,
 * and the class keeps no state between calls.
 */
using System.Globalization;
using App.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Erzeugt die Swiss-QR-Code-Payload entsprechend des Schweizer Standards.
/// </summary>
public static class SwissQrCode
{
    /// <summary>
    /// Compared against string.Length of the joined payload, so separators count and the unit is
    /// UTF-16 characters.
    /// </summary>
    private const int MaximumPayloadLength = 997;
    private const int MaximumInformationValueLength = 140;
    private const int MaximumBillingInformationLength = 140;
    private const int MaximumAlternativeProcedureValueLength = 100;
    private const int MaximumScorLength = 25;
    private const int MaximumAlternativeProceduresCount = 2;
    /// <summary>
    /// Both amount bounds are inclusive in FormatAmount.
    /// </summary>
    private const decimal MinimumAmount = 0.01m;
    private const decimal MaximumAmount = 999999999.99m;

    /// <summary>
    /// Erzeugt die Swiss-QR-Code-Payload für das übergebene Datensatz-Modell.
    /// </summary>
    /// <param name="bill">Der Datensatz-Modell.</param>
    /// <returns>Die Swiss-QR-Code-Payload.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="bill"/> ist <see langword="null"/>.</exception>
    /// <exception cref="SwissQrBillException">Der Datensatz-Modell ist ungültig.</exception>
    public static string CreatePayload(SwissQrBill bill)
    {
        ArgumentNullException.ThrowIfNull (bill);
        // Must run before NormalizeReference, which reads the institution digits at positions 4 to
        // 8 of the normalized IBAN.
        var creditorIban = NormalizeIban (bill.Iban);
        // Only the creditor is required; the ultimate creditor and ultimate debtor fall back to
        // empty address blocks below.
        var creditor = bill.Creditor ?? throw new SwissQrBillException (StringTable.CachedString1093 ());
        var reference = NormalizeReference (bill, creditorIban);
        // The capacity of 34 only sets the initial size and the list still grows if more fields
        // are added. The list starts with three fixed string-table entries followed by the IBAN.
        var lines = new List<string>(34)
        {
            StringTable.CachedString1094 (),
            StringTable.CachedString1095 (),
            StringTable.GetText577 (),
            creditorIban,
        };
        creditor.AppendFields (lines);
        if (bill.UltimateCreditor != null)
        {
            bill.UltimateCreditor.AppendFields (lines);
        }
        else
        {
            // An empty block is still written so that every later field keeps its position.
            SwissQrAddress.AppendEmptyFields (lines);
        }
        // A null amount produces an empty field rather than being left out.
        lines.Add (FormatAmount (bill.Amount));
        lines.Add (FormatCurrency (bill.Currency));
        if (bill.UltimateDebtor != null)
        {
            bill.UltimateDebtor.AppendFields (lines);
        }
        else
        {
            SwissQrAddress.AppendEmptyFields (lines);
        }
        lines.Add (FormatReferenceType (bill.ReferenceType));
        lines.Add (reference);
        lines.Add (FormatInformation (bill.UnstructuredMessage, MaximumInformationValueLength, StringTable.CachedString1096 ()));
        // A fixed string-table entry written after the unstructured message.
        lines.Add (StringTable.CachedString1097 ());
        // Adds lines only when billing information or an alternative procedure is non-empty, so
        // the payload may end here.
        AppendBillingInformation (bill, lines);
        var payload = string.Join (StringTable.GetString13 (), lines);
        if (payload.Length > MaximumPayloadLength)
        {
            // The message includes the actual length and the limit.
            throw new SwissQrBillException (StringTable.CachedString1098 () + payload.Length + StringTable.CachedString1099 () + MaximumPayloadLength + StringTable.CachedString1100 () + StringTable.CachedString1101 ());
        }
        return payload;
    }

    /// <summary>
    /// Erzeugt die Swiss-QR-Code-Payload und codiert sie als Modulmatrix.
    /// </summary>
    /// <param name="bill">Der Datensatz-Modell.</param>
    /// <returns>Die Modulmatrix des Swiss QR Codes.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="bill"/> ist <see langword="null"/>.</exception>
    /// <exception cref="SwissQrBillException">Der Datensatz-Modell ist ungültig.</exception>
    public static QrModuleMatrix Encode(SwissQrBill bill)
    {
        ArgumentNullException.ThrowIfNull (bill);
        return Encode (bill, out _);
    }

    /// <summary>
    /// Erzeugt die Swiss-QR-Code-Payload und codiert sie als Modulmatrix.
    /// </summary>
    /// <param name="bill">Der Datensatz-Modell.</param>
    /// <param name="payload">Die erzeugte Payload.</param>
    /// <returns>Die Modulmatrix des Swiss QR Codes.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="bill"/> ist <see langword="null"/>.</exception>
    /// <exception cref="SwissQrBillException">Der Datensatz-Modell ist ungültig.</exception>
    public static QrModuleMatrix Encode(SwissQrBill bill, out string payload)
    {
        ArgumentNullException.ThrowIfNull (bill);
        payload = CreatePayload (bill);
        // The payload is always encoded with error correction level M.
        return QrCodeEncoder.Encode (payload, new QrEncodeOptions { ErrorCorrectionLevel = QrErrorCorrectionLevel.M });
    }

    /// <summary>
    /// Prüft, ob eine IBAN als QR-IBAN zu behandeln ist.
    /// </summary>
    /// <param name="iban">Die IBAN.</param>
    /// <returns>Wahr, wenn die IBAN eine QR-IBAN ist.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="iban"/> ist <see langword="null"/>.</exception>
    public static bool IsQrIban(string iban)
    {
        ArgumentNullException.ThrowIfNull (iban);
        return IsQrIbanInternal (NormalizeIban (iban));
    }

    private static bool IsQrIbanInternal(string iban)
    {
        // Parses characters 4 to 8 as a five-digit institution number. NormalizeIban guarantees 21
        // characters and digits from index 2 on, so the parse cannot fail on its output. For
        // example, "30808" gives 30808, which is in range, and "00762" gives 762, which is not.
        var institutionNumber = int.Parse (iban.AsSpan (4, 5), CultureInfo.InvariantCulture);
        return institutionNumber is >= 30000 and <= 31999;
    }

    private static string NormalizeIban(string iban)
    {
        if (string.IsNullOrWhiteSpace (iban))
        {
            throw new SwissQrBillException (StringTable.CachedString1103 ());
        }
        // Removes every occurrence of a string-table substring and upper-cases the rest, so a
        // lowercase prefix is accepted. The length check applies to this cleaned value.
        var result = iban.Replace (StringTable.GetString8 (), string.Empty, StringComparison.Ordinal).ToUpperInvariant ();
        if (result.Length != 21)
        {
            throw new SwissQrBillException (StringTable.CachedString1104 () + result + StringTable.CachedString1077 () + result.Length + StringTable.CachedString1105 () + StringTable.CachedString1106 ());
        }
        // The value must begin with one of two string-table prefixes.
        if (!result.StartsWith (StringTable.CachedString1107 (), StringComparison.Ordinal) && !result.StartsWith (StringTable.CachedString1108 (), StringComparison.Ordinal))
        {
            throw new SwissQrBillException (StringTable.CachedString1104 () + result + StringTable.CachedString1109 ());
        }
        // Only the first two characters may be letters. The error reports a 1-based position
        // (index + 1).
        for (var index = 2; index < result.Length; index++)
        {
            if (result [index] is < '0' or > '9')
            {
                throw new SwissQrBillException (StringTable.CachedString1104 () + result + StringTable.CachedString1086 () + (index + 1) + StringTable.CachedString1110 () + StringTable.CachedString1111 ());
            }
        }
        // The checksum is tested last, so format errors are reported first.
        if (!ChecksumValidator.IsValidIban (result))
        {
            throw new SwissQrBillException (StringTable.CachedString1104 () + result + StringTable.CachedString1112 ());
        }
        return result;
    }

    private static string NormalizeReference(SwissQrBill bill, string creditorIban)
    {
        var isQrIban = IsQrIbanInternal (creditorIban);
        // A QR-IBAN is accepted only with a Qrr reference, and the next check accepts a Qrr
        // reference only with a QR-IBAN.
        if (isQrIban && bill.ReferenceType != SwissQrReferenceType.Qrr)
        {
            throw new SwissQrBillException(
                StringTable.CachedString1104 () + creditorIban + StringTable.CachedString1113 () + creditorIban.Substring(4, 5) + StringTable.CachedString1114 () + StringTable.CachedString1115 () + StringTable.CachedString1116 () + bill.ReferenceType + StringTable.GetString4 ());
        }
        if (!isQrIban && bill.ReferenceType == SwissQrReferenceType.Qrr)
        {
            throw new SwissQrBillException(
                StringTable.TextAt1117 () + StringTable.TextAt1118 () + creditorIban + StringTable.TextAt1119 () + creditorIban.Substring(4, 5) + StringTable.TextAt1120 ());
        }
        // Any enum value outside the three handled cases throws instead of producing a field.
        return bill.ReferenceType switch
        {
            SwissQrReferenceType.Qrr => NormalizeQrr (bill.Reference),
            SwissQrReferenceType.Scor => NormalizeScor (bill.Reference),
            SwissQrReferenceType.NoReference => NormalizeNoReference (bill.Reference),
            _ => throw new SwissQrBillException (StringTable.TextAt1121 () + bill.ReferenceType + StringTable.GetString4 ()),
        };
    }

    private static string NormalizeQrr(string reference)
    {
        if (string.IsNullOrWhiteSpace (reference))
        {
            throw new SwissQrBillException (StringTable.TextAt1122 ());
        }
        // Unlike SCOR, this value is not upper-cased and must be exactly 27 characters after the
        // substring is removed.
        var result = reference.Replace (StringTable.GetString8 (), string.Empty, StringComparison.Ordinal);
        if (result.Length != 27)
        {
            throw new SwissQrBillException (StringTable.TextAt1123 () + result + StringTable.TextAt1124 () + result.Length + StringTable.TextAt1125 () + StringTable.TextAt1126 ());
        }
        if (!ChecksumValidator.IsValidReference (result))
        {
            throw new SwissQrBillException (StringTable.TextAt1123 () + result + StringTable.TextAt1127 ());
        }
        return result;
    }

    private static string NormalizeScor(string reference)
    {
        if (string.IsNullOrWhiteSpace (reference))
        {
            throw new SwissQrBillException (StringTable.TextAt1128 ());
        }
        // Removes the same substring as for IBANs, then upper-cases the value.
        var result = reference.Replace (StringTable.GetString8 (), string.Empty, StringComparison.Ordinal).ToUpperInvariant ();
        // The upper limit is tested before the lower limit, so a 26-character value reports the
        // length error and not the prefix error.
        if (result.Length > MaximumScorLength)
        {
            throw new SwissQrBillException (
                StringTable.TextAt1129 () + result + StringTable.CachedString1077 () + result.Length + StringTable.TextAt1130 () + StringTable.TextAt1131 () + MaximumScorLength + StringTable.TextAt1132 ());
        }
        // Requires at least five characters and a string-table prefix before the character and
        // checksum tests.
        if (result.Length < 5 || !result.StartsWith (StringTable.TextAt1133 (), StringComparison.Ordinal))
        {
            throw new SwissQrBillException (StringTable.TextAt1129 () + result + StringTable.TextAt1134 ());
        }
        foreach (var character in result)
        {
            var isValid = character is (>= '0' and <= '9') or (>= 'A' and <= 'Z');
            if (!isValid)
            {
                throw new SwissQrBillException (StringTable.TextAt1129 () + result + StringTable.TextAt1135 () + character + StringTable.TextAt1136 () + StringTable.TextAt1137 ());
            }
        }
        // The SCOR reference is checked with the same IBAN checksum routine.
        if (!ChecksumValidator.IsValidIban (result))
        {
            throw new SwissQrBillException (StringTable.TextAt1129 () + result + StringTable.TextAt1138 ());
        }
        return result;
    }

    private static string NormalizeNoReference(string? reference)
    {
        // Any visible text is rejected, while null, empty or whitespace-only input yields an empty
        // reference field.
        if (!string.IsNullOrWhiteSpace (reference))
        {
            throw new SwissQrBillException (StringTable.TextAt1139 () + reference + StringTable.TextAt1140 ());
        }
        return string.Empty;
    }

    private static string FormatReferenceType(SwissQrReferenceType referenceType)
    {
        // Maps the enum to its code separately from NormalizeReference, so both switches must
        // change together when a reference type is added.
        return referenceType switch
        {
            SwissQrReferenceType.Qrr => StringTable.TextAt1141 (),
            SwissQrReferenceType.Scor => StringTable.TextAt1142 (),
            SwissQrReferenceType.NoReference => StringTable.TextAt1143 (),
            _ => throw new SwissQrBillException (StringTable.TextAt1121 () + referenceType + StringTable.GetString4 ()),
        };
    }

    private static string FormatAmount(decimal? amount)
    {
        if (amount == null)
        {
            return string.Empty;
        }
        // Null was handled above, so this is the real value.
        var value = amount.GetValueOrDefault ();
        if (value < MinimumAmount || value > MaximumAmount)
        {
            throw new SwissQrBillException (StringTable.TextAt1144 () + value.ToString (CultureInfo.InvariantCulture) + StringTable.TextAt1145 () + StringTable.TextAt1146 () + MinimumAmount.ToString (CultureInfo.InvariantCulture) + StringTable.CachedString911 () + MaximumAmount.ToString(CultureInfo.InvariantCulture) + StringTable.GetString4 ());
        }
        // Rejects more than two decimal places. For example, 1.005 rounds to 1.00, which differs,
        // so it throws, while 10.5 passes.
        if (decimal.Round(value, 2) != value)
        {
            throw new SwissQrBillException (StringTable.TextAt1144 () + value.ToString (CultureInfo.InvariantCulture) + StringTable.TextAt1147 ());
        }
        // The invariant culture keeps the decimal separator independent of the current thread
        // culture.
        return value.ToString(StringTable.TextAt1148 (), CultureInfo.InvariantCulture);
    }

    private static string FormatCurrency(string currency)
    {
        // Uses ordinal, case-sensitive string equality with no trimming or upper-casing. A null
        // currency fails both comparisons and throws.
        if (currency != StringTable.CachedString1083 () && currency != StringTable.TextAt1149 ())
        {
            throw new SwissQrBillException (StringTable.TextAt1150 () + currency + StringTable.TextAt1151 ());
        }
        return currency;
    }

    private static string FormatInformation(string? value, int maximumLength, string valueName)
    {
        // Only null or empty input is skipped. A whitespace-only value still goes through text
        // validation and is kept.
        if (string.IsNullOrEmpty (value))
        {
            return string.Empty;
        }
        // Character validity is checked before length, so invalid text is reported even when it is
        // also too long.
        TextValidator.RequireValidText (value, valueName);
        if (value.Length > maximumLength)
        {
            throw new SwissQrBillException (StringTable.CachedString1075 () + valueName + StringTable.CachedString1077 () + value.Length + StringTable.TextAt1152 () + StringTable.CachedString1079 () + maximumLength + StringTable.GetString4 ());
        }
        return value;
    }

    private static void AppendBillingInformation(SwissQrBill bill, List<string> lines)
    {
        // Checked before any formatting, so an oversized list throws without validating its
        // entries.
        if (bill.AlternativeProcedures.Count > MaximumAlternativeProceduresCount)
        {
            throw new SwissQrBillException (StringTable.TextAt1153 () + bill.AlternativeProcedures.Count + StringTable.TextAt1154 () + StringTable.TextAt1155 ());
        }
        var billingInformation = FormatInformation (bill.BillingInformation, MaximumBillingInformationLength, StringTable.TextAt1156 ());
        var alternativeProcedures = new List<string>(MaximumAlternativeProceduresCount);
        for (var index = 0; index < bill.AlternativeProcedures.Count; index++)
        {
            // The value name gets a 1-based index so error messages point to the right procedure.
            alternativeProcedures.Add (FormatInformation (bill.AlternativeProcedures[index], MaximumAlternativeProcedureValueLength, StringTable.TextAt1157 () + (index + 1)));
        }
        // Uses combined positions: 0 stands for billing information and index + 1 for procedure
        // index.
        var lastNonEmptyIndex = -1;
        if (billingInformation.Length > 0)
        {
            lastNonEmptyIndex = 0;
        }
        for (var index = 0; index < alternativeProcedures.Count; index++)
        {
            if (alternativeProcedures[index].Length > 0)
            {
                lastNonEmptyIndex = index + 1;
            }
        }
        if (lastNonEmptyIndex < 0)
        {
            return;
        }
        // Billing information is written even when empty if a later procedure is non-empty, which
        // keeps positions fixed. Procedures are written up to the last non-empty one. For example,
        // billing "" with procedures ["", "X"] gives last = 2 and writes "", "", "X". Billing "B"
        // with ["X", ""] gives last = 1 and writes "B", "X".
        lines.Add (billingInformation);
        for (var index = 0; index < lastNonEmptyIndex; index++)
        {
            lines.Add (alternativeProcedures[index]);
        }
    }
}
