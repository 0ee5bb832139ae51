using AlnoTo.Pdf.Interactive;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;


namespace AlnoTo.Layout.Pdf;


/// <summary>
/// Eine einzelne Option innerhalb einer Radio-Gruppe — ein Export-Wert plus
/// die Position ihres Widgets auf der Seite.
/// </summary>
public sealed record RadioOption(string ExportValue, double X, double Y, double Width, double Height);


/// <summary>Optionen einer Radio-Gruppe.</summary>
public sealed class RadioGroupOptions : FormFieldAppearanceOptions
{
    /// <summary>
    /// Export-Wert der anfänglich ausgewählten Option. <c>null</c> = keine
    /// Auswahl initial.
    /// </summary>
    public string? SelectedValue { get; set; }


    /// <summary>
    /// Wenn <c>true</c>, kann die ausgewählte Option nicht durch erneutes
    /// Klicken auf sich selbst aufgehoben werden (<c>NoToggleToOff</c> im
    /// ISO-32000-Sinn).
    /// </summary>
    public bool NoToggleToOff { get; set; }


    /// <inheritdoc cref="FormFieldFlags.ReadOnly"/>
    public bool ReadOnly { get; set; }


    /// <inheritdoc cref="FormFieldFlags.Required"/>
    public bool Required { get; set; }
}


/// <summary>Anstehendes Kontrollkästchen.</summary>
public sealed class PendingCheckBoxField : PendingFormField
{
    /// <summary>
    /// The check box keeps the given options object as it is; its appearance and state come only
    /// from CheckBoxOptions.
    /// </summary>
    public PendingCheckBoxField(string name, PdfRectangle rect, CheckBoxOptions options) : base(name, rect)
    {
        Options = options;
    }


    /// <summary>Die Optionen.</summary>
    public CheckBoxOptions Options { get; }
}


/// <summary>
/// Anstehende Radiogruppe. Der Aufrufer gibt die fertigen Optionen an
/// (Export-Wert + Position) sowie die gruppenweiten Optionen.
/// </summary>
public sealed class PendingRadioGroupField : PendingFormField
{
    /// <summary>
    /// The field rect is the group's own rectangle, while every RadioOption carries its own widget
    /// rectangle. Nothing here checks that the list is non-empty or that SelectedValue matches one
    /// of the ExportValues.
    /// </summary>
    public PendingRadioGroupField(string name, PdfRectangle rect, IReadOnlyList<RadioOption> options, RadioGroupOptions groupOptions) : base(name, rect)
    {
        // The list and the group options are kept by reference, so the caller's later changes to
        // them still show here.
        Options = options;
        GroupOptions = groupOptions;
    }


    /// <summary>Die Optionen + ihre Widget-Rechtecke.</summary>
    public IReadOnlyList<RadioOption> Options { get; }


    /// <summary>Gruppenweite Optionen.</summary>
    public RadioGroupOptions GroupOptions { get; }
}
