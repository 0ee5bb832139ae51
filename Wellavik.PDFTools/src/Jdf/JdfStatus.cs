namespace Wellavik.PDFTools.Jdf;

/// <summary>Queue/lifecycle status of a JDF node.</summary>
public enum JdfStatus
{
    /// <summary>
    /// A subset of the JDF node status values; the ordinals are not JDF codes.
    /// </summary>
    Waiting,
    InProgress,
    Ready,
    Stopped,
    Completed,
    Aborted,
}
