/*
 * Defines the engraving parameters as an immutable record: every property carries a default and
 * callers change single values with a with-expression, which copies the others. ToPoints and
 * SpacingForQuarters are its only computed members; ToPoints multiplies by StaffSpacePoints, so
 * changing that one value rescales every length at once. SpacingForQuarters grows column width
 * with duration by a power curve and clamps it from below: a quarter gives 3.5, a half 3.5 × 2^0.6
 * ≈ 5.31, an eighth ≈ 2.31, a sixteenth ≈ 1.52, and a thirty-second would be ≈ 1.01, so it becomes
 * 1.5. A negative duration yields NaN from Math.Pow, which Math.Max passes on.
 */
namespace Wellavik.PDFTools.Music;

/// <summary>
/// Die Regeln des Notensatzes. Laengen, Dicken und Schriftgroessen stehen in Notenlinienabstaenden
/// (<see cref="ToPoints"/> rechnet sie in Punkt um); die Werte mit "Points" im Namen stehen in Punkt.
/// </summary>
public sealed record EngravingRules
{
    /// <summary>Ein Notenlinienabstand in Punkt: 5 pt ergeben 20 pt grosse Zeichen.</summary>
    public double StaffSpacePoints { get; init; } = 5;

    /// <summary>Die Zeilenbreite in Punkt; 0 oder weniger: aus der Seite abgeleitet.</summary>
    public double LineWidthPoints { get; init; }

    /// <summary>Die Seitenhoehe in Punkt; 0 oder weniger: aus der Seite abgeleitet.</summary>
    public double PageHeightPoints { get; init; }

    /// <summary>
    /// At the default 5 pt per staff space this is 0.65 pt.
    /// </summary>
    public double StaffLineThickness { get; init; } = 0.13;
    /// <summary>
    /// 0.6 pt at the default staff space.
    /// </summary>
    public double StemThickness { get; init; } = 0.12;
    /// <summary>
    /// 0.8 pt at the default staff space.
    /// </summary>
    public double BarlineThickness { get; init; } = 0.16;
    /// <summary>
    /// 2.5 pt, about three times the thin barline.
    /// </summary>
    public double ThickBarlineThickness { get; init; } = 0.5;
    /// <summary>
    /// 2 pt at the default staff space.
    /// </summary>
    public double BarlineSeparation { get; init; } = 0.4;
    /// <summary>
    /// A dash of 2.5 pt.
    /// </summary>
    public double DashedBarlineDashLength { get; init; } = 0.5;
    /// <summary>
    /// A gap of 1.25 pt, so dash plus gap repeat every 3.75 pt.
    /// </summary>
    public double DashedBarlineGapLength { get; init; } = 0.25;
    /// <summary>
    /// 2 pt at the default staff space.
    /// </summary>
    public double RepeatDotSeparation { get; init; } = 0.4;
    /// <summary>
    /// A radius of 1 pt, so each dot is 2 pt across.
    /// </summary>
    public double RepeatDotRadius { get; init; } = 0.2;
    /// <summary>
    /// 0.8 pt at the default staff space.
    /// </summary>
    public double LedgerLineThickness { get; init; } = 0.16;
    /// <summary>
    /// 2 pt at the default staff space.
    /// </summary>
    public double LedgerLineExtension { get; init; } = 0.4;

    /// <summary>Die Breite eines Notenkopfs: bei 5 pt Abstand und 1,2 sind es 6 pt.</summary>
    public double NoteheadWidth { get; init; } = 1.2;

    /// <summary>
    /// 17.5 pt, the stem length at the default staff space.
    /// </summary>
    public double StemLength { get; init; } = 3.5;
    public bool ExtendStemsToCenter { get; init; } = true;
    /// <summary>
    /// 2.5 pt at the default staff space.
    /// </summary>
    public double BeamThickness { get; init; } = 0.5;
    /// <summary>
    /// 1.25 pt at the default staff space.
    /// </summary>
    public double BeamGap { get; init; } = 0.25;
    public double MaxBeamSlope { get; init; } = 1;
    public bool BeamSnapToStaff { get; init; } = true;
    public bool HorizontalBeamsForRepeatedNotes { get; init; } = true;
    /// <summary>
    /// 1 pt at the default staff space.
    /// </summary>
    public double AccidentalGap { get; init; } = 0.2;
    public bool CompensateAccidentalSpace { get; init; } = true;

    /// <summary>Der kleinste Abstand einer Notenspalte.</summary>
    public double MinimumNoteSpace { get; init; } = 1.5;

    /// <summary>Der Abstand einer Viertelnote.</summary>
    public double SpacingUnit { get; init; } = 3.5;

    /// <summary>Der Exponent, mit dem der Abstand mit der Dauer waechst.</summary>
    public double SpacingExponent { get; init; } = 0.6;

