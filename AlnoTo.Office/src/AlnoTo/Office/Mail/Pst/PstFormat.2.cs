namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// The on-disk PST file format variant, specified by <c>wVer</c> in the header.
/// </summary>
public enum PstFormat
{
    /// <summary><c>wVer = 14</c>: 32-bit format, 512-byte blocks.</summary>
    Ansi = 0,

    /// <summary><c>wVer = 23</c>: 64-bit format, 512-byte blocks.</summary>
    Unicode = 1,

    /// <summary><c>wVer = 36</c>: 64-bit format, 4096-byte blocks.</summary>
    Unicode4K = 2,
}
