namespace Wellavik.PDFTools.MusicOcr;

/// <summary>
/// Stable result codes of optical music recognition (OMR). A result reports what was read, where
/// it was produced, and why — these codes are the lane's interface into caller-side vocabulary.
/// A note that cannot be pitched is reported with <see cref="PitchAmbiguous"/> and is not
/// fabricated; a multi-measure rest whose count cannot be read is reported with
/// <see cref="MultiMeasureRestCountUnread"/>.
/// </summary>
public static class MusicOcrCodes
{
    /// <summary>
    /// Callers match on these strings; every code carries the OMR_ prefix, apart from the MUSIK_
    /// codes.
    /// </summary>
    public const string NoStaffFound = "OMR_KEINE_NOTENZEILE";
    public const string PageRotated = "OMR_BLATT_GEDREHT";
    public const string ImageUnreadable = "OMR_BILD_UNLESBAR";
    public const string PdfUnreadable = "OMR_PDF_UNLESBAR";
    public const string ClefAssumed = "OMR_SCHLUESSEL_ANGENOMMEN";
    public const string TimeSignatureNotRecognized = "OMR_TAKTART_NICHT_ERKANNT";
    /// <summary>
    /// A positive finding, unlike its neighbour TimeSignatureNotRecognized.
    /// </summary>
    public const string TimeSignatureConfirmed = "OMR_TAKTART_BESTAETIGT";
    public const string AccidentalNotRecognized = "OMR_VORZEICHEN_NICHT_ERKANNT";
    public const string AccidentalUncertain = "OMR_VORZEICHEN_UNSICHER";
    public const string ColouredVoices = "OMR_FARBE_ALS_STIMME";
    public const string UnknownSymbol = "OMR_ZEICHEN_UNBEKANNT";
    public const string PitchAmbiguous = "OMR_TONSTUFE_UNSICHER";
    public const string MultiMeasureRest = "OMR_MEHRTAKTPAUSE";
    public const string MultiMeasureRestCountUnread = "OMR_MEHRTAKTPAUSE_ZAHL_UNLESBAR";
    public const string PickupMeasure = "OMR_AUFTAKT";
    public const string LedgerLineMissing = "OMR_HILFSLINIE_FEHLT";
    public const string NoteheadAmbiguous = "OMR_NOTENKOPF_UNSICHER";
    public const string ExpressionIgnored = "OMR_VORTRAG_UEBERGANGEN";
    public const string ArcUnattached = "OMR_BOGEN_OHNE_NOTE";
    public const string ColouredInkIgnored = "OMR_FARBE_AUSGESONDERT";
    public const string TextBandIgnored = "OMR_TEXTBAND_AUSGESONDERT";
    public const string SingleVoiceOnly = "OMR_NUR_EINE_STIMME";
    public const string VoicesByStem = "OMR_STIMMEN_NACH_HALS";
    public const string SystemsJoined = "OMR_SYSTEME_VERBUNDEN";
    public const string SystemsInconsistent = "OMR_SYSTEME_UNEINHEITLICH";
}
