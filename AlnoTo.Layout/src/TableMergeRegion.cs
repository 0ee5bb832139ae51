namespace AlnoTo.Layout;

/// <summary>
/// Ein rechteckiger, verbundener Zellbereich, <b>inklusiv</b> der Ecken.
/// </summary>
public readonly record struct TableMergeRegion(int Row1, int Col1, int Row2, int Col2);
