using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using Wellavik.PDFTools.Extraction;

namespace Wellavik.PDFTools.Editing;

/// <summary>
/// Bild-Bearbeitung: Bilder einer Seite auflisten, ein Bild unter Beibehaltung seiner Platzierung durch ein
/// anderes ersetzen, ein Bild verschieben/skalieren und ein Bild entfernen. Ersetzen biegt den Namen im
/// <c>Do</c>-Operator auf die neu eingebettete Ressource um; Verschieben ersetzt ausschliesslich die direkt
/// vorangehende <c>cm</c>-Matrix und lehnt jede andere Form ab. Form-XObjects und Inline-Bilder werden
/// nicht bearbeitet.
/// </summary>
public static class PdfImageEditor
{
    /// <summary>Die Bilder der Seite <paramref name="pageIndex"/> laut <see cref="PageGraphicsExtractor"/>; leer bei ungueltigem Seitenindex.</summary>
    public static IReadOnlyList<ImageElement> ListImages(ReadOnlyMemory<byte> pdf, int pageIndex)
    {
        var graphics = PageGraphicsExtractor.Extract(pdf);
        // The whole document is extracted even though only one page is returned.
        return pageIndex >= 0 && pageIndex < graphics.Count ? graphics[pageIndex].Images : [];
    }

    /// <summary>
    /// Ersetzt das Bild des Bild-<c>Do</c>-Operators <paramref name="operationIndex"/> unter Beibehaltung
    /// seiner Platzierung: das neue Bild wird als Ressource eingebettet und der Name im <c>Do</c>-Operator
    /// darauf umgebogen; alle uebrigen Operatoren bleiben unveraendert.
    /// </summary>
    /// <param name="newImageBytes">Rastergrafik, die von <c>RasterImage.Parse</c> gelesen werden kann.</param>
    public static PdfImageEditResult ReplaceImage(ReadOnlyMemory<byte> pdf, int pageIndex, int operationIndex, ReadOnlyMemory<byte> newImageBytes)
    {
        // Every refusal returns a copy of the input bytes, never a partially edited document.
        var editor = PdfEditor.TryOpen(pdf);
        if (editor is null)
            return new PdfImageEditResult(pdf.ToArray(), false, "Dokument nicht ladbar/verschluesselt.");

        try
        {
            if (pageIndex < 0 || pageIndex >= editor.PageIds.Count || editor.Get(editor.PageIds[pageIndex]) is not PdfDictionary page)
                return new PdfImageEditResult(pdf.ToArray(), false, "Seite nicht gefunden.");

            var pageContent = PageContentEditor.TryOpenPage(editor, pageIndex);
            if (pageContent is null)
                return new PdfImageEditResult(pdf.ToArray(), false, "Seite nicht oeffenbar.");

            var resolver = editor.Document.Resolver;
            var ops = pageContent.Read();

            var verified = VerifyImageDo(resolver, page, ops, operationIndex);
            if (!verified.Ok)
                return new PdfImageEditResult(pdf.ToArray(), false, verified.Message);

            // Nur die eigenen /Resources der Seite und darin die XObject-Unterressource werden bearbeitet
            var resourcesPdf = page.TryGetValue("Resources", out var rPage) ? rPage : null;
            // Verification accepts inherited resources, but editing needs the page's own
            // /Resources with its own XObject entry. If /Resources exists but has no XObject
            // entry, the edit is refused as well.
            var resources = resolver.Resolve(resourcesPdf) as PdfDictionary;
            var xObjectsPdf = resources is not null && resources.TryGetValue("XObject", out var entry) ? entry : null;
            var xObjects = resolver.Resolve(xObjectsPdf) as PdfDictionary;
            if (resources is null || xObjects is null)
                return new PdfImageEditResult(pdf.ToArray(), false, "Die Bild-Ressourcen sind vom /Pages-Elternknoten geerbt (keine eigenen /Resources) — Ersetzen an dieser Stelle wird nicht unterstuetzt.");

            IRasterImage newImage;
            EmbeddedImage embedded;
            try
            {
                newImage = RasterImage.Parse(newImageBytes);
            }
            catch (Exception decodeError) when (decodeError is InvalidDataException or NotSupportedException)
            {
                return new PdfImageEditResult(pdf.ToArray(), false, $"Neues Bild nicht dekodierbar ({decodeError.Message}).");
            }

            // Decoding comes first, so an unreadable image is refused before any object is
            // embedded or any name is added.
            embedded = newImage.Embed(editor.NextObjectNumber);
            editor.Adopt(embedded.Objects);

            // A fresh name is added instead of overwriting the old entry, so the old image stays
            // in the dictionary. Other Do operators that use the old name keep showing it.
            var newName = UniqueResourceName(xObjects);
            xObjects[newName] = embedded.ImageReference;

            // Platzierung (vorangehendes cm) bleibt unveraendert — nur der Name im Do-Operator wird auf
            // die neue Ressource umgebogen
            var updatedOps = ops.ToArray();
            var op = updatedOps[operationIndex];
            // Only the operand changes and the operator count stays the same, so other operation
            // indices on the page remain valid.
            updatedOps[operationIndex] = op with { Operands = [new PdfName(newName)] };
            pageContent.Write(updatedOps);

            // Geaenderte Ressourcen zurueckschreiben: das XObject-Dictionary, wenn es indirekt ist, sonst
            // das Resources-Dictionary bzw. die Seite selbst
            if (xObjectsPdf is PdfReference xoRef)
                editor.Update(xoRef.Id, xObjects);
            else if (resourcesPdf is PdfReference resRef)
                editor.Update(resRef.Id, resources);
            else
                editor.Update(editor.PageIds[pageIndex], page);

            return new PdfImageEditResult(editor.Save(), true);
        }
        catch (Exception error) when (error is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            return new PdfImageEditResult(pdf.ToArray(), false, $"Bearbeitung fehlgeschlagen ({error.Message}).");
        }
    }

