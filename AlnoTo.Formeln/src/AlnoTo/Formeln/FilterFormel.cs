using System.Text;
using System.Text.Json;
using App.Strings;

namespace AlnoTo.Formeln;

/// <summary>
/// Wertet eine frei formulierte Formel als Filter aus: wahr, wenn sie gegen den Kontext eine Zahl
/// oder einen Wahrheitswert liefert, der als wahr gilt.
/// </summary>
public sealed class FilterFormel : FilterAusdruck
{
    private readonly Formel formel;

    public FilterFormel(Formel formel)
    {
        this.formel = formel ?? throw new ArgumentNullException(nameof(formel));
    }

    /// <summary>Die auszuwertende Formel.</summary>
    public Formel Formel => formel;

    /// <inheritdoc/>
    public override bool Erfuellt(IFormelKontext kontext)
    {
        var ergebnis = Formel.Auswerten(kontext);
        // Only a number or boolean result can pass. Text, date or empty results always count as
        // false.
        return (ergebnis.Art is FormelArt.Zahl or FormelArt.Wahrheitswert) && ergebnis.Wahrheitswert;
    }

    internal override void CollectFields(List<string> ziel)
    {
        foreach (string feld in formel.Felder)
        {
            AddDistinctField(ziel, feld);
        }
    }

    internal override void AppendFormula(StringBuilder builder)
    {
        // Ein führendes „=" wird im Filtertext weggelassen.
        string text = Formel.Text.Trim();
        if (text.StartsWith('='))
        {
            // Spaces after the "=" are dropped as well, so "= a > 1" becomes "a > 1".
            text = text[1..].TrimStart();
        }

        builder.Append(text);
    }

    internal override void WriteJson(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        // JSON stores the trimmed text AppendFormula produces, not Formel.Text, and reading it
        // back parses that text again.
        var text = new StringBuilder();
        AppendFormula(text);
        writer.WriteString(StringTable.GetString6(), text.ToString());
        writer.WriteEndObject();
    }
}
