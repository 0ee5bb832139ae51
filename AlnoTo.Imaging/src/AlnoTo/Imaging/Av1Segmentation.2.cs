namespace AlnoTo.Imaging;

/// <summary>
/// Die segmentation_params aus dem Rahmenkopf: ob die Segmentierung aktiv ist und
/// welche Merkmale je Segment mit welchem Wert gesetzt sind.
/// </summary>
public sealed class Av1Segmentation
{
    private readonly bool[,] _enabled;
    private readonly int[,] _data;

    public const int MaxSegments = 8;
    public const int MaxFeatures = 8;

    internal Av1Segmentation(bool enabled, bool[,] featureEnabled, int[,] featureData)
    {
        Enabled = enabled;
        // The arrays are stored without copying and must be at least 8×8 for the bounded lookups.
        _enabled = featureEnabled;
        _data = featureData;
    }

    /// <summary>segmentation_enabled der segmentation_params.</summary>
    public bool Enabled { get; }

    /// <summary>
    /// The cast to uint folds the negative check into one compare. Out-of-range indices give false
    /// here and 0 in FeatureData.
    /// </summary>
    public bool IsFeatureEnabled(int segment, int feature) =>
        (uint)segment < MaxSegments && (uint)feature < MaxFeatures && _enabled[segment, feature];

    public int FeatureData(int segment, int feature) =>
        (uint)segment < MaxSegments && (uint)feature < MaxFeatures ? _data[segment, feature] : 0;
}
