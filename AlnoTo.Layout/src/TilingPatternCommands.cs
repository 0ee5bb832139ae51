namespace AlnoTo.Layout;

/// <summary>Zellbasierte PDF-Operationen innerhalb eines Kachelmusters.</summary>
public sealed class PatternCell
{
    /// <summary>
    /// Commands are kept in call order and are never reordered or removed here, so the recorded
    /// sequence is the drawing sequence.
    /// </summary>
    private readonly List<PatternCommand> _commands = [];

    /// <summary>Gibt die aufgezeichneten Operationen zurück.</summary>
    public IReadOnlyList<PatternCommand> Commands => _commands;

    /// <summary>
    /// Ergänzt eine Operation in dieser Zelle.
    /// </summary>
    /// <returns>
    /// Diese Zelle.
    /// </returns>
    private PatternCell Add(PatternOperation operation, params double[] values)
    {
        // Values are recorded as given, with no range check on colour components, widths or
        // coordinates. Operations without operands, such as Fill, get an empty array. Each call
        // gets its own params array, so commands never share values. The pairing of Save with
        // Restore and the order of path and paint operations are not checked.
        _commands.Add(new PatternCommand(operation, values));
        // Returning the cell lets calls chain. For example, cell.Rectangle(0, 0, 10, 10).Fill()
        // records two commands: Rectangle with four values, then Fill with none.
        return this;
    }

    /// <summary>PDF-Füllfarbe RGB setzen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell SetFillRgb(double r, double g, double b)
        => Add(PatternOperation.SetFillRgb, r, g, b);

    /// <summary>PDF-Füllfarbe als Graustufe setzen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell SetFillGray(double gray)
        => Add(PatternOperation.SetFillGray, gray);

    /// <summary>PDF-Füllfarbe in CMYK setzen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell SetFillCmyk(double c, double m, double y, double k)
        => Add(PatternOperation.SetFillCmyk, c, m, y, k);

    /// <summary>PDF-Konturfarbe RGB setzen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell SetStrokeRgb(double r, double g, double b)
        => Add(PatternOperation.SetStrokeRgb, r, g, b);

    /// <summary>PDF-Konturfarbe als Graustufe setzen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell SetStrokeGray(double gray)
        => Add(PatternOperation.SetStrokeGray, gray);

    /// <summary>PDF-Linienbreite setzen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell SetLineWidth(double width)
        => Add(PatternOperation.SetLineWidth, width);

    /// <summary>PDF-Rechteckpfad beginnen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell Rectangle(double x, double y, double width, double height)
        => Add(PatternOperation.Rectangle, x, y, width, height);

    /// <summary>PDF-Pfadpunkt setzen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell MoveTo(double x, double y)
        => Add(PatternOperation.MoveTo, x, y);

    /// <summary>PDF-Pfadstrich hinzufügen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell LineTo(double x, double y)
        => Add(PatternOperation.LineTo, x, y);

    /// <summary>PDF-Kurvensegment hinzufügen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell CurveTo(
        double x1,
        double y1,
        double x2,
        double y2,
        double x3,
        double y3)
        => Add(
            PatternOperation.CurveTo,
            x1,
            y1,
            x2,
            y2,
            x3,
            y3);

    /// <summary>PDF-Pfad schließen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell ClosePath()
        => Add(PatternOperation.ClosePath);

    /// <summary>PDF-Pfad nonzero füllen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell Fill()
        => Add(PatternOperation.Fill);

    /// <summary>PDF-Pfad even-odd füllen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell FillEvenOdd()
        => Add(PatternOperation.FillEvenOdd);

    /// <summary>PDF-Pfad stroken.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell Stroke()
        => Add(PatternOperation.Stroke);

    /// <summary>PDF-Pfad füllen und stroken.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell FillThenStroke()
        => Add(PatternOperation.FillThenStroke);

    /// <summary>PDF-Grafikzustand sichern.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell Save()
        => Add(PatternOperation.Save);

    /// <summary>PDF-Grafikzustand wiederherstellen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell Restore()
        => Add(PatternOperation.Restore);

    /// <summary>PDF-Transformationsmatrix anhängen.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell Transform(
        double a,
        double b,
        double c,
        double d,
        double e,
        double f)
        => Add(PatternOperation.Transform, a, b, c, d, e, f);

    /// <summary>PDF-Schnitt nonzero anwenden.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell Clip()
        => Add(PatternOperation.Clip);

    /// <summary>PDF-Schnitt even-odd anwenden.</summary>
    /// <returns>Diese Zelle.</returns>
    public PatternCell ClipEvenOdd()
        => Add(PatternOperation.ClipEvenOdd);
}

/// <summary>Eine gespeicherte PDF-Operation innerhalb einer Musterkachel.</summary>
/// <param name="Operation">Einzelner PDF-Schreibbefehl.</param>
/// <param name="Values">Liste der Zahlenwerte des Befehls.</param>
public readonly record struct PatternCommand(
    PatternOperation Operation,
    IReadOnlyList<double> Values);
