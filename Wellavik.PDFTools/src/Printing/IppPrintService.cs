/*
 * Answers IPP requests for an emulated printer by dispatching on the operation code and
 * translating queue results into IPP status codes. Every response starts from BaseResponse, and
 * job-related answers append a job-attributes group built from the job's current state. Jobs
 * arrive either in one step, through Print-Job, or in two, through Create-Job followed by
 * Send-Document with the data. Both paths end in ConvertAndComplete, which turns the payload into
 * PDF, applies the job options and then completes or aborts the job. Job state lives in the
 * IppPrintQueue, which may be shared; only the Identify-Printer log is kept here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Ipp;

namespace Wellavik.PDFTools.Printing;

/// <summary>
/// IPP-Druckdienst der Drucker-Emulation: empfängt
/// Druckaufträge (<c>Print-Job</c>, <c>Create-Job</c> + <c>Send-Document</c>,
/// <c>Validate-Job</c>) im PDF-, PostScript-, PWG-Raster- oder JPEG-Format, wandelt sie nach PDF
/// um und legt sie in die Job-Schlange. <c>Get-Printer-Attributes</c> liefert die
/// Attribute des emulierten Druckers.
/// </summary>
public sealed class IppPrintService
{
    /// <summary>Aufträge, die der Drucker über eine angebotene <c>Identify-Printer</c>-Aktion akzeptiert hat.</summary>
    private readonly List<IppIdentification> _identifications = [];

    /// <param name="printer">IPP-Drucker-Attribute der Emulation.</param>
    /// <param name="queue">Druck-Warteschlange; ohne Angabe eine eigene.</param>
    public IppPrintService(IppPrinterAttributes printer, IppPrintQueue? queue = null)
    {
        ArgumentNullException.ThrowIfNull(printer);
        Printer = printer;
        // A queue passed in lets several services or callers see the same jobs; without one, each
        // service gets its own.
        Queue = queue ?? new IppPrintQueue();
    }

    /// <summary>IPP-Drucker-Attribute.</summary>
    public IppPrinterAttributes Printer { get; }

    /// <summary>Job-Schlange dieses Ziels.</summary>
    public IppPrintQueue Queue { get; }

    /// <summary>Die von diesem Service angenommenen <c>Identify-Printer</c>-Aufträge in der Reihenfolge ihres Eingangs.</summary>
    public IReadOnlyList<IppIdentification> Identifications => _identifications;

    /// <summary>Verarbeitet eine IPP-Anfrage und liefert die Antwort.</summary>
    public IppMessage Handle(IppMessage request, string? remoteAddress = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only Print-Job, Create-Job, Cancel-My-Jobs and Identify-Printer use remoteAddress.
        // Unknown operations get operation-not-supported with just the operation attributes.
        return request.Operation switch
        {
            IppOperation.GetPrinterAttributes => HandleGetPrinterAttributes(request),
            IppOperation.ValidateJob => HandleValidateJob(request),
            IppOperation.PrintJob => HandlePrintJob(request, remoteAddress),
            IppOperation.CreateJob => HandleCreateJob(request, remoteAddress),
            IppOperation.SendDocument => HandleSendDocument(request),
            IppOperation.GetJobs => HandleGetJobs(request),
            IppOperation.GetJobAttributes => HandleGetJobAttributes(request),
            IppOperation.CancelJob => HandleCancelJob(request),
            IppOperation.HoldJob => HandleJobTransition(request, Queue.Hold),
            IppOperation.ReleaseJob => HandleJobTransition(request, Queue.Release),
            IppOperation.RestartJob => HandleJobTransition(request, Queue.Restart),
            IppOperation.PurgeJobs => HandlePurgeJobs(request),
            IppOperation.CloseJob => HandleCloseJob(request),
            IppOperation.CancelMyJobs => HandleCancelMyJobs(request, remoteAddress),
            IppOperation.IdentifyPrinter => HandleIdentifyPrinter(request, remoteAddress),
            _ => BaseResponse(request, IppStatus.ServerErrorOperationNotSupported),
        };
    }

    private static IppMessage BaseResponse(IppMessage request, IppStatus status)
    {
        // Every response, errors included, carries the charset and natural-language operation
        // attributes as its first group.
        IppMessage response = IppMessage.Response(status, request);
        IppAttributeGroup operations = response.AddGroup(IppDelimiterTag.OperationAttributes);
        operations.Add(IppAttribute.Text(IppValueTag.Charset, "attributes-charset", "utf-8"));
        operations.Add(IppAttribute.Text(IppValueTag.NaturalLanguage, "attributes-natural-language", "de"));
        return response;
    }

    private IppMessage HandleGetPrinterAttributes(IppMessage request)
    {
        IppMessage response = BaseResponse(request, IppStatus.Ok);
        IppAttributeGroup group = response.AddGroup(IppDelimiterTag.PrinterAttributes);
        Printer.WriteTo(group, Queue);
        return response;
    }

    private static bool IsSupportedFormat(string? format)
    {
        // A missing format counts as supported, as does application/octet-stream; any other value
        // must match an entry of DocumentFormats, ignoring case.
        return format is null
            || string.Equals(format, "application/octet-stream", StringComparison.OrdinalIgnoreCase)
            || IppPrinterAttributes.DocumentFormats.Any(f => string.Equals(f, format, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks only the document format; it creates no job and ignores any document data.
    /// </summary>
    private IppMessage HandleValidateJob(IppMessage request)
    {
        string? format = request.Find(IppDelimiterTag.OperationAttributes, "document-format")?.AsText();
        return IsSupportedFormat(format)
            ? BaseResponse(request, IppStatus.Ok)
            : BaseResponse(request, IppStatus.ClientErrorDocumentFormatNotSupported);
    }

    private static string? RequestingUserName(IppMessage request)
        => request.Find(IppDelimiterTag.OperationAttributes, "requesting-user-name")?.AsText();

    private IppMessage HandlePrintJob(IppMessage request, string? remoteAddress)
    {
        string? format = request.Find(IppDelimiterTag.OperationAttributes, "document-format")?.AsText();
        if (!IsSupportedFormat(format))
        {
            return BaseResponse(request, IppStatus.ClientErrorDocumentFormatNotSupported);
        }
        // Empty data is rejected before a job exists, so no job is created for it.
        if (request.Data.IsEmpty)
        {
            return BaseResponse(request, IppStatus.ClientErrorBadRequest);
        }
        string jobName = request.Find(IppDelimiterTag.OperationAttributes, "job-name")?.AsText()
            ?? "Druckauftrag";
        IppJobOptions options = IppJobOptions.From(request);
        // A missing format is recorded as application/pdf, but the original value, possibly null,
        // goes to conversion, so the data is sniffed rather than assumed to be PDF.
        IppJob job = Queue.Create(options, jobName, format ?? "application/pdf",
            remoteAddress, RequestingUserName(request));
        // The job must be Processing before ConvertAndComplete, because the queue's Complete and
        // Abort act only on Processing jobs.
        Queue.MarkProcessing(job.JobId);
        return ConvertAndComplete(request, job, format).response;
    }

    /// <summary>
    /// Wandelt das gesendete Dokument nach PDF, wendet die Auftragsoptionen
    /// (<see cref="IppJobOptions.ApplyTo"/>) an und schließt den Auftrag ab; bei
    /// unlesbaren Daten wird der Auftrag abgebrochen.
    /// </summary>
    private (IppStatus status, IppMessage response) ConvertAndComplete(IppMessage request, IppJob job, string? format)
    {
        ReadOnlyMemory<byte> pdf;
        try
        {
            pdf = ConvertToPdf(request.Data, format);
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or ArgumentException)
        {
            // Only conversion errors of these two types are mapped to document-format-error; the
            // job is aborted so it does not stay Processing.
            Queue.Abort(job.JobId);
            return (IppStatus.ClientErrorDocumentFormatError,
                WithJobAttributes(BaseResponse(request, IppStatus.ClientErrorDocumentFormatError), job));
        }
        // ApplyTo runs outside the try block, so exceptions it throws are not turned into an IPP
        // response.
        ReadOnlyMemory<byte> optioned = job.Options.ApplyTo(pdf);
        Queue.Complete(job.JobId, optioned);
        return (IppStatus.Ok, WithJobAttributes(BaseResponse(request, IppStatus.Ok), job));
    }

    private static ReadOnlyMemory<byte> ConvertToPdf(ReadOnlyMemory<byte> data, string? format)
    {
        // PostScript is decoded as UTF-8 text before conversion. PWG raster is chosen by declared
        // type or by sniffing the data for PWG or URF content, which also covers a null or
        // octet-stream format. JPEG is recognised only by its declared type; anything else, PDF
        // included, is returned unchanged.
        if (string.Equals(format, "application/postscript", StringComparison.OrdinalIgnoreCase))
        {
            return Authoring.PostScriptToPdf.Convert(System.Text.Encoding.UTF8.GetString(data.Span));
        }
        if (string.Equals(format, "image/pwg-raster", StringComparison.OrdinalIgnoreCase)
            || PwgRaster.IsPwgRaster(data.Span)
            || PwgRaster.IsUrf(data.Span))
        {
            return PwgRasterToPdf.Convert(data);
        }
        if (string.Equals(format, "image/jpeg", StringComparison.OrdinalIgnoreCase))
        {
            return ImageToPdf(data);
        }
        return data;
    }

    /// <summary>
    /// Bettet ein JPEG-Dokument als einseitiges PDF ein — die Seite hat die Breite bzw. Höhe
    /// von DIN A4 und das Seitenverhältnis des Bildes.
    /// </summary>
    private static ReadOnlyMemory<byte> ImageToPdf(ReadOnlyMemory<byte> image)
    {
        byte[] content = image.ToArray();
        AlnoTo.Pdf.Content.IRasterImage raster = AlnoTo.Pdf.Content.RasterImage.Parse(content);
        double width = AlnoTo.Layout.PageSize.A4.WidthPoints;
        double height = AlnoTo.Layout.PageSize.A4.HeightPoints;
        // With A4 at about 595 × 842 pt, a 1000 × 500 image gives a ratio of 0.5, below 842/595 ≈
        // 1.41. The page therefore stays 595 wide and becomes about 298 high. A 1000 × 2000 image
        // gives 2, so the page stays 842 high and becomes 421 wide; either way the image fills the
        // whole page.
        double imageRatio = raster.Height / (double)raster.Width;
        if (imageRatio <= height / width)
        {
            height = width * imageRatio;
        }
        else
        {
            width = height / imageRatio;
        }
        AlnoTo.Layout.Pdf.PdfDocumentBuilder builder = new();
        AlnoTo.Layout.Pdf.PageCanvas page = builder.AddPage(
            AlnoTo.Layout.PageSize.Custom(width, height));
        page.DrawImageInFrame(content, 0, 0, width, height);
        return builder.Build();
    }

    private IppMessage HandleCreateJob(IppMessage request, string? remoteAddress)
    {
        // Create-Job bestätigt nur den leeren Auftrag; die Mediendaten kommen mit
        // Send-Document im selben Auftrag.
        string? createFormat = request.Find(IppDelimiterTag.OperationAttributes, "document-format")?.AsText();
        if (!IsSupportedFormat(createFormat))
        {
            return BaseResponse(request, IppStatus.ClientErrorDocumentFormatNotSupported);
        }
        string jobName = request.Find(IppDelimiterTag.OperationAttributes, "job-name")?.AsText()
            ?? "Druckauftrag";
        IppJobOptions options = IppJobOptions.From(request);
        // The job stays Pending; Send-Document or Close-Job moves it on.
        IppJob job = Queue.Create(options, jobName, createFormat ?? "application/pdf",
            remoteAddress, RequestingUserName(request));
        return WithJobAttributes(BaseResponse(request, IppStatus.Ok), job);
    }

    private IppMessage HandleSendDocument(IppMessage request)
    {
        int? jobId = request.Find(IppDelimiterTag.OperationAttributes, "job-id")?.AsInteger();
        if (jobId is null)
        {
            return BaseResponse(request, IppStatus.ClientErrorBadRequest);
        }
        IppJob? job = Queue.Find(jobId.Value);
        if (job is null)
        {
            return BaseResponse(request, IppStatus.ClientErrorNotFound);
        }
        // MarkProcessing succeeds only for a Pending job, so a second Send-Document, or one for a
        // held, canceled or finished job, gets not-possible. Since the check and the change happen
        // atomically, two concurrent Send-Documents cannot both proceed.
        if (!Queue.MarkProcessing(jobId.Value))
        {
            return WithJobAttributes(BaseResponse(request, IppStatus.ClientErrorNotPossible), job);
        }
        // Without a format in this request, the one recorded at Create-Job is used, which is
        // application/pdf if none was given there.
        string? format = request.Find(IppDelimiterTag.OperationAttributes, "document-format")?.AsText()
            ?? job.DocumentFormat;
        if (!IsSupportedFormat(format))
        {
            // From here on the job is Processing, so every failure aborts it rather than leaving
            // it stuck.
            Queue.Abort(jobId.Value);
            return WithJobAttributes(BaseResponse(request, IppStatus.ClientErrorDocumentFormatNotSupported), job);
        }
        if (request.Data.IsEmpty)
        {
            Queue.Abort(jobId.Value);
            return WithJobAttributes(BaseResponse(request, IppStatus.ClientErrorBadRequest), job);
        }
        return ConvertAndComplete(request, job, format).response;
    }

    private static IppMessage WithJobAttributes(IppMessage response, IppJob job)
    {
        // The job object is the one the queue holds, so the attributes show its state when the
        // response is built, for example Completed or Aborted after ConvertAndComplete.
        IppAttributeGroup group = response.AddGroup(IppDelimiterTag.JobAttributes);
        AddJobDescription(group, job);
        return response;
    }

    private static void AddJobDescription(IppAttributeGroup group, IppJob job)
    {
        group.Add(IppAttribute.Integer("job-id", job.JobId));
        group.Add(IppAttribute.Text(IppValueTag.NameWithoutLanguage, "job-name", job.JobName));
        // The enum's numeric value is sent as-is, so IppJobState's numbers are what clients see.
        group.Add(IppAttribute.Enumeration("job-state", (int)job.State));
        group.Add(IppAttribute.Keywords("job-state-reasons", [JobStateReason(job.State)]));
    }

    /// <summary>
    /// Pending and Processing both map to job-incoming.
    /// </summary>
    private static string JobStateReason(IppJobState state) => state switch
    {
        IppJobState.Completed => "job-completed-successfully",
        IppJobState.Canceled => "job-canceled-by-user",
        IppJobState.Aborted => "aborted-by-system",
        IppJobState.Held => "job-hold-until-specified",
        _ => "job-incoming",
    };

    /// <summary>
    /// "completed" covers all three finished states. "not-completed" and any unrecognised value
    /// fall to the last arm and select Pending, Held and Processing jobs.
    /// </summary>
    private static bool MatchesWhichJobs(IppJob job, string whichJobs) => whichJobs switch
    {
        "all" => true,
        "completed" => job.State is IppJobState.Completed or IppJobState.Aborted or IppJobState.Canceled,
        "aborted" => job.State == IppJobState.Aborted,
        "canceled" => job.State == IppJobState.Canceled,
        "pending" => job.State == IppJobState.Pending,
        "pending-held" => job.State == IppJobState.Held,
        "processing" => job.State == IppJobState.Processing,
        _ => job.State is IppJobState.Pending or IppJobState.Held or IppJobState.Processing,
    };

    private IppMessage HandleGetJobs(IppMessage request)
    {
        string whichJobs = request.Find(IppDelimiterTag.OperationAttributes, "which-jobs")?.AsText()
            ?? "not-completed";
        IppMessage response = BaseResponse(request, IppStatus.Ok);
        // Adds one job-attributes group per matching job, in creation order; if none match, the
        // response holds only the operation attributes.
        foreach (IppJob job in Queue.List().Where(j => MatchesWhichJobs(j, whichJobs)))
        {
            IppAttributeGroup group = response.AddGroup(IppDelimiterTag.JobAttributes);
            AddJobDescription(group, job);
        }
        return response;
    }

    private IppMessage HandleGetJobAttributes(IppMessage request)
    {
        int? jobId = request.Find(IppDelimiterTag.OperationAttributes, "job-id")?.AsInteger();
        if (jobId is null)
        {
            return BaseResponse(request, IppStatus.ClientErrorBadRequest);
        }
        IppJob? job = Queue.Find(jobId.Value);
        if (job is null)
        {
            return BaseResponse(request, IppStatus.ClientErrorNotFound);
        }
        return WithJobAttributes(BaseResponse(request, IppStatus.Ok), job);
    }

    private IppMessage HandleCancelJob(IppMessage request)
    {
        int? jobId = request.Find(IppDelimiterTag.OperationAttributes, "job-id")?.AsInteger();
        if (jobId is null)
        {
            return BaseResponse(request, IppStatus.ClientErrorBadRequest);
        }
        // AlreadyDone falls to the default arm and becomes not-possible.
        return Queue.Cancel(jobId.Value) switch
        {
            IppCancelResult.Canceled => BaseResponse(request, IppStatus.Ok),
            IppCancelResult.NotFound => BaseResponse(request, IppStatus.ClientErrorNotFound),
            _ => BaseResponse(request, IppStatus.ClientErrorNotPossible),
        };
    }

    /// <summary>
    /// Shared by Hold, Release and Restart, which differ only in the queue method passed in.
    /// </summary>
    private static IppMessage HandleJobTransition(
        IppMessage request, Func<int, IppJobTransitionResult> transition)
    {
        int? jobId = request.Find(IppDelimiterTag.OperationAttributes, "job-id")?.AsInteger();
        if (jobId is null)
        {
            return BaseResponse(request, IppStatus.ClientErrorBadRequest);
        }
        return transition(jobId.Value) switch
        {
            IppJobTransitionResult.Applied => BaseResponse(request, IppStatus.Ok),
            IppJobTransitionResult.NotFound => BaseResponse(request, IppStatus.ClientErrorNotFound),
            _ => BaseResponse(request, IppStatus.ClientErrorNotPossible),
        };
    }

    private IppMessage HandleCloseJob(IppMessage request)
    {
        // Close-Job schließt einen mit Create-Job eröffneten, aber noch ohne
        // Send-Document leeren Auftrag — ohne Dokument endet sein Lauf hier.
        int? jobId = request.Find(IppDelimiterTag.OperationAttributes, "job-id")?.AsInteger();
        if (jobId is null)
        {
            return BaseResponse(request, IppStatus.ClientErrorBadRequest);
        }
        IppJob? job = Queue.Find(jobId.Value);
        if (job is null)
        {
            return BaseResponse(request, IppStatus.ClientErrorNotFound);
        }
        // Abort only acts on Processing jobs, so a Pending job is first marked Processing and then
        // aborted. Jobs in any other state, Held included, are left as they are and still get an
        // Ok response.
        if (job.State == IppJobState.Pending)
        {
            Queue.MarkProcessing(jobId.Value);
            Queue.Abort(jobId.Value);
        }
        // Reads the job again in case it was purged in the meantime, falling back to the object
        // found above.
        return WithJobAttributes(BaseResponse(request, IppStatus.Ok), Queue.Find(jobId.Value) ?? job);
    }

    private IppMessage HandleCancelMyJobs(IppMessage request, string? remoteAddress)
    {
        // Without a remote address no job can be matched, so nothing is canceled and the
        // ignored-or-substituted success status is returned.
        if (string.IsNullOrEmpty(remoteAddress))
        {
            return BaseResponse(request, IppStatus.OkIgnoredOrSubstitutedAttributes);
        }
        // Jobs are matched by exact remote address, not by requesting-user-name. Cancel leaves
        // finished jobs untouched, and its result is not checked.
        foreach (IppJob job in Queue.List()
            .Where(j => string.Equals(j.RemoteAddress, remoteAddress, StringComparison.Ordinal))
            .ToList())
        {
            Queue.Cancel(job.JobId);
        }
        return BaseResponse(request, IppStatus.Ok);
    }

    private IppMessage HandleIdentifyPrinter(IppMessage request, string? remoteAddress)
    {
        string actions = request.Find(IppDelimiterTag.OperationAttributes, "identify-actions")?.AsText() ?? "display";
        string? message = request.Find(IppDelimiterTag.OperationAttributes, "message")?.AsText();
        // Every request is recorded, with display as the default action; the list only grows.
        _identifications.Add(new IppIdentification(actions, message, remoteAddress));
        return BaseResponse(request, IppStatus.Ok);
    }

    private IppMessage HandlePurgeJobs(IppMessage request)
    {
        // Removes jobs in every state; job numbers keep counting on from the last one.
        Queue.Purge();
        return BaseResponse(request, IppStatus.Ok);
    }
}
