namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Imagem a ser inserida em uma célula via drawing.
/// </summary>
/// <param name="Bytes">Bytes brutos da imagem.</param>
/// <param name="AnchorRow">Linha ancorada (base 0).</param>
/// <param name="AnchorColumn">Coluna ancorada (base 0).</param>
public sealed record XlsxImage(ReadOnlyMemory<byte> Bytes, int AnchorRow, int AnchorColumn);
