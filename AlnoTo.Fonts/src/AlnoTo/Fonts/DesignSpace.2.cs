namespace AlnoTo.Fonts;

/// <summary>
/// Regler aus einem Designraum-Dokument (.designspace): Kennung, Name sowie Minimum, Standardlage
/// und Maximum.
/// </summary>
public sealed record DesignSpaceAxis(string Tag, string Name, double Minimum, double Default, double Maximum);

/// <summary>
/// Eine Quelle eines Designraum-Dokuments (.designspace) mit ihrer Lage auf den Reglern.
/// </summary>
/// <param name="Location">Lage je Regler.</param>
public sealed record DesignSpaceSource(string Filename, string FamilyName, string StyleName, IReadOnlyDictionary<string, double> Location);

/// <summary>
/// Ein Designraum-Dokument: seine Regler und seine <see cref="DesignSpaceSource"/>-Quellen.
/// </summary>
public sealed record DesignSpaceDocument(IReadOnlyList<DesignSpaceAxis> Axes, IReadOnlyList<DesignSpaceSource> Sources);
