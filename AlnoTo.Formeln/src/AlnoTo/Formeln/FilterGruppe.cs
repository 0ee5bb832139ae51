/*
 * Combines child filters under one Und or Oder link. The constructor copies the parts into a
 * private list. Evaluation, field collection, formula text and JSON then walk that list in the
 * same order, calling each child's own hook.
 */
using System.Text;
using System.Text.Json;
using App.Strings;

namespace AlnoTo.Formeln;

/// <summary>Verknüpft mehrere Filter mit <see cref="FilterVerknuepfung.Und"/>/<see cref="FilterVerknuepfung.Oder"/> (beliebig verschachtelbar).</summary>
public sealed class FilterGruppe : FilterAusdruck
{
    private readonly FilterVerknuepfung verknuepfung;
    private readonly IReadOnlyList<FilterAusdruck> teile;

    /// <summary>
    /// Rejects a null sequence, any link other than Und or Oder, and null elements. Because the
    /// parts are copied into a new list, later changes to the caller's collection do not affect
    /// this group.
    /// </summary>
    public FilterGruppe(FilterVerknuepfung verknuepfung, IEnumerable<FilterAusdruck> teile)
    {
        ArgumentNullException.ThrowIfNull(teile);

        if (verknuepfung is not (FilterVerknuepfung.Und or FilterVerknuepfung.Oder))
        {
            throw new ArgumentOutOfRangeException(nameof(verknuepfung));
        }

        var liste = new List<FilterAusdruck>();
        foreach (FilterAusdruck teil in teile)
        {
            liste.Add(teil ?? throw new ArgumentException(StringTable.GetString241(), nameof(teile)));
        }

        this.verknuepfung = verknuepfung;
        this.teile = liste;
    }

    /// <summary>Die Verknüpfung aller Teile untereinander (Und/Oder).</summary>
    public FilterVerknuepfung Verknuepfung => verknuepfung;

    /// <summary>Die enthaltenen Teilfilter; darf auch verschachtelte Gruppen enthalten.</summary>
    public IReadOnlyList<FilterAusdruck> Teile => teile;

    /// <inheritdoc/>
    public override bool Erfuellt(IFormelKontext kontext)
    {
        // Evaluation stops at the first part that decides the result: for Und the first false part
        // returns false, and for Oder the first true part returns true. If no part decides it, the
        // loop ends with the link's neutral result, so an empty Und group is true and an empty
        // Oder group is false. For parts [true, false, true], Und returns false at the second
        // part.
        bool istUnd = verknuepfung is FilterVerknuepfung.Und;
        foreach (FilterAusdruck teil in teile)
        {
            if (teil.Erfuellt(kontext) != istUnd)
            {
                return !istUnd;
            }
        }

        return istUnd;
    }

    internal override void CollectFields(List<string> ziel)
    {
        foreach (FilterAusdruck teil in teile)
        {
            teil.CollectFields(ziel);
        }
    }

    internal override void AppendFormula(StringBuilder builder)
    {
        bool istUnd = verknuepfung is FilterVerknuepfung.Und;
        // An empty group writes one fixed text for its link and returns. Otherwise an opening text
        // is written, then the parts joined by a separator, then a closing bracket.
        if (teile.Count is 0)
        {
            builder.Append(istUnd ? StringTable.GetString47() : StringTable.GetString46());
            return;
        }

        builder.Append(istUnd ? StringTable.GetString243() : StringTable.GetString242());
        for (int zaehler = 0; zaehler < teile.Count; zaehler++)
        {
            if (zaehler > 0)
            {
                builder.Append(StringTable.GetString49());
            }

            teile[zaehler].AppendFormula(builder);
        }

        builder.Append(')');
    }

    internal override void WriteJson(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        // The array is written under the same Und or Oder key that Lese looks for, so an empty
        // group is written as an empty array, which LeseTeile accepts.
        writer.WriteStartArray(verknuepfung is FilterVerknuepfung.Und ? StringTable.GetString3() : StringTable.GetString4());
        foreach (FilterAusdruck teil in teile)
        {
            teil.WriteJson(writer);
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}
