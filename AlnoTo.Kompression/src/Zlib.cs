using System.IO.Compression;

namespace AlnoTo.Kompression;

/// <summary>zlib-Datenformat (RFC 1950) für FlateDecode und PNG-IDAT.</summary>
public static class Zlib
{
    /// <summary>Komprimiert Bytes in einen zlib-Strom.</summary>
    /// <param name="data">Unkomprimierte Daten.</param>
    /// <returns>zlib-Strom mit Kopf und Adler-32-Prüfsumme.</returns>
    public static byte[] Deflate(ReadOnlySpan<byte> data)
    {
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(data);
        return output.ToArray();
    }

    /// <summary>Entpackt einen zlib-Strom.</summary>
    /// <param name="data">zlib-Strom.</param>
    /// <param name="maxDecodedBytes">Maximale dekodierte Grösse in Bytes.</param>
    /// <returns>Entpackte Bytes.</returns>
    /// <exception cref="InvalidDataException">Bei ungültigen Daten oder Budgetueberschreitung.</exception>
    public static byte[] Inflate(ReadOnlySpan<byte> data, long maxDecodedBytes)
    {
        using var input = new MemoryStream(data.ToArray(), writable: false);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        var output = new BudgetWriter(maxDecodedBytes);
        Span<byte> buffer = stackalloc byte[8192];
        int read;
        while ((read = zlib.Read(buffer)) > 0)
            output.Write(buffer[..read]);
        return output.ToArray();
    }
}
