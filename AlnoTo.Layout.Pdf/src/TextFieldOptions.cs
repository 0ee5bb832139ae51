using AlnoTo.Pdf.Appearances;
using AlnoTo.Text.Satz;

namespace AlnoTo.Layout.Pdf;

/// <summary>Optionen für ein Textfeld.</summary>
public sealed class TextFieldOptions : FormFieldAppearanceOptions
{
    /// <summary>Textfarbe.</summary>
    public AppearanceColor TextColor { get; set; }

    /// <summary>Vorbelegter Wert.</summary>
    public string? Value { get; set; }

    /// <summary>Schriftgrösse. 0 = auto-fit.</summary>
    public double FontSize { get; set; }

    /// <summary>Mehrzeilig.</summary>
    public bool Multiline { get; set; }

    /// <summary>Maximale Zeichenlänge. 0 = kein Limit.</summary>
    public int MaxLen { get; set; }

    /// <summary>Schreibgeschützt.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Pflichtfeld.</summary>
    public bool Required { get; set; }

    /// <summary>Passwortfeld.</summary>
    public bool Password { get; set; }

    /// <summary>Jedes Zeichen in eigener Zelle (Comb-Layout).</summary>
    public bool Comb { get; set; }

    /// <summary>Horizontale Ausrichtung.</summary>
    public TextAlignment Alignment { get; set; }
}
