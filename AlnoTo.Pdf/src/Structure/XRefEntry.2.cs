namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Querverweisungsdaten für ein Objekt.
/// </summary>
/// <param name="Type">Die Querverweisungsart.</param>
/// <param name="Offset">Versatz in der Datei (<see cref="XRefEntryType.Normal"/>).</param>
/// <param name="Generation">Die Generationsnummer.</param>
/// <param name="ObjectStreamNumber">Nummer des Objektstroms (<see cref="XRefEntryType.Compressed"/>).</param>
/// <param name="IndexInStream">Indexposition im Objektstrom (<see cref="XRefEntryType.Compressed"/>).</param>
public readonly record struct XRefEntry(
    XRefEntryType Type,
    long Offset,
    int Generation,
    int ObjectStreamNumber,
    int IndexInStream)
{
    /// <summary>
    /// Die leere Objektposition.
    /// </summary>
    public static XRefEntry Free { get; } = new(XRefEntryType.Free, 0, 65535, 0, 0);

    /// <summary>
    /// Erstellt einen normalen Eintrag.
    /// </summary>
    /// <param name="offset">Der Dateioffset.</param>
    /// <param name="generation">Die Generationsnummer.</param>
    /// <returns>Neuer <see cref="XRefEntry"/>.</returns>
    public static XRefEntry Normal(long offset, int generation)
        => new(XRefEntryType.Normal, offset, generation, 0, 0);

    /// <summary>
    /// Erstellt einen komprimierten Eintrag.
    /// </summary>
    /// <param name="streamNumber">Die Objektstromnummer.</param>
    /// <param name="index">Indexposition im Objektstrom.</param>
    /// <returns>Neuer <see cref="XRefEntry"/>.</returns>
    public static XRefEntry Compressed(int streamNumber, int index)
        => new(XRefEntryType.Compressed, 0, 0, streamNumber, index);
}
