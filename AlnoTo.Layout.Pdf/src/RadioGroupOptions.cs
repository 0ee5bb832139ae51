namespace AlnoTo.Layout.Pdf;

/// <summary>Optionen für eine Radio-Gruppe.</summary>
public sealed class RadioGroupOptions : FormFieldAppearanceOptions
{
    /// <summary>Export-Wert der ausgewählten Option. Null = keine.</summary>
    public string? SelectedValue { get; set; }

    /// <summary>Kann nicht abgewählt werden (NoToggleToOff).</summary>
    public bool NoToggleToOff { get; set; }

    /// <summary>Schreibgeschützt.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Pflichtfeld.</summary>
    public bool Required { get; set; }
}
