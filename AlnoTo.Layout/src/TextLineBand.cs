namespace AlnoTo.Layout;

/// <summary>
/// 行のX座標と幅、行を飛ばすかどうかの情報を格納する
/// </summary>
public readonly record struct TextLineBand(double X, double Width, bool Skip);
