namespace AlnoTo.Layout;

/// <summary>
/// Einstellungen fuer das Umfliessen von Hindernissen durch Text.
/// <para>
/// Mode ist der Hauptschalter (None = kein Umfliessen); Side steuert, auf
/// welcher Seite der Text das Hindernis umfliesst; die Insets sind
/// Randabstaende um das Hindernis.
/// </para>
/// <para>
/// <c>ContourFellBackToBoundingBox</c> zeigt an, dass statt einer Kontur
/// die Bounding-Box verwendet wurde (s. <see cref="WrapObstacle.Contour"/>).
/// </para>
/// </summary>
public sealed class TextWrapSettings
{
    public TextWrapMode Mode { get; set; }

    public TextWrapSide Side { get; set; }

    public double InsetTop { get; set; }

    public double InsetRight { get; set; }

    public double InsetBottom { get; set; }

    public double InsetLeft { get; set; }

    /// <summary>
    /// Setzt alle vier Innenabstaende gleich; liefert sich selbst.
    /// </summary>
    public TextWrapSettings SetAllInsets(double inset)
    {
        InsetTop = inset;
        InsetRight = inset;
        InsetBottom = inset;
        InsetLeft = inset;
        return this;
    }

    /// <summary>
    /// Only Mode decides this. The insets and Side have no effect on it.
    /// </summary>
    public bool IsActive => Mode is not TextWrapMode.None;

    /// <summary>
    /// Plain flag. Nothing in this class sets or reads it.
    /// </summary>
    public bool ContourFellBackToBoundingBox { get; set; }
}
