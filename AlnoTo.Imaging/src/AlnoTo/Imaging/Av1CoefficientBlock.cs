namespace AlnoTo.Imaging;

/// <summary>The result of decoding one luma transform block's coefficients.</summary>
internal readonly record struct Av1CoefficientBlock(int Eob, int[] Quant, int CulLevel, int DcCategory);
