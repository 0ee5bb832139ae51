/*
 * Parses CSS transform lists, the individual translate, rotate and scale properties, and
 * transform-origin into transform functions and an origin, then composes them into a 4x4 matrix
 * and flattens it into a 2D box transform. TryParseList cuts the value into name(args) chunks and
 * hands each to TryParseFunction, which dispatches on the lowercased name to the length,
 * percentage, number and angle parsers. Compose multiplies translate, rotate, scale and then the
 * function list, wraps the product about the origin's Z, and prepends either a parent scene matrix
 * or a perspective matrix. Flatten divides by the homogeneous w, and Compose then re-pivots the
 * result about the origin's X/Y offset.
 */
using AlnoTo.Html.Css;
using AlnoTo.Layout;

namespace Wellavik.PDFTools.Html;

// Parse- und Kompositionshilfen für CSS-Transformationen.
internal static class CssTransforms
{
    /// <summary>
    /// Threshold used by Flatten: a w or a perspective term (M[12], M[13]) whose magnitude is at or
    /// below 1e-12 counts as zero.
    /// </summary>
    private const double Epsilon = 1e-12;

    /// <summary>
    /// Example: "translate(10px, 5px) rotate(45deg)" yields name "translate" with args "10px, 5px",
    /// then idx skips the space and the loop reads "rotate". Any failing chunk returns false and
    /// leaves list empty.
    /// </summary>
    public static bool TryParseList(string value, CssLengthContext context, out IReadOnlyList<CssTransformFunction> list)
    {
        // Every false return, and the "none" case, leave list as this empty list.
        list = [];
        var s   = value.Trim();
        if (s.Equals("none", StringComparison.OrdinalIgnoreCase)) return true;

        var functions = new List<CssTransformFunction>();
        int idx = 0;
        while (idx < s.Length)
        {
            // The text between idx and '(' is the function name; surrounding whitespace is trimmed
            // when the name is built.
            int open = s.IndexOf('(', idx);
            if (open < 0)
            {
                // Rueckstaendige Whitespace ist erlaubt, jeder Rest hebt jedoch das gesamte transform-Tupel auf.
                if (s[idx..].Trim().Length > 0) return false;
                break;
            }

            // The arguments end at the first ')' after '('; parentheses are not counted for
            // nesting.
            int close = s.IndexOf(')', open);
            if (close < 0) return false;
            var name  = s[idx..open].Trim().ToLowerInvariant();
            var args  = s[(open + 1)..close];
            if (!TryParseFunction(name, args, context, out var fn)) return false;
            functions.Add(fn);
            // At most 64 functions are accepted; a 65th rejects the whole value.
            if (functions.Count > 64) return false;

            // Commas and whitespace between functions are skipped alike, so "a(1),b(2)" parses the
            // same as "a(1) b(2)".
            idx = close + 1;
            while (idx < s.Length && (char.IsWhiteSpace(s[idx]) || s[idx] == ',')) idx++;
        }

        // An empty or whitespace-only value produces no functions and is rejected, unlike "none".
        if (functions.Count == 0) return false;
        list = functions;
        return true;
    }

