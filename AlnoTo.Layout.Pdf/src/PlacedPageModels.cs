using AlnoTo.Pdf.Objects;

namespace AlnoTo.Layout.Pdf;

/// <summary>Ein Bild, das eine platzierte Quelle verwendet, und wie stark es auf der Zielseite erscheint.</summary>
/// <param name="SourceKey">Der Schluessel der Quelle; zusammen mit der Objektnummer entsteht der Bildbestand.</param>
/// <param name="ObjectNumber">Die Nummer des Bildobjekts in eben dieser Quelle.</param>
/// <param name="Image">
///     Das verkleinerte Bild. Es <em>ersetzt</em> das Original lediglich in der Kopierzuordnung der Quelle; das
///     Quelldokument selbst wird nicht veraendert.
/// </param>
public sealed record PlacedPageImageReplacement(string SourceKey, int ObjectNumber, PdfStream Image);

/// <summary>
///     Der Plan fuer die Bildneuabtastung einer Druckvorlage, die Fremdseiten einbettet.
/// </summary>
/// <param name="Replacements">Die neu erzeugten Bilder.</param>
/// <param name="Findings">Die ausgelassenen Bilder, je mit Kontext und Grund.</param>
public sealed record PlacedPageDownsamplePlan(
    IReadOnlyList<PlacedPageImageReplacement> Replacements, IReadOnlyList<(string Context, string Reason)> Findings);

/// <summary>
///     Verkleinert die Bilder eingebetteter Fremdseiten auf die Druckaufloesung.
/// </summary>
/// <remarks>
///     Ein Bild wird ueber seinen Schluessel (Quelle, Objektnummer) <em>ein</em> Mal behandelt, egal wie viele
///     platzierte Seiten es verwenden; seine Platzierungen werden aus allen Verwendern gesammelt. Das Quelldokument
///     wird nie veraendert: die Ersetzung landet nur in der Kopierzuordnung der Quelle.
/// </remarks>
public static class PlacedPageImageDownsampler
{
    /// <summary>
    ///     Obergrenze der XObject-Verweise, die je Seite untersucht werden.
    /// </summary>
    private const int MaxImagesPerPage = 5000;

    /// <summary>
    ///     Stellt den Plan auf, ohne das Quelldokument zu veraendern — Masken, fremde Filter und Gruende des
    ///     Verkleinerers werden zu <em>Fundstellen</em>, nicht zu Ausnahmen.
    /// </summary>
    public static PlacedPageDownsamplePlan Plan(PlacedPageRegistry registry,
        IReadOnlyList<PlacedPage> placements, double targetDpi, AlnoTo.Imaging.JpegEncoderOptions options)
    {
        var findings = new List<(string Context, string Reason)>();
        var replacements = new List<PlacedPageImageReplacement>();
        var byImage = new Dictionary<(string SourceKey, int ObjectNumber), ImageUse>();

        var entries = registry.Entries.ToDictionary(e => e.ResourceName, StringComparer.Ordinal);

        // Schritt 1: aus den Seiten sammeln. Die Skalierung stammt aus der Platzierung des Verwenders.
        foreach (var placement in placements)
            if (entries.TryGetValue(placement.ResourceName, out var entry))
                Collect(registry, entry, placement, byImage);

        // Schritt 2: je Bild entscheiden. Ausgelassene Bilder und Gruende des Verkleinerers werden zu Fundstellen.
        foreach (var ((key, number), image) in byImage)
        {
            var context = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Fremdseite/{0}", image.DisplayName);
            if (image.Skip is { } skip)
            {
                findings.Add((context, skip));
                continue;
            }

            var outcome = ImageDownsampler.Process(context, image.Bytes, image.Placements, targetDpi, options);
            if (outcome.Reason is { } reason)
            {
                findings.Add((context, reason));
                continue;
            }

            if (outcome.NewBytes is { } newBytes)
                replacements.Add(new(key, number,
                    BuildImage(image.Dictionary, newBytes, outcome.NewWidth, outcome.NewHeight)));
        }

        return new(replacements, findings);
    }

    /// <summary>Legt die Ersetzungen in den Objektbestand und merkt je Quelle die Nummernzuordnung.</summary>
    public static void Apply(PlacedPageDownsamplePlan plan, AlnoTo.Pdf.Writer.PdfObjectStore store,
        Dictionary<string, Dictionary<int, PdfReference>> copyMaps)
    {
        foreach (var replacement in plan.Replacements)
        {
            if (!copyMaps.TryGetValue(replacement.SourceKey, out var map))
                copyMaps[replacement.SourceKey] = map = [];
            // Die Objektnummer der Quelle zeigt nun auf die Ersetzung; so trifft jeder Verwender auf sie.
            map[replacement.ObjectNumber] = store.Add(replacement.Image);
        }
    }

