/*
 * Represents a 2D affine transform as six coefficients and builds it from a string of named
 * operations such as rotate, translate, scale, skewX, skewY and matrix. Parse reads each
 * name(arguments) group from left to right and turns it into a matrix. It folds each one into a
 * running total with Multiply, so earlier groups act on a point first. Apply then maps points
 * through the combined result. Angles and factors are read with Number and offsets with
 * OdgReader.Length, while equality and hashing compare only the six coefficients.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlnoTo.Layout.Office.Odf
{
    public readonly struct OdgTransform : IEquatable<OdgTransform>
    {
        /// <summary>
        /// A and B are where the x unit vector lands, C and D where the y unit vector lands, and E
        /// and F are the offset, as Apply shows.
        /// </summary>
        public double A { get; init; }
        public double B { get; init; }
        public double C { get; init; }
        public double D { get; init; }
        public double E { get; init; }
        public double F { get; init; }
        /// <summary>
        /// Reads back the angle that rotate stored: rotate(a) sets A = cos a and B = -sin a, so
        /// atan2(-B, A) returns a; for a = 0.5 rad this gives about 28.65 degrees.
        /// </summary>
        public double RotationDegrees => Math.Atan2(-B, A) * 180d / Math.PI;
        /// <summary>
        /// True when either column is off unit length or the columns are not perpendicular, each
        /// within 1e-6; a pure rotate or translate stays false, while scale(2) gives A*A = 4 and
        /// makes it true.
        /// </summary>
        public bool HasSkewOrScale => Math.Abs(A * A + B * B - 1d) > 0.000001d ||
                                Math.Abs(C * C + D * D - 1d) > 0.000001d ||
                                Math.Abs(A * C + B * D) > 0.000001d;

        public OdgTransform(double A, double B, double C, double D, double E, double F) 
        {
            this.A = A;
            this.B = B;
            this.C = C;
            this.D = D;
            this.E = E;
            this.F = F;
        }

        /// <summary>
        /// Computes x' = A x + C y + E and y' = B x + D y + F; with E = 5, F = 3 and an identity
        /// linear part, (1, 1) becomes (6, 4).
        /// </summary>
        public (double x, double y) Apply(double x, double y)
            => (A * x + C * y + E, B * x + D * y + F);

        /// <summary>
        /// Starting value for the fold in Parse, so composing with it changes nothing.
        /// </summary>
        private static OdgTransform Identity() => new(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// Returns the matrix product next × this, which applies this first and next second; next's
        /// linear part is also applied to this offset before next's offset is added, and swapping
        /// the order generally gives a different result.
        /// </summary>
        private OdgTransform Multiply(OdgTransform next)
            => new(
                next.A * this.A + next.C * this.B,
                next.B * this.A + next.D * this.B,
                next.A * this.C + next.C * this.D,
                next.B * this.C + next.D * this.D,
                next.A * this.E + next.C * this.F + next.E,
                next.B * this.E + next.D * this.F + next.F);

        public static OdgTransform? Parse(string value)
        {
            // Null, empty or whitespace input yields null, the default of the nullable result.
            if (string.IsNullOrWhiteSpace(value))
                return default;

            var total = Identity();
            bool hasOperations = false;

            ReadOnlySpan<char> rest = value.AsSpan();

            // Reads at most 64 groups; any text after that is ignored.
            for (int guard = 0; guard < 64; guard++)
            {
                int open = rest.IndexOf('(');
                int close = rest.IndexOf(')');
                // Stops when no '(' remains or the next ')' is missing or comes before it, so
                // trailing text without a complete group is dropped.
                if (open < 0 || close < open)
                    break;

                // The name is everything before '(' with whitespace trimmed; a name matching no
                // case gives null, so the group is skipped while parsing continues.
                string op = rest[..open].Trim().ToString();
                int argsStart = open + 1;
                var argumentsText = rest[argsStart..close].ToString();

                // Arguments may be separated by spaces, commas or both; empty pieces from runs of
                // separators are removed.
                var arguments = argumentsText.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Advancing before the switch means a skipped group still consumes its text.
                rest = rest[(close + 1)..];
                // Each case builds one operation's matrix, or null when a required argument fails
                // to parse. rotate takes a bare number in radians, and (cos a, -sin a, sin a, cos
                // a) maps (1, 0) to (cos a, -sin a). translate turns a missing or unreadable y
                // into 0, and scale falls back to sx for y. skewX puts the tangent in C, skewY
                // puts it in B. matrix needs six arguments with four numeric first, and unreadable
                // offsets become 0.
                OdgTransform? next = op switch
                {
                    "rotate" when arguments.Length >= 1 => Number(arguments[0])
                        is { } a
                            ? new OdgTransform(Math.Cos(a), -Math.Sin(a), Math.Sin(a), Math.Cos(a), 0, 0)
                            : null,

                    "translate" when arguments.Length >= 1 => OdgReader.Length(arguments[0])
                        is { } x
                            ? new OdgTransform(
                                1, 0, 0, 1, x, arguments.Length >= 2 ? OdgReader.Length(arguments[1]) ?? 0 : 0)
                            : null,

                    "scale" when arguments.Length >= 1 => Number(arguments[0])
                        is { } sx
                            ? new OdgTransform(
                                sx, 0, 0, arguments.Length >= 2 ? Number(arguments[1]) ?? sx : sx, 0, 0)
                            : null,

                    "skewX" when arguments.Length >= 1 => Number(arguments[0])
                        is { } skx
                            ? new OdgTransform(
                                1, 0, Math.Tan(skx), 1, 0, 0)
                            : null,

                    "skewY" when arguments.Length >= 1 => Number(arguments[0])
                        is { } sky
                            ? new OdgTransform(
                                1, Math.Tan(sky), 0, 1, 0, 0)
                            : null,
                    
                    "matrix" when arguments.Length >= 6 && arguments.Take(4).All(x=>Number(x) != null) =>
                        Number(arguments[0]) is { } ma && Number(arguments[1]) is { } mb &&
                        Number(arguments[2]) is { } mc && Number(arguments[3]) is { } md
                            ? new OdgTransform(ma, mb, mc, md,
                                OdgReader.Length(arguments[4]) ?? 0,
                                OdgReader.Length(arguments[5]) ?? 0)
                            : null,
                    _ => null,
                };

                if (next is { } n)
                {
                    // Each later group is composed after the running total, so in "translate(...)
                    // rotate(...)" points are translated before they are rotated.
                    total = total.Multiply(n);
                    hasOperations = true;
                }
            }

            // Null when no group was recognised, or when A, E or F of the total is infinite or
            // NaN.
            return hasOperations &&
                   double.IsFinite(total.A) &&
                   double.IsFinite(total.E) &&
                   double.IsFinite(total.F)
                ? total
                : null;
        }

        /// <summary>
        /// Uses the invariant culture, so '.' is the decimal separator; exponents such as 1e3 are
        /// accepted, and strings that parse to infinity or NaN give null.
        /// </summary>
        private static double? Number(string value)
            => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) && double.IsFinite(result)
                ? result
                : null;

        /// <summary>
        /// Produces text like "OdgTransform { A = 1, B = 0, ..., HasSkewOrScale = False }", with
        /// numbers formatted in the current culture.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(nameof(OdgTransform));
            sb.Append(" { ");

            // AppendMembers returns true in every case, so a space always precedes the closing
            // brace.
            if (AppendMembers(sb))
                sb.Append(' ');

            sb.Append('}');
            return sb.ToString();
        }

        private bool AppendMembers(StringBuilder builder)
        {
            builder.Append(nameof(A));
            builder.Append(" = ");
            builder.Append(A.ToString());
            builder.Append(", ");
            builder.Append(nameof(B));
            builder.Append(" = ");
            builder.Append(this.B.ToString());
            builder.Append(", ");
            builder.Append(nameof(C));
            builder.Append(" = ");
            builder.Append(this.C.ToString());
            builder.Append(", ");
            builder.Append(nameof(D));
            builder.Append(" = ");
            builder.Append(this.D.ToString());
            builder.Append(", ");
            builder.Append(nameof(E));
            builder.Append(" = ");
            builder.Append(this.E.ToString());
            builder.Append(", ");
            builder.Append(nameof(F));
            builder.Append(" = ");
            builder.Append(this.F.ToString());
            builder.Append(", ");
            builder.Append(nameof(RotationDegrees));
            builder.Append(" = ");
            builder.Append(this.RotationDegrees.ToString());
            builder.Append(", ");
            builder.Append(nameof(HasSkewOrScale));
            builder.Append(" = ");
            builder.Append(this.HasSkewOrScale.ToString());
            return true;
        }

        public static bool operator !=(OdgTransform left, OdgTransform right)
        {
            return !(left == right);
        }

        public static bool operator ==(OdgTransform left, OdgTransform right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Combines the six coefficient hashes in order A to F, matching the fields that Equals
            // compares.
            return (((((EqualityComparer<double>.Default.GetHashCode(this.A) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.B)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.C)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.D)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.E)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.F));
        }

        public override bool Equals(object? obj)
        {
            // Returns false for null or any other type before unboxing.
            return obj is OdgTransform && Equals((OdgTransform)obj);
        }

        public bool Equals(OdgTransform other)
        {
            // The default double comparer uses double.Equals, so two NaN coefficients count as
            // equal, unlike == on plain doubles.
            return EqualityComparer<double>.Default.Equals(this.A, other.A) && EqualityComparer<double>.Default.Equals(this.B, other.B) && EqualityComparer<double>.Default.Equals(this.C, other.C) && EqualityComparer<double>.Default.Equals(this.D, other.D) && EqualityComparer<double>.Default.Equals(this.E, other.E) && EqualityComparer<double>.Default.Equals(this.F, other.F);
        }

        /// <summary>
        /// Lets callers write var (a, b, c, d, e, f) = transform to take all six coefficients at
        /// once.
        /// </summary>
        public void Deconstruct(out double A, out double B, out double C, out double D, out double E, out double F)
        {
            A = this.A;
            B = this.B;
            C = this.C;
            D = this.D;
            E = this.E;
            F = this.F;
        }
    }
}