    /// <summary>
    /// The name arrives lowercased. Args are split on commas with empty entries dropped, so
    /// "translate(10px,,5px)" gives two parts. Unknown names fall through to the final return
    /// false.
    /// </summary>
    private static bool TryParseFunction(string name, string args, CssLengthContext context, out CssTransformFunction fn)
    {
        double cpp = default;
        fn = null;
        string[] parts = args.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // --- translation ---
        CssTransformArg tx = default;
        switch (name) {
        case "translate": {
            // translate accepts one or two length-percentages; a missing ty keeps its default
            // value.
            if (parts.Length is < 1 or > 2 || !TryLengthPercent(parts[0], context, out tx)) return false;
            CssTransformArg ty = default;
            if (parts.Length == 2 && !TryLengthPercent(parts[1], context, out ty)) return false;
            fn = CssTransformFunction.TranslateFn(tx, ty, default);
            return true;
        }
        case "translatex":
            // The parse lambda writes tx through the closure, and One calls build only after parse
            // succeeds, so build reads the parsed value.
            return One(parts,
                s => TryLengthPercent(s, context, out tx),
                () => CssTransformFunction.TranslateFn(tx, default, default),
                out fn);
        case "translatey":
            return One(parts,
                s => TryLengthPercent(s, context, out tx),
                () => CssTransformFunction.TranslateFn(default, tx, default),
                out fn);
        case "translatez":
            // translateZ accepts only lengths, not percentages, like the third argument of
            // translate3d.
            return One(parts,
                s => TryLength(s, context, out tx),
                () => CssTransformFunction.TranslateFn(default, default, tx),
                out fn);
        case "translate3d": {
            if (parts.Length != 3 || !TryLengthPercent(parts[0], context, out tx)
                || !TryLengthPercent(parts[1], context, out var ty)
                || !TryLength(parts[2], context, out var tz)) return false;
            fn = CssTransformFunction.TranslateFn(tx, ty, tz);
            return true;
        }

        // --- scale ---
        case "scale": {
            // With one argument sy copies sx, so scale(2) equals scale(2, 2); z is always 1 here.
            if (parts.Length is < 1 or > 2 || !TryNumberPercent(parts[0], out var sx)) return false;
            double sy = sx;
            if (parts.Length == 2 && !TryNumberPercent(parts[1], out sy)) return false;
            fn = CssTransformFunction.ScaleFn(sx, sy, 1);
            return true;
        }
        case "scalex":
        case "scaley":
        case "scalez":
            if (parts.Length != 1 || !TryNumberPercent(parts[0], out var factor)) return false;
            // scaleX, scaleY and scaleZ put the single factor on their own axis and 1 on the
            // others.
            fn = name == "scalex" ? CssTransformFunction.ScaleFn(factor, 1, 1)
               : name == "scaley" ? CssTransformFunction.ScaleFn(1, factor, 1)
               : CssTransformFunction.ScaleFn(1, 1, factor);
            return true;
        case "scale3d":
            if (parts.Length != 3 || !TryNumberPercent(parts[0], out var scx)
                || !TryNumberPercent(parts[1], out var scy) || !TryNumberPercent(parts[2], out var scz)) return false;
            fn = CssTransformFunction.ScaleFn(scx, scy, scz);
            return true;

        // --- rotation ---
        case "rotate": case "rotatez": case "rotatex": case "rotatey":
            if (parts.Length != 1 || !TryParseAngle(parts[0], out var a)) return false;
            // rotate and rotateZ both rotate about (0, 0, 1); the angle is the radians value
            // returned by CssAngle.
            fn = name switch {
                "rotatex" => CssTransformFunction.RotateFn(1, 0, 0, a),
                "rotatey" => CssTransformFunction.RotateFn(0, 1, 0, a),
                _         => CssTransformFunction.RotateFn(0, 0, 1, a),
            };
            return true;
        case "rotate3d":
            // rotate3d takes its axis as three plain numbers and passes them on as given.
            if (parts.Length != 4 || !CssLength.TryParseNumber(parts[0], out var rx)
                || !CssLength.TryParseNumber(parts[1], out var ry) || !CssLength.TryParseNumber(parts[2], out var rz)
                || !TryParseAngle(parts[3], out var ra)) return false;
            fn = CssTransformFunction.RotateFn(rx, ry, rz, ra);
            return true;

        // skew akzeptiert optional einen zweiten Winkel; skewX/skewY nehmen genau einen Winkel
        // und setzen den jeweils anderen auf 0.
        case "skew": {
            if (parts.Length is < 1 or > 2 || !TryParseAngle(parts[0], out var ax)) return false;
            double ay = 0;
            if (parts.Length == 2 && !TryParseAngle(parts[1], out ay)) return false;
            // Both skew forms become a function named "skew" with two angle arguments and no
            // matrix.
            fn = new CssTransformFunction("skew", [
                new CssTransformArg(CssTransformArgKind.Angle, ax, 0),
                new CssTransformArg(CssTransformArgKind.Angle, ay, 0),
            ], null);
            return true;
        }
        case "skewx":
        case "skewy":
            if (parts.Length != 1 || !TryParseAngle(parts[0], out var skewAngle)) return false;
            // skewX(a) becomes (a, 0) and skewY(a) becomes (0, a).
            fn = new CssTransformFunction("skew", [
                new CssTransformArg(CssTransformArgKind.Angle, name == "skewx" ? skewAngle : 0, 0),
                new CssTransformArg(CssTransformArgKind.Angle, name == "skewx" ? 0 : skewAngle, 0),
            ], null);
            return true;

        // --- direct matrices ---
        case "matrix":
        case "matrix3d": {
            // matrix takes the six values a, b, c, d, e, f; matrix3d takes sixteen in column
            // order.
            int n = name == "matrix" ? 6 : 16;
            if (parts.Length != n) return false;
            double[] values = new double[n];
            for (int i = 0; i < n; i++)
                if (!CssLength.TryParseNumber(parts[i], out values[i])) return false;
            var matrix = CssMatrix4.Identity();
            // M is filled row-major: a→M[0], b→M[4], c→M[1], d→M[5], and the translations e, f
            // land in column 3 as M[3] and M[7].
            if (n == 6) {
                matrix.M[0] = values[0]; matrix.M[4] = values[1];
                matrix.M[1] = values[2]; matrix.M[5] = values[3];
                matrix.M[3] = values[4]; matrix.M[7] = values[5];
            } else {
                // Column-order input is transposed into row-major storage; for example values[12]
                // (column 3, row 0) goes to M[3].
                for (int col = 0; col < 4; col++)
                    for (int row = 0; row < 4; row++)
                        matrix.M[row * 4 + col] = values[col * 4 + row];
            }
            // The translation column is multiplied by 0.75 and the bottom-row perspective terms
            // are divided by 0.75; for example e = 100 becomes M[3] = 75.
            matrix.M[3] *= 0.75; matrix.M[7] *= 0.75; matrix.M[11] *= 0.75; matrix.M[12] /= 0.75; matrix.M[13] /= 0.75; matrix.M[14] /= 0.75;
            fn = new CssTransformFunction("matrix3d", [], matrix);
            return true;
        }

        // --- perspective() is a transform *function*: it may appear inside transform
        // lists with other functions.
        case "perspective":
            if (parts.Length != 1) return false;
            // perspective(none) becomes infinity; a negative length is rejected, while zero is
            // accepted.
            if (parts[0].Equals("none", StringComparison.OrdinalIgnoreCase)) cpp = double.PositiveInfinity;
            else if (!CssLength.TryParse(parts[0], context, out cpp) || cpp < 0) return false;
            fn = new CssTransformFunction("perspective",
                [new CssTransformArg(CssTransformArgKind.Length, cpp, 0)], null);
            return true;
    }
        return false;
    }

