namespace AlnoTo.Layout
{
    /// <summary>
    /// Defines a line-spacing value of a paragraph.
    /// </summary>
    public sealed record LineSpacing(LineSpacingRule Rule, double Value)
    {
        // WHY: Multiple の style 行送り未確定時のフォールバック。一部のフォントは LineHeight<=0 を返すため、
        // 化けた僅少値を Multiple の基準にせず、妥当な既定値へ倒して非ゼロ間隔を保つ。1.2 は tmp 実 OTF の安全値。
        private const double FallbackLineHeightFactor = 1.2;

        /// <summary>
        /// Resolves the paragraph line height in points.
        /// </summary>
        /// <param name="fontSize">The paragraph font size in points.</param>
        /// <param name="styleLineHeight">The already scaled style line height in points.</param>
        /// <returns>The resolved line height, or <c>null</c> for the style default.</returns>
        public double? Resolve(double fontSize, double styleLineHeight)
        {
            // Rule at its zero value, or a non-finite or non-positive Value, defers to the style
            // default by returning null.
            if (Rule == default || !double.IsFinite(Value) || Value <= 0)
            {
                return null;
            }

            // WHY: style.LineHeight <= 0 (tmp 実 OTF の一部で確認済み) でも 1.2 フォールバックで解決し、
            // 既定行送りへ袋小路にしない。
            double styleH = styleLineHeight > 0
                ? styleLineHeight
                : (!double.IsFinite(fontSize) || fontSize <= 0 ? 0 : fontSize * FallbackLineHeightFactor);
            switch (Rule)
            {
                case LineSpacingRule.Exactly:
                    return Value; // WHY: Exactly <v>pt の指定値。

                case LineSpacingRule.AtLeast:
                    // AtLeast applies only when it is larger: with styleH 14, Value 12 gives null
                    // and Value 18 gives 18.
                    return Value > styleH ? Value : null; // WHY: 自然比例を自然行送りの下限に

                case LineSpacingRule.Multiple:
                    // With no style height and font size 10, styleH is 12, so Multiple 1.5 gives
                    // 18.
                    return styleH > 0 ? styleH * Value : null; // WHY: Multiple <v> の倍率

                default:
                    return null;
            }
        }
    }
}
