using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

/// <summary>Basisklasse eines formularfeld im Ausstehend-Zustand.</summary>
public abstract class PendingFormField
{
    /// <summary>Feldname.</summary>
    public string Name { get; }

    /// <summary>Position und Grösse.</summary>
    public PdfRectangle Rect { get; }

    /// <summary>Erzeugt ein neues Ausstehend Formularfeld.</summary>
    protected PendingFormField(string name, PdfRectangle rect)
    {
        // Name and rectangle are stored without checks, so an empty name or a zero-size rectangle
        // is accepted.
        Name = name;
        Rect = rect;
    }
}
