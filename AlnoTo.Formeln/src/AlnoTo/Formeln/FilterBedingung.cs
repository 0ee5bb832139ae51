/*
 * Represents one filter condition on a named field and validates its values on construction. For
 * the text-match kinds it turns the value into text, and for the emptiness checks it drops the
 * value. Erfuellt reads the field from an IFormelKontext and applies the chosen comparison, with
 * helper routines deciding equality and order across text, number, date and truth values. The same
 * immutable state is also rendered as formula text through FilterConverter and written as a JSON
 * object, and CollectFields reports the single field name.
 */
namespace AlnoTo.Formeln;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using App.Strings;
using FormulaFilters;

/// <summary>Konkrete Filterbedingung: ein Feld, ein Vergleich, ein oder mehrere Werte</summary>
public sealed class FilterBedingung : FilterAusdruck
{
    private readonly String feld;
    private readonly FilterArt art;
    private readonly FormelWert wert;
    /// <summary>
    /// Upper bound; only the Zwischen factory passes a caller-supplied value here, and it is
    /// written to JSON only for Zwischen.
    /// </summary>
    private readonly FormelWert bis;

    /// <summary>
    /// Empty array unless the condition was built by InListe.
    /// </summary>
    private readonly IReadOnlyList<FormelWert> werte;

    /// <summary>Erstellt eine Bedingung mit genau einem Vergleichswert</summary>
    public FilterBedingung(String feld, FilterArt art, FormelWert wert = default)
        : this(feld, art, wert, default, Array.Empty<FormelWert>())
    {
        // The chained private constructor has already run here, so an empty field name is reported
        // before this check; Zwischen and InListe must use their factories because they need a
        // second bound or a list.
        if (art is FilterArt.Zwischen or FilterArt.InListe)
        {
            throw new ArgumentException($"{art}{StringTable.GetString246()}{StringTable.GetString247()}{StringTable.GetString248()}{StringTable.GetString249()}{StringTable.GetString250()}", StringTable.GetString10());
        }

        // Checks the parameter, not the stored value: an empty value is accepted only for Leer,
        // NichtLeer, Gleich and Ungleich, so for example Kleiner with no value throws.
        if (art is not FilterArt.Leer and not FilterArt.NichtLeer && wert.Art == FormelArt.Leer && art is not FilterArt.Gleich and not FilterArt.Ungleich)
        {
            throw new ArgumentException($"{art}{StringTable.GetString251()}", StringTable.GetString14());
        }
    }

    private FilterBedingung(String feld, FilterArt art, FormelWert wert, FormelWert bis, IReadOnlyList<FormelWert> werte)
    {
        if (String.IsNullOrEmpty(feld))
        {
            throw new ArgumentException(StringTable.GetString252(), StringTable.GetString8());
        }

        // Relies on NichtLeer being the highest accepted enum value; anything above it is
        // rejected.
        if ((byte)art > (byte)FilterArt.NichtLeer)
        {
            throw new ArgumentOutOfRangeException(StringTable.GetString10());
        }

        // Every stored value, including each list entry, must be neither an error value nor a
        // non-finite number such as NaN or infinity.
        Pruefe(wert, StringTable.GetString14());
        Pruefe(bis, StringTable.GetString17());
        foreach (var element in werte)
        {
            Pruefe(element, StringTable.GetString12());
        }

        if (art is FilterArt.Enthaelt or FilterArt.BeginntMit or FilterArt.EndetMit)
        {
            // Replaces the value with one built from its Text, so text matching in Erfuellt and
            // the formula output both work on the value's text form.
            wert = FormelWert.Aus(wert.Text);
        }

        if (art is FilterArt.Leer or FilterArt.NichtLeer)
        {
            // Any value passed with Leer or NichtLeer is discarded, so it is never compared or
            // serialized.
            wert = default;
        }

        (this.feld, this.art, this.wert, this.bis, this.werte) = (feld, art, wert, bis, werte);
    }

    private static void Pruefe(FormelWert wert, String name)
    {
        if (wert.IstFehler)
        {
            throw new ArgumentException(StringTable.GetString253(), name);
        }

        if (wert.Art == FormelArt.Zahl && !Double.IsFinite(wert.Zahl))
        {
            throw new ArgumentException(StringTable.GetString254(), name);
        }
    }

    /// <summary>Erstellt 'zwischen von und bis'</summary>
    public static FilterBedingung Zwischen(String feld, FormelWert von, FormelWert bis)
    {
        // There is no check that von is at most bis; with reversed bounds no field value can be
        // both above von and below bis.
        if (von.Art == FormelArt.Leer || bis.Art == FormelArt.Leer)
        {
            throw new ArgumentException(StringTable.GetString255());
        }

        return new FilterBedingung(feld, FilterArt.Zwischen, von, bis, Array.Empty<FormelWert>());
    }

