namespace Wellavik.PDFTools.Music;

/// <summary>
/// Ein Takt der Partitur.</summary>
/// <remarks>
/// Ein Wechsel mitten im Stueck wird mit <see cref="Clef"/>, <see cref="Key"/>
/// und <see cref="Time"/> ungleich null im betreffenden Takt angegeben; ein Takt ohne diese
/// Angaben steht fuer den unveraenderten Fortgang.</remarks>
public sealed class Measure
{
    /// <summary>Die Takt-Nummer; standardmaessig 0.</summary>
    public int Number
    {
        // A multi-bar rest keeps only its first bar's number, so the numbers in an extracted part
        // can skip.
        get;
        init;
    }

    /// <summary>
    /// Der Wechsel des Notenschluessels in diesem Takt; <see langword="null"/>,
    /// sofern der bisherige Schluessel fortgilt.</summary>
    public Clef? Clef
    {
        // A null here means carry forward. Readers must walk the bars in order and keep the last
        // non-null clef, key and time. A non-null value also stops a run of empty bars from
        // merging.
        get;
        init;
    }

    /// <summary>
    /// Der Wechsel der Tonart in diesem Takt; <see langword="null"/>,
    /// sofern die bisherige Tonart fortgilt.</summary>
    public KeySignature? Key
    {
        get;
        init;
    }

    /// <summary>
    /// Der Wechsel der Taktart in diesem Takt; <see langword="null"/>, sofern die
    /// bisherige Taktart fortgilt.</summary>
    public TimeSignature? Time
    {
        get;
        init;
    }

    /// <summary>
    /// Die gleichzeitigen Stimmen (<see cref="Voice"/>) dieses Takts in Reihenfolge; standardmaessig leer.</summary>
    public IList<Voice> Voices
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Die Tempoangabe am Takt; leer, sofern der Takt keine traegt.
    /// </summary>
    public string TempoText
    {
        // A non-empty tempo or expression text also stops an empty-bar run from merging, and it is
        // kept on a multi-bar rest.
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Der linke Taktstrichstil des Takts; standardmaessig <see cref="BarlineStyle.None"/>.
    /// </summary>
    public BarlineStyle BarlineLeft
    {
        get;
        init;
    } = BarlineStyle.None;

    /// <summary>
    /// Der rechte Taktstrichstil des Takts.
    /// </summary>
    public BarlineStyle BarlineRight
    {
        // Unlike BarlineLeft, this has no initializer, so it starts at the enum's default value.
        get;
        init;
    }

    /// <summary>
    /// Die Zahl der Wiederholungen am rechten Taktstrich; standardmaessig 0.
    /// </summary>
    public int RepeatTimes
    {
        get;
        init;
    }

    /// <summary>
    /// Die Volta-Klammer dieses Takts; <see langword="null"/> ohne Angabe.
    /// </summary>
    public Volta? Volta
    {
        // Barlines, repeats, voltas, rehearsal marks, jumps, footnotes and breaks are not carried
        // onto a multi-bar rest.
        get;
        init;
    }

    /// <summary>
    /// Ist der Takt ein Auftakt.
    /// </summary>
    public bool Pickup
    {
        get;
        init;
    }

    /// <summary>
    /// Die Fussnote am Takt; <see langword="null"/> ohne Angabe.
    /// </summary>
    public MusicFootnote? Footnote
    {
        get;
        init;
    }

    /// <summary>
    /// Vor diesem Takt beginnt eine neue Zeile; standardmaessig nein.
    /// </summary>
    public bool SystemBreakBefore
    {
        get;
        init;
    }

    /// <summary>Vor diesem Takt beginnt eine neue Seite; standardmaessig nein.</summary>
    public bool PageBreakBefore
    {
        get;
        init;
    }

    /// <summary>
    /// Der zusaetzliche Abstand vor diesem Takt; standardmaessig 0.
    /// </summary>
    public double SystemDistanceBefore
    {
        get;
        init;
    }

    /// <summary>
    /// Die Studierziffer des Takts; leer, sofern der Takt keine traegt.
    /// </summary>
    public string RehearsalMark
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Die Sprungmarken an diesem Takt in Eintragsfolge; leer, sofern der Takt keine traegt.
    /// </summary>
    public IReadOnlyList<JumpMark> Jumps
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Die Vortragsanweisung am Takt; leer, sofern der Takt keine traegt.
    /// </summary>
    public string ExpressionText
    {
        get;
        init;
    } = string.Empty;
}
