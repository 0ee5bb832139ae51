/*
 * Holds parsed segmentation flags and per-segment, per-feature values indexed by segment and
 * feature below 8, answering out-of-range lookups with false or zero instead of throwing.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// 帧头 segmentation 信息（AV1 §5.9.14 子集）。默认帧若 enabled，每块块
/// 在解码前可通过 segment 索引查表得到 per-block 量化 / loop filter 偏差
/// （整合最小子集：先解析数据结构，不动 per-block 解码热路径）。
/// </summary>
public sealed class Av1Segmentation
{
    public const int MaxSegments = 8;
    public const int MaxFeatures = 8;

    private readonly bool enabled;
    private readonly bool[,] featureEnabled;
    private readonly int[,] featureData;

    /// <summary>
    /// Keeps the caller's arrays by reference, so later writes to them show through these lookups.
    /// </summary>
    internal Av1Segmentation(bool enabled, bool[,] featureEnabled, int[,] featureData)
    {
        this.enabled = enabled;
        this.featureEnabled = featureEnabled;
        this.featureData = featureData;
    }

    public bool Enabled => enabled;

    public bool IsFeatureEnabled(int segment, int feature)
        => (uint)segment < MaxSegments && (uint)feature < MaxFeatures && featureEnabled[segment, feature];

    public int FeatureData(int segment, int feature)
    {
        // Casting to uint makes a negative index huge, so -1 fails the same single check as 8.
        if ((uint)segment >= MaxSegments || (uint)feature >= MaxFeatures) {
            return 0;
        }
        return featureData[segment, feature];
    }
}
