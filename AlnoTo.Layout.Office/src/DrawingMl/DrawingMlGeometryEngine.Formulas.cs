using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

public static partial class DrawingMlGeometryEngine
{
    /// <summary>
    /// <c>Path</c> maps a path's own width and height to its x and y output factors; <c>Shape</c> holds the x and
    /// y output factors for text rectangles and connection sites.
    /// </summary>
    public readonly record struct OutputScale(Func<double, double, (double X, double Y)> Path,
        (double X, double Y) Shape);

    /// <summary>
    /// Evaluates a 0-3-argument formula in order. Unresolved arguments and NaN/infinity results give
    /// <see langword="null"/>.
    /// </summary>
    public static double? Formula(string? formula, IReadOnlyDictionary<string, double> guides, double w,
        double h)
    {
        if (formula is null) return null;
        // Runs of spaces are ignored.
        var t = formula.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length == 0) return null;
        var args = new double[t.Length - 1];
        for (var i = 1; i < t.Length; i++) {
            // Every argument must resolve, even ones beyond the operator's arity.
            if (Resolve(t[i], guides, w, h) is not { } v) return null;
            args[i - 1] = v;
        }
        var count = Arity(t[0]);
        // Extra arguments are dropped; too few fall to the null default.
        if (count > 0 && args.Length > count) args = args[..count];
        double? value = t[0] switch {
            "val" when args.Length == 1 => args[0],
            "*/" when args.Length == 3 => Div(args[0] * args[1], args[2]),
            "+-" when args.Length == 3 => args[0] + args[1] - args[2],
            "+/" when args.Length == 3 => Div(args[0] + args[1], args[2]),
            "?:" when args.Length == 3 => args[0] > 0 ? args[1] : args[2],
            "abs" when args.Length == 1 => Math.Abs(args[0]),
            "at2" when args.Length == 2 => Math.Atan2(args[1], args[0]) * 180 / Math.PI * 60_000,
            "cat2" when args.Length == 3 => args[0] * Math.Cos(Math.Atan2(args[2], args[1])),
            "cos" when args.Length == 2 => args[0] * Math.Cos(Ang(args[1])),
            "max" when args.Length == 2 => Math.Max(args[0], args[1]),
            "min" when args.Length == 2 => Math.Min(args[0], args[1]),
            "mod" when args.Length == 3 => Math.Sqrt(args[0] * args[0] + args[1] * args[1] + args[2] * args[2]),
            "pin" when args.Length == 3 => args[1] < args[0] ? args[0] : args[1] > args[2] ? args[2] : args[1],
            "sat2" when args.Length == 3 => args[0] * Math.Sin(Math.Atan2(args[2], args[1])),
            "sin" when args.Length == 2 => args[0] * Math.Sin(Ang(args[1])),
            "sqrt" when args.Length == 1 => args[0] < 0 ? null : Math.Sqrt(args[0]),
            "tan" when args.Length == 2 => args[0] * Math.Tan(Ang(args[1])),
            _ => null,
        };
        // NaN and infinities are rejected so they never reach later guides.
        return value is { } finite && double.IsFinite(finite) ? finite : null;
    }

    private static int Arity(string name)
        => name switch {
            "val" or "sqrt" or "abs" => 1, "+-" or "*/" or "+/" or "?:" or "mod" or "pin" or "cat2" or "sat2" => 3,
            "at2" or "cos" or "sin" or "tan" or "max" or "min" => 2, _ => 0,
        };

    /// <summary>
    /// Resolves a formula constant, guide or special value. Width and height deliberately remain separate for
    /// <c>w</c>, <c>h</c>, <c>l</c> and <c>r</c>; <c>wd#</c>, <c>hd#</c> and <c>ss#</c> divide the current shape
    /// size by an integer, and <c>n/m</c> is a fraction of a full turn.
    /// </summary>
    public static double? Resolve(string token, IReadOnlyDictionary<string, double> guides, double w, double h)
    {
        // Numbers come first, then guides, then built-in names, so a guide named w shadows the
        // shape width.
        if (ParseDouble(token) is { } number) return number;
        if (guides.TryGetValue(token, out var value)) return value;
        var shortAxis = Math.Min(w, h);
        switch (token) {
            case "w": return w;
            case "h": return h;
            case "l": return 0;
            case "r": return w;
            case "t": return 0;
            case "b": return h;
            case "hc": return w / 2;
            case "vc": return h / 2;
            case "ss": return shortAxis;
            case "ls": return Math.Max(w, h);
        }
        if (Divisor(token, "wd") is { } wd) return w / wd;
        if (Divisor(token, "hd") is { } hd) return h / hd;
        if (Divisor(token, "ss") is { } ssd) return shortAxis / ssd;
        // The preset definitions spell these angles cd2, 3cd4 ("circle divided"), read as /2 and 3/4.
        token = token.Replace("cd", "/", StringComparison.Ordinal);
        var slash = token.IndexOf('/', StringComparison.Ordinal);
        // Example: 3/4 gives 16200000, and /4 counts as 1/4. A zero or unparsable numerator gives
        // null.
        if (slash >= 0 && Divisor(token[slash..], "/") is { } denominator) {
            var numerator = slash == 0 ? 1 : int.TryParse(token[..slash], NumberStyles.None,
                CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            return numerator > 0 ? FullCircle * numerator / denominator : null;
        }
        return null;
    }

    /// <summary>
    /// Only unsigned digits with a positive value count, e.g. wd4 divides by 4.
    /// </summary>
    private static int? Divisor(string token, string prefix)
        => token.StartsWith(prefix, StringComparison.Ordinal) && token.Length > prefix.Length
            && int.TryParse(token.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : null;
}
