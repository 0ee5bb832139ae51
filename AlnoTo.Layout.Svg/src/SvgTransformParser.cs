/*
 * Turns an SVG transform attribute into a single SvgMatrix. Parse moves a position cursor through
 * the text: it skips commas and whitespace, reads an ASCII-letter function name, requires '(' and
 * finds the next ')'. ReadArguments turns the text between the parentheses into at most six
 * numbers. Create checks that count against the named function and builds that function's matrix,
 * which is concatenated onto the running result. Any malformed piece raises InvalidDataException
 * quoting the whole attribute text.
 */
using System.IO;
using System.Runtime.CompilerServices;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

public static class SvgTransformParser
{
    /// <summary>
    /// Parses an SVG <c>transform</c> attribute value into its accumulated matrix: the
    /// functions apply left-to-right exactly as written, each function's matrix
    /// post-multiplying the accumulation. A blank value is the identity.
    /// </summary>
    /// <exception cref="InvalidDataException">The text is not a well-formed transform list.</exception>
    public static SvgMatrix Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return SvgMatrix.Identity;
        }
        SvgMatrix accumulated = SvgMatrix.Identity;
        ReadOnlySpan<char> text = value.AsSpan();
        int position = 0;
        for (;;)
        {
            // Separators are accepted before, between and after functions, so "translate(1) ,
            // scale(2)," parses.
            SkipSeparators(text, ref position);
            if (position >= text.Length)
            {
                break;
            }
            int nameStart = position;
            while (position < text.Length && char.IsAsciiLetter(text[position]))
            {
                position++;
            }
            ReadOnlySpan<char> name = text[nameStart..position];
            SkipSeparators(text, ref position);
            // Digits are not letters, so text starting with a number gives an empty name and is
            // rejected. A name not followed by '(', as in "scale 2", is rejected too.
            if (name.IsEmpty || position >= text.Length || text[position] != '(')
            {
                throw new InvalidDataException($"无效的 transform 值 \"{value}\"。");
            }
            position++;
            int argumentsStart = position;
            // The search starts at the arguments, so the result is their length, not an absolute
            // index. The first ')' closes the list.
            int argumentsLength = text[position..].IndexOf(')');
            if (argumentsLength < 0)
            {
                throw new InvalidDataException($"无效的 transform 值 \"{value}\"。");
            }
            double[] arguments = ReadArguments(text[argumentsStart..(argumentsStart + argumentsLength)], value);
            // Resume just past the ')'. An unknown name fails only later, in Create.
            position = argumentsStart + argumentsLength + 1;
            accumulated = accumulated.Concat(Create(name, arguments, value));
        }
        return accumulated;
    }

    /// <summary>
    /// Empty parentheses yield an empty array, which every function in Create rejects. A seventh
    /// number fails at once because no function takes more than six. Leftover text that is not a
    /// number leaves the scanner short of its end and fails.
    /// </summary>
    private static double[] ReadArguments(ReadOnlySpan<char> text, string source)
    {
        SvgNumberScanner scanner = new(text);
        List<double> values = new(6);
        while (scanner.TryReadNumber(out double number))
        {
            if (values.Count == 6)
            {
                throw new InvalidDataException($"无效的 transform 值 \"{source}\"。");
            }
            values.Add(number);
        }
        if (!scanner.AtEnd)
        {
            throw new InvalidDataException($"无效的 transform 值 \"{source}\"。");
        }
        return values.ToArray();
    }

    private static SvgMatrix Create(ReadOnlySpan<char> name, double[] arguments, string source)
    {
        // Names compare ordinally, so "Translate" or "skewx" fall to the failing arm. One-argument
        // translate uses 0 for Y, and one-argument scale is uniform.
        SvgMatrix result = name switch
        {
            _ when name.SequenceEqual("translate".AsSpan()) => arguments.Length switch
            {
                1 => SvgMatrix.Translate(arguments[0], 0.0),
                2 => SvgMatrix.Translate(arguments[0], arguments[1]),
                _ => Fail(name),
            },
            _ when name.SequenceEqual("scale".AsSpan()) => arguments.Length switch
            {
                1 => SvgMatrix.Scale(arguments[0], arguments[0]),
                2 => SvgMatrix.Scale(arguments[0], arguments[1]),
                _ => Fail(name),
            },
            _ when name.SequenceEqual("rotate".AsSpan()) => arguments.Length switch
            {
                1 => SvgMatrix.Rotate(arguments[0]),
                3 => SvgMatrix.Translate(arguments[1], arguments[2])
                    .Concat(SvgMatrix.Rotate(arguments[0]))
                    .Concat(SvgMatrix.Translate(-arguments[1], -arguments[2])),
                _ => Fail(name),
            },
            _ when name.SequenceEqual("skewX".AsSpan()) => arguments.Length == 1
                ? SvgMatrix.SkewX(arguments[0])
                : Fail(name),
            _ when name.SequenceEqual("skewY".AsSpan()) => arguments.Length == 1
                ? SvgMatrix.SkewY(arguments[0])
                : Fail(name),
            _ when name.SequenceEqual("matrix".AsSpan()) => arguments.Length == 6
                ? new SvgMatrix(arguments[0], arguments[1], arguments[2], arguments[3], arguments[4], arguments[5])
                : Fail(name),
            _ => Fail(name),
        };
        // Declared as returning SvgMatrix so it can stand in switch arms, though it always throws.
        // The message names the function and its argument count.
        SvgMatrix Fail(ReadOnlySpan<char> function)
        {
            throw new InvalidDataException(
                $"无效的 transform 值 \"{source}\"：{function.ToString()} 不支持 {arguments.Length} 个参数。");
        }
        // Each function's matrix must have finite entries, so NaN or infinity from the arguments
        // never enters the accumulation.
        if (!result.IsFinite)
        {
            throw new InvalidDataException($"无效的 transform 值 \"{source}\"：变换必须有界。");
        }
        return result;
    }

    /// <summary>
    /// Commas and whitespace count alike, and runs of either, such as ",,", are accepted.
    /// </summary>
    private static void SkipSeparators(ReadOnlySpan<char> text, ref int position)
    {
        while (position < text.Length && (char.IsWhiteSpace(text[position]) || text[position] == ','))
        {
            position++;
        }
    }
}
