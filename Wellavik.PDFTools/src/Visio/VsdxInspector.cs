namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Öffentliches Serviceobjekt für die Prüfung von VSDX-Dateien.
/// </summary>
public static class VsdxInspector
{
    /// <inheritdoc cref="VsdxReader.Pruefe(ReadOnlyMemory{byte})" />
    public static VsdxInspectionResult Check(ReadOnlyMemory<byte> vsdx) => VsdxReader.Pruefe(vsdx);

    /// <inheritdoc cref="VsdxReader.Beschreibe(ReadOnlyMemory{byte})" />
    public static VsdxDescribeResult Describe(ReadOnlyMemory<byte> vsdx) => VsdxReader.Beschreibe(vsdx);

    /// <inheritdoc cref="VsdxReader.Verifiziere(ReadOnlyMemory{byte},IReadOnlyList{VsdxExpectation})" />
    public static VsdxExpectResult Verify(
        ReadOnlyMemory<byte> vsdx,
        IReadOnlyList<VsdxExpectation> expectations) =>
        VsdxReader.Verifiziere(vsdx, expectations);
}
