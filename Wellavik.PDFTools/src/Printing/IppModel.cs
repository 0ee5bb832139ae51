namespace Wellavik.PDFTools.Printing;

/// <summary>Grund einer Ablehnung.</summary>
public enum DenyReason
{
    /// <summary>
    /// None means the request is not denied.
    /// </summary>
    None,
    AddressNotAllowed,
    JobTooLarge,
    ByteQuotaExceeded,
    JobQuotaExceeded,
}

/// <summary>Ergebnis eines Abbruchs.</summary>
public enum IppCancelResult
{
    Canceled,
    NotFound,
    AlreadyDone,
}

/// <summary>Auftragsstatus mit den IPP-Zahlenwerten.</summary>
public enum IppJobState
{
    /// <summary>Wartend.</summary>
    Pending = 3,

    /// <summary>Angehalten.</summary>
    Held = 4,

    /// <summary>In Bearbeitung.</summary>
    Processing = 5,

    /// <summary>Abgeschlossen.</summary>
    Completed = 9,

    /// <summary>Abgebrochen durch den Anwender.</summary>
    Canceled = 7,

    /// <summary>Abgebrochen durch das System.</summary>
    Aborted = 8,
}

/// <summary>Ergebnis eines Statuswechsels.</summary>
public enum IppJobTransitionResult
{
    /// <summary>
    /// NotPossible means the job exists but cannot take that transition.
    /// </summary>
    Applied,
    NotFound,
    NotPossible,
}

/// <summary>Farbmodus (<c>print-color-mode</c>).</summary>
public enum PrintColorMode
{
    /// <summary>Farbe.</summary>
    Color,

    /// <summary>Monochrom.</summary>
    Monochrome,

    /// <summary>Automatisch.</summary>
    Auto,
}

/// <summary>Druckrichtung (<c>orientation-requested</c>).</summary>
public enum PrintOrientation
{
    /// <summary>
    /// These follow the IPP orientation-requested order 3 to 6, but their enum values run 0 to 3.
    /// </summary>
    Portrait,
    Landscape,
    ReverseLandscape,
    ReversePortrait,
}

/// <summary>Seitigkeit (<c>sides</c>).</summary>
public enum PrintSides
{
    /// <summary>
    /// Long edge and short edge give the flip axis for two-sided output.
    /// </summary>
    OneSided,
    TwoSidedLongEdge,
    TwoSidedShortEdge,
}

/// <summary>Der Farbraum des Rasterausgangs.</summary>
public enum PwgRasterColorSpace
{
    /// <summary>Graustufen.</summary>
    Gray,
    Rgb,
}
