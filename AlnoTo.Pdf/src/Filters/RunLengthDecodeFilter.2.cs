using AlnoTo.Kompression;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Filters;

/// <summary>
/// RunLengthDecode-Filter.
/// </summary>
public sealed class RunLengthDecodeFilter : IPdfFilter
{
    /// <summary>
    /// Name.
    /// </summary>
    public string Name { get; } = "RunLengthDecode";

    /// <summary>
    /// Dekodiert die uebergebenen Daten.
    /// </summary>
    /// <param name="data">Eingabedaten.</param>
    /// <param name="parameters">Dekodierparameter.</param>
    /// <param name="maxDecodedBytes">Maximale Zielgroesse.</param>
    /// <returns>Ergebnis der Operation.</returns>
    public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
    {
        // The parameters argument is not used. Only the size limit is forwarded to the shared
        // decoder.
        return RunLengthDecoder.Decode(data, maxDecodedBytes);
    } // Ende von public byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes)
} // Ende von public sealed class RunLengthDecodeFilter : IPdfFilter
