using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Forms;

/// <summary>Form reading on a loaded document, through <see cref="AcroFormInspector"/>.</summary>
public static class PdfDocumentFormExtensions
{
    /// <summary>The terminal fields of the document's AcroForm; empty without one.</summary>
    public static IReadOnlyList<PdfFormField> GetFormFields(this PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var acroForm = document.Resolver.Resolve<PdfDictionary>(document.Catalog["AcroForm"]);
        return acroForm is null ? [] : new AcroFormInspector(document.Resolver, document.Catalog).InspectFields(acroForm);
    }

    /// <summary>How the document uses XFA.</summary>
    public static XfaClassification GetXfaClassification(this PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var acroForm = document.Resolver.Resolve<PdfDictionary>(document.Catalog["AcroForm"]);
        return new AcroFormInspector(document.Resolver).ClassifyXfa(acroForm, document.Catalog);
    }
}
