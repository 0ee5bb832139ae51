namespace AlnoTo.Layout;

/// <summary>Füllverhalten mehrspaltiger Bereiche.</summary>
public enum ColumnFill
{
    /// <summary>Automatische Spaltenfüllung.</summary>
    Auto,

    /// <summary>Gleichmäßige Spaltenfüllhöhe.</summary>
    Balance,
}
