/*
 * Turns an SVG transform attribute into one matrix. Parse walks the string with a position index:
 * it skips whitespace and commas, reads an ASCII-letter name, requires an opening parenthesis and
 * takes everything up to the next closing one as argument text. ReadArguments turns that text into
 * at most six numbers, and Build picks a matrix from the name and argument count and rejects
 * non-finite results. Each matrix is concatenated onto the running result, and any syntax, name,
 * count or finiteness error throws InvalidDataException quoting the whole attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Liest ein <c>transform</c>-Attribut in eine <see cref="SvgMatrix"/>.
/// </summary>
/// <remarks>
/// Die Funktionen werden in der Reihenfolge des Attributs mit
/// <see cref="SvgMatrix.Concat"/> verkettet. <c>rotate(a, cx, cy)</c> ist als
/// <c>translate · rotate · translate⁻¹</c> zusammengesetzt.
/// </remarks>
public static class SvgTransformParser
{
    /// <summary>
    /// Liest das Attribut. Leeres Attribut → <see cref="SvgMatrix.Identity"/>.
    /// </summary>
    /// <exception cref="InvalidDataException">die Liste ist kaputt.</exception>
    public static SvgMatrix Parse(string value)
    {
        // Null, empty or whitespace-only input returns the identity before any scanning.
        if (string.IsNullOrWhiteSpace(value)) return SvgMatrix.Identity;

        var result = SvgMatrix.Identity;
        var span = value.AsSpan();
        var position = 0;

        // Zwischen Funktionsname und Klammer sind Trenner erlaubt ("translate (3)").
        while (true)
        {
            SkipSeparators(span, ref position);
            if (position >= span.Length) break;

            var nameStart = position;
            while (position < span.Length && char.IsAsciiLetter(span[position])) position++;
            var name = span[nameStart..position];
            SkipSeparators(span, ref position);

            // An empty name such as "(3)" or a missing parenthesis such as "translate 3" stops
            // here, because after the name the position does not rest on '('.
            if (name.IsEmpty || position >= span.Length || span[position] != '(')
                throw new InvalidDataException($"SVG: 'transform=\"{value}\"' ist syntaktisch kaputt.");
            position++;

            var argumentStart = position;
            // The index is relative to the argument start; for "scale(2)" the argument start is 6,
            // the slice is "2)" giving 1, the argument text is "2", and the position moves to 8.
            var argumentEnd = span[position..].IndexOf(')');
            if (argumentEnd < 0)
                throw new InvalidDataException($"SVG: 'transform=\"{value}\"' hat eine nicht geschlossene Klammer.");

            var arguments = ReadArguments(span[argumentStart..(argumentStart + argumentEnd)], value);
            position = argumentStart + argumentEnd + 1;

            var matrix = Build(name, arguments, value);
            result = result.Concat(matrix);
        }
        return result;
    }

    private static double[] ReadArguments(ReadOnlySpan<char> text, string original)
    {
        var scanner = new Grafik.SvgNumberScanner(text);
        var values  = new List<double>(6);
        while (scanner.TryReadNumber(out var number))
        {
            // The count is checked before adding, so a seventh number throws without being stored;
            // six is the longest valid form, matrix(a b c d e f).
            if (values.Count == 6)
                throw new InvalidDataException($"SVG: 'transform=\"{original}\"' hat zu viele Argumente.");
            values.Add(number);
        }
        // If the scanner stops before the end, leftover text such as a letter among the numbers is
        // rejected rather than ignored.
        if (!scanner.AtEnd)
            throw new InvalidDataException($"SVG: 'transform=\"{original}\"' enthaelt unlesbare Argumente.");
        return values.ToArray();
    }

    private static SvgMatrix Build(ReadOnlySpan<char> name, double[] arguments, string original)
    {
        SvgMatrix matrix;
        if (name.SequenceEqual("translate".AsSpan()))
        {
            // A single translate argument leaves y at zero, so translate(5) moves by (5, 0).
            if (arguments.Length is 1) matrix = SvgMatrix.Translate(arguments[0], 0);
            else if (arguments.Length is 2) matrix = SvgMatrix.Translate(arguments[0], arguments[1]);
            else throw Unknown(name, arguments, original);
        }
        else if (name.SequenceEqual("scale".AsSpan()))
        {
            // A single scale argument scales both axes alike, so scale(2) doubles x and y.
            if (arguments.Length is 1) matrix = SvgMatrix.Scale(arguments[0], arguments[0]);
            else if (arguments.Length is 2) matrix = SvgMatrix.Scale(arguments[0], arguments[1]);
            else throw Unknown(name, arguments, original);
        }
        else if (name.SequenceEqual("rotate".AsSpan()))
        {
            if (arguments.Length is 1) matrix = SvgMatrix.Rotate(arguments[0]);
            else if (arguments.Length is 3)
                // Drehung um (cx, cy): Verschiebung nach (cx, cy), Drehung, zurueck.
                matrix = SvgMatrix.Translate(arguments[1], arguments[2])
                         .Concat(SvgMatrix.Rotate(arguments[0]))
                         .Concat(SvgMatrix.Translate(-arguments[1], -arguments[2]));
            else throw Unknown(name, arguments, original);
        }
        else if (name.SequenceEqual("skewX".AsSpan()))
        {
            // skewX and skewY accept exactly one angle; any other count goes to the same error as
            // an unknown name.
            if (arguments.Length is not 1) throw Unknown(name, arguments, original);
            matrix = SvgMatrix.SkewX(arguments[0]);
        }
        else if (name.SequenceEqual("skewY".AsSpan()))
        {
            if (arguments.Length is not 1) throw Unknown(name, arguments, original);
            matrix = SvgMatrix.SkewY(arguments[0]);
        }
        else if (name.SequenceEqual("matrix".AsSpan()))
        {   // Reihenfolge wie in SvgMatrix
            if (arguments.Length is 6)
                matrix = new SvgMatrix(arguments[0], arguments[1], arguments[2],
                                       arguments[3], arguments[4], arguments[5]);
            else throw Unknown(name, arguments, original);
        }
        else throw Unknown(name, arguments, original);

        // This check covers every branch, including the three-part composition for rotate with a
        // centre.
        if (!matrix.IsFinite)
            throw new InvalidDataException($"SVG: 'transform=\"{original}\"' ergibt keine endliche Matrix.");
        return matrix;
    }

    /// <summary>
    /// It returns the exception instead of throwing it, so each branch can write throw Unknown(...)
    /// and matrix is assigned on every path that reaches the finiteness check.
    /// </summary>
    private static InvalidDataException Unknown(ReadOnlySpan<char> name, double[] arguments, string original) =>
        new InvalidDataException(
            $"SVG: 'transform=\"{original}\"' nennt '{name.ToString()}' mit {arguments.Length} "
          + "Argument(en) — das gibt es nicht.");

    /// <summary>
    /// Commas count the same as whitespace, so lists like "translate(1),scale(2)" and a space
    /// between a name and its parenthesis are accepted.
    /// </summary>
    private static void SkipSeparators(ReadOnlySpan<char> span, ref int position)
    {
        while (position < span.Length && (char.IsWhiteSpace(span[position]) || span[position] == ','))
            position++;
    }
}
