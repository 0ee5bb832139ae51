/*
 * Declares a per-page check that gets the page index and canvas and adds its findings to a
 * collection the caller owns.
 */
using System.Collections.Generic;
using AlnoTo.Pdf.Pages;

namespace AlnoTo.Layout.Pdf;

public interface IPdfPreflightPruefung
{
    void Pruefe(int seitenIndex, PageCanvas seite, ICollection<PreflightIssue> befunde);
}