    /// <summary>
    /// 5 pt at the default staff space.
    /// </summary>
    public double MeasureLeftPadding { get; init; } = 1;
    /// <summary>
    /// 5 pt at the default staff space.
    /// </summary>
    public double MeasureRightPadding { get; init; } = 1;
    /// <summary>
    /// 15 pt at the default staff space.
    /// </summary>
    public double ClefWidth { get; init; } = 3;
    /// <summary>
    /// 5 pt at the default staff space.
    /// </summary>
    public double KeyAccidentalWidth { get; init; } = 1;
    /// <summary>
    /// 10 pt at the default staff space.
    /// </summary>
    public double TimeSignatureWidth { get; init; } = 2;

    /// <summary>Der Groessenfaktor von Vorschlags- und Stichnoten.</summary>
    public double GraceScale { get; init; } = 0.6;

    /// <summary>
    /// 10 pt at the default staff space.
    /// </summary>
    public double SecondaryVoiceRestOffset { get; init; } = 2;
    /// <summary>
    /// 30 pt at the default staff space.
    /// </summary>
    public double SystemGap { get; init; } = 6;
    /// <summary>
    /// 40 pt, larger than SystemGap.
    /// </summary>
    public double LineGap { get; init; } = 8;
    public bool DrawPartNames { get; init; } = true;
    /// <summary>
    /// A text size of 12 pt at the default staff space.
    /// </summary>
    public double PartNameSize { get; init; } = 2.4;
    public double PartNameGap { get; init; } = 1;
    /// <summary>
    /// A with-expression copies this reference, so derived records share the same list.
    /// </summary>
    public IReadOnlyList<PartGroup> Groups { get; init; } = [];
    /// <summary>
    /// 2.5 pt at the default staff space.
    /// </summary>
    public double BracketThickness { get; init; } = 0.5;
    public double BracketGap { get; init; } = 0.5;
    /// <summary>
    /// 1.25 pt at the default staff space.
    /// </summary>
    public double BraceThickness { get; init; } = 0.25;
    /// <summary>
    /// 0.8 pt at the default staff space.
    /// </summary>
    public double TieThickness { get; init; } = 0.16;
    public double TieGap { get; init; } = 0.2;
    public double TieVerticalOffset { get; init; } = 0.6;
    /// <summary>
    /// 2.5 pt at the default staff space.
    /// </summary>
    public double TieBulge { get; init; } = 0.5;
    public double TieStubLength { get; init; } = 1.5;
    /// <summary>
    /// Same thickness as TieThickness, 0.8 pt.
    /// </summary>
    public double SlurThickness { get; init; } = 0.16;
    /// <summary>
    /// 4 pt, larger than TieBulge.
    /// </summary>
    public double SlurBulge { get; init; } = 0.8;
    public double SlurVerticalOffset { get; init; } = 1;
    public bool AvoidSlurCollisions { get; init; } = true;
    public bool AvoidAnnotationCollisions { get; init; } = true;
    /// <summary>
    /// 2.5 pt at the default staff space.
    /// </summary>
    public double ArticulationGap { get; init; } = 0.5;
    public double ArticulationStep { get; init; } = 0.8;
    public double FermataOffset { get; init; } = 1;
    public double OrnamentOffset { get; init; } = 1;
    /// <summary>
    /// 12.5 pt, the same value as DynamicsOffsetAbove.
    /// </summary>
    public double DynamicsOffsetBelow { get; init; } = 2.5;
    public double DynamicsOffsetAbove { get; init; } = 2.5;
    /// <summary>
    /// A text size of 12 pt at the default staff space.
    /// </summary>
    public double DynamicsSize { get; init; } = 2.4;
    /// <summary>
    /// 5 pt at the default staff space.
    /// </summary>
    public double HairpinHeight { get; init; } = 1;
    public double HairpinThickness { get; init; } = 0.12;
    /// <summary>
    /// 10 pt at the default staff space.
    /// </summary>
    public double HairpinStubLength { get; init; } = 2;
    public double OttavaOffset { get; init; } = 2;
    public double OttavaSize { get; init; } = 2;
    public double PedalOffset { get; init; } = 2.5;

    /// <summary>Die Schriftgroesse des Liedtextes: 5 Zeichen bei 3 sind 5 × 1,35 = 6,75 Abstaende breit.</summary>
    public double LyricSize { get; init; } = 3;

