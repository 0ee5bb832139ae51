namespace Wellavik.PDFTools.Music;

/// <summary>
/// Klammerart einer Gruppe von zwei oder mehr Notenzeilen.
/// </summary>
public enum PartGroupKind
{
    /// <summary>
    /// Brace is value zero and therefore the default grouping.
    /// </summary>
    Brace,
    Bracket,
}

/// <summary>
/// Stammton der diatonischen Reihe.
/// </summary>
public enum Step
{
    /// <summary>
    /// Ordinals 0 to 6 run C to B, so (step + n) % 7 moves n diatonic steps: E (2) plus 4 gives 6,
    /// B.
    /// </summary>
    C,
    D,
    E,
    F,
    G,
    A,
    B,
}

/// <summary>
/// Notenwert als Nenner des Bruchteils einer ganzen Note.
/// </summary>
public enum DurationValue
{
    /// <summary>
    /// Length in whole notes is 1/value: Eighth 8 gives 1/8, two make a Quarter. There is no zero
    /// member, so default(DurationValue) is undefined.
    /// </summary>
    Whole = 1,
    Half = 2,
    Quarter = 4,
    Eighth = 8,
    Sixteenth = 16,
    ThirtySecond = 32,
}

/// <summary>
/// Artikulationszeichen einer Note.
/// </summary>
public enum Articulation
{
    /// <summary>
    /// No None member, so default(Articulation) is Staccato.
    /// </summary>
    Staccato,
    Staccatissimo,
    Accent,
    Tenuto,
    Marcato,
    Fermata,
}

/// <summary>
/// Dynamikangabe.
/// </summary>
public enum DynamicLevel
{
    /// <summary>
    /// Ppp to Fff ascend by loudness; Sf onward are accents, not steps on that scale.
    /// </summary>
    None,
    Ppp,
    Pp,
    P,
    Mp,
    Mf,
    F,
    Ff,
    Fff,
    Sf,
    Sfz,
    Fp,
    Rfz,
}

/// <summary>
/// Herkunftswert: Gabelungsrichtung (Crescendo, Decrescendo) und ihre Stop-Marke.
/// </summary>
public enum WedgeMode
{
    None,
    CrescendoStart,
    DiminuendoStart,
    Stop,
}

/// <summary>
/// Herkunftswert der Oktavierung des Schriftpassus.
/// </summary>
public enum OttavaMode
{
    None,
    /// <summary>
    /// 8va sounds an octave above the written pitch, 8vb an octave below.
    /// </summary>
    Start8va,
    Start8vb,
    Stop,
}

/// <summary>
/// Herkunftswert der Pedalierung des Schriftpassus.
/// </summary>
public enum PedalMode
{
    None,
    Down,
    Up,
}

/// <summary>
/// Verzierung einer Note.
/// </summary>
public enum Ornament
{
    /// <summary>
    /// No None member, so default(Ornament) is Trill.
    /// </summary>
    Trill,
    Mordent,
    InvertedMordent,
    Turn,
}

/// <summary>
/// Art einer Vorschlagsnote.
/// </summary>
public enum GraceKind
{
    None,
    Acciaccatura,
    Appoggiatura,
}

/// <summary>
/// Balkenzuordnung einer Note.
/// </summary>
public enum BeamMode
{
    /// <summary>
    /// Automatic is value zero, so notes default to automatic beaming; None is not the zero value
    /// here.
    /// </summary>
    Automatic,
    Begin,
    Continue,
    End,
    None,
}

/// <summary>
/// Lage einer Note innerhalb einer Triole.
/// </summary>
public enum TupletPosition
{
    None,
    Start,
    Continue,
    Stop,
}

/// <summary>
/// Notenschlüssel.
/// </summary>
public enum ClefKind
{
    /// <summary>
    /// Treble is value zero and therefore the default clef.
    /// </summary>
    Treble,
    Bass,
    Alto,
    Tenor,
}

/// <summary>
/// Form des Notenkopfs.
/// </summary>
public enum NoteheadShape
{
    Normal,
    Cross,
    Diamond,
    Slash,
    Invisible,
    Cluster,
}

/// <summary>
/// Versetzungszeichen.
/// </summary>
public enum Accidental
{
    /// <summary>
    /// None prints no sign, while Natural prints an explicit natural. Quarter steps add 50 cents,
    /// three-quarter steps add 150.
    /// </summary>
    None,
    Natural,
    Sharp,
    Flat,
    DoubleSharp,
    DoubleFlat,
    QuarterSharp,
    QuarterFlat,
    ThreeQuarterSharp,
    ThreeQuarterFlat,
}

/// <summary>
/// Taktstrichart.
/// </summary>
public enum BarlineStyle
{
    /// <summary>
    /// Regular, not None, is the zero value and therefore the default barline.
    /// </summary>
    Regular,
    None,
    Double,
    Final,
    Heavy,
    Dashed,
    Dotted,
    RepeatStart,
    RepeatEnd,
}

