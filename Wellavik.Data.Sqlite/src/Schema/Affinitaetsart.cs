namespace Wellavik.Data.Sqlite.Schema;

/// <summary>Die Affinität einer Spalte.</summary>
internal enum Affinitaetsart : byte
{
    /// <summary>
    /// Blob is zero, so an unset affinity reads as Blob.
    /// </summary>
    Blob = 0,
    Text = 1,
    Numeric = 2,
    Integer = 3,
    Real = 4,
}