    /// <summary>
    /// Verschiebt und skaliert das Bild des Bild-<c>Do</c>-Operators <paramref name="operationIndex"/>,
    /// indem die direkt vorangehende <c>cm</c>-Matrix durch
    /// <c>[newWidth 0 0 newHeight newX newY]</c> ersetzt wird. Steht unmittelbar davor kein <c>cm</c>
    /// mit sechs Operanden, wird abgelehnt.
    /// </summary>
    public static PdfImageEditResult MoveImage(ReadOnlyMemory<byte> pdf, int pageIndex, int operationIndex, double newX, double newY, double newWidth, double newHeight)
    {
        var editor = PdfEditor.TryOpen(pdf);
        if (editor is null)
            return new PdfImageEditResult(pdf.ToArray(), false, "Dokument nicht ladbar/verschluesselt.");

        try
        {
            if (pageIndex < 0 || pageIndex >= editor.PageIds.Count || editor.Get(editor.PageIds[pageIndex]) is not PdfDictionary page)
                return new PdfImageEditResult(pdf.ToArray(), false, "Seite nicht gefunden.");

            var pageContent = PageContentEditor.TryOpenPage(editor, pageIndex);
            if (pageContent is null)
                return new PdfImageEditResult(pdf.ToArray(), false, "Seite nicht oeffenbar.");

            var resolver = editor.Document.Resolver;
            var ops = pageContent.Read();

            var verified = VerifyImageDo(resolver, page, ops, operationIndex);
            if (!verified.Ok)
                return new PdfImageEditResult(pdf.ToArray(), false, verified.Message);

            // Index 0 has no predecessor, so it is refused here rather than reading index -1.
            if (operationIndex == 0)
                return new PdfImageEditResult(pdf.ToArray(), false, "Die Platzierung steht nicht in der einfachen Form 'q <Matrix> cm /Name Do' (einzelne cm-Verkettung unmittelbar vor dem Do) — automatisiertes Verschieben abgelehnt.");
            var previous = ops[operationIndex - 1];
            // Only a cm with exactly six operands directly before the Do is replaced. Any other
            // operator in between leads to refusal.
            if (previous is null || previous.Operator != "cm" || previous.Operands is null || previous.Operands.Count != 6)
                return new PdfImageEditResult(pdf.ToArray(), false, "Die Platzierung steht nicht in der einfachen Form 'q <Matrix> cm /Name Do' (einzelne cm-Verkettung unmittelbar vor dem Do) — automatisiertes Verschieben abgelehnt.");

            var updatedOps = ops.ToArray();
            // The matrix [w 0 0 h x y] maps the image's unit square to a w×h rectangle at (x, y).
            // For example, 50, 80, 100, 200 covers x 100–150 and y 200–280. Any rotation or skew
            // in the old cm is dropped. Transformations applied before this cm still apply.
            updatedOps[operationIndex - 1] = previous with
            {
                Operands =
                [
                    new PdfReal(newWidth), new PdfReal(0), new PdfReal(0), new PdfReal(newHeight),
                    new PdfReal(newX), new PdfReal(newY)
                ]
            };
            pageContent.Write(updatedOps);

            return new PdfImageEditResult(editor.Save(), true);
        }
        catch (Exception error) when (error is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            return new PdfImageEditResult(pdf.ToArray(), false, $"Bearbeitung fehlgeschlagen ({error.Message}).");
        }
    }