    /// <summary>
    /// 15 pt at the default staff space.
    /// </summary>
    public double LyricOffset { get; init; } = 3;
    /// <summary>
    /// 15 pt at the default staff space.
    /// </summary>
    public double LyricLineGap { get; init; } = 3;
    public double ChordSymbolOffset { get; init; } = 3;
    public double ChordSymbolSize { get; init; } = 2.4;
    public double TempoOffset { get; init; } = 3;
    public double TempoSize { get; init; } = 2.4;
    public double DirectionSize { get; init; } = 2.4;
    public double FingeringSize { get; init; } = 1.6;
    public double FingeringGap { get; init; } = 0.5;
    /// <summary>
    /// 15 pt at the default staff space.
    /// </summary>
    public double FiguredBassOffset { get; init; } = 3;
    public double FiguredBassLineGap { get; init; } = 2;
    /// <summary>
    /// A text size of 10 pt at the default staff space.
    /// </summary>
    public double FiguredBassSize { get; init; } = 2;
    /// <summary>
    /// 30 pt at the default staff space.
    /// </summary>
    public double MultiRestBarWidth { get; init; } = 6;
    public double MultiRestBarThickness { get; init; } = 1;
    public double MultiRestNumberOffset { get; init; } = 1;
    /// <summary>
    /// A text size of 15 pt at the default staff space.
    /// </summary>
    public double MultiRestNumberSize { get; init; } = 3;
    public double TupletBracketThickness { get; init; } = 0.12;
    public double TupletHookLength { get; init; } = 0.6;
    public double TupletOffset { get; init; } = 1;
    public double TupletMinOffset { get; init; } = 1;
    public double TupletLevelGap { get; init; } = 1.5;
    /// <summary>
    /// A text size of 10 pt at the default staff space.
    /// </summary>
    public double TupletNumberSize { get; init; } = 2;
    public double TupletNumberWidth { get; init; } = 1;
    public double TupletColonWidth { get; init; } = 0.5;
    public double TupletNumberHeight { get; init; } = 1.4;
    public double TupletNumberPadding { get; init; } = 0.3;
    public double TupletMaxSlope { get; init; } = 1;
    /// <summary>
    /// 0.6 pt at the default staff space.
    /// </summary>
    public double VoltaLineThickness { get; init; } = 0.12;
    public double VoltaOffset { get; init; } = 3;
    /// <summary>
    /// 10 pt at the default staff space.
    /// </summary>
    public double VoltaHookLength { get; init; } = 2;
    public double VoltaNumberSize { get; init; } = 2;
    public double RehearsalOffset { get; init; } = 4;
    /// <summary>
    /// A text size of 14 pt at the default staff space.
    /// </summary>
    public double RehearsalSize { get; init; } = 2.8;
    public double RehearsalPadding { get; init; } = 0.4;
    public double JumpOffset { get; init; } = 3;
    /// <summary>
    /// A text size of 12 pt at the default staff space.
    /// </summary>
    public double JumpTextSize { get; init; } = 2.4;
    public double JumpSignSize { get; init; } = 1;

    /// <summary>Die geschaetzte Breite eines Zeichens je Schriftgroesse (3 × 0,45 = 1,35).</summary>
    public double TextWidthFactor { get; init; } = 0.45;

    public double FootnoteMarkOffset { get; init; } = 3;
    /// <summary>
    /// A text size of 9 pt at the default staff space.
    /// </summary>
    public double FootnoteMarkSize { get; init; } = 1.8;
    public MeasureNumberMode MeasureNumbers { get; init; } = MeasureNumberMode.None;

    /// <summary>Jede wievielte Taktzahl gedruckt wird; standardmaessig 5.</summary>
    public int MeasureNumberInterval { get; init; } = 5;

    public double MeasureNumberOffset { get; init; } = 2;
    /// <summary>
    /// A text size of 9 pt at the default staff space.
    /// </summary>
    public double MeasureNumberSize { get; init; } = 1.8;
    /// <summary>
    /// 10 pt at the default staff space.
    /// </summary>
    public double GlissandoWaveLength { get; init; } = 2;
    public double GlissandoWaveHeight { get; init; } = 0.4;
    public double TremoloStrokeSlant { get; init; } = 0.5;
    public double TabLineSpace { get; init; } = 1.5;
    public double TabFretSize { get; init; } = 1.8;
    public double TabStemGap { get; init; } = 0.5;
    /// <summary>
    /// A plain factor, not a length, so ToPoints does not apply to it.
    /// </summary>
    public double TabFretGapFactor { get; init; } = 1.2;
    /// <summary>
    /// 5 pt at the default staff space.
    /// </summary>
    public double ChordDiagramStringGap { get; init; } = 1;
    /// <summary>
    /// 6 pt at the default staff space.
    /// </summary>
    public double ChordDiagramFretGap { get; init; } = 1.2;
    public double ChordDiagramOffset { get; init; } = 4;
    public double ChordDiagramTextSize { get; init; } = 1.6;
    /// <summary>
    /// A count of frets, not a length, so ToPoints does not apply to it.
    /// </summary>
    public int ChordDiagramFrets { get; init; } = 4;

    /// <summary>Rechnet Notenlinienabstaende in Punkt um.</summary>
    public double ToPoints(double spaces) => spaces * StaffSpacePoints;

    /// <summary>Der Abstand einer Notenspalte von <paramref name="quarters"/> Vierteln, in Notenlinienabstaenden.</summary>
    public double SpacingForQuarters(double quarters)
        => Math.Max(MinimumNoteSpace, SpacingUnit * Math.Pow(quarters, SpacingExponent));
}
