/*
 * Supplies the engine's shared helpers: angle conversion, division that cannot fail, strict number
 * parsing, loading the embedded preset catalogue, and XML lookups. The lookups match elements and
 * attributes by local name only, so any namespace is ignored. A null element gives an empty string
 * or an empty sequence instead of throwing.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

public static partial class DrawingMlGeometryEngine
{
    /// <summary>Converts an angle in 60000ths of a degree to radians.</summary>
    internal static double Ang(double v) => v / 60_000d * Math.PI / 180;

    /// <summary>Divides, giving zero for a zero divisor.</summary>
    internal static double Div(double a, double b) => b == 0 ? 0 : a / b;

    /// <summary>
    /// Each top-level child of the resource's root is keyed by its local name, and a later
    /// duplicate replaces an earlier one. A missing resource gives an empty catalogue.
    /// </summary>
    private static IReadOnlyDictionary<string, XElement> Catalogue()
    {
        var result = new Dictionary<string, XElement>(StringComparer.Ordinal);
        using var stream = typeof(DrawingMlGeometryEngine).Assembly.GetManifestResourceStream(Resource);
        if (stream is null) return result;
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(stream, settings);
        foreach (var shape in XElement.Load(reader).Elements()) result[shape.Name.LocalName] = shape;
        return result;
    }

    private static double Squared(double value) => value * value;

    /// <summary>
    /// Only text that starts with a digit, a sign or a dot is tried as a number, so guide names and
    /// tokens such as w fall through to other lookups; for example, "1.5e3" gives 1500.
    /// </summary>
    private static double? ParseDouble(string? text)
        => text is { Length: > 0 } && ((char.IsDigit(text[0]) || text[0] is '+' or '-' or '.')
           && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)) ? d : null;

    private static string Attr(XElement? element, string name)
        => element?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value ?? string.Empty;

    private static XElement? Child(XElement? element, string name)
        => element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    private static IEnumerable<XElement> Elements(XElement? parent, string name)
        => parent?.Elements().Where(e => e.Name.LocalName == name) ?? [];
}
