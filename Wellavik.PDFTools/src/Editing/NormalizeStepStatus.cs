namespace Wellavik.PDFTools.Editing;

/// <summary>Disposition of one normalize pipeline step.</summary>
public enum NormalizeStepStatus
{
    /// <summary>Step ran and produced output.</summary>
    Applied,
    /// <summary>Preconditions not met (e.g. dropping Collection on a non-portfolio doc).</summary>
    Skipped,
    /// <summary>Step could not run with the available toolkit.</summary>
    NotPossible,
}