    /// <summary>
    /// One requires exactly one argument and builds only after it parses.
    /// </summary>
    private static bool One(string[] parts, Func<string, bool> parse,
                      Func<CssTransformFunction> build, out CssTransformFunction fn)
    {
        fn = null;
        if (parts.Length != 1 || !parse(parts[0])) return false;
        fn = build();
        return true;
    }

    // --- component parsers ---------------------------------------------------
    // === CSS individual transform properties (translate/rotate/scale) ===
    /// <summary>translate: none | &lt;length-percentage&gt; [ &lt;length-percentage&gt; &lt;length&gt;? ]?</summary>
    public static bool TryParseTranslateProperty(string value, CssLengthContext context, out CssTransformFunction fn)
    {
        // The property is split on whitespace, not commas, and lowercased, so "NONE" yields true
        // with fn left null.
        fn = null;
        var parts = Tokens(value);
        if (parts.Length == 1 && parts[0] == "none") return true;
        // Up to three tokens are read: x and y as length-percentages, z as a length only.
        if (parts.Length is < 1 or > 3 || !TryLengthPercent(parts[0], context, out var tx)) return false;
        CssTransformArg ty = default, tz = default;
        if (parts.Length >= 2 && !TryLengthPercent(parts[1], context, out ty)) return false;
        if (parts.Length == 3 && !TryLength(parts[2], context, out tz)) return false;
        fn = CssTransformFunction.TranslateFn(tx, ty, tz);
        return true;
    }

