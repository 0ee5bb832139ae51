using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>Listbox im Ausstehend-Zustand.</summary>
public sealed class PendingListBoxField : PendingFormField
{
    /// <summary>Optionen.</summary>
    public IReadOnlyList<string> Options { get; }

    /// <summary>Listen-Optionen.</summary>
    public ListBoxOptions ListOptions { get; }

    /// <summary>Erzeugt ein neues Pending List Box Feld.</summary>
    public PendingListBoxField(string name, PdfRectangle rect, IReadOnlyList<string> options, ListBoxOptions listOptions)
        : base(name, rect)
    {
        // The entry list and options are kept by reference, so later edits by the caller remain
        // visible through this field.
        Options = options;
        ListOptions = listOptions;
    }
}
