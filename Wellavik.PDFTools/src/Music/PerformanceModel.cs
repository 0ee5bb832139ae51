namespace Wellavik.PDFTools.Music;

/// <summary>
/// Expressive playing techniques. A synthesis backend realises what its voice supports; the rest
/// is reported.
/// </summary>
public enum PlayingTechnique
{
    /// <summary>
    /// No None member, so default(PlayingTechnique) is Harmonic.
    /// </summary>
    Harmonic,
    UpBow,
    DownBow,
    MuteOn,
    MuteOff,
    SnapPizzicato,
}

/// <summary>
/// Gradual tempo change.
/// </summary>
public enum TempoRamp
{
    /// <summary>
    /// None is value zero and means a constant tempo.
    /// </summary>
    None,
    Accelerando,
    Ritardando,
}

/// <summary>
/// Stable result codes of the playback model.
/// </summary>
public static class PlaybackCodes
{
    public const string TempoDefaulted = "MUSIK_TEMPO_VORGABE";
    public const string TempoRampUnresolved = "MUSIK_TEMPOKURVE_OHNE_ZIEL";
    public const string WedgeUnresolved = "MUSIK_GABEL_OHNE_ZIEL";
    public const string JumpUnresolved = "MUSIK_SPRUNG_OHNE_ZIEL";
    public const string OrderTruncated = "MUSIK_AUSFUEHRUNG_ABGEBROCHEN";

    /// <summary>
    /// Voltas of one first/second-ending pair do not agree on the repeat
    /// structure (final barline or repeat count) — the document has no
    /// uniform repeat body; derived after the printed body only.
    /// </summary>
    public const string RepeatStructureDiffers = "MUSIK_WIEDERHOLUNG_UNEINHEITLICH";

    public const string GraceNotPlayed = "MUSIK_VORSCHLAGSNOTE_NICHT_GESPIELT";
    /// <summary>
    /// Same string as EngravingCodes.TieUnresolved, so the code alone does not tell which stage
    /// reported it.
    /// </summary>
    public const string TieUnresolved = "MUSIK_HALTEBOGEN_OFFEN";
    public const string PercussionUnmapped = "MUSIK_SCHLAGWERK_OHNE_ZUORDNUNG";
}