    /// <summary>rotate: none | &lt;angle&gt; mit optionaler Achse (x, y, z oder drei Zahlen);
    /// der Winkel darf an beliebiger Stelle stehen.</summary>
    public static bool TryParseRotateProperty(string value, out CssTransformFunction fn)
    {
        fn = null;
        var parts = Tokens(value);
        if (parts.Length == 1 && parts[0] == "none") return true;
        // The angle is the first token that parses as an angle but not as a plain number; for "x
        // 45deg" angleIndex is 1.
        int angleIndex = Array.FindIndex(parts, s => TryParseAngle(s, out _) && !CssLength.TryParseNumber(s, out _));
        // A unitless angle only validates on its own (rotate(45) == rotate(45deg)); unitless
        // axis-vector numbers must not be mistaken for one (rotate(1 0 0) stays invalid).
        if (angleIndex < 0 && parts.Length == 1 && TryParseAngle(parts[0], out _)) angleIndex = 0;
        if (angleIndex < 0 || !TryParseAngle(parts[angleIndex], out var angle)) return false;
        // The tokens other than the angle keep their original order and form the axis.
        var axisParts = parts.Where((_, i) => i != angleIndex).ToArray();
        switch (axisParts.Length) {
        case 0: fn = CssTransformFunction.RotateFn(0, 0, 1, angle); return true;
        case 1:
            // A single axis token must be x, y or z; anything else leaves fn null and returns
            // false.
            fn = axisParts[0] switch {
                "x" => CssTransformFunction.RotateFn(1, 0, 0, angle),
                "y" => CssTransformFunction.RotateFn(0, 1, 0, angle),
                "z" => CssTransformFunction.RotateFn(0, 0, 1, angle),
                _ => null,
            };
            return fn is not null;
        case 3:
            // Three tokens must all be numbers to form an axis vector; two tokens, or four and
            // more, are rejected.
            if (CssLength.TryParseNumber(axisParts[0], out var rx)
                && CssLength.TryParseNumber(axisParts[1], out var ry)
                && CssLength.TryParseNumber(axisParts[2], out var rz)) {
                fn = CssTransformFunction.RotateFn(rx, ry, rz, angle);
                return true;
            }
            return false;
        default:
            return false;
    }
    }

    /// <summary>scale: none | &lt;number-percentage&gt;{1,3}; a missing y copies x, a missing z
    /// is 1 (scale(2) == scale(2, 2)).</summary>
    public static bool TryParseScaleProperty(string value, out CssTransformFunction fn)
    {
        fn = null;
        var parts = Tokens(value);
        if (parts.Length == 1 && parts[0] == "none") return true;
        if (parts.Length is < 1 or > 3 || !TryNumberPercent(parts[0], out var sx)) return false;
        // A missing y copies x and a missing z is 1, so "2 3" gives (2, 3, 1).
        double sy = sx, sz = 1d;
        if (parts.Length >= 2 && !TryNumberPercent(parts[1], out sy)) return false;
        if (parts.Length == 3 && !TryNumberPercent(parts[2], out sz)) return false;
        fn = CssTransformFunction.ScaleFn(sx, sy, sz);
        return true;
    }

    // --- origin ------------------------------------------------------------
    public static bool TryParseOrigin(string value, CssLengthContext context, out CssTransformOrigin origin)
    {
        // origin starts as Center, and every false return leaves it so.
        origin = CssTransformOrigin.Center;
        string[] parts = Tokens(value);
        if (parts.Length is < 1 or > 3) return false;
        string x = "center", y = "center";
        // With one token, top or bottom sets y and anything else sets x. With two, the pair is
        // swapped when it starts with a vertical keyword or ends with a horizontal one, so "top
        // left" gives x = left, y = top.
        if (parts.Length == 1) { if (parts[0] is "top" or "bottom") y = parts[0]; else x = parts[0]; }
        else if (parts[0] is "top" or "bottom" || parts[1] is "left" or "right") { x = parts[1]; y = parts[0]; }
        else { x = parts[0]; y = parts[1]; }

        // Each component becomes a fraction of the box size plus an absolute offset; "right 10px"
        // gives xf = 1 and yo = 10. A third token is a length for z, percentages not allowed.
        if (!TryOriginComponent(x, horizontal: true, context, out double xf, out double xo)
            || !TryOriginComponent(y, horizontal: false, context, out double yf, out double yo)) return false;
        double z = 0;
        if (parts.Length == 3 && !CssLength.TryParse(parts[2], context, out z)) return false;
        origin = new CssTransformOrigin(xf, xo, yf, yo, z);
        return true;
    }