    /// <summary>Erstellt 'in Liste' mit beliebig vielen Werten</summary>
    public static FilterBedingung InListe(String feld, params IEnumerable<FormelWert> werte)
    {
        ArgumentNullException.ThrowIfNull(werte, StringTable.GetString12());
        var liste = new List<FormelWert>();
        // Copies the elements into a new list, so later changes to the caller's sequence do not
        // alter the condition; an empty list is allowed.
        liste.AddRange(werte);
        return new FilterBedingung(feld, FilterArt.InListe, default, default, new ReadOnlyListWrapper<FormelWert>(liste));
    }

    /// <summary>Das geprüfte Feld</summary>
    public String Feld => feld;

    /// <summary>Art des Vergleichs</summary>
    public FilterArt Art => art;

    /// <summary>Der Wert für '=', '<>', 'enthält', 'beginnt mit', 'endet mit', '>', '>=', '<', '<=' sowie der Grenzwert 'Von' für 'zwischen'</summary>
    public FormelWert Wert => wert;

    /// <summary>Oberer Grenzwert für 'zwischen'</summary>
    public FormelWert Bis => bis;

    /// <summary>Werte für 'in Liste'</summary>
    public IReadOnlyList<FormelWert> Werte => werte;

    /// <inheritdoc />
    public override Boolean Erfuellt(IFormelKontext kontext)
    {
        ArgumentNullException.ThrowIfNull(kontext, StringTable.GetString63());
        var rechts = kontext.Feld(Feld);
        if (rechts.IstFehler)
        {
            // This also holds for Ungleich and NichtLeer, so an invalid field never satisfies any
            // kind.
            return false; // ungueltiges Feld: Bedingung nicht erfuellt
        }

        // Only a Leer value or a zero-length text counts as empty; whitespace text does not.
        var hatKeinenWert = Feldleer(rechts);
        CultureInfo kultur = kontext.Kultur;
        // String.Contains and StartsWith with an empty Wert.Text return true, so such a text-match
        // condition holds for every valid field. The ordering kinds never hold for an empty field
        // or when Ordnung returns null. Zwischen is inclusive: with bounds 1 and 10, a field of 10
        // gives 1 against the lower bound and 0 against the upper, so it matches. Any kind not
        // listed falls to the >= branch.
        return Art switch
        {
            FilterArt.Leer => hatKeinenWert,
            FilterArt.NichtLeer => !hatKeinenWert,
            FilterArt.Enthaelt => rechts.Text.Contains(Wert.Text, StringComparison.OrdinalIgnoreCase),
            FilterArt.BeginntMit => rechts.Text.StartsWith(Wert.Text, StringComparison.OrdinalIgnoreCase),
            FilterArt.EndetMit => rechts.Text.EndsWith(Wert.Text, StringComparison.OrdinalIgnoreCase),
            FilterArt.Gleich => Gleich(rechts, Wert, hatKeinenWert),
            FilterArt.Ungleich => !Gleich(rechts, Wert, hatKeinenWert),
            FilterArt.InListe => Werte.Any(w => Gleich(rechts, w, hatKeinenWert)),
            _ => !hatKeinenWert && Art switch
            {
                FilterArt.Zwischen => Ordnung(rechts, Wert, kultur) is { } unten && unten >= 0 && Ordnung(rechts, Bis, kultur) is { } oben && oben <= 0,
                FilterArt.Kleiner => Ordnung(rechts, Wert, kultur) is { } unter && unter < 0,
                FilterArt.KleinerGleich => Ordnung(rechts, Wert, kultur) is { } unterGleich && unterGleich <= 0,
                FilterArt.Groesser => Ordnung(rechts, Wert, kultur) is { } darueber && darueber > 0,
                _ => Ordnung(rechts, Wert, kultur) is { } darueberGleich && darueberGleich >= 0,
            },
        };
    }

    private static Boolean Feldleer(FormelWert wert) => wert.Art == FormelArt.Leer || (wert.Art == FormelArt.Text && wert.Text.Length == 0);

    private static Boolean Gleich(FormelWert rechts, FormelWert wert, Boolean hatKeinenWert)
    {
        // If either side is empty, the result is true only when both are empty.
        if (hatKeinenWert || Feldleer(wert))
        {
            return hatKeinenWert && Feldleer(wert); // leer = leer, aber leer <> 0 / leer <> 'Text'
        }

        // Once either side is text, both are compared as text, ordinal and case-insensitive.
        if (rechts.Art == FormelArt.Text || wert.Art == FormelArt.Text)
        {
            return String.Equals(rechts.Text, wert.Text, StringComparison.OrdinalIgnoreCase);
        }

        // Numbers, truth values, dates and numeric text are compared through ZahlWert, so a date
        // equals the number that matches its Excel serial number.
        return ZahlWert(rechts) == ZahlWert(wert);
    }

