using Cff2Charstrings;

namespace AlnoTo.Fonts;

/// <summary>WOFF2 reading, over the package reader in Cff2Charstrings.</summary>
public static class Woff2Font
{
    /// <summary>True when the data starts with the WOFF2 signature.</summary>
    public static bool IsWoff2(ReadOnlySpan<byte> data) => FontPackageReader.HasSignature(data);

    /// <summary>Unpacks a WOFF2 file into sfnt bytes.</summary>
    public static byte[] Unpack(ReadOnlySpan<byte> data) => FontPackageReader.Unpack(data);
}

/// <summary>WOFF2 writing, over the writer in Cff2Charstrings.</summary>
public static class Woff2Encoder
{
    /// <summary>Packs sfnt bytes into a WOFF2 file.</summary>
    public static byte[] Encode(byte[] sfnt) => Woff2Writer.ConvertToWoff2(sfnt);
}
