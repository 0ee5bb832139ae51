/*
 * Carries one image's raw bytes with its anchor row and column, which are fixed once constructed.
 */
namespace AlnoTo.Layout;

public sealed class XlsxImageInfo(ReadOnlyMemory<byte> bytes, int anchorRow, int anchorColumn)
{
    public ReadOnlyMemory<byte> Bytes { get; set; } = bytes;
    public int AnchorRow { get; init; } = anchorRow;
    public int AnchorColumn { get; init; } = anchorColumn;
    public string SourcePath { get; set; } = string.Empty;
}
