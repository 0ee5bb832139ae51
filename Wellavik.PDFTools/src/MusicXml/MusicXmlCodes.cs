namespace Wellavik.PDFTools.MusicXml;

/// <summary>
/// Die Rueckmeldungs-Kennungen des MusicXML-Imports.
/// </summary>
public static class MusicXmlCodes
{
    /// <summary>MusicXML-Element/-Attribut vorhanden, vom Importer aber nicht gefuehrt (STRKRV013).</summary>
    public const string ElementNotSupported = "MUSICXML_ELEMENT_NICHT_GEFUEHRT";

    /// <summary>Attributwert vorhanden, nicht gefuehrt (STRKRV013).</summary>
    public const string ValueNotSupported = "MUSICXML_WERT_NICHT_GEFUEHRT";

    /// <summary>Tonhoehen-/Vorzeichenwert ausserhalb des gefuehrten Bereichs verworfen (STRKRV013).</summary>
    public const string NumericValueDropped = "MUSICXML_ZAHLWERT_VERWORFEN";

    /// <summary>Widerspruechliche Zeitangaben im Eingang: <c>&lt;duration&gt;</c> bzw. <c>divisions</c> weicht ab oder ist nicht zuordenbar (STRKRV014).</summary>
    public const string TimingMismatch = "MUSICXML_ZEIT_ABWEICHEND";

    /// <summary>Notendauer aus Teilung/<c>&lt;duration&gt;</c> abgeleitet (STRKRV014).</summary>
    public const string DurationFromDivisions = "MUSICXML_DAUER_AUS_TEILUNG";

    /// <summary>Eingabe nicht lesbar – abgelehnt, nichts uebernommen (STRKRV015).</summary>
    public const string Unreadable = "MUSICXML_NICHT_LESBAR";

    /// <summary><c>&lt;footnote&gt;</c> nicht uebernommen.</summary>
    public const string FootnoteDropped = "MUSICXML_FUSSNOTE_VERLOREN";

    /// <summary>Instrument-Gruppen-Name nicht uebernommen.</summary>
    public const string InstrumentFamilyDropped = "MUSICXML_FAMILIE_VERLOREN";

    /// <summary>&lt;frame&gt;/&lt;fingering&gt;-Griffbilddaten nicht uebernommen.</summary>
    public const string ChordDiagramDropped = "MUSICXML_GRIFFBILD_VERLOREN";

    /// <summary>Vierteltonschritt mit einem Halbton-Vorzeichen zusammengefasst.</summary>
    public const string MicrotoneMerged = "MUSICXML_VIERTELTON_ZUSAMMENGEFASST";
}
