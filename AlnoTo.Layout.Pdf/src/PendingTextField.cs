namespace AlnoTo.Layout.Pdf;

/// <summary>Textfeld im Ausstehend-Zustand.</summary>
public sealed class PendingTextField : PendingFormField
{
    /// <summary>Optionen.</summary>
    public TextFieldOptions Options { get; }

    /// <summary>Erzeugt ein neues Textfeld.</summary>
    public PendingTextField(string name, AlnoTo.Pdf.Pages.PdfRectangle rect, TextFieldOptions options)
        : base(name, rect) => Options = options;
}
