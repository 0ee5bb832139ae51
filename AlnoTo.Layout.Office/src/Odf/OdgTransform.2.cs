/*
 * Parses a transform attribute string into a 2D affine matrix where a point maps to (A·x + C·y +
 * E, B·x + D·y + F). Parse reads the functions left to right, builds a matrix for each one it
 * recognises, and chains them with Then, so earlier functions act on points first. Apply,
 * RotationDegrees and HasSkewOrScale then read the composed result.
 */
using System.Globalization;

namespace AlnoTo.Layout.Office.Odf
{
    public readonly record struct OdgTransform(
        double A, double B, double C, double D, double E, double F)
    {
        /// <summary>
        /// Recovers θ from rotate's layout (A = cos θ, B = −sin θ), so a matrix built from
        /// rotate(0.5) reports about 28.65.
        /// </summary>
        public double RotationDegrees => Math.Atan2(-B, A) * 180d / Math.PI;
        /// <summary>
        /// Flags non-unit columns or non-perpendicular columns, within 1e-6; scale(2) gives A·A =
        /// 4, so it is flagged.
        /// </summary>
        public bool HasSkewOrScale =>
            Math.Abs(A * A + B * B - 1d) > 1e-6 ||
            Math.Abs(C * C + D * D - 1d) > 1e-6 ||
            Math.Abs(A * C + B * D) > 1e-6;

        public (double x, double y) Apply(double x, double y) =>
            (A * x + C * y + E, B * x + D * y + F);

        private static OdgTransform Identity => new(1, 0, 0, 1, 0, 0);
        /// <summary>
        /// Returns next × this, meaning this transform is applied first and next second.
        /// </summary>
        private OdgTransform Then(OdgTransform next) => new(
            next.A * A + next.C * B, next.B * A + next.D * B,
            next.A * C + next.C * D, next.B * C + next.D * D,
            next.A * E + next.C * F + next.E, next.B * E + next.D * F + next.F);

        public static OdgTransform? Parse(string? value)
        {
            // Blank input yields null, not identity.
            if (string.IsNullOrWhiteSpace(value)) return null;
            var result = Identity;
            bool any = false;
            var rest = value.AsSpan();
            // Stops after 64 functions even if more remain.
            for (int guard = 0; guard < 64; guard++)
            {
                int open = rest.IndexOf('(');
                int close = rest.IndexOf(')');
                // Ends when no parentheses remain or a ')' comes before the next '('.
                if (open < 0 || close < open) break;
                string function = rest[..open].Trim().ToString();
                string[] args = rest[(open + 1)..close].ToString()
                    .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
                rest = rest[(close + 1)..];
                // Angles are used as radians. Unknown or unparsable functions give null and are
                // skipped without aborting.
                OdgTransform? part = function switch
                {
                    "rotate" when args.Length >= 1 && Num(args[0]) is { } angle =>
                        new(Math.Cos(angle), -Math.Sin(angle), Math.Sin(angle), Math.Cos(angle), 0, 0),
                    "translate" when args.Length >= 1 && OdgReader.Length(args[0]) is { } tx =>
                        new(1, 0, 0, 1, tx, args.Length >= 2 ? OdgReader.Length(args[1]) ?? 0 : 0),
                    "scale" when args.Length >= 1 && Num(args[0]) is { } sx =>
                        new(sx, 0, 0, args.Length >= 2 ? Num(args[1]) ?? sx : sx, 0, 0),
                    "skewX" when args.Length >= 1 && Num(args[0]) is { } ax =>
                        new(1, 0, Math.Tan(ax), 1, 0, 0),
                    "skewY" when args.Length >= 1 && Num(args[0]) is { } ay =>
                        new(1, Math.Tan(ay), 0, 1, 0, 0),
                    "matrix" when args.Length >= 6 &&
                                  args.Take(4).All(a => Num(a) != null) &&
                                  Num(args[0]) is { } ma && Num(args[1]) is { } mb &&
                                  Num(args[2]) is { } mc && Num(args[3]) is { } md &&
                                  OdgReader.Length(args[4]) is { } me && OdgReader.Length(args[5]) is { } mf =>
                        new(ma, mb, mc, md, me, mf),
                    _ => null,
                };
                if (part is { } matrix) { result = result.Then(matrix); any = true; }
            }
            // Returns null when no function was recognised or A, E or F is non-finite.
            return any && double.IsFinite(result.A) && double.IsFinite(result.E) && double.IsFinite(result.F)
                ? result : null;
        }

        /// <summary>
        /// Uses invariant culture and rejects NaN and infinities.
        /// </summary>
        private static double? Num(string text) => double.TryParse(text,
            NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? value : null;
    }
}