    private static void Collect(PlacedPageRegistry registry, PlacedPageEntry entry, PlacedPage placement,
        Dictionary<(string SourceKey, int ObjectNumber), ImageUse> byImage)
    {
        var document = registry.Document(entry.SourceKey);
        var scaleX = placement.ScaleX;
        var scaleY = placement.ScaleY;
        if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) || scaleX <= 0 || scaleY <= 0) return;

        IReadOnlyList<AlnoTo.Pdf.Content.ContentOperation> operations;
        PdfDictionary? xobjects;
        int count;
        try
        {
            var page = PdfPageImporter.PageAt(document, entry.PageIndex);
            operations = AlnoTo.Pdf.Content.ContentStreamParser.Parse(PdfPageImporter.ContentBytes(document, page));
            xobjects = XObjectResources(document, page);
        }
        catch (Exception exception) when (AlnoTo.Pdf.Pages.ObjectGraphCopy.IsRecoverable(exception))
        {
            return;
        }

        if (xobjects is null) return;

        var content = AlnoTo.Pdf.Content.GraphicsContentWalker.Walk(operations);
        count = 0;
        foreach (var reference in content.XObjects)
        {
            if (++count > MaxImagesPerPage) return;
            if (!xobjects.TryGetValue(reference.Name, out var target) || target is not PdfReference pointer) continue;

            PdfObject? xobject;
            try
            {
                xobject = document.Resolver.GetObject(pointer.Id);
            }
            catch (Exception exception) when (AlnoTo.Pdf.Pages.ObjectGraphCopy.IsRecoverable(exception))
            {
                continue; // Ein nicht aufloesbares Objekt wird uebersprungen.
            }

            if (xobject is not PdfStream image
                || image.Dictionary["Subtype"] is not PdfName { Value: "Image" }) continue;

            var key = (entry.SourceKey, pointer.Id.Number);
            if (!byImage.TryGetValue(key, out var use))
            {
                use = Describe(reference.Name, image);
                byImage[key] = use;
            }

            if (use.Skip is not null) continue;

            // Jede Verwendung wird fuer sich gemessen; das Bild sammelt die Platzierungen ALLER Verwendungen.
            var ctm = reference.Ctm;
            var width = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B) * scaleX;
            var height = Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D) * scaleY;
            use.Placements.Add(new(use.DisplayName, PixelSize(image.Dictionary, "Width"),
                PixelSize(image.Dictionary, "Height"), width, height, placement.TargetPageIndex));
        }
    }

    /// <summary>Entscheidet einmal je Bild, ob die Bytes des Stroms als JPEG-Datei vorliegen.</summary>
    private static ImageUse Describe(string name, PdfStream image)
    {
        var dictionary = image.Dictionary;
        if (dictionary.ContainsKey("SMask") || dictionary.ContainsKey("Mask"))
            return new()
            {
                DisplayName = name,
                Skip = "Das Bild traegt eine Transparenzmaske (/SMask oder /Mask). Sie muesste mitskaliert " +
                       "werden — eine halb skalierte Maske waere ein stiller Fehler. Das Bild bleibt unveraendert " +
                       "in voller Aufloesung eingebettet.",
            };

        var filter = dictionary["Filter"];
        var dct = filter is PdfName { Value: "DCTDecode" } || filter is PdfArray { Count: 1 } array
                                                           && array[0] is PdfName { Value: "DCTDecode" };
        if (!dct)
            return new()
            {
                DisplayName = name,
                Skip = "Das Bild ist mit " + DescribeFilter(filter) + " kodiert. Nur /DCTDecode laesst sich " +
                       "hier behandeln — dort sind die Rohbytes des Stroms eine vollstaendige JPEG-Datei. Das " +
                       "Bild bleibt unveraendert in voller Aufloesung eingebettet.",
            };

        return new() { DisplayName = name, Dictionary = dictionary, Bytes = image.RawData.ToArray() };
    }

    /// <summary>Baut das ersetzende Bild auf dem Stromwoerterbuch des Originals auf.</summary>
    private static PdfStream BuildImage(PdfDictionary original, byte[] bytes, int width, int height)
    {
        var dictionary = new PdfDictionary();
        foreach (var (key, value) in original.Entries)
            dictionary[key] = value;

        dictionary["Width"] = new PdfInteger(width);
        dictionary["Height"] = new PdfInteger(height);
        dictionary["Length"] = new PdfInteger(bytes.Length);
        return new(dictionary, bytes);
    }

    /// <summary>Das XObject-Woerterbuch aus den geerbten <c>/Resources</c> einer Quellseite.</summary>
    private static PdfDictionary? XObjectResources(AlnoTo.Pdf.Structure.PdfDocument source, PdfDictionary page)
    {
        if (source.Resolver.Resolve(PdfPageImporter.InheritedResources(source, page)) is not PdfDictionary resources)
            return null;

        return source.Resolver.Resolve(resources["XObject"]) as PdfDictionary;
    }

    private static int PixelSize(PdfDictionary dictionary, string key) =>
        dictionary[key] is PdfInteger { Value: > 0 and <= int.MaxValue } value ? (int)value.Value : 0;

    private static string DescribeFilter(PdfObject? filter) => filter switch
    {
        PdfName name => "/" + name.Value,
        PdfArray array => string.Join(" + ", array.Select(f => f is PdfName n ? "/" + n.Value : "?")),
        null => "gar keinem Filter (roher Abtaststrom)",
        _ => "einem unbekannten Filter",
    };

    /// <summary>Ein Planeintrag: das Bild, wie seine Verwender es anzeigen.</summary>
    private sealed class ImageUse
    {
        /// <summary>Der Name des Bildes in der Ressource des Verwenders.</summary>
        public string DisplayName { get; init; } = string.Empty;

        /// <summary>Das Stromwoerterbuch (nur gesetzt, wenn das Bild verarbeitbar ist).</summary>
        public PdfDictionary? Dictionary { get; init; }

        /// <summary>Die Rohbytes des Stroms (nur gesetzt, wenn das Bild verarbeitbar ist).</summary>
        public byte[]? Bytes { get; init; }

        /// <summary>Die Platzierungen dieses Bildes auf den Zielseiten.</summary>
        public List<PlacedImage> Placements { get; } = [];

        /// <summary>Der Grund, weshalb das Bild ausgelassen wird (null, wenn es verarbeitbar ist).</summary>
        public string? Skip { get; init; }
    }
}