/// <summary>
/// Instrumentenfamilie einer Notenzeile.
/// </summary>
public enum InstrumentFamily
{
    Unspecified,
    Strings,
    Woodwind,
    Brass,
    Percussion,
    Keyboard,
    Plucked,
    Voice,
}

/// <summary>
/// Kind of a staff. <see cref="Standard"/> is ordinary notation;
/// <see cref="Tablature"/> marks a fretted string staff.
/// </summary>
public enum StaffKind
{
    Standard,
    Tablature,
}

/// <summary>
/// Richtung einer Überschreitung des Tonumfangs.
/// </summary>
public enum RangeDeviation
{
    TooLow,
    TooHigh,
}

/// <summary>
/// Arpeggio-Angabe eines Akkords.
/// </summary>
public enum ArpeggioMode
{
    /// <summary>
    /// NonArpeggio is an explicit bracket forbidding a rolled chord, unlike None.
    /// </summary>
    None,
    Up,
    Down,
    NonArpeggio,
}

/// <summary>
/// Glissando- bzw. Portamento-Markierung einer Note.
/// </summary>
public enum SlideMode
{
    None,
    GlissandoStart,
    GlissandoStop,
    PortamentoStart,
    PortamentoStop,
}

/// <summary>
/// Art einer Vortragsbezeichnung.
/// </summary>
public enum DirectionStyle
{
    Expression,
    Tempo,
}

/// <summary>
/// Platzierung einer Vortragsbezeichnung zur Notenzeile.
/// </summary>
public enum DirectionPlacement
{
    Default,
    Above,
    Below,
}

/// <summary>
/// Sprungmarke (Segno, Coda, Da Capo, Dal Segno).
/// </summary>
public enum JumpMark
{
    /// <summary>
    /// ToCoda is the jump instruction and Coda its target; the Al Fine variants end at Fine.
    /// </summary>
    None,
    Segno,
    Coda,
    ToCoda,
    Fine,
    DaCapo,
    DaCapoAlFine,
    DaCapoAlCoda,
    DalSegno,
    DalSegnoAlFine,
    DalSegnoAlCoda,
}

/// <summary>
/// Tremolo-Angabe einer Note.
/// </summary>
public enum TremoloMode
{
    None,
    Single,
    Start,
    Stop,
}

/// <summary>
/// Lage eines Taktes innerhalb einer Volta-Klammer.
/// </summary>
public enum VoltaPosition
{
    /// <summary>
    /// StartStop marks a volta bracket that opens and closes on one measure.
    /// </summary>
    None,
    Start,
    Continue,
    Stop,
    StartStop,
}

/// <summary>
/// Wann Taktnummern gedruckt werden.
/// </summary>
public enum MeasureNumberMode
{
    /// <summary>
    /// EveryN needs its interval from elsewhere; the enum carries no N.
    /// </summary>
    None,
    EverySystem,
    EveryMeasure,
    EveryN,
}

/// <summary>
/// Verbindung einer Note mit der nachfolgenden gleicher Tonhöhe durch einen Haltebogen.
/// </summary>
public enum TieMode
{
    /// <summary>
    /// StopAndStart lets a middle note end one tie and begin the next, as in a note tied across two
    /// barlines.
    /// </summary>
    None,
    Start,
    Stop,
    StopAndStart,
}

/// <summary>
/// Bindebogen-Angabe einer Note.
/// </summary>
public enum SlurMode
{
    None,
    Start,
    Stop,
    StopAndStart,
}

/// <summary>
/// Silbenlage eines Liedtextes: ein einfaches Wort, die erste, eine mittlere oder die letzte
/// Silbe eines Wortes.
/// </summary>
public enum SyllabicKind
{
    /// <summary>
    /// Begin and Middle syllables are followed by a hyphen to the next one; Single and End are not.
    /// </summary>
    Single,
    Begin,
    Middle,
    End,
}

/// <summary>
/// Art einer gesetzten Linie.
/// </summary>
public enum EngravedLineKind
{
    /// <summary>
    /// BarlineDashed and BarlineDotted are separate kinds rather than styles of Barline.
    /// </summary>
    StaffLine,
    Stem,
    LedgerLine,
    Barline,
    GroupBarline,
    GroupBracket,
    Hairpin,
    Ottava,
    Pedal,
    LyricExtension,
    MultiRestBar,
    TupletBracket,
    BarlineDashed,
    BarlineDotted,
    VoltaBracket,
    RehearsalBox,
    Glissando,
    ArpeggioBracket,
    ClusterBox,
    TabStringLine,
    ChordFrame,
    ChordBarre,
}

/// <summary>
/// Rolle eines gesetzten Textes.
/// </summary>
public enum EngravedTextRole
{
    Dynamics,
    Tempo,
    Expression,
    Ottava,
    Lyric,
    ChordSymbol,
    Fingering,
    FiguredBass,
    MultiRestCount,
    Volta,
    Rehearsal,
    Jump,
    RepeatTimes,
    Footnote,
    MeasureNumber,
    TabFret,
    TabClef,
    ChordDiagram,
}
