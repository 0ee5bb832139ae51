/*
 * Negates one child filter. Field collection passes straight through to the child, while the
 * child's formula text and JSON are wrapped.
 */
using System.Text;
using System.Text.Json;
using App.Strings;

namespace AlnoTo.Formeln;

/// <summary>Kehrt einen anderen Filter um (z. B. eine <see cref="FilterGruppe"/> in ihrer Gesamtheit oder eine einzelne Bedingung).</summary>
public sealed class FilterNicht : FilterAusdruck
{
    private readonly FilterAusdruck teil;

    public FilterNicht(FilterAusdruck teil)
    {
        // A null child is rejected, so every hook can call the child directly.
        this.teil = teil ?? throw new ArgumentNullException(nameof(teil));
    }

    /// <summary>Der umzukehrende Filter.</summary>
    public FilterAusdruck Teil => teil;

    /// <inheritdoc/>
    public override bool Erfuellt(IFormelKontext kontext)
        => !Teil.Erfuellt(kontext);

    internal override void CollectFields(List<string> ziel)
        => Teil.CollectFields(ziel);

    internal override void AppendFormula(StringBuilder builder)
    {
        builder.Append(StringTable.GetString245());
        Teil.AppendFormula(builder);
        builder.Append(')');
    }

    internal override void WriteJson(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        // The child is written as the value of the Nicht key, which is the object shape that Lese
        // reads back recursively.
        writer.WritePropertyName(StringTable.GetString5());
        Teil.WriteJson(writer);
        writer.WriteEndObject();
    }
}
