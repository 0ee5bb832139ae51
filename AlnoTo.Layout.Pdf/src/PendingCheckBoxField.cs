using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>Checkbox im Ausstehend-Zustand.</summary>
public sealed class PendingCheckBoxField : PendingFormField
{
    /// <summary>Optionen.</summary>
    public CheckBoxOptions Options { get; }

    /// <summary>Erzeugt ein neues Pending Check Box Feld.</summary>
    public PendingCheckBoxField(string name, PdfRectangle rect, CheckBoxOptions options)
        : base(name, rect) => Options = options;
}
