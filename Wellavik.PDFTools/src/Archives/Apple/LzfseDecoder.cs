namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>
/// LZFSE und LZVN, die Packverfahren von Apple. Beide sind nicht umgesetzt (es gibt keine bereitgestellte
/// Bibliothek dafuer): so gepackte Stuecke werden mit einer Meldung abgelehnt.
/// </summary>
internal static class LzfseDecoder
{
    /// <summary>Entpackt einen LZFSE-Strom; nicht umgesetzt.</summary>
    public static byte[] Decode(ReadOnlySpan<byte> daten, int soll)
        => throw new NotSupportedException("LZFSE-gepackte Daten werden nicht entpackt (das Verfahren ist nicht umgesetzt).");

    /// <summary>Entpackt einen LZVN-Strom; nicht umgesetzt.</summary>
    public static byte[] DecodeLzvn(ReadOnlySpan<byte> daten, int soll)
        => throw new NotSupportedException("LZVN-gepackte Daten werden nicht entpackt (das Verfahren ist nicht umgesetzt).");
}
