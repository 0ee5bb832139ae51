namespace Wellavik.PDFTools.Music;

/// <summary>
/// Stable result codes of the transcription. A result reports what was changed, where, and why;
/// these codes are the transcription lane's interface into caller-side vocabulary.
/// </summary>
public static class TranscriptionCodes
{
    /// <summary>
    /// Callers match on these strings: members may be renamed, but a changed value breaks
    /// consumers.
    /// </summary>
    public const string OctaveShifted = "MUSIK_OKTAVE_VERSETZT";
    public const string RangeUnreachable = "MUSIK_UMFANG_UNERREICHBAR";
    public const string ChordOnMonophonic = "MUSIK_AKKORD_EINSTIMMIG";
    public const string TechniqueUnsuitable = "MUSIK_TECHNIK_UNPASSEND";
    public const string ClefChangeKept = "MUSIK_SCHLUESSELWECHSEL_UEBERNOMMEN";
    public const string StavesAdded = "MUSIK_NOTENZEILEN_ERGAENZT";
    public const string ExtraStavesKept = "MUSIK_NOTENZEILEN_UEBERZAEHLIG";
}
