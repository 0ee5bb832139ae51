namespace AlnoTo.Imaging;

/// <summary>
/// AV1 block sizes. The values 0–21 follow declaration order (the spec's order), and the Av1Partition
/// dimensions and the Av1CdfContext tables are indexed by them.
/// </summary>
public enum Av1BlockSize
{
    Block4x4,
    Block4x8,
    Block8x4,
    Block8x8,
    Block8x16,
    Block16x8,
    Block16x16,
    Block16x32,
    Block32x16,
    Block32x32,
    Block32x64,
    Block64x32,
    Block64x64,
    Block64x128,
    Block128x64,
    Block128x128,
    Block4x16,
    Block16x4,
    Block8x32,
    Block32x8,
    Block16x64,
    Block64x16,
}
