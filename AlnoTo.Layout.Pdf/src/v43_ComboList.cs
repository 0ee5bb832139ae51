using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Interactive;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;


namespace AlnoTo.Layout.Pdf;


/// <summary>Optionen des Auswahlfelds (<c>Ch</c>, <see cref="FormFieldFlags.Combo"/>).</summary>
public sealed class ComboBoxOptions : FormFieldAppearanceOptions
{
    /// <summary>Textfarbe.</summary>
    public AppearanceColor? TextColor { get; set; }


    /// <summary>
    /// Ausgewählter Export-Wert (entspricht genau einem Text in
    /// <c>options</c>-Liste). <c>null</c> = keine Vorwahl.
    /// </summary>
    public string? SelectedValue { get; set; }


    /// <summary>
    /// <c>Edit</c>-Flag → der Nutzer kann zusätzlich zu den Vorgaben
    /// einen eigenen Wert eintippen.
    /// </summary>
    public bool Editable { get; set; }


    /// <summary>
    /// Sortiert die Options-Einträge (<c>Sort</c>-Flag).
    /// </summary>
    public bool Sort { get; set; }


    /// <inheritdoc cref="FormFieldFlags.ReadOnly"/>
    public bool ReadOnly { get; set; }


    /// <inheritdoc cref="FormFieldFlags.Required"/>
    public bool Required { get; set; }
}


/// <summary>
/// Anstehendes Auswahlfeld (Combo-Box). Combo- und List-Box sind beide
/// <c>Ch</c>-Felder; die jeweiligen Optionen stehen in
/// <see cref="ComboBoxOptions"/> bzw. <see cref="ListBoxOptions"/>.
/// </summary>
public sealed class PendingComboBoxField : PendingFormField
{
    /// <summary>
    /// Each string is both the shown text and the export value, so SelectedValue must equal one
    /// entry exactly to preselect it.
    /// </summary>
    public PendingComboBoxField(string name, PdfRectangle rect, IReadOnlyList<string> options, ComboBoxOptions comboOptions) : base(name, rect)
    {
        // The options are stored as passed and in the given order. Nothing here checks for an
        // empty list, duplicate entries, or a SelectedValue that is not in the list.
        Options = options;
        ComboOptions = comboOptions;
    }


    /// <summary>Die Optionen — sichtbarer Text gleich Export-Wert.</summary>
    public IReadOnlyList<string> Options { get; }


    /// <summary>Combo-spezifische Optionen.</summary>
    public ComboBoxOptions ComboOptions { get; }
}


/// <summary>Optionen des Listen-Felds (<c>Ch</c>, ohne <see cref="FormFieldFlags.Combo"/>).</summary>
public sealed class ListBoxOptions : FormFieldAppearanceOptions
{
    /// <inheritdoc cref="ComboBoxOptions.TextColor"/>
    public AppearanceColor? TextColor { get; set; }


    /// <summary>
    /// Initial selektierte Export-Werte. <c>null</c> = keine Vorwahl.
    /// </summary>
    public IReadOnlyList<string>? SelectedValues { get; set; }


    /// <summary><c>MultiSelect</c>-Flag.</summary>
    public bool MultiSelect { get; set; }


    /// <inheritdoc cref="ComboBoxOptions.Sort"/>
    public bool Sort { get; set; }


    /// <inheritdoc cref="FormFieldFlags.ReadOnly"/>
    public bool ReadOnly { get; set; }


    /// <inheritdoc cref="FormFieldFlags.Required"/>
    public bool Required { get; set; }
}


/// <summary>
/// Listen-Widget — siehe <see cref="PendingComboBoxField"/>.
/// </summary>
public sealed class PendingListBoxField : PendingFormField
{
    /// <summary>
    /// This has the same shape as the combo box. SelectedValues may name several entries, and
    /// nothing here checks them against MultiSelect or against the option list.
    /// </summary>
    public PendingListBoxField(string name, PdfRectangle rect, IReadOnlyList<string> options, ListBoxOptions listOptions) : base(name, rect)
    {
        // The entries are kept by reference and in the given order, and they are not checked for
        // duplicates.
        Options = options;
        ListOptions = listOptions;
    }


    /// <summary>Die Liste-Einträge.</summary>
    public IReadOnlyList<string> Options { get; }


    /// <summary>Listenspezifische Optionen.</summary>
    public ListBoxOptions ListOptions { get; }
}
