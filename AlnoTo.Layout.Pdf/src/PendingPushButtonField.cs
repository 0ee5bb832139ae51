using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>Schaltfläche im Ausstehend-Zustand.</summary>
public sealed class PendingPushButtonField : PendingFormField
{
    /// <summary>Optionen.</summary>
    public PushButtonOptions Options { get; }

    /// <summary>Erzeugt ein neues Pending Push Button Feld.</summary>
    public PendingPushButtonField(string name, PdfRectangle rect, PushButtonOptions options)
        : base(name, rect) => Options = options;
}
