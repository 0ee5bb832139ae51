using AlnoTo.Pdf.Appearances;

namespace AlnoTo.Layout.Pdf;

/// <summary>Optionen für eine Schaltfläche.</summary>
public sealed class PushButtonOptions : FormFieldAppearanceOptions
{
    /// <summary>Beschriftung. Leerer Text = keine Beschriftung.</summary>
    public string Caption { get; set; } = string.Empty;

    /// <summary>Aktion beim Klicken.</summary>
    public PushButtonAction Action { get; set; } = PushButtonAction.Reset();

    /// <summary>Textfarbe.</summary>
    public AppearanceColor TextColor { get; set; }

    /// <summary>Schriftgrösse.</summary>
    public double FontSize { get; set; }

    /// <summary>Icon als Bilddaten (optional).</summary>
    public ReadOnlyMemory<byte>? Icon { get; set; }

    /// <summary>Schreibgeschützt.</summary>
    public bool ReadOnly { get; set; }
}