    /// <summary>-1/0/+1 für erstes gegenüber zweitem</summary>
    private static Int32? Ordnung(FormelWert links, FormelWert rechts, CultureInfo kultur)
    {
        if (links.Art == FormelArt.Text && rechts.Art == FormelArt.Text)
        {
            // Ordering uses the context culture with case ignored, unlike the ordinal comparison
            // in Gleich, and callers test only the sign of the result.
            return kultur.CompareInfo.Compare(links.Text, rechts.Text, CompareOptions.IgnoreCase);
        }

        if (links.Art == FormelArt.Datum && rechts.Art == FormelArt.Datum)
        {
            return links.Datum.CompareTo(rechts.Datum);
        }

        // Mixed kinds fall back to numbers: field text "3.5" against the number 4 parses to 3.5
        // and gives a negative result.
        if (ZahlWert(links) is { } zl && ZahlWert(rechts) is { } zr)
        {
            return zl.CompareTo(zr);
        }

        return null; // zum Beispiel Datum gegenueber Text: keine verlässliche Reihenfolge
    }

    private static Double? ZahlWert(FormelWert wert) => wert.Art switch
    {
        FormelArt.Zahl or FormelArt.Wahrheitswert => wert.Zahl,
        FormelArt.Datum => Formel.ExcelSeriennummer(wert.Datum),
        FormelArt.Text when Double.TryParse(wert.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl) => zahl,
        _ => null,
    };

    /// <summary>
    /// Adds the field name to the list only if it is not already there.
    /// </summary>
    internal override void CollectFields(List<String> namen) => AddDistinctField(namen, Feld);

    internal override void AppendFormula(StringBuilder b)
    {
        switch (Art)
        {
            case FilterArt.Enthaelt:
                b.Append(StringTable.GetString256());
                // For Enthaelt the value is written before the field name.
                FilterConverter.AppendValue(b, Wert);
                b.Append(StringTable.GetString49());
                FilterConverter.AppendBracketedName(b, Feld);
                b.Append(StringTable.GetString257());
                return;
            case FilterArt.BeginntMit:
            case FilterArt.EndetMit:
                b.Append(Art == FilterArt.BeginntMit ? StringTable.GetString259() : StringTable.GetString258());
                FilterConverter.AppendBracketedName(b, Feld);
                // The character count of the value's text is written as an invariant-culture
                // number between the field and the value.
                b.Append(StringTable.GetString49()).Append(Wert.Text.Length.ToString(CultureInfo.InvariantCulture)).Append(StringTable.GetString260());
                FilterConverter.AppendValue(b, Wert);
                return;
            case FilterArt.Zwischen:
                b.Append(StringTable.GetString243());
                // Writes the lower and upper bound comparisons, separated and closed by the final
                // parenthesis.
                Bedingung(b, StringTable.GetString42(), Wert);
                b.Append(StringTable.GetString49());
                Bedingung(b, StringTable.GetString40(), Bis);
                b.Append(')');
                return;
            case FilterArt.InListe:
                // An empty list writes a fixed text instead of an empty bracketed list.
                if (Werte.Count == 0)
                {
                    b.Append(StringTable.GetString46());
                    return;
                }
                b.Append(StringTable.GetString242());
                for (var i = 0; i < Werte.Count; i++)
                {
                    if (i > 0)
                    {
                        b.Append(StringTable.GetString49());
                    }

                    Bedingung(b, StringTable.GetString37(), Werte[i]);
                }
                b.Append(')');
                return;
            case FilterArt.Leer:
            case FilterArt.NichtLeer:
                // Emptiness checks compare the field with a fixed text value, using the same
                // comparison text as list entries for Leer.
                Bedingung(b, Art == FilterArt.Leer ? StringTable.GetString37() : StringTable.GetString38(), FormelWert.Aus(StringTable.GetString62()));
                return;
            default:
                Bedingung(b, FilterConverter.ToOperatorText(Art), Wert);
                return;
        }
    }

    /// <summary>
    /// Writes the bracketed field name, the comparison text padded by spaces, then the value.
    /// </summary>
    private void Bedingung(StringBuilder b, String vergleich, FormelWert vergleichswert)
    {
        FilterConverter.AppendBracketedName(b, Feld);
        b.Append(' ').Append(vergleich).Append(' ');
        FilterConverter.AppendValue(b, vergleichswert);
    }

    internal override void WriteJson(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        // The property names come from the same table entries that name the arguments in the
        // constructor exceptions.
        writer.WriteString(StringTable.GetString8(), Feld);
        writer.WriteString(StringTable.GetString10(), OperatorText(Art));
        switch (Art)
        {
            case FilterArt.InListe:
                writer.WriteStartArray(StringTable.GetString12());
                foreach (var element in Werte)
                {
                    WriteValue(writer, element);
                }
                writer.WriteEndArray();
                break;
            case FilterArt.Leer:
            case FilterArt.NichtLeer:
                // Emptiness checks write no value, matching the constructor, which clears it.
                break;
            default:
                writer.WritePropertyName(StringTable.GetString14());
                WriteValue(writer, Wert);
                if (Art == FilterArt.Zwischen)
                {
                    writer.WritePropertyName(StringTable.GetString17());
                    WriteValue(writer, Bis);
                }
                break;
        }

        writer.WriteEndObject();
    }
}
