using AlnoTo.Pdf.Appearances;

namespace AlnoTo.Layout.Pdf;

/// <summary>Optionen für ein kombiniertes Listenfeld.</summary>
public sealed class ComboBoxOptions : FormFieldAppearanceOptions
{
    /// <summary>Textfarbe.</summary>
    public AppearanceColor TextColor { get; set; }

    /// <summary>Vorausgewählter Wert.</summary>
    public string? SelectedValue { get; set; }

    /// <summary>Freie Texteingabe neben der Auswahl erlaubt (Editable).</summary>
    public bool Editable { get; set; }

    /// <summary>Einträge alphabetisch sortieren.</summary>
    public bool Sort { get; set; }

    /// <summary>Schreibgeschützt.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Pflichtfeld.</summary>
    public bool Required { get; set; }
}
