using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Setzt, liest und entfernt die Seitenboxen einer <see cref="PdfEditor"/>.
///
/// Wirkung auf den Inhalt: <see cref="PageBoxKind.Crop"/> zeigt nur den Ausschnitt
/// &lt; MediaBox auf jeder Ausgabe (Bildschirm wie Druck), <see cref="PageBoxKind.Trim"/>,
/// <see cref="PageBoxKind.Bleed"/>, <see cref="PageBoxKind.Art"/> wirken ausschliesslich auf
/// Druckereien und Prepress — Anzeigeprogramme am Bildschirm ignorieren sie. <see cref="PageBoxKind.Crop"/>
/// ist damit die einzige Box, die am Ausgabepixel ein Dokument veraendert.
/// </summary>
public static class PageBoxEditor
{
    /// <summary>Setzt eine Seitenbox; ein fehlender Array-Eintrag <c>MediaBox</c> wird ueber den Seitenbaum geerbt.</summary>
    /// <param name="editor">Editor.</param>
    /// <param name="pageIndex">0-basierter Seitenindex.</param>
    /// <param name="kind">Boxart.</param>
    /// <param name="rect">Rahmen in PDF-Koordinaten, x rechts, y oben.</param>
    /// <exception cref="ArgumentOutOfRangeException">Seitenindex ausserhalb des Dokuments.</exception>
    /// <exception cref="ArgumentException">Entarteter Rahmen (negative oder nulle Breite/Hoehe) oder nicht-endlich.</exception>
    /// <exception cref="InvalidOperationException">Die neue Box wuerde ausserhalb ihrer nach ISO 32000-1 §14.11.2 umschliessenden Box liegen.</exception>
    public static void SetBox(PdfEditor editor, int pageIndex, PageBoxKind kind, PdfRectangle rect)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(rect);
        (PdfDictionary page, PdfObjectId pageId) = ResolvePage(editor, pageIndex);
        // Zero width is rejected, e.g. [0 0 0 792]. So is a rectangle with right left of left,
        // because corners are not swapped here.
        if (!IsFinite(rect) || rect.Right <= rect.Left || rect.Top <= rect.Bottom)
            throw new ArgumentException(
                $"Der Rahmen [{rect.Left} {rect.Bottom} {rect.Right} {rect.Top}] ist entartet oder " +
                $"nicht-endlich; ein Seitenrahmen braucht eine positive Breite und Hoehe.", nameof(rect));

        // MediaBox ist das erzeugende Fenster im Ausgabepixelraum; sie wird notfalls ueber den
        // Seitenbaum geerbt und bildet die Grenze fuer die Containment-Pruefung.
        PdfRectangle media = MediaBox(editor.Document.Resolver, page);
        // Every box must lie inside the media box. When the page has none, it is inherited from an
        // ancestor page node.
        RequireInside(rect, media, kind, "die /MediaBox");

        // Crop is checked only against MediaBox. Trim and Art must fit inside an existing
        // BleedBox, and a new BleedBox must enclose existing Trim and Art boxes. A missing box is
        // not checked, so Trim may be set before Bleed, and Bleed is then checked against it.
        switch (kind)
        {
            case PageBoxKind.Trim:
            case PageBoxKind.Art:
                if (TryGetBox(editor.Document.Resolver, page, "BleedBox") is { } bleed) RequireInside(rect, bleed, kind, "die vorhandene /BleedBox");
                break;
            case PageBoxKind.Bleed:
                if (TryGetBox(editor.Document.Resolver, page, "TrimBox") is { } trim) RequireContains(rect, trim, "Die neue /BleedBox", "die vorhandene /TrimBox");
                if (TryGetBox(editor.Document.Resolver, page, "ArtBox") is { } art) RequireContains(rect, art, "Die neue /BleedBox", "die vorhandene /ArtBox");
                break;
        }

