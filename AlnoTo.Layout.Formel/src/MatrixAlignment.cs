namespace AlnoTo.Layout.Formel;

/// <summary>How the columns of a <see cref="MatrixNucleus"/> align their cells.</summary>
public enum MatrixAlignment
{
    Center,
    Left,
    Right,

    /// <summary>The aligned environments: even columns flush right, odd columns flush left.</summary>
    Aligned
}
