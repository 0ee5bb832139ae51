/*
 * Fills an existing annotation dictionary in place with the shared markup entries. Each text
 * argument becomes an encoded PDF string and each object number an indirect reference. A null
 * optional argument leaves its key unset, while the page, the colour and both dates are written on
 * every call.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;

namespace Wellavik.PDFTools.Annotations;

/// <summary>
/// Writes the entries every markup annotation shares (ISO 32000-1 §12.5.2 and §12.5.6.2): the page, author, subject,
/// colour, opacity, dates, the annotation it replies to, rich text and review state.
/// </summary>
internal static class MarkupAnnotationWriter
{
    public static void EnrichCommon(PdfDictionary annot, PdfObjectId pageId, string? author, string? subject,
        IReadOnlyList<double> color, double? opacity, DateTimeOffset created, int? replyToNumber, string? richContents,
        string? state, string? stateModel)
    {
        annot["P"] = new PdfReference(pageId.Number, pageId.Generation);
        if (author != null)
        {
            annot["T"] = new PdfString(PdfText.EncodeString(author));
        }
        if (subject != null)
        {
            annot["Subj"] = new PdfString(PdfText.EncodeString(subject));
        }
        // The colour array is written even when the list is empty, which gives an empty C array.
        PdfArray c = new PdfArray();
        foreach (double v in color)
        {
            c.Add(new PdfReal(v));
        }
        annot["C"] = c;
        if (opacity is double ca)
        {
            annot["CA"] = new PdfReal(ca);
        }
        // One formatted timestamp serves as both creation and modification date, so a new
        // annotation reports the two as equal.
        string date = PdfDate.Format(created);
        annot["CreationDate"] = new PdfString(PdfText.EncodeString(date));
        annot["M"] = new PdfString(PdfText.EncodeString(date));
        if (replyToNumber is int irt)
        {
            // The reply target is referenced by its number alone, with the generation fixed at 0.
            annot["IRT"] = new PdfReference(irt, 0);
        }
        if (richContents != null)
        {
            annot["RC"] = new PdfString(PdfText.EncodeString(richContents));
        }
        if (state != null)
        {
            annot["State"] = new PdfString(PdfText.EncodeString(state));
        }
        if (stateModel != null)
        {
            annot["StateModel"] = new PdfString(PdfText.EncodeString(stateModel));
        }
    }
}
