/*
 * Builds one canonical text from a licence token and rebuilds a token from such text, so the two
 * methods must agree on every key and list format. Canonical sorts each collection, so equal
 * tokens give identical text whatever order their sets enumerate in. TryParseCanonical gathers
 * entries by key, needs only the four core keys and turns any malformed entry into false instead
 * of an exception. The base64url helpers carry the licensee name through both directions.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Licensing;

/// <summary>
/// Serialises/deserialises the <see cref="LicenseToken"/> payload. The canonical string is made of
/// key=value entries joined with ';' in a fixed order, with no trailing separator.
/// </summary>
public static class LicenseCodec
{
    /// <summary>
    /// Prefix of first-generation tokens; LicenseFile sends lines starting with it to
    /// LicenseVerifier.Verify, and lines starting with Kpl2Prefix to VerifyKpl2.
    /// </summary>
    public const string TokenPrefix = "KPL1";

    /// <summary>The prefix of second-generation tokens.</summary>
    public const string Kpl2Prefix = "KPL2";

    /// <summary>
    /// The canonical text of a token. Its entries come in a fixed order: licensee, features, issue
    /// date and expiry, then the machine binding, whitelist, blocked features, groups, tools,
    /// editions, limits and licence id. Each of these later entries appears only when it is set.
    /// Lists are sorted ordinally and comma-separated, and limits are sorted by id.
    /// </summary>
    public static string Canonical(LicenseToken token)
    {
        // Ordinal sorting ignores culture and set order, e.g. {"b","A"} gives "A,b" because 'A'
        // (0x41) sorts before 'b' (0x62).
        IOrderedEnumerable<string> sortedFeatures = token.Features.OrderBy(static f => f, StringComparer.Ordinal);
        StringBuilder canonical = new();
        // The name is base64url-encoded, so ';', '=' or ',' in it cannot break the entry split;
        // "a;b" (bytes 61 3B 62) becomes "YTti".
        canonical.Append("p=").Append(ToBase64Url(Encoding.UTF8.GetBytes(token.Licensee))).Append(';');
        // An empty feature set writes "l=", which the parser maps back to an empty set.
        canonical.Append("l=").Append(string.Join(',', sortedFeatures)).Append(';');
        canonical.Append("f=").Append(token.IssuedAt.ToString(LicenseDate.Format, CultureInfo.InvariantCulture)).Append(';');
        // This entry has no trailing ';' because every later entry writes its own leading ';', so
        // the text never ends with a separator.
        canonical.Append("x=").Append(token.Expiry.HasValue ? token.Expiry.Value.ToString(LicenseDate.Format, CultureInfo.InvariantCulture) : LicenseDate.Never);
        if (token.Binding == LicenseBinding.Machine)
        {
            // The parser treats only the value "1" as machine binding; an absent or different gm
            // gives LicenseeOnly.
            canonical.Append(";gm=1");
            // A null machine id is written as "i=", and the parser reads that back as an empty
            // string for a machine-bound token.
            canonical.Append(";i=").Append(token.MachineId ?? string.Empty);
        }
        // whitelist only when non-empty
        if (token.MachineWhitelist is { Count: > 0 })
        {
            canonical.Append(";nb=").Append(string.Join(',', token.MachineWhitelist.OrderBy(static m => m, StringComparer.Ordinal)));
        }
        // blocked-feature list only when non-empty
        if (token.BlockedFeatures is { Count: > 0 })
        {
            canonical.Append(";nx=").Append(string.Join(',', token.BlockedFeatures.OrderBy(static f => f, StringComparer.Ordinal)));
        }
        // allowed groups before allowed tools, each only when non-empty
        if (token.AllowedGroups is { Count: > 0 })
        {
            canonical.Append(";gg=").Append(string.Join(',', token.AllowedGroups.OrderBy(static g => g, StringComparer.Ordinal)));
        }
        if (token.AllowedTools is { Count: > 0 })
        {
            canonical.Append(";gt=").Append(string.Join(',', token.AllowedTools.OrderBy(static g => g, StringComparer.Ordinal)));
        }
        // editions only when non-empty
        if (token.Editions is { Count: > 0 })
        {
            canonical.Append(";ge=").Append(string.Join(',', token.Editions.OrderBy(static e => e, StringComparer.Ordinal)));
        }
        // limit map only when non-empty; entries sort ordinally by id, formatted id=amount (invariant)
        if (token.Limits is { Count: > 0 })
        {
            // For example {"seats":5,"pages":200} gives "gk=pages=200,seats=5".
            canonical.Append(";gk=").Append(string.Join(',', token.Limits
                .OrderBy(static kv => kv.Key, StringComparer.Ordinal)
                .Select(static kv => kv.Key + '=' + kv.Value.ToString(CultureInfo.InvariantCulture))));
        }
        // licence id last and only when non-empty
        if (!string.IsNullOrEmpty(token.LicenseId))
        {
            canonical.Append(";x2=").Append(token.LicenseId);
        }
        return canonical.ToString();
    }

    /// <summary>Parses canonical payload entries back into a token. False on any malformed entry.</summary>
    public static bool TryParseCanonical(string canonical, out LicenseToken token)
    {
        // On every false path the out value stays null, so callers must check the return value
        // first.
        token = null!;
        try
        {
            string? licensee = null, features = null, issued = null, expiry = null;
            string? bindingFlag = null, machineId = null, whitelist = null;
            string? blockedFeatures = null, allowedGroups = null, allowedTools = null, limits = null;
            string? editions = null, licenseId = null;
            // Keys the switch does not know are ignored, and a repeated key keeps its last value.
            // An entry without '=' fails the whole parse, and so does an empty input, which splits
            // into a single "".
            foreach (string line in canonical.Split(';'))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) return false;
                string key = line[..eq];
                string value = line[(eq + 1)..];
                switch (key)
                {
                    case "p": licensee = value; break;
                    case "l": features = value; break;
                    case "f": issued = value; break;
                    case "x": expiry = value; break;
                    case "gm": bindingFlag = value; break;
                    case "i": machineId = value; break;
                    case "nb": whitelist = value; break;
                    case "nx": blockedFeatures = value; break;
                    case "gg": allowedGroups = value; break;
                    case "gt": allowedTools = value; break;
                    case "ge": editions = value; break;
                    case "gk": limits = value; break;
                    case "x2": licenseId = value; break;
                }
            }
            // Only these four entries are required, and every other entry defaults to absent.
            if (licensee == null || features == null || issued == null || expiry == null) return false;

            // A malformed base64url name throws FormatException, which the catch below turns into
            // false.
            string licenseeText = Encoding.UTF8.GetString(FromBase64Url(licensee));
            // An empty value needs its own branch, because "".Split(',') would return one empty
            // id.
            var featureSet = features.Length == 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(features.Split(','), StringComparer.Ordinal);
            if (!DateOnly.TryParseExact(issued, LicenseDate.Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly issued_at))
            {
                return false;
            }
            DateOnly? expiry_date = null;
            // The never marker means the token has no expiry date, so the expiry stays null.
            if (expiry != LicenseDate.Never)
            {
                if (!DateOnly.TryParseExact(expiry, LicenseDate.Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsedExpiry))
                {
                    return false;
                }
                expiry_date = parsedExpiry;
            }
            var binding = bindingFlag == "1" ? LicenseBinding.Machine : LicenseBinding.LicenseeOnly;
            // The machine id is dropped unless the token is machine-bound.
            string? machine = binding == LicenseBinding.Machine ? machineId : null;
            // Absent and empty lists both become null, which mirrors Canonical leaving out empty
            // lists.
            HashSet<string>? allowlist = whitelist is { Length: > 0 } ? new HashSet<string>(whitelist.Split(','), StringComparer.Ordinal) : null;
            HashSet<string>? blocked = blockedFeatures is { Length: > 0 } ? new HashSet<string>(blockedFeatures.Split(','), StringComparer.Ordinal) : null;
            HashSet<string>? groups = allowedGroups is { Length: > 0 } ? new HashSet<string>(allowedGroups.Split(','), StringComparer.Ordinal) : null;
            HashSet<string>? tools = allowedTools is { Length: > 0 } ? new HashSet<string>(allowedTools.Split(','), StringComparer.Ordinal) : null;
            HashSet<string>? editionSet = editions is { Length: > 0 } ? new HashSet<string>(editions.Split(','), StringComparer.Ordinal) : null;
            // Every edition must pass the feature-id check, or the whole token is rejected.
            if (editionSet != null && !editionSet.All(FeatureIds.IsValid))
            {
                return false;
            }
            Dictionary<string, long>? limitMap = null;
            if (limits is { Length: > 0 })
            {
                limitMap = new Dictionary<string, long>(StringComparer.Ordinal);
                foreach (string entry in limits.Split(','))
                {
                    // For "pages=200", split is 5, the id is "pages" and the amount is 200. A
                    // split of 0 or less means the id is empty or there is no '='.
                    // NumberStyles.None rejects signs and whitespace, so "-1" fails, and a value
                    // that overflows long also fails.
                    int split = entry.LastIndexOf('=');
                    if (split <= 0 || !FeatureIds.IsValid(entry[..split])
                        || !long.TryParse(entry[(split + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out long amount))
                    {
                        return false;
                    }
                    // a duplicate id is malformed
                    if (!limitMap.TryAdd(entry[..split], amount))
                    {
                        return false;
                    }
                }
            }
            // An empty licence id becomes null, just as Canonical leaves out an empty one.
            token = new LicenseToken(licenseeText, featureSet, issued_at, expiry_date, binding, machine, allowlist, blocked, groups, tools, editionSet, limitMap,
                licenseId is { Length: > 0 } ? licenseId : null);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // Only FormatException and ArgumentException become false here, and any other
            // exception still propagates.
            return false;
        }
    }

    /// <summary>
    /// Standard base64 with '+'→'-' and '/'→'_' and the padding removed, e.g. bytes FB FF give
    /// "+/8=", which becomes "-_8".
    /// </summary>
    public static string ToBase64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // A length of 1 mod 4 cannot come from whole bytes, so it is rejected; "-_8" has length 3
        // and gets one '='.
        padded = (padded.Length % 4) switch
        {
            2 => padded + "==",
            3 => padded + "=",
            0 => padded,
            _ => throw new FormatException("Malformed base64url."),
        };
        // Any character left outside the base64 alphabet makes this throw FormatException.
        return Convert.FromBase64String(padded);
    }
}
