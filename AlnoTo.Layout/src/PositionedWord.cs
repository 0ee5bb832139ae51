namespace AlnoTo.Layout;

/// <summary>
/// 表すレイアウト処理後の文字列で、指定した座標に配置されているもの。
/// </summary>
public readonly record struct PositionedWord(string Text, double X, double Baseline);
