using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>Combo-Box im Ausstehend-Zustand.</summary>
public sealed class PendingComboBoxField : PendingFormField
{
    /// <summary>Optionen.</summary>
    public IReadOnlyList<string> Options { get; }

    /// <summary>Combo-Optionen.</summary>
    public ComboBoxOptions ComboOptions { get; }

    /// <summary>Erzeugt ein neues Pending Combo Box Feld.</summary>
    public PendingComboBoxField(string name, PdfRectangle rect, IReadOnlyList<string> options, ComboBoxOptions comboOptions)
        : base(name, rect)
    {
        // The entry list and options are kept by reference, so later edits by the caller remain
        // visible through this field.
        Options = options;
        ComboOptions = comboOptions;
    }
}
