namespace AlnoTo.Layout;

/// <summary>Ein PDF-Kachelmuster mit zellbasiertem Inhalt oder eingebettetem Inhaltsstrom.</summary>
public sealed class TilingPattern
{
    /// <summary>
    /// Only Create and FromContent call this, so exactly one of Cell and ForeignContent is
    /// non-null.
    /// </summary>
    private TilingPattern(
        double width,
        double height,
        double xStep,
        double yStep,
        PatternCell? cell,
        byte[]? foreignContent)
    {
        Width          = width;
        Height         = height;
        XStep          = xStep;
        YStep          = yStep;
        Cell           = cell;
        ForeignContent = foreignContent;
    }

    /// <summary>Breite der Musterkachel.</summary>
    public double Width { get; }

    /// <summary>Höhe der Musterkachel.</summary>
    public double Height { get; }

    /// <summary>Horizontaler Kachelabstand.</summary>
    public double XStep { get; }

    /// <summary>Vertikaler Kachelabstand.</summary>
    public double YStep { get; }

    /// <summary>Zellbasierter Musterinhalt.</summary>
    public PatternCell? Cell { get; }

    /// <summary>Rohe Inhaltsdaten eines bereits PDF-formatierten Musters.</summary>
    public byte[]? ForeignContent { get; }

    /// <summary>
    /// Erstellt ein aus zellbasierten PDF-Operationen gezeichnetes Muster.
    /// </summary>
    /// <returns>Ein Wert vom Typ <see cref="TilingPattern"/>.</returns>
    public static TilingPattern Create(
        double width,
        double height,
        Action<PatternCell> draw,
        double? xStep = null,
        double? yStep = null)
    {
        ArgumentNullException.ThrowIfNull(draw);

        RequirePositive(width, nameof(width));
        RequirePositive(height, nameof(height));

        // A missing step defaults to the tile size, so tiles sit edge to edge. For example, width
        // 20 with no xStep gives XStep 20.
        var horizontalStep = xStep ?? width;
        var verticalStep   = yStep ?? height;

        // The resolved step is checked, not the argument. An explicit 0 or NaN fails under the
        // name xStep or yStep, while null falls back to the size already checked.
        RequirePositive(horizontalStep, nameof(xStep));
        RequirePositive(verticalStep, nameof(yStep));

        var cell = new PatternCell();
        // draw runs only after every size has passed, so it never records into a pattern that is
        // then rejected.
        draw(cell);

        return new TilingPattern(
            width,
            height,
            horizontalStep,
            verticalStep,
            cell,
            null);
    }

    /// <summary>
    /// Erstellt ein PDF-Kachelmuster aus einem fertigen Inhaltsstrom.
    /// </summary>
    /// <returns>Ein Wert vom Typ <see cref="TilingPattern"/>.</returns>
    public static TilingPattern FromContent(
        double width,
        double height,
        double xStep,
        double yStep,
        byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);

        RequirePositive(width, nameof(width));
        RequirePositive(height, nameof(height));
        RequirePositive(xStep, nameof(xStep));
        RequirePositive(yStep, nameof(yStep));

        // Both steps are required here and have no default. The array is stored as passed, so
        // changing it afterwards changes the pattern. Cell stays null.
        return new TilingPattern(
            width,
            height,
            xStep,
            yStep,
            null,
            content);
    }

    /// <summary>
    /// Prüft eine Räumliche Eigenschaft.
    /// </summary>
    private static void RequirePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentException("Ein Kachelmuster-Mass muss endlich und positiv sein.", parameterName);
    }
}
