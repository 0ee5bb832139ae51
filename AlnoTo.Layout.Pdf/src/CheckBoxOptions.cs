namespace AlnoTo.Layout.Pdf;

/// <summary>Optionen für eine Checkbox.</summary>
public sealed partial class CheckBoxOptions : FormFieldAppearanceOptions
{
    /// <summary>Aktivierung.</summary>
    public bool Checked { get; set; }

    /// <summary>Export-Wert beim Aktivieren.</summary>
    public string OnValue { get; set; } = DefaultOnValue;

    /// <summary>Schreibgeschützt.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Pflichtfeld.</summary>
    public bool Required { get; set; }
}
