namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>Die Speicherklasse eines Werts im Datensatz.</summary>
internal enum Speicherklasse : byte
{
    /// <summary>
    /// Null is zero, so an unset Speicherklasse reads as Null.
    /// </summary>
    Null = 0,
    Ganzzahl = 1,
    Real = 2,
    Text = 3,
    Blob = 4,
}