    /// <summary>
    /// A keyword counts only on its own axis; "left" given for y falls to the default branch, fails
    /// as a length and returns false. A percentage goes into fraction (50% → 0.5) and a length into
    /// offset.
    /// </summary>
    private static bool TryOriginComponent(string s, bool horizontal, CssLengthContext context, out double fraction, out double offset)
    {
        fraction = 0; offset = 0;
        switch (s) {
        case "center": fraction = .5; return true;
        case "left" when horizontal:
        case "top" when !horizontal:
            return true;
        case "right" when horizontal:
        case "bottom" when !horizontal:
            fraction = 1; return true;
        default:
            if (!TryLengthPercent(s, context, out var part)) return false;
            fraction = part.Percent;
            offset = part.Value;
            return true;
    }
    }

    /// <summary>
    /// A null separator splits on any whitespace; tokens are lowercased.
    /// </summary>
    private static string[] Tokens(string value) => value.Trim().ToLowerInvariant().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Gemeinsamer Winkelparser für transform-Funktionen.</summary>
    public static bool TryParseAngle(string s, out double radians) => CssAngle.TryParse(s, out radians);

    /// <summary>
    /// A percentage is stored only in the Percent slot as a fraction (25% → 0.25) with Value 0;
    /// anything else is read by TryLength into Value.
    /// </summary>
    private static bool TryLengthPercent(string s, CssLengthContext context, out CssTransformArg arg)
    {
        arg = default;
        var t = s.Trim();
        if (t.EndsWith('%')) {
            // The number before '%' is parsed with the invariant culture and must be finite.
            if (double.TryParse(t[..^1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)) {
                arg = new(CssTransformArgKind.Length, 0, v / 100d); return true;
            }
            return false;
        }
        return TryLength(t, context, out arg);
    }

    private static bool TryLength(string s, CssLengthContext context, out CssTransformArg arg)
    {
        arg = default;
        // Lengths that parse to NaN or infinity are rejected.
        if (!CssLength.TryParse(s.Trim(), context, out var v) || !double.IsFinite(v)) return false;
        arg = new(CssTransformArgKind.Length, v, 0); return true;
    }

    /// <summary>
    /// "150%" yields 1.5; a plain number is returned as is. Both must be finite.
    /// </summary>
    private static bool TryNumberPercent(string s, out double number)
    {
        var t = s.Trim();
        if (t.EndsWith('%')) {
            bool ok = CssLength.TryParseNumber(t[..^1], out number);
            number /= 100d;
            return ok && double.IsFinite(number);
        }
        return CssLength.TryParseNumber(t, out number) && double.IsFinite(number);
    }

    // --- composition -------------------------------------------------------
    /// <summary>Komponiert die Funktionsliste zu einer Matrix.</summary>
    public static CssMatrix4 ToMatrix(IReadOnlyList<CssTransformFunction> list) {
        // Functions are multiplied left to right onto the identity, so an empty list gives the
        // identity.
        CssMatrix4 m = CssMatrix4.Identity();
        foreach (var fn in list) m = CssMatrix4.Multiply(m, fn.ToMatrix());
        return m;
    }

    public static CssTransformResult Compose(CssTransformFunction translate,
                                             CssTransformFunction rotate,
                                             CssTransformFunction scale,
                                             IReadOnlyList<CssTransformFunction> list,
                                             CssTransformOrigin origin,
                                             double? parentPerspective,
                                             bool backfaceHidden,
                                             double parentPerspectiveOriginX = .5,
                                             double parentPerspectiveOriginY = .5,
                                             CssMatrix4 parentSceneMatrix = null)
    {
        // CSS individual properties compose in order: translate → rotate → scale.
        var matrix = CssMatrix4.Identity();
        // Null individual properties are skipped; the list's matrix comes after all three.
        foreach (var individual in new[] { translate, rotate, scale })
            if (individual is not null) matrix = CssMatrix4.Multiply(matrix, individual.ToMatrix());
        matrix = CssMatrix4.Multiply(matrix, ToMatrix(list));
        // origin tr(0,0,oz) T tr(0,0,-oz)
        var full = CssMatrix4.Multiply(CssMatrix4.Multiply(CssMatrix4.Translation(0, 0, origin.Z), matrix), CssMatrix4.Translation(0, 0, -origin.Z));
        // A parent scene matrix takes precedence and parentPerspective is then ignored; infinite
        // or negative perspectives add nothing.
        if (parentSceneMatrix is not null) {
            full = CssMatrix4.Multiply(parentSceneMatrix, full);
        } else if (parentPerspective is { } p0 && double.IsFinite(p0) && p0 >= 0) {
            // The container perspective observes a 3D child from the container's perspective-origin.
            double p = Math.Max(p0, .75);
            var perspective = CssMatrix4.Identity();
            perspective.M[14] = -1 / p;
            // The W and H entries feed the width- and height-relative terms read by Flatten. When
            // the perspective origin equals the element's origin fraction (both 0.5), they stay 0.
            perspective.W[2] = -(parentPerspectiveOriginX - origin.FractionX) / p;
            perspective.H[6] = -(parentPerspectiveOriginY - origin.FractionY) / p;
            full = CssMatrix4.Multiply(perspective, full);
        }
        // The element counts as facing away when the full matrix's M[10] is negative; it is only
        // reported when backfaceHidden is set.
        bool facesAway = full.M[10] < 0d;

        var (boxMatrix, requires, isolated) = Flatten(full);
        double ox = origin.OffsetX, oy = origin.OffsetY;
        // Pivot um den transform-origin-Offset.
        var pivoted = boxMatrix with {
            E = boxMatrix.E + ox - (boxMatrix.A * ox + boxMatrix.C * oy),
            F = boxMatrix.F + oy - (boxMatrix.B * ox + boxMatrix.D * oy),
        };
        // A projection is built only when Flatten reports perspective, from the full matrix
        // pivoted about the X/Y offset.
        var projection = !requires ? null
            : CssMatrix4.Multiply(CssMatrix4.Multiply(CssMatrix4.Translation(ox, oy, 0), full),
                                  CssMatrix4.Translation(-ox, -oy, 0)).ToBoxProjection();
        return new CssTransformResult(pivoted, backfaceHidden && facesAway, requires, isolated, projection, full);
    }

    /// <summary>Zerlegt eine 3D-Matrix des Ursprungs in eine Box-Affine und eine Perspektive.</summary>
    internal static (AlnoTo.Layout.BoxTransform bt, bool perspectiveLost, bool isolated) Flatten(CssMatrix4 n) {
        // w is the homogeneous term M[15] that every output is divided by.
        double w = n.M[15];
        bool hasPerspective = Math.Abs(n.M[12]) > Epsilon || Math.Abs(n.M[13]) > Epsilon;
        // The flag is set whenever a width- or height-relative bottom-row entry is nonzero.
        bool perspectiveLost = n.W[12] != 0 || n.W[13] != 0 || n.W[15] != 0
            || n.H[12] != 0 || n.H[13] != 0 || n.H[15] != 0;
        // A w that is zero, negative or NaN gives the identity with the third flag set.
        if (!(w > Epsilon)) return (AlnoTo.Layout.BoxTransform.Identity, false, true);

        if (!hasPerspective) {
            // Without perspective terms the affine part is simply divided by w; with w = 2 and
            // M[0] = 4 the result a is 2.
            double k = 1 / w;
            return (new AlnoTo.Layout.BoxTransform(n.M[0] * k, n.M[4] * k, n.M[1] * k, n.M[5] * k, n.M[3] * k, n.M[7] * k)
                { PercentE = n.W[3] * k, PercentHeightE = n.H[3] * k,
                  PercentWidthF = n.W[7] * k, PercentF = n.H[7] * k },
                perspectiveLost, false);
        }

        double pw2 = w * w;
        // These are the derivatives of the projected (M0·x + M3)/(M12·x + M13·y + w) and its y
        // counterpart at the origin; for example a = (M0·w - M3·M12)/w².
        double a = (n.M[0] * w - n.M[3] * n.M[12]) / pw2;
        double b = (n.M[1] * w - n.M[3] * n.M[13]) / pw2;
        double c = (n.M[4] * w - n.M[7] * n.M[12]) / pw2;
        double d = (n.M[5] * w - n.M[7] * n.M[13]) / pw2;
        // The constructor takes dX/dx, dY/dx, dX/dy, dY/dy, as in the branch above, hence the
        // order a, c, b, d. This branch always reports perspective.
        return (new AlnoTo.Layout.BoxTransform(a, c, b, d, n.M[3] / w, n.M[7] / w)
            { PercentE = n.W[3] / w, PercentHeightE = n.H[3] / w,
              PercentWidthF = n.W[7] / w, PercentF = n.H[7] / w },
            true, false);
    }
}
