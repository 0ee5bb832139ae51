using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// An ergonomic read-only facade over <see cref="JsonElement"/> with a validation report
/// attached. All typed accessors append path-aware findings and return fallbacks instead
/// of throwing, so one loader pass reports all issues.
/// </summary>
public readonly struct KdocJson
{
    /// <summary>
    /// A default instance has no report, so its Error and Warning calls have nowhere to record;
    /// build instances through the constructor, Child or At.
    /// </summary>
    private readonly JsonElement element;
    private readonly KdocValidationReport report;
    private readonly string part;
    private readonly string path;

    /// <summary>Creates a context over <paramref name="element"/> in <paramref name="part"/>.</summary>
    /// <param name="element">The JSON element (may be undefined).</param>
    /// <param name="report">The shared report findings are appended to.</param>
    /// <param name="part">The part name findings are attributed to.</param>
    /// <param name="path">The JSON-pointer path of this element.</param>
    public KdocJson(JsonElement element, KdocValidationReport report, string part, string path)
    {
        this.element = element;
        this.report = report;
        this.part = part;
        this.path = path;
    }

    /// <summary>The JSON-pointer path of this element.</summary>
    public string Path => path;

    /// <summary>True when the element exists (is not undefined).</summary>
    public bool Exists => element.ValueKind != JsonValueKind.Undefined;

    /// <summary>True when the element is an object.</summary>
    public bool IsObject => element.ValueKind == JsonValueKind.Object;

    /// <summary>True when the element is an explicit null.</summary>
    public bool IsNull => element.ValueKind == JsonValueKind.Null;

    /// <summary>Records a validation error at this element's path.</summary>
    public void Error(string message)
    {
        report.Error(part, path, message);
    }

    /// <summary>Records a validation warning at this element's path.</summary>
    public void Warning(string message)
    {
        report.Warning(part, path, message);
    }

    /// <summary>Records a validation error at a child path.</summary>
    public void Error(string name, string message)
    {
        report.Error(part, Child(path, name), message);
    }

    /// <summary>True when this object has the named property.</summary>
    public bool Has(string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out _);
    }

    /// <summary>Reads this element as a string, or null with an error.</summary>
    public string? SelfString()
    {
        if (element.ValueKind == JsonValueKind.String)
        {
            return element.GetString();
        }

        // Any non-string kind, including undefined and null, is reported here, unlike the named
        // readers, which treat missing and null as fallbacks.
        Error("expected a string but found " + Kind(element.ValueKind) + ".");
        return null;
    }

    /// <summary>Reads this element as a number, or 0 with an error.</summary>
    public double SelfNumber()
    {
        // A number that is present but does not come out as a finite double is reported like a
        // wrong kind and yields 0.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var number) && double.IsFinite(number))
        {
            return number;
        }

        Error("expected a number but found " + Kind(element.ValueKind) + ".");
        return 0d;
    }

    /// <summary>Reads this element as a boolean, or false with an error.</summary>
    public bool SelfBoolean()
    {
        if (element.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return element.GetBoolean();
        }

        Error("expected a boolean but found " + Kind(element.ValueKind) + ".");
        return false;
    }

    /// <summary>The items of this array element; empty (with an error) when not an array.</summary>
    public IEnumerable<KdocJson> SelfItems()
    {
        if (element.ValueKind != JsonValueKind.Array)
        {
            Error("expected an array but found " + Kind(element.ValueKind));
            yield break;
        }

        var index = 0;
        foreach (var item in element.EnumerateArray())
        {
            yield return At(index, item);
            index++;
        }
    }

    /// <summary>
    /// Paths use '/' between names and "[i]" for indices, with no leading separator at the root: ""
    /// + "pages" gives "pages", then "pages/size", and an item gives "pages[2]".
    /// </summary>
    private static string Child(string parent, string name)
    {
        return parent.Length == 0 ? name : parent + '/' + name;
    }

    /// <summary>Builds a child context for the array item <paramref name="item"/> at <paramref name="index"/> under this path.</summary>
    public KdocJson At(int index, JsonElement item)
    {
        return new KdocJson(item, report, part, path + '[' + index.ToString(CultureInfo.InvariantCulture) + ']');
    }

    /// <summary>Returns the child object context for a named property; undefined if absent.</summary>
    /// <param name="name">The property name.</param>
    public KdocJson Child(string name)
    {
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var child))
        {
            return new KdocJson(child, report, part, Child(path, name));
        }

        // A default JsonElement is undefined, so a missing property reads as not existing but
        // keeps the path it was expected at for later findings.
        return new KdocJson(default, report, part, Child(path, name));
    }

    /// <summary>Iterates the elements of a named array property (empty when absent).</summary>
    /// <param name="name">The property name.</param>
    public IEnumerable<KdocJson> Items(string name)
    {
        var child = Child(name);
        // Absent and explicit null both mean an empty list, with no finding.
        if (!child.Exists || child.IsNull)
        {
            yield break;
        }

        if (child.element.ValueKind != JsonValueKind.Array)
        {
            child.Error("expected an array but found " + Kind(child.element.ValueKind));
            yield break;
        }

        var index = 0;
        foreach (var item in child.element.EnumerateArray())
        {
            yield return child.At(index, item);
            index++;
        }
    }

    /// <summary>Reads a string property; returns the fallback when missing, null when explicitly null,
    /// and records an error and returns the fallback when wrongly typed.</summary>
    /// <param name="name">The property name.</param>
    /// <param name="fallback">The value used when the property is missing or wrongly typed.</param>
    public string? String(string name, string? fallback = null)
    {
        var child = Child(name);
        if (!child.Exists || child.IsNull)
        {
            // An explicit null returns null even when a non-null fallback is given; only absence
            // uses the fallback.
            return child.IsNull ? null : fallback;
        }

        if (child.element.ValueKind != JsonValueKind.String)
        {
            child.Error("'" + name + "' expected a string but found " + Kind(child.element.ValueKind) + ".");
            return fallback;
        }

        return child.element.GetString();
    }

    /// <summary>Reads a number property, falling back when missing or null and (with an error) when wrongly typed or not finite.</summary>
    /// <param name="name">The property name.</param>
    /// <param name="fallback">The value used when the property is missing or wrongly typed.</param>
    public double Number(string name, double fallback = 0d)
    {
        var child = Child(name);
        if (!child.Exists || child.IsNull)
        {
            return fallback;
        }

        if (child.element.ValueKind != JsonValueKind.Number || !child.element.TryGetDouble(out var number))
        {
            child.Error("'" + name + "' expected a number but found " + Kind(child.element.ValueKind) + ".");
            return fallback;
        }

        if (!double.IsFinite(number))
        {
            child.Error("'" + name + "' was not finite");
            return fallback;
        }

        return number;
    }

    /// <summary>Reads an integer property, falling back when missing or null and (with an error) when wrongly typed.</summary>
    /// <param name="name">The property name.</param>
    /// <param name="fallback">The value used when the property is missing or wrongly typed.</param>
    public int Integer(string name, int fallback = 0)
    {
        var child = Child(name);
        if (!child.Exists || child.IsNull)
        {
            return fallback;
        }

        // TryGetInt32 fails for fractions and values outside the int range, such as 2.5 or
        // 3000000000, so those are reported here although their kind is a number.
        if (child.element.ValueKind != JsonValueKind.Number || !child.element.TryGetInt32(out var number))
        {
            child.Error("'" + name + "' expected an integer but found " + Kind(child.element.ValueKind) + ".");
            return fallback;
        }

        return number;
    }

    /// <summary>Reads an optional integer property; null when missing or explicitly null, 0 (with an error) when wrongly typed.</summary>
    /// <param name="name">The property name.</param>
    public int? OptionalInteger(string name)
    {
        var child = Child(name);
        // Only absence and null give null; a present but invalid value goes through Integer with
        // fallback 0, so the caller sees 0 plus an error.
        return child.Exists && !child.IsNull ? Integer(name) : null;
    }

    /// <summary>Reads an optional number property; null when missing or explicitly null, 0 (with an error) when wrongly typed.</summary>
    /// <param name="name">The property name.</param>
    public double? OptionalNumber(string name)
    {
        var child = Child(name);
        // Present but invalid values fall back to 0 with an error, not to null.
        return child.Exists && !child.IsNull ? Number(name) : null;
    }

    /// <summary>Reads a boolean property, falling back when missing or null and (with an error) when wrongly typed.</summary>
    /// <param name="name">The property name.</param>
    /// <param name="fallback">The value used when the property is missing or wrongly typed.</param>
    public bool Boolean(string name, bool fallback = false)
    {
        var child = Child(name);
        if (!child.Exists || child.IsNull)
        {
            return fallback;
        }

        if (child.element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            child.Error("'" + name + "' expected a boolean but found " + Kind(child.element.ValueKind) + ".");
            return fallback;
        }

        return child.element.GetBoolean();
    }

    /// <summary>Reads a string enum property (spec token form); unknown values fall back with an error.</summary>
    /// <typeparam name="TEnum">The enum type to read into.</typeparam>
    /// <param name="name">The property name.</param>
    /// <param name="fallback">The value used when the property is missing or wrongly typed.</param>
    public TEnum Enum<TEnum>(string name, TEnum fallback) where TEnum : struct, System.Enum
    {
        // Missing, null and wrongly typed tokens all come back as null here, and String has
        // already reported the wrong type, so only unknown tokens are reported below.
        var token = String(name);
        if (token is null)
        {
            return fallback;
        }

        // Matching is case-sensitive. IsDefined rejects parsed values that have no named member,
        // such as a number string that matches no member's value.
        if (System.Enum.TryParse<TEnum>(token, ignoreCase: false, out var value) && System.Enum.IsDefined(value))
        {
            return value;
        }

        Error(name, "'" + token + "' is not a known value (expected: " + string.Join(", ", System.Enum.GetNames<TEnum>()) + ')');
        return fallback;
    }

    /// <summary>Reads a color array of <c>[0..1]</c> channels; null on error.</summary>
    /// <param name="name">The property name.</param>
    /// <param name="anyCount">When true, any channel count is accepted; otherwise only 1, 3 or 4.</param>
    public IReadOnlyList<double>? Color(string name, bool anyCount = false)
    {
        var child = Child(name);
        if (!child.Exists || child.IsNull)
        {
            return null;
        }

        var channels = new List<double>(4);
        // The first bad channel ends the read with a single error rather than reporting every
        // channel.
        foreach (var item in Items(name))
        {
            if (item.element.ValueKind != JsonValueKind.Number || !item.element.TryGetDouble(out var channel) || !double.IsFinite(channel))
            {
                item.Error("color channels must be finite numbers");
                return null;
            }

            // Both ends are inclusive, so 0 and 1 are valid channels.
            if (channel is < 0d or > 1d)
            {
                item.Error("color channel is outside [0, 1]: " + channel.ToString(CultureInfo.InvariantCulture) + ".");
                return null;
            }

            channels.Add(channel);
        }

        // With anyCount set, any length, including an empty array, is accepted.
        if (!anyCount && channels.Count is not (1 or 3 or 4))
        {
            child.Error("color must have 1, 3 or 4 channels but found " + channels.Count.ToString(CultureInfo.InvariantCulture) + ".");
            return null;
        }

        return channels;
    }

    /// <summary>Reads an array of finite numbers; null (with an error) on type violation.</summary>
    /// <param name="name">The property name.</param>
    public IReadOnlyList<double>? Numbers(string name)
    {
        var child = Child(name);
        if (!child.Exists || child.IsNull)
        {
            return null;
        }

        if (child.element.ValueKind != JsonValueKind.Array)
        {
            child.Error("expected an array but found " + Kind(child.element.ValueKind));
            return null;
        }

        var numbers = new List<double>(4);
        // Reading stops at the first non-finite or non-number item, so later items are not
        // checked.
        foreach (var item in Items(name))
        {
            if (item.element.ValueKind != JsonValueKind.Number || !item.element.TryGetDouble(out var number) || !double.IsFinite(number))
            {
                item.Error("expected a finite number");
                return null;
            }

            numbers.Add(number);
        }

        return numbers;
    }

    /// <summary>Reads an array of strings (non-strings reported and skipped).</summary>
    /// <param name="name">The property name.</param>
    public List<string> Strings(string name)
    {
        var strings = new List<string>();
        foreach (var item in Items(name))
        {
            // Wrong items are skipped, so the result can be shorter than the array and indices
            // shift.
            if (item.element.ValueKind != JsonValueKind.String)
            {
                item.Error("expected a string but found " + Kind(item.element.ValueKind) + ".");
                continue;
            }

            // GetString returns null only for a JSON null, which the kind check has already
            // excluded.
            strings.Add(item.element.GetString() ?? string.Empty);
        }

        return strings;
    }

    /// <summary>Reads a property bag of string keys to string values (non-strings reported and skipped).</summary>
    public List<KeyValuePair<string, string>> StringProperties(string name)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        var child = Child(name);
        // Absent and null give an empty list silently; any other non-object kind is reported.
        if (!child.Exists || !child.IsObject)
        {
            if (child.Exists && !child.IsNull)
            {
                child.Error("expected an object but found " + Kind(child.element.ValueKind) + ".");
            }

            return pairs;
        }

        // Duplicate keys are all kept, in document order.
        foreach (var property in child.element.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                // The finding points at the offending property, for example "meta/author".
                child.Error(property.Name, "property values must be strings but found " + Kind(property.Value.ValueKind) + ".");
                continue;
            }

            pairs.Add(new KeyValuePair<string, string>(property.Name, property.Value.GetString() ?? string.Empty));
        }

        return pairs;
    }

    /// <summary>Reads an array of integers (non-integers reported and skipped).</summary>
    /// <param name="name">The property name.</param>
    public List<int> Integers(string name)
    {
        var integers = new List<int>();
        foreach (var item in Items(name))
        {
            // Non-integers are skipped, not replaced, so positions in the result do not match
            // array indices.
            if (item.element.ValueKind != JsonValueKind.Number || !item.element.TryGetInt32(out var number))
            {
                item.Error("expected an integer but found " + Kind(item.element.ValueKind) + ".");
                continue;
            }

            integers.Add(number);
        }

        return integers;
    }

    /// <summary>
    /// The phrases carry their own article so messages read "found an object"; the default arm
    /// covers Null.
    /// </summary>
    private static string Kind(JsonValueKind kind)
    {
        return kind switch
        {
            JsonValueKind.Undefined => "undefined",
            JsonValueKind.Object => "an object",
            JsonValueKind.Array => "an array",
            JsonValueKind.String => "a string",
            JsonValueKind.Number => "a number",
            JsonValueKind.True or JsonValueKind.False => "a boolean",
            _ => "null",
        };
    }
}
