namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die gelesene Fassung eines einfachen Platzierablaufs.
/// </summary>
/// <remarks>
/// Ein Platzierablauf legt fest, welche Teilvorlagen an welcher Stelle mit welchen Werten
/// gestempelt werden.
/// </remarks>
public sealed record Platzierablauf
{
    /// <summary>Die Ablaufschritte.</summary>
    public IReadOnlyList<AblaufSchritt> Schritte { get; }

    /// <summary>Die Seitengröße des Ausgabedokuments; A4, wenn der Ablauf keine angibt.</summary>
    public PageSize Seitengroesse { get; init; } = PageSize.A4;

    /// <summary>Die Musterseite des Ausgabedokuments, wenn der Ablauf eine angibt.</summary>
    public string? Musterseite { get; init; }

    /// <summary>Kultur und Zeitzone, unter denen die Platzierwerte umgerechnet werden.</summary>
    /// <remarks>
    /// <see langword="null"/>, wenn der Ablauf sie nicht angibt.
    /// </remarks>
    public Formatangaben? Kultur { get; init; }

    /// <summary>Erzeugt den gelesenen Ablauf.</summary>
    /// <param name="Schritte">Die Ablaufschritte.</param>
    public Platzierablauf(IReadOnlyList<AblaufSchritt> Schritte)
    {
        // Only Schritte is checked for null; the other properties come through init and keep their
        // defaults.
        this.Schritte = Schritte ?? throw new ArgumentNullException(nameof(Schritte));
    }

    /// <summary>Zerlegt den Ablauf in seine Schritte.</summary>
    /// <param name="Schritte">Die Ablaufschritte.</param>
    public void Deconstruct(out IReadOnlyList<AblaufSchritt> Schritte)
    {
        // Deconstruct yields only Schritte; page size, master page and culture have to be read
        // from the properties.
        Schritte = this.Schritte;
    }
}

/// <summary>
/// Ein Schritt im Ablauf.
/// </summary>
public abstract record AblaufSchritt
{
    // Nach außen abgeschlossen: einziger Untertyp ist die Teilvorlage darunter.
    private protected AblaufSchritt()
    {
    }
}

/// <summary>
/// Eine Teilvorlage mit der Stelle, an die sie gestempelt wird, und ihre Platzierwerte.
/// </summary>
/// <remarks>
/// Die Platzierwerte ordnen je Platzhalter einen Wert zu; kein Wert lässt den
/// Platzhalter leer.
/// </remarks>
public sealed record TeilvorlageSchritt : AblaufSchritt
{
    /// <summary>Die Teilvorlage.</summary>
    public string Vorlage { get; init; }

    /// <summary>Die x-Angabe in PDF-Punkten.</summary>
    public double X { get; init; }

    /// <summary>Die y-Angabe in PDF-Punkten.</summary>
    public double Y { get; init; }

    /// <summary>Die Platzierwerte des Schritts.</summary>
    public IReadOnlyDictionary<string, string>? Argumente { get; init; }

    /// <summary>Erzeugt den Schritt.</summary>
    /// <param name="Vorlage">Die Teilvorlage.</param>
    /// <param name="X">Die x-Angabe.</param>
    /// <param name="Y">Die y-Angabe.</param>
    /// <param name="Argumente">Die Platzierwerte des Schritts.</param>
    public TeilvorlageSchritt(
        string Vorlage,
        double X,
        double Y,
        IReadOnlyDictionary<string, string>? Argumente = null)
    {
        // Vorlage, X and Y are taken as given without checks. A null Argumente leaves every
        // placeholder of the template empty.
        this.Vorlage = Vorlage;
        this.X = X;
        this.Y = Y;
        this.Argumente = Argumente;
    }

    /// <summary>Zerlegt den Schritt in seine Angaben.</summary>
    /// <param name="Vorlage">Die Teilvorlage.</param>
    /// <param name="X">Die x-Angabe.</param>
    /// <param name="Y">Die y-Angabe.</param>
    /// <param name="Argumente">Die Platzierwerte des Schritts.</param>
    public void Deconstruct(
        out string Vorlage,
        out double X,
        out double Y,
        out IReadOnlyDictionary<string, string>? Argumente)
    {
        // The out order matches the constructor, so a value deconstructed and passed back yields
        // an equal step.
        Vorlage = this.Vorlage;
        X = this.X;
        Y = this.Y;
        Argumente = this.Argumente;
    }
}
