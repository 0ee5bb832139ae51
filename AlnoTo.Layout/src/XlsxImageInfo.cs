namespace AlnoTo.Layout;

using System;

/// <summary>
/// 描述一张需要被嵌入到 Excel Sheet 中的图片。
/// </summary>
public sealed class XlsxImageInfo
{
    /// <summary>获取或设置图片的二进制内容。</summary>
    public System.ReadOnlyMemory<byte> Bytes { get; set; }

    /// <summary>
    /// 用 <see cref="Bytes"/> 和定位坐标构造一张图片描述符。
    /// </summary>
    /// <param name="bytes">字节内容。</param>
    /// <param name="anchorRow">0-based 起始行索引。</param>
    /// <param name="anchorColumn">0-based 起始列索引。</param>
    public XlsxImageInfo(System.ReadOnlyMemory<byte> bytes, int anchorRow, int anchorColumn)
    {
        // Bytes is stored without a length check, so an empty image is kept as given.
        Bytes = bytes;
        // The anchors are 0-based and init-only, so they are fixed once built, and they are not
        // range-checked.
        AnchorRow = anchorRow;
        AnchorColumn = anchorColumn;
    }

    /// <summary>获取图片锚定的左上角行索引（0-based）。</summary>
    public int AnchorRow { get; init; }

    /// <summary>获取图片锚定的左上角列索引（0-based）。</summary>
    public int AnchorColumn { get; init; }

    /// <summary>获取或设置原始文件路径。</summary>
    public string SourcePath { get; set; } = string.Empty;
}