    /// <summary>
    /// Entfernt den Bild-<c>Do</c>-Operator <paramref name="operationIndex"/> aus dem Seiteninhalt; die
    /// uebrigen Operatoren (auch ein umgebendes <c>q</c>/<c>cm</c>/<c>Q</c>) bleiben unveraendert.
    /// </summary>
    public static PdfImageEditResult DeleteImage(ReadOnlyMemory<byte> pdf, int pageIndex, int operationIndex)
    {
        var editor = PdfEditor.TryOpen(pdf);
        if (editor is null)
            return new PdfImageEditResult(pdf.ToArray(), false, "Dokument nicht ladbar/verschluesselt.");

        try
        {
            if (pageIndex < 0 || pageIndex >= editor.PageIds.Count || editor.Get(editor.PageIds[pageIndex]) is not PdfDictionary page)
                return new PdfImageEditResult(pdf.ToArray(), false, "Seite nicht gefunden.");

            var pageContent = PageContentEditor.TryOpenPage(editor, pageIndex);
            if (pageContent is null)
                return new PdfImageEditResult(pdf.ToArray(), false, "Seite nicht oeffenbar.");

            var resolver = editor.Document.Resolver;
            var ops = pageContent.Read();

            var verified = VerifyImageDo(resolver, page, ops, operationIndex);
            if (!verified.Ok)
                return new PdfImageEditResult(pdf.ToArray(), false, verified.Message);

            // Verification guarantees at least one operation, so the capacity is never negative.
            // After the delete, every later operation index shifts down by one.
            var kept = new List<ContentOperation>(ops.Count - 1);
            for (var i = 0; i < ops.Count; i++)
            {
                if (i != operationIndex)
                    kept.Add(ops[i]);
            }

            // The surrounding q/cm/Q stay in place and draw nothing by themselves. The XObject
            // resource entry is also kept.
            pageContent.Write(kept);

            return new PdfImageEditResult(editor.Save(), true);
        }
        catch (Exception error) when (error is InvalidDataException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            return new PdfImageEditResult(pdf.ToArray(), false, $"Bearbeitung fehlgeschlagen ({error.Message}).");
        }
    }

    /// <returns><c>Ok</c>, der Ressourcenname des <c>Do</c>-Operators (leer, solange keiner ermittelt wurde) und im Fehlerfall die Meldung.</returns>
    private static (bool Ok, string Name, string? Message) VerifyImageDo(AlnoTo.Pdf.Structure.ObjectResolver resolver, PdfDictionary page, IReadOnlyList<ContentOperation> ops, int operationIndex)
    {
        if (operationIndex < 0 || operationIndex >= ops.Count)
            return (false, "", "Operationsindex liegt ausserhalb des Seiteninhalts.");

        var op = ops[operationIndex];
        if (op.Operator != "Do" || op.Operands.Count < 1 || op.Operands[0] is not PdfName nameOperand)
            return (false, "", "An dieser Stelle steht kein Bild-Do-Operator (evtl. ein Inline-Bild oder eine andere Anweisung).");

        var name = nameOperand.Value;

        var resources = PageEditing.EffectiveResources(resolver, page);
        var xObjects = resources is not null && resources.TryGetValue("XObject", out var xObjectsPdf) ? resolver.Resolve(xObjectsPdf) as PdfDictionary : null;
        // Lookup uses the effective resources, including those inherited from /Pages, so an image
        // can pass here and still be refused by ReplaceImage.
        if (xObjects is null || resolver.Resolve(xObjects[name]) is not PdfStream imageStream)
            return (false, name, "Die Bildressource ist nicht auffindbar.");

        var subtype = resolver.Resolve(imageStream.Dictionary.TryGetValue("Subtype", out var stPdf) ? stPdf : null) as PdfName;
        // A missing /Subtype is also refused, because only the exact name Image passes.
        if (subtype?.Value != "Image")
            return (false, name, $"An dieser Stelle steht kein Bild-XObject, sondern ein Form-XObject — Form-XObjects werden nicht automatisiert bearbeitet (koennten von mehreren Stellen geteilt sein).");

        return (true, name, null);
    }

    private static string UniqueResourceName(PdfDictionary xObjects)
    {
        // Erster freie Name der Folge KImgRepl0, KImgRepl1, …
        var index = 0;
        string candidate;

        do
        {
            // This yields the first free name. If KImgRepl0 and KImgRepl1 exist, the result is
            // KImgRepl2. Uniqueness holds only within this XObject dictionary.
            candidate = $"KImgRepl{index}";
            index++;
        }
        while (xObjects.ContainsKey(candidate));

        return candidate;
    }
}
