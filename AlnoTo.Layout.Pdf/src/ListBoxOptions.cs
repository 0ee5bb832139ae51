using AlnoTo.Pdf.Appearances;

namespace AlnoTo.Layout.Pdf;

/// <summary>Optionen für ein Listenfeld.</summary>
public sealed class ListBoxOptions : FormFieldAppearanceOptions
{
    /// <summary>Textfarbe.</summary>
    public AppearanceColor TextColor { get; set; }

    /// <summary>Vorausgewählte Werte.</summary>
    public IReadOnlyList<string>? SelectedValues { get; set; }

    /// <summary>Mehrfachauswahl erlaubt.</summary>
    public bool MultiSelect { get; set; }

    /// <summary>Einträge alphabetisch sortieren.</summary>
    public bool Sort { get; set; }

    /// <summary>Schreibgeschützt.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Pflichtfeld.</summary>
    public bool Required { get; set; }
}
