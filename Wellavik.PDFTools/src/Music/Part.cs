namespace Wellavik.PDFTools.Music;

/// <summary>
/// Eine Stimme der Partitur: der Faden, der einer Person oder einem Instrument zugeordnet ist.</summary>
/// <remarks>
/// Der Klang der Stimme liegt beim Instrument (<see cref="Instrument"/>; ohne Angabe
/// <see cref="Music.Instrument.Neutral"/>). Eine Stimme kann mehrere Notenzeilen umfassen.
/// </remarks>
public sealed class Part
{
    /// <summary>
    /// Der Name der Stimme; leer, sofern die Partitur keinen angibt.
    /// </summary>
    public string Name
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Die Kurzform des Namens; leer, sofern die Partitur keine angibt.
    /// </summary>
    public string Abbreviation
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Das Instrument der Stimme; ohne Angabe <see cref="Music.Instrument.Neutral"/>.
    /// </summary>
    public Instrument Instrument
    {
        // Neutral is the fallback. ToConcertPitch reads its Transposition to decide whether to
        // rewrite the part.
        get;
        init;
    } = Instrument.Neutral;

    /// <summary>Die Takte der Stimme von Anfang bis Ende in Reihenfolge; standardmaessig leer.</summary>
    public IList<Measure> Measures
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Die Takt-Folgen der weiteren Notenzeilen hinter der ersten. Standardmaessig keine —
    /// die Stimme hat dann eine Notenzeile.
    /// </summary>
    public IReadOnlyList<IList<Measure>> ExtraStaves
    {
        // Each entry holds one staff's bars. StaffCount and MeasuresOfStaff depend on this order.
        get;
        init;
    } = [];

    /// <summary>Der Groessenfaktor der Notenzeilen der Stimme; standardmaessig 1.</summary>
    public double StaffSizeFactor
    {
        get;
        init;
    } = 1d;

    /// <summary>
    /// Die Anzahl der Notenzeilen der Stimme — die erste zuzueglich
    /// <see cref="ExtraStaves"/>.
    /// </summary>
    public int StaffCount => 1 + this.ExtraStaves.Count;

    /// <summary>
    /// Die Takt-Folge der Notenzeile mit dem Zeilen-Index
    /// <paramref name="staffIndex"/>: die erste bei 0, die weiteren danach.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Bei einem Zeilen-Index ausserhalb von <see cref="StaffCount"/>.</exception>
    public IList<Measure> MeasuresOfStaff(int staffIndex)
    {
        // Index 0 is Measures and index k is ExtraStaves[k - 1]. With two extra staves, StaffCount
        // is 3 and index 2 returns ExtraStaves[1]. The list itself is returned, not a copy.
        return staffIndex < 0 || staffIndex >= this.StaffCount
            ? throw new ArgumentOutOfRangeException(nameof(staffIndex), staffIndex, "Die Notenzeile liegt ausserhalb von StaffCount.")
            : staffIndex == 0 ? this.Measures : this.ExtraStaves[staffIndex - 1];
    }

    /// <summary>
    /// Die Art der Notenzeile der Stimme.
    /// </summary>
    public StaffKind Kind
    {
        // There is no initializer, so this starts at the enum's default value.
        get;
        init;
    }

    /// <summary>
    /// Die Zahl der Notenlinien der Stimme; standardmaessig 5.
    /// </summary>
    public int StaffLines
    {
        get;
        init;
    } = 5;

    /// <summary>
    /// Die Stimmung der leeren Saiten eines Saiteninstruments; standardmaessig leer.
    /// </summary>
    public IReadOnlyList<Pitch> StringTuning
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Die Schlagwerk-Zuordnungen der Stimme; standardmaessig leer.
    /// </summary>
    public IReadOnlyList<PercussionMapping> Percussion
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Die Zuordnung der Schlagwerk-Bezeichnung <paramref name="id"/> in dieser Stimme;
    /// <see langword="null"/>, sofern die Bezeichnung leer ist oder keine Zuordnung hat.
    /// </summary>
    public PercussionMapping? PercussionFor(string? id)
    {
        // Null or empty ids never match, not even a mapping whose Id is empty. Null entries are
        // skipped, the match is case-sensitive, and with duplicate ids the first mapping wins.
        if (string.IsNullOrEmpty(id)) return null;
        foreach (PercussionMapping mapping in this.Percussion)
            if (mapping is not null && string.Equals(mapping.Id, id, StringComparison.Ordinal)) return mapping;
        return null;
    }
}
