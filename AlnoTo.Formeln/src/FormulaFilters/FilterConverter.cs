/*
 * Converts parsed formula node trees into filter expressions and writes filter operators and
 * values back out as text. BuildFilter walks the tree recursively. It turns two grouping functions
 * into FilterGruppe nodes, trying first to collapse them into a single Zwischen or InListe
 * condition. It turns one single-argument function into FilterNicht and sends binary operator
 * nodes to ConvertComparison. ToConstant reduces the right-hand sides to FormelWert constants. Any
 * shape that is not recognised yields null, and that null travels upward, so the whole conversion
 * fails rather than returning a partial filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using App.Strings;
using AlnoTo.Formeln;

namespace FormulaFilters;

internal static class FilterConverter
{
    /// <summary>
    /// Any FilterArt value not listed here falls to the default branch and gets the GroesserGleich
    /// text, including members such as Enthaelt or Leer.
    /// </summary>
    public static string ToOperatorText(FilterArt be)
    {
        string result;

        switch (be)
        {
            case FilterArt.Gleich:
                result = StringTable.GetString37();
                break;
            case FilterArt.Ungleich:
                result = StringTable.GetString38();
                break;
            case FilterArt.Kleiner:
                result = StringTable.GetString39();
                break;
            case FilterArt.KleinerGleich:
                result = StringTable.GetString40();
                break;
            case FilterArt.Groesser:
                result = StringTable.GetString41();
                break;
            default:
                result = StringTable.GetString42();
                break;
        }

        return result;
    }


    /// <summary>
    /// This is the inverse of ToOperatorText and uses the same string-table entries, so the two
    /// must stay in step; text that matches no entry gives null, which makes ConvertComparison
    /// reject the node.
    /// </summary>
    static FilterArt? ParseOperator(string text) => text == StringTable.GetString37() ? FilterArt.Gleich :
        text == StringTable.GetString38() ? FilterArt.Ungleich :
            text == StringTable.GetString39() ? FilterArt.Kleiner :
                text == StringTable.GetString40() ? FilterArt.KleinerGleich :
                    text == StringTable.GetString41() ? FilterArt.Groesser :
                        text == StringTable.GetString42() ? FilterArt.GroesserGleich : null;

    public static void AppendBracketedName(StringBuilder builder, string text)
    {
        // The replacement is ordinal, so it matches exact characters regardless of culture.
        builder.Append('[').Append(text.Replace(StringTable.GetString43(), StringTable.GetString44(),
            StringComparison.Ordinal)).Append(']');
    }

    public static void AppendValue(StringBuilder builder, FormelWert wert)
    {
        switch (wert.Art)
        {
            case FormelArt.Zahl:
                // Formatting with the invariant culture keeps the decimal separator the same
                // whatever the machine culture is.
                builder.Append(wert.Zahl.ToString(StringTable.GetString45(), CultureInfo.InvariantCulture));
                break;
            case FormelArt.Wahrheitswert:
                builder.Append(wert.Wahrheitswert ? StringTable.GetString47() : StringTable.GetString46());
                break;
            case FormelArt.Datum:
            {
                var datum = wert.Datum;
                // The year, month and day are written unpadded, so month 3 appears as 3, not 03.
                builder.Append(CultureInfo.InvariantCulture,
                    $"{StringTable.GetString48()}{datum.Year}{StringTable.GetString49()}{datum.Month}{StringTable.GetString49()}{datum.Day}{StringTable.GetString50()}");
                // The time of day is written only when it is non-zero, as a fraction of a day; 6
                // hours gives TotalDays 0.25, a value in the open range 0 to 1 that ToConstant
                // accepts.
                if (datum.TimeOfDay != TimeSpan.Zero)
                    builder.Append(StringTable.GetString51()).Append(
                        datum.TimeOfDay.TotalDays.ToString(StringTable.GetString45(), CultureInfo.InvariantCulture));

                break;
            }
            default:
                // This branch handles Text and every other Art; the ordinal replacement escapes
                // the quote character inside the value.
                builder.Append('"').Append(wert.Text.Replace(StringTable.GetString15(), StringTable.GetString52(),
                    StringComparison.Ordinal)).Append('"');
                break;
        }
    }


    public static FilterAusdruck? BuildFilter(Formel.FormelNode knoten, int tiefe)
    {
        // The depth cap bounds recursion on deeply nested input; exceeding it fails the whole
        // conversion.
        if (tiefe > 256) return null;

        if (knoten is Formel.FunctionCallNode funktion)
        {
            if (funktion.GetName() == StringTable.GetString53() || funktion.GetName() == StringTable.GetString54())
            {
                // If the shape fits, a single Zwischen condition replaces the group; if not,
                // execution falls through to the general group below.
                if (funktion.GetName() == StringTable.GetString53())
                {
                    var bedingung = ConvertBetween(funktion);
                    if (bedingung != null) return bedingung;
                }

                if (funktion.GetName() == StringTable.GetString54())
                {
                    var bedingung = ConvertInList(funktion);
                    if (bedingung != null) return bedingung;
                }

                var punkte = new List<FilterAusdruck>();
                // A single argument that cannot be converted fails the whole group, so the filter
                // never silently drops a part. A call with no arguments skips the loop and
                // produces an empty group.
                foreach (var punkt in funktion.GetArguments())
                {
                    var teil = BuildFilter(punkt, tiefe + 1);
                    if (teil == null) return null;
                    punkte.Add(teil);
                }

                return new FilterGruppe(funktion.GetName() == StringTable.GetString53() ? FilterVerknuepfung.Und : FilterVerknuepfung.Oder,
                    punkte);
            }

            // The function must take exactly one argument; the converted argument is then wrapped
            // in a negation.
            if (funktion.GetName() == StringTable.GetString55() && funktion.GetArguments() is { Count: 1 })
            {
                var ausdruck = BuildFilter(funktion.GetArguments()[0], tiefe + 1);
                return ausdruck == null ? null : new FilterNicht(ausdruck);
            }

            // This matches function 56 wrapping function 57 with a constant and a field reference.
            // Only a text constant yields an Enthaelt condition; anything else falls through to
            // null.
            if (funktion.GetName() == StringTable.GetString56() && funktion.GetArguments() is { Count: 1 } &&
                funktion.GetArguments()[0] is Formel.FunctionCallNode gemeintUnd && gemeintUnd.GetName() == StringTable.GetString57() &&
                gemeintUnd.GetArguments() is { Count: 2 } && gemeintUnd.GetArguments()[0] is var feldwert &&
                gemeintUnd.GetArguments()[1] is Formel.FieldReferenceNode feldUnd)
            {
                var wert = ToConstant(feldwert);
                if (wert is { Art: FormelArt.Text })
                    return new FilterBedingung(feldUnd.GetText(), FilterArt.Enthaelt, wert.Value);
            }
        }
        else if (knoten is Formel.BinaryOperatorNode vergleich)
        {
            return ConvertComparison(vergleich);
        }

        return null;
    }


    static FilterBedingung? ConvertComparison(Formel.BinaryOperatorNode vergleich)
    {
        // The operator comes from the node's name and the right side must reduce to a constant;
        // either failing rejects the comparison.
        var art = ParseOperator(vergleich.GetName());
        var wert = ToConstant(vergleich.GetSecond());
        if (art == null || wert == null) return null;

        if (vergleich.GetFirst() is Formel.FieldReferenceNode feld)
        {
            // Comparing with empty text through Gleich or Ungleich becomes Leer or NichtLeer,
            // which carry no value.
            if (wert.Value is { Art: FormelArt.Text, Text.Length: 0 } && art is FilterArt.Gleich or FilterArt.Ungleich)
                return new FilterBedingung(feld.GetText(), art == FilterArt.Gleich ? FilterArt.Leer : FilterArt.NichtLeer, default);
            return new FilterBedingung(feld.GetText(), art.Value, wert.Value);
        }

        // Only Gleich qualifies here. The left side is function 58 or 59 applied to a field and a
        // count that equals the text length, for example a count of 3 with a three-character text.
        // That becomes BeginntMit or EndetMit; a count that does not match the length is rejected.
        if (art == FilterArt.Gleich && wert.Value.Art == FormelArt.Text && vergleich.GetFirst() is Formel.FunctionCallNode teil &&
            (teil.GetName() == StringTable.GetString58() || teil.GetName() == StringTable.GetString59()) && teil.GetArguments() is { Count: 2 } &&
            teil.GetArguments()[0] is Formel.FieldReferenceNode feldText && ToConstant(teil.GetArguments()[1]) is { Art: FormelArt.Zahl } länge &&
            länge.Zahl == wert.Value.Text.Length)
            return new FilterBedingung(feldText.GetText(),
                teil.GetName() == StringTable.GetString58() ? FilterArt.BeginntMit : FilterArt.EndetMit, wert.Value);

        return null;
    }


    static FilterBedingung? ConvertBetween(Formel.FunctionCallNode funktion)
    {
        // The order is fixed: the GroesserGleich bound comes first and the KleinerGleich bound
        // second, both on the same field. Swapped arguments do not match and are handled as an
        // ordinary group.
        if (funktion.GetArguments() is { Count: 2 } argumente &&
            argumente[0] is Formel.BinaryOperatorNode und && und.GetName() == StringTable.GetString42() &&
            und.GetFirst() is Formel.FieldReferenceNode feld1 &&
            argumente[1] is Formel.BinaryOperatorNode oder && oder.GetName() == StringTable.GetString40() &&
            oder.GetFirst() is Formel.FieldReferenceNode feld2 && feld1.GetText() == feld2.GetText() &&
            ToConstant(und.GetSecond()) is { } von &&
            ToConstant(oder.GetSecond()) is { } bis)
            return FilterBedingung.Zwischen(feld1.GetText(), von, bis);

        return null;
    }


    static FilterBedingung? ConvertInList(Formel.FunctionCallNode funktion)
    {
        // Rejecting zero arguments guarantees that feldname is set by the time InListe is called.
        if (funktion.GetArguments().Count == 0) return null;
        string? feldname = null;
        var werte = new List<FormelWert>();
        foreach (var argument in funktion.GetArguments())
        {
            if (argument is not Formel.BinaryOperatorNode vergleich) return null;

            // Every argument must be a Gleich comparison of the same field with a non-empty
            // constant; empty text is left out because ConvertComparison treats it as Leer.
            if (vergleich.GetName() != StringTable.GetString37() ||
                vergleich.GetFirst() is not Formel.FieldReferenceNode feld ||
                ToConstant(vergleich.GetSecond()) is not { } wert ||
                (wert is { Art: FormelArt.Text, Text.Length: 0 }) ||
                feldname != null && feld.GetText() != feldname)
                return null;

            feldname = feld.GetText();
            werte.Add(wert);
        }

        return FilterBedingung.InListe(feldname, werte);
    }


    static FormelWert? ToConstant(Formel.FormelNode knoten)
    {
        switch (knoten)
        {
            // Literals that hold an error value are not treated as constants.
            case Formel.LiteralNode konstante when !konstante.GetValue().IstFehler:
                return konstante.GetValue();
            // A unary minus applied to a numeric literal is folded into a negative number.
            case Formel.OperatorNode minus when minus.GetOperator() == '-' &&
                                                minus.GetOperand() is Formel.LiteralNode zahl &&
                                                zahl.GetValue() is { Art: FormelArt.Zahl }:
                return FormelWert.Aus(-zahl.GetValue().Zahl);
            case Formel.FunctionCallNode funktion when funktion.GetName() == StringTable.GetString60() && funktion.GetArguments() is
                                                { Count: 3 } &&
                                            funktion.GetArguments()[0] is Formel.LiteralNode datumJahr && funktion.GetArguments()[1] is Formel.LiteralNode
                                                datumMonat &&
                                            funktion.GetArguments()[2] is Formel.LiteralNode datumTag:
            {
                // The year and month are range-checked before DaysInMonth is called, which throws
                // for values out of range. The day check then rejects impossible days before the
                // DateTime constructor could throw.
                if (ToWholeInt(datumJahr.GetValue()) is { } jahr && ToWholeInt(datumMonat.GetValue()) is { } monat &&
                    ToWholeInt(datumTag.GetValue()) is { } tag && jahr >= 1 && jahr <= 9999 && monat is >= 1 and <= 12 &&
                    tag >= 1 && tag <= DateTime.DaysInMonth(jahr, monat))
                    return FormelWert.Aus(new DateTime(jahr, monat, tag));
                break;
            }
            case Formel.BinaryOperatorNode vergleich when vergleich.GetName() == StringTable.GetString61() &&
                                             vergleich.GetSecond() is Formel.LiteralNode zeit && zeit.GetValue() is
                                             { Art: FormelArt.Zahl, Zahl: > 0 and < 1 }:
            {
                // The left side must be a date built by a function call, not a bare literal. The
                // fraction becomes milliseconds: 0.5 × 8.64E07 = 43,200,000 ms, which is 12 hours.
                if (ToConstant(vergleich.GetFirst()) is { Art: FormelArt.Datum } datum && vergleich.GetFirst() is Formel.FunctionCallNode)
                    return FormelWert.Aus(datum.Datum.AddMilliseconds(Math.Round(zeit.GetValue().Zahl * 8.64E07)));
                break;
            }
        }

        return null;
    }


    /// <summary>
    /// Only whole numbers with an absolute value below 100000 pass, so the int cast cannot
    /// overflow: 12.0 gives 12, -3 gives -3, and 12.5 gives null.
    /// </summary>
    internal static int? ToWholeInt(FormelWert wert) =>
        wert.Art == FormelArt.Zahl && wert.Zahl == Math.Floor(wert.Zahl) && Math.Abs(wert.Zahl) < 100000
            ? (int)wert.Zahl
            : null;
}
