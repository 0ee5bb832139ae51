/*
 * Runs one PDF job named by the first argument on the files given after it. The jobs render a page
 * or a single ink separation to PNG, make thumbnails, compare two PNGs pixel by pixel, print page
 * fingerprints, extract text runs, lines, images and outlines, check redactions, and write a copy
 * without metadata. Numeric arguments are parsed with the current culture. A missing or unknown
 * job exits with 2.
 */
using AlnoTo.Pdf.Extraction;
using AlnoTo.Pdf.Rendering;
using AlnoTo.Pdf.Rendering.Schwaerzung;

// dotnet run --project examples/AlnoTo.Pdf.Rendering -- JOB INPUT...
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: render PDF SEITE DPI AUS.png | separation PDF SEITE C|M|Y|K DPI AUS.png | thumbnails PDF LANGE ZIELORDNER | diff A.png B.png | fingerprints PDF"
        + " | text PDF | lines PDF | images PDF ZIELORDNER | outlines PDF | redaction PDF | nometadata PDF AUS.pdf");
    return 2;
}
switch (args[0])
{
    case "render":
    {
        var canvas = PdfRenderer.RenderPageToCanvas(File.ReadAllBytes(args[1]), int.Parse(args[2]), double.Parse(args[3]));
        File.WriteAllBytes(args[4], canvas.ToPng());
        Console.WriteLine($"{canvas.Width}x{canvas.Height} -> {args[4]}");
        break;
    }
    case "separation":
    {
        // Any value other than "C", "M" or "Y", including lower case, selects black.
        var ink = args[3] switch { "C" => InkChannel.Cyan, "M" => InkChannel.Magenta, "Y" => InkChannel.Yellow, _ => InkChannel.Black };
        File.WriteAllBytes(args[5], SeparationRenderer.RenderSeparation(File.ReadAllBytes(args[1]), int.Parse(args[2]), ink, double.Parse(args[4])));
        Console.WriteLine($"{ink} -> {args[5]}");
        break;
    }
    case "thumbnails":
    {
        // LANGE is parsed as a long and passed to RenderThumbnails along with the document.
        var thumbnails = PdfRenderer.RenderThumbnails(File.ReadAllBytes(args[1]), long.Parse(args[2]));
        Directory.CreateDirectory(args[3]);
        // Files are numbered from 1: the first thumbnail becomes seite-1.png.
        for (var i = 0; i < thumbnails.Count; i++) File.WriteAllBytes(Path.Combine(args[3], $"seite-{i + 1}.png"), thumbnails[i]);
        Console.WriteLine($"{thumbnails.Count} Vorschaubilder -> {args[3]}");
        break;
    }
    case "diff":
        // The P2 format prints the returned fraction as a percentage with two decimals, so 0.0123
        // becomes 1.23 %, with the symbol placed according to the current culture.
        Console.WriteLine($"{PdfRenderer.PixelDifference(File.ReadAllBytes(args[1]), File.ReadAllBytes(args[2])):P2} der Bildpunkte weichen ab");
        break;
    case "fingerprints":
        foreach (var fingerprint in PdfRenderer.PageFingerprints(File.ReadAllBytes(args[1]))) Console.WriteLine(fingerprint);
        break;
    case "text":
        foreach (var run in PageTextExtractor.Extract(File.ReadAllBytes(args[1])))
            Console.WriteLine($"{run.PageIndex} {run.X,8:F1} {run.Y,8:F1} {run.FontSize,5:F1} {run.Text}");
        break;
    case "lines":
        // The same runs as the text job are grouped into lines by TextZeilen.Bilden.
        Console.WriteLine(TextZeilen.Bilden(PageTextExtractor.Extract(File.ReadAllBytes(args[1]))));
        break;
    case "images":
    {
        var result = ImageExporter.Export(File.ReadAllBytes(args[1]));
        Directory.CreateDirectory(args[2]);
        foreach (var image in result.Images)
        {
            File.WriteAllBytes(Path.Combine(args[2], image.FileName), image.Bytes);
            Console.WriteLine($"{image.FileName} {image.Width}x{image.Height} {image.Format}");
        }
        // Problems found during export are listed after all exported images, with their page and
        // object number.
        foreach (var issue in result.Issues) Console.WriteLine($"Seite {issue.PageIndex} Objekt {issue.ObjectNumber}: {issue.Code} {issue.Message}");
        break;
    }
    case "outlines":
        // A local recursive function that prints each outline entry and then its children, two
        // spaces deeper.
        void Print(IReadOnlyList<ExtractedOutline> items, string indent)
        {
            foreach (var item in items)
            {
                Console.WriteLine($"{indent}{item.Title} -> Seite {item.DestinationPageIndex}");
                Print(item.Children, indent + "  ");
            }
        }
        Print(OutlineExtractor.Extract(File.ReadAllBytes(args[1])), "");
        break;
    case "redaction":
    {
        var bericht = Schwaerzungspruefung.Pruefe(File.ReadAllBytes(args[1]));
        foreach (var fund in bericht.Funde) Console.WriteLine(fund);
        // Page texts are numbered from 0 here, unlike the thumbnail file names.
        for (var i = 0; i < bericht.Seitentexte.Count; i++) Console.WriteLine($"Seite {i}: {bericht.Seitentexte[i]}");
        break;
    }
    case "nometadata":
        // Only the output path is printed after the metadata-free copy is written.
        File.WriteAllBytes(args[2], Schwaerzungspruefung.OhneMetadaten(File.ReadAllBytes(args[1])));
        Console.WriteLine(args[2]);
        break;
    default:
        Console.Error.WriteLine("unbekannter JOB " + args[0]);
        return 2;
}
return 0;
