/*
 * Models the job side of an emulated IPP printer. IppJob carries a job's fixed request data, plus
 * a State that starts as Pending and a Document that is set later. IppJobOptions.From reads the
 * job-template attributes of a request into options. ApplyTo turns the requested orientation into
 * a page rotation and writes it back into a PDF as an incremental update.
 * IppPrinterAttributes.WriteTo fills a Get-Printer-Attributes group with fixed capabilities, and
 * derives printer-state and queued-job-count from the current job list of the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Ipp;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Writer;
using static AlnoTo.Pdf.Writer.IncrementalWriter;

namespace Wellavik.PDFTools.Printing;

/// <summary>Ein Druckauftrag der <see cref="IppPrintQueue"/>.</summary>
public sealed class IppJob
{
    /// <summary>
    /// Only stores the request values; State and Document keep their initial values until the queue
    /// changes them.
    /// </summary>
    public IppJob(int jobId, string jobName, IppJobOptions options, string documentFormat,
        string? remoteAddress, string? requestingUserName)
    {
        JobId = jobId;
        JobName = jobName;
        Options = options;
        DocumentFormat = documentFormat;
        RemoteAddress = remoteAddress;
        RequestingUserName = requestingUserName;
    }

    /// <summary>Nummer des Auftrags (<c>job-id</c>).</summary>
    public int JobId { get; }

    /// <summary>Name des Auftrags (<c>job-name</c>).</summary>
    public string JobName { get; }

    /// <summary>Die mit dem Auftrag gesendeten Auftragsoptionen.</summary>
    public IppJobOptions Options { get; }

    /// <summary>Format des Dokuments (<c>document-format</c>).</summary>
    public string DocumentFormat { get; }

    /// <summary>Adresse des Absenders.</summary>
    public string? RemoteAddress { get; }

    /// <summary>Anwender (<c>requesting-user-name</c>).</summary>
    public string? RequestingUserName { get; }

    /// <summary>Zustand; ein neuer Auftrag wartet.</summary>
    public IppJobState State { get; set; } = IppJobState.Pending;

    /// <summary>Das nach PDF gewandelte Dokument eines abgeschlossenen Auftrags.</summary>
    public ReadOnlyMemory<byte> Document { get; set; }
}

/// <summary>Ein angenommener <c>Identify-Printer</c>-Auftrag.</summary>
public sealed record IppIdentification(string Actions, string? Message, string? RemoteAddress);

/// <summary>Auftragsoptionen (Job-Template-Attribute) eines Druckauftrags.</summary>
public sealed record IppJobOptions(
    int Copies = 1,
    PrintSides Sides = PrintSides.OneSided,
    PrintColorMode ColorMode = PrintColorMode.Auto,
    PrintOrientation Orientation = PrintOrientation.Portrait)
{
    /// <summary>Liest die Auftragsoptionen aus den Job-Attributen der Anfrage.</summary>
    public static IppJobOptions From(IppMessage request)
    {
        // A missing copies attribute gives 1, and the result is clamped to at least 1 on return,
        // so 0 or -3 also become 1.
        int copies = request.Find(IppDelimiterTag.JobAttributes, "copies")?.AsInteger() ?? 1;
        // Any value other than the two two-sided keywords, including a missing attribute or
        // "one-sided", yields OneSided.
        PrintSides sides = request.Find(IppDelimiterTag.JobAttributes, "sides")?.AsText() switch
        {
            "two-sided-long-edge" => PrintSides.TwoSidedLongEdge,
            "two-sided-short-edge" => PrintSides.TwoSidedShortEdge,
            _ => PrintSides.OneSided,
        };
        // Unknown or missing print-color-mode values fall back to Auto.
        PrintColorMode color = request.Find(IppDelimiterTag.JobAttributes, "print-color-mode")?.AsText() switch
        {
            "color" => PrintColorMode.Color,
            "monochrome" => PrintColorMode.Monochrome,
            _ => PrintColorMode.Auto,
        };
        // orientation-requested: 3 portrait, 4 landscape, 5 reverse-landscape, 6 reverse-portrait.
        int? orientation = request.Find(IppDelimiterTag.JobAttributes, "orientation-requested")?.AsInteger();
        // Shifts 3..6 down to 0..3, so 4 (landscape) becomes enum value 1. The enum's underlying
        // values therefore have to follow the order in the comment above; anything outside 3..6 or
        // missing gives Portrait.
        PrintOrientation richtung = orientation is >= 3 and <= 6
            ? (PrintOrientation)(orientation.Value - 3)
            : PrintOrientation.Portrait;
        return new IppJobOptions(Math.Max(1, copies), sides, color, richtung);
    }

    /// <summary>
    /// Wendet die Optionen auf das PDF an: die gewünschte Druckrichtung dreht jede Seite
    /// (<c>/Rotate</c>). Ein nicht lesbares oder verschlüsseltes PDF bleibt unverändert.
    /// </summary>
    public ReadOnlyMemory<byte> ApplyTo(ReadOnlyMemory<byte> pdf)
    {
        // Maps the orientation to clockwise degrees; Portrait, and any value not listed, gives 0.
        int drehung = Orientation switch
        {
            PrintOrientation.Landscape => 90,
            PrintOrientation.ReverseLandscape => 270,
            PrintOrientation.ReversePortrait => 180,
            _ => 0,
        };
        // Without rotation the input is returned as is, without parsing the PDF at all.
        if (drehung == 0)
        {
            return pdf;
        }
        // A failed load, a null document or an Encrypt entry in the trailer all return the
        // original bytes unchanged instead of throwing.
        PdfLoadResult loaded = PdfDocument.Load(pdf);
        if (loaded.Status != PdfLoadStatus.Success || loaded.Document is null
            || loaded.Document.Trailer.ContainsKey("Encrypt"))
        {
            return pdf;
        }
        PdfDocument doc = loaded.Document;
        ObjectResolver resolver = doc.Resolver;
        List<PdfUpdate> updates = [];
        // Walks the page tree; ids that do not resolve to a dictionary are skipped below.
        foreach (PdfObjectId id in PageEditing.EnumeratePages(resolver, doc.Catalog))
        {
            if (resolver.Resolve(new PdfReference(id.Number, id.Generation)) is not PdfDictionary seite)
            {
                continue;
            }
            // Edits a copy, so the loaded page object stays untouched; the copy is written under
            // the same object id and replaces the page in the update.
            PdfDictionary copy = PageEditing.Copy(seite);
            // An existing Rotate may be an indirect object, so it is resolved before reading the
            // number.
            int bisher = seite["Rotate"] is { } alt ? (int)PageEditing.Number(resolver.Resolve(alt)) : 0;
            // Adds the new rotation to the existing one and keeps the result in 0..359: 270 + 90
            // gives 0, and -90 + 180 gives 90 thanks to the second +360 and modulo.
            copy["Rotate"] = new PdfInteger(((bisher + drehung) % 360 + 360) % 360);
            updates.Add(new PdfUpdate(id, copy));
        }
        // If no page was changed the original bytes come back; otherwise the changed pages are
        // appended to the original data with the old trailer.
        return updates.Count == 0 ? pdf : IncrementalWriter.AppendUpdate(pdf, updates, doc.Trailer);
    }
}

/// <summary>Die Attribute des emulierten Druckers (<c>Get-Printer-Attributes</c>).</summary>
public sealed record IppPrinterAttributes(string Name)
{
    /// <summary>Die angenommenen Dokumentformate.</summary>
    public static IReadOnlyList<string> DocumentFormats { get; } =
        ["application/pdf", "application/postscript", "image/pwg-raster", "image/urf", "image/jpeg"];

    /// <summary>Schreibt die Druckerattribute samt Zustand der Schlange in die Gruppe.</summary>
    public void WriteTo(IppAttributeGroup group, IppPrintQueue queue)
    {
        // Takes one snapshot of the queue, so busy state and job count are computed from the same
        // list.
        IReadOnlyList<IppJob> jobs = queue.List();
        bool busy = jobs.Any(j => j.State == IppJobState.Processing);
        group.Add(IppAttribute.Text(IppValueTag.NameWithoutLanguage, "printer-name", Name));
        // printer-state: 3 idle, 4 processing.
        group.Add(IppAttribute.Enumeration("printer-state", busy ? 4 : 3));
        group.Add(IppAttribute.Keywords("printer-state-reasons", ["none"]));
        group.Add(IppAttribute.Boolean("printer-is-accepting-jobs", true));
        // Counts jobs that are Pending, Held or Processing; jobs in any other state are not
        // counted.
        group.Add(IppAttribute.Integer("queued-job-count",
            jobs.Count(j => j.State is IppJobState.Pending or IppJobState.Held or IppJobState.Processing)));
        group.Add(IppAttribute.Text(IppValueTag.Charset, "charset-configured", "utf-8"));
        group.Add(IppAttribute.Texts(IppValueTag.Charset, "charset-supported", ["utf-8"]));
        group.Add(IppAttribute.Text(IppValueTag.NaturalLanguage, "natural-language-configured", "de"));
        group.Add(IppAttribute.Text(IppValueTag.MimeMediaType, "document-format-default", "application/pdf"));
        group.Add(IppAttribute.Texts(IppValueTag.MimeMediaType, "document-format-supported", DocumentFormats));
        // Sends the operation codes as integer enum values.
        group.Add(IppAttribute.Enumerations("operations-supported", new[]
        {
            IppOperation.PrintJob, IppOperation.ValidateJob, IppOperation.CreateJob, IppOperation.SendDocument,
            IppOperation.CancelJob, IppOperation.GetJobAttributes, IppOperation.GetJobs,
            IppOperation.GetPrinterAttributes, IppOperation.HoldJob, IppOperation.ReleaseJob,
            IppOperation.RestartJob, IppOperation.PurgeJobs, IppOperation.CancelMyJobs,
            IppOperation.CloseJob, IppOperation.IdentifyPrinter,
        }.Select(o => (int)o)));
        group.Add(IppAttribute.Keywords("sides-supported",
            ["one-sided", "two-sided-long-edge", "two-sided-short-edge"]));
        group.Add(IppAttribute.Keywords("print-color-mode-supported", ["auto", "color", "monochrome"]));
        // Lists exactly the range 3..6 that From accepts for orientation-requested.
        group.Add(IppAttribute.Enumerations("orientation-requested-supported", [3, 4, 5, 6]));
    }
}
