/*
 * Turns a license token into one deterministic text and reads that text back. Canonical writes
 * key=value fields joined by ';', sorting every set and limit key ordinally, so tokens with equal
 * content give identical text whatever order their collections hold. TryParseCanonical splits that
 * text again, requires the four leading fields, decodes the licensee with FromBase64Url and
 * rebuilds a LicenseToken, turning format and argument errors into false. ToBase64Url and
 * FromBase64Url reverse each other for any byte array.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Licensing;

/// <summary>
/// Kodierung der Lizenzfelder als kanonische, ordnungs­unabhaengige
/// Zeichenkette.
/// </summary>
public static class LicenseCodec
{
    /// <summary>
    /// Lines starting with this prefix and a dot are checked by LicenseVerifier.Verify, while lines
    /// with Kpl2Prefix go to VerifyKpl2.
    /// </summary>
    public const string TokenPrefix = "KPL1";

    /// <summary>
    /// Praefix der KPL2-Token; diese prueft
    /// <see cref="LicenseVerifier.VerifyKpl2" />.
    /// </summary>
    public const string Kpl2Prefix = "KPL2";

    /// <summary>
    /// Kanonischer, ordnungs­unabhaengiger Feldtext. Feld-Reihenfolge:
    /// licensee, features, issued, expires[, binding, machine][, whitelist]
    /// [, blocked][, groups][, tools][, editions][, limits][, id]. Der
    /// Lizenznehmer wird Base64Url-kodiert, damit weder Zeilenumbruch noch
    /// Trenn­zeichen eingeschleust werden kann.
    /// </summary>
    public static string Canonical(LicenseToken token)
    {
        // Ordinal sorting makes the text independent of set order, so features {"b","a"} are
        // written as "a,b".
        string features = string.Join(
            ",", token.Features.OrderBy(f => f, StringComparer.Ordinal));
        StringBuilder builder = new();
        builder.Append("licensee=")
               .Append(ToBase64Url(Encoding.UTF8.GetBytes(token.Licensee)))
               .Append(';');
        builder.Append("features=").Append(features).Append(';');
        builder.Append("issued=")
               .Append(token.IssuedAt.ToString(
                   "yyyy-MM-dd", CultureInfo.InvariantCulture))
               .Append(';');
        // A missing expiry is written as "-", which TryParseCanonical turns back into null.
        builder.Append("expires=")
               .Append(token.Expiry?.ToString(
                   "yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-");
        // The machine field is written only for machine binding, and a null MachineId becomes
        // "machine=" and parses back as an empty string.
        if (token.Binding is LicenseBinding.Machine)
        {
            builder.Append(";binding=machine");
            builder.Append(";machine=")
                   .Append(token.MachineId ?? string.Empty);
        }
        // Optional sets are left out when null or empty, and the parser turns an absent field into
        // null, so an empty set comes back as null.
        if (token.MachineWhitelist is { Count: > 0 } whitelist)
        {
            builder.Append(";whitelist=")
                   .Append(string.Join(",", whitelist.OrderBy(
                       w => w, StringComparer.Ordinal)));
        }
        if (token.BlockedFeatures is { Count: > 0 } blocked)
        {
            builder.Append(";blocked=")
                   .Append(string.Join(",", blocked.OrderBy(
                       b => b, StringComparer.Ordinal)));
        }
        if (token.AllowedGroups is { Count: > 0 } groups)
        {
            builder.Append(";groups=")
                   .Append(string.Join(",", groups.OrderBy(
                       g => g, StringComparer.Ordinal)));
        }
        if (token.AllowedTools is { Count: > 0 } tools)
        {
            builder.Append(";tools=")
                   .Append(string.Join(",", tools.OrderBy(
                       t => t, StringComparer.Ordinal)));
        }
        if (token.Editions is { Count: > 0 } editions)
        {
            builder.Append(";editions=")
                   .Append(string.Join(",", editions.OrderBy(
                       e => e, StringComparer.Ordinal)));
        }
        // Limits are sorted by key and the values are written in invariant culture, so {users=3,
        // pages=500} gives "limits=pages=500,users=3".
        if (token.Limits is { Count: > 0 } limits)
        {
            builder.Append(";limits=")
                   .Append(string.Join(",", limits
                       .OrderBy(l => l.Key, StringComparer.Ordinal)
                       .Select(l => l.Key + "=" + l.Value.ToString(
                           CultureInfo.InvariantCulture))));
        }
        // The id is appended last, and only when it is non-empty.
        if (!string.IsNullOrEmpty(token.LicenseId))
        {
            builder.Append(";id=").Append(token.LicenseId);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Rekonstruiert ein <see cref="LicenseToken" /> aus der kanonischen
    /// Form.
    /// </summary>
    public static bool TryParseCanonical(string canonical, out LicenseToken? token)
    {
        // Every path that returns false leaves token null.
        token = null;
        try
        {
            string? licenseeField = null, featuresField = null,
                issuedField = null, expiresField = null, bindingField = null,
                machineField = null, whitelistField = null,
                blockedField = null, groupsField = null, toolsField = null,
                editionsField = null, limitsField = null, idField = null;
            // Unknown keys fall through the switch unused, and a repeated key keeps its last
            // value. An empty input or a trailing ';' yields a part without '=', which fails the
            // parse.
            foreach (string part in canonical.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals < 0)
                {
                    return false;
                }
                // Only the first '=' splits key from value, so "limits=pages=500" keeps
                // "pages=500" as its value.
                string key = part[..equals];
                string value = part[(equals + 1)..];
                switch (key)
                {
                    case "licensee":
                        licenseeField = value;
                        break;
                    case "features":
                        featuresField = value;
                        break;
                    case "issued":
                        issuedField = value;
                        break;
                    case "expires":
                        expiresField = value;
                        break;
                    case "binding":
                        bindingField = value;
                        break;
                    case "machine":
                        machineField = value;
                        break;
                    case "whitelist":
                        whitelistField = value;
                        break;
                    case "blocked":
                        blockedField = value;
                        break;
                    case "groups":
                        groupsField = value;
                        break;
                    case "tools":
                        toolsField = value;
                        break;
                    case "editions":
                        editionsField = value;
                        break;
                    case "limits":
                        limitsField = value;
                        break;
                    case "id":
                        idField = value;
                        break;
                }
            }
            // Only these four fields are mandatory, and every later field may be absent.
            if (licenseeField is null || featuresField is null
                || issuedField is null || expiresField is null)
            {
                return false;
            }
            // FromBase64Url throws FormatException on a bad length or character, and the catch
            // below turns that into false.
            string licensee = Encoding.UTF8.GetString(
                FromBase64Url(licenseeField));
            // An empty features text gives an empty set rather than a set holding one empty
            // string.
            HashSet<string> features = featuresField.Length == 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(
                    featuresField.Split(','), StringComparer.Ordinal);
            // The exact "yyyy-MM-dd" pattern rejects other layouts and impossible days.
            if (!DateOnly.TryParseExact(issuedField, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out DateOnly issuedAt))
            {
                return false;
            }
            DateOnly? expiry = null;
            // "-" is the marker Canonical writes for no expiry, and any other value must be a
            // valid date.
            if (expiresField != "-")
            {
                if (!DateOnly.TryParseExact(expiresField, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out DateOnly parsedExpiry))
                {
                    return false;
                }
                expiry = parsedExpiry;
            }
            // A missing binding, or any value other than "machine", becomes Person.
            LicenseBinding binding = bindingField == "machine"
                ? LicenseBinding.Machine
                : LicenseBinding.Person;
            // A machine field is ignored unless the binding is machine.
            string? machineId = binding is LicenseBinding.Machine
                ? machineField
                : null;
            // Whitelist, blocked, groups and tools are only split, with no id check, and the
            // HashSet drops duplicate entries.
            HashSet<string>? whitelist = whitelistField is { Length: > 0 }
                ? new HashSet<string>(
                    whitelistField.Split(','), StringComparer.Ordinal)
                : null;
            HashSet<string>? blocked = blockedField is { Length: > 0 }
                ? new HashSet<string>(
                    blockedField.Split(','), StringComparer.Ordinal)
                : null;
            HashSet<string>? groups = groupsField is { Length: > 0 }
                ? new HashSet<string>(
                    groupsField.Split(','), StringComparer.Ordinal)
                : null;
            HashSet<string>? tools = toolsField is { Length: > 0 }
                ? new HashSet<string>(
                    toolsField.Split(','), StringComparer.Ordinal)
                : null;
            HashSet<string>? editions = null;
            if (editionsField is { Length: > 0 })
            {
                editions = new HashSet<string>(
                    editionsField.Split(','), StringComparer.Ordinal);
                // Eine ungueltige Editions-Kennung bricht das Parsen ab.
                if (!editions.All(FeatureIds.IsValid))
                {
                    return false;
                }
            }
            Dictionary<string, long>? limits = null;
            if (limitsField is { Length: > 0 })
            {
                limits = new Dictionary<string, long>(StringComparer.Ordinal);
                foreach (string assignment in limitsField.Split(','))
                {
                    // eq <= 0 rejects an entry without '=' (-1) or with an empty key (0).
                    // NumberStyles.None accepts digits only, so a sign, spaces or an overflowing
                    // value fail, and TryAdd rejects a repeated key. "users=3" gives eq=5, key
                    // "users" and value 3.
                    int eq = assignment.LastIndexOf('=');
                    if (eq <= 0
                        || !FeatureIds.IsValid(assignment[..eq])
                        || !long.TryParse(assignment[(eq + 1)..],
                                NumberStyles.None, CultureInfo.InvariantCulture,
                                out long limitValue)
                        || !limits.TryAdd(assignment[..eq], limitValue))
                    {
                        return false;
                    }
                }
            }
            // An empty id field becomes null, matching Canonical, which writes no id when it is
            // null or empty.
            token = new LicenseToken(
                licensee, features, issuedAt, expiry, binding, machineId,
                whitelist, blocked, groups, tools, editions, limits,
                idField is { Length: > 0 } ? idField : null);
            return true;
        }
        catch (Exception exception)
            when (exception is FormatException or ArgumentException)
        {
            // Only format and argument errors are mapped to false, and other exceptions still
            // propagate.
            return false;
        }
    }

    /// <summary>
    /// Base64Url ist Base64 ohne Paddung und mit <c>-</c>/<c>_</c>.
    /// </summary>
    public static string ToBase64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes)
               .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Reverses ToBase64Url by restoring '+' and '/' and adding back the padding before a standard
    /// Base64 decode.
    /// </summary>
    public static byte[] FromBase64Url(string text)
    {
        string base64 = text.Replace('-', '+').Replace('_', '/');
        // Padding depends on the remainder: a length of 6 has remainder 2 and gets "==", and a
        // length of 7 gets "=". A remainder of 1 cannot come from whole bytes, so it throws.
        base64 = (base64.Length % 4) switch
        {
            2 => base64 + "==",
            3 => base64 + "=",
            0 => base64,
            _ => throw new FormatException("Ungueltige Base64Url-Laenge.")
        };
        // Characters outside the Base64 alphabet make this call throw FormatException.
        return Convert.FromBase64String(base64);
    }
}
