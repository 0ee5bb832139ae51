namespace AlnoTo.Imaging;

/// <summary>
/// 写出 ICNS 时的外观选项。
/// </summary>
/// <param name="PreferArgbForSmallSizes">
/// 为 <c>true</c> 时，16/32 写成自带 alpha 的 ARGB 块，
/// 而不是 RGB 平面块加配套的独立 alpha 遮罩块。默认 <c>false</c>。
/// </param>
public sealed record IcnsEncodeOptions(bool PreferArgbForSmallSizes = false);