        // Stored as a direct array on the page, replacing any value there.
        page[KeyOf(kind)] = ToArray(rect);
        editor.Touch(pageId);
    }

    /// <summary>Liest eine Box der Seite; <c>CropBox</c> wird dabei ueber den Seitenbaum geerbt.</summary>
    /// <param name="editor">Editor.</param>
    /// <param name="pageIndex">0-basierter Seitenindex.</param>
    /// <param name="kind">Boxart.</param>
    /// <returns>Rahmen oder <see langword="null"/>, wenn kein gueltiger Eintrag gefunden wurde.</returns>
    public static PdfRectangle? GetBox(PdfEditor editor, int pageIndex, PageBoxKind kind)
    {
        ArgumentNullException.ThrowIfNull(editor);
        (PdfDictionary page, _) = ResolvePage(editor, pageIndex);
        return TryGetBox(editor.Document.Resolver, page, KeyOf(kind));
    }

    /// <summary>Entfernt den Box-Eintrag direkt an der Seite.</summary>
    /// <param name="editor">Editor.</param>
    /// <param name="pageIndex">0-basierter Seitenindex.</param>
    /// <param name="kind">Boxart.</param>
    /// <returns><see langword="true"/>, wenn die Box an der Seite vorhanden war.</returns>
    public static bool RemoveBox(PdfEditor editor, int pageIndex, PageBoxKind kind)
    {
        ArgumentNullException.ThrowIfNull(editor);
        (PdfDictionary page, PdfObjectId pageId) = ResolvePage(editor, pageIndex);
        // Only the entry on the page itself is removed. An inherited CropBox still applies
        // afterwards, and GetBox keeps returning it.
        if (!page.ContainsKey(KeyOf(kind))) return false;
        page.Remove(KeyOf(kind));
        editor.Touch(pageId);
        return true;
    }

    private static (PdfDictionary, PdfObjectId) ResolvePage(PdfEditor editor, int pageIndex)
    {
        IReadOnlyList<PdfObjectId> pages = editor.PageIds;
        if (pageIndex < 0 || pageIndex >= pages.Count)
            throw new ArgumentOutOfRangeException(nameof(pageIndex),
                $"Der Seitenindex {pageIndex} liegt ausserhalb von 0..{pages.Count - 1}.");
        PdfObjectId pageId = pages[pageIndex];
        if (editor.Get(pageId) is not PdfDictionary page)
            throw new ArgumentOutOfRangeException(nameof(pageIndex),
                $"Die Seite {pageIndex} ist kein aufloesbares Dictionary.");
        return (page, pageId);
    }

    private static string KeyOf(PageBoxKind kind) => kind switch
    {
        PageBoxKind.Crop => "CropBox",
        PageBoxKind.Trim => "TrimBox",
        PageBoxKind.Bleed => "BleedBox",
        PageBoxKind.Art => "ArtBox",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    private static PdfRectangle MediaBox(ObjectResolver resolver, PdfDictionary page)
    {
        (double left, double bottom, double right, double top) = PageEditing.MediaBox(resolver, page);
        return new PdfRectangle(left, bottom, right, top);
    }

    private static PdfRectangle? TryGetBox(ObjectResolver resolver, PdfDictionary page, string key)
    {
        // Only MediaBox and CropBox are inherited through Parent. The other boxes are read from
        // the page alone.
        bool inheritable = key is "MediaBox" or "CropBox";
        PdfDictionary? current = page;
        int guard = 0;
        // The guard stops after 64 levels, so a Parent chain that loops cannot hang the walk.
        while (current != null && guard++ < 64)
        {
            // An entry that is not a four-element array is treated as absent. For inheritable keys
            // the search then goes on to the parent.
            if (resolver.Resolve(current.TryGetValue(key, out PdfObject? raw) ? raw : null) is PdfArray array
                && array.Count == 4)
                return FromArray(array);
            if (!inheritable) return null;
            current = resolver.Resolve(current.TryGetValue("Parent", out PdfObject? parent) ? parent : null) as PdfDictionary;
        }
        return null;
    }

    private static PdfRectangle FromArray(PdfArray array)
    {
        double x0 = PageEditing.Number(array[0]), y0 = PageEditing.Number(array[1]);
        double x1 = PageEditing.Number(array[2]), y1 = PageEditing.Number(array[3]);
        // Corners are normalised, e.g. [612 792 0 0] gives left 0, bottom 0, right 612, top 792.
        return new PdfRectangle(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
    }

    private static PdfArray ToArray(PdfRectangle rect) => new()
    {
        new PdfReal(rect.Left), new PdfReal(rect.Bottom), new PdfReal(rect.Right), new PdfReal(rect.Top),
    };

    private static bool IsFinite(PdfRectangle rect) =>
        double.IsFinite(rect.Left) && double.IsFinite(rect.Bottom)
        && double.IsFinite(rect.Right) && double.IsFinite(rect.Top);

    private static void RequireInside(PdfRectangle inner, PdfRectangle outer, PageBoxKind kind, string outerName)
    {
        // A tolerance of 1e-6 points lets a box equal to its outer box pass despite rounding, e.g.
        // a right edge of 612.0000004 against 612.
        if (inner.Left < outer.Left - 1e-6 || inner.Bottom < outer.Bottom - 1e-6
            || inner.Right > outer.Right + 1e-6 || inner.Top > outer.Top + 1e-6)
            throw new InvalidOperationException(
                $"Der Rahmen /{KeyOf(kind)} [{inner.Left} {inner.Bottom} {inner.Right} {inner.Top}] ragt " +
                $"aus {outerName} [{outer.Left} {outer.Bottom} {outer.Right} {outer.Top}] hinaus. " +
                $"ISO 32000-1 §14.11.2 verlangt ArtBox ⊆ BleedBox ⊆ MediaBox und CropBox ⊆ MediaBox.");
    }

    private static void RequireContains(PdfRectangle outer, PdfRectangle inner, string outerName, string innerName)
    {
        if (inner.Left < outer.Left - 1e-6 || inner.Bottom < outer.Bottom - 1e-6
            || inner.Right > outer.Right + 1e-6 || inner.Top > outer.Top + 1e-6)
            throw new InvalidOperationException(
                $"{outerName} [{outer.Left} {outer.Bottom} {outer.Right} {outer.Top}] umschliesst " +
                $"{innerName} [{inner.Left} {inner.Bottom} {inner.Right} {inner.Top}] nicht. " +
                $"ISO 32000-1 §14.11.2 verlangt ArtBox ⊆ BleedBox ⊆ MediaBox.");
    }
}
