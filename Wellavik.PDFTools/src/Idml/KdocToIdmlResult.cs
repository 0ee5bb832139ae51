namespace Wellavik.PDFTools.Idml;

/// <summary>
/// Ergebnis einer Kdoc-zu-IDML-Konvertierung.
/// </summary>
/// <param name="Idml">Die IDML-Paketbytes.</param>
/// <param name="Report">Der Bericht der Konvertierung.</param>
public sealed record KdocToIdmlResult(byte[] Idml, IdmlKdocReport Report);
