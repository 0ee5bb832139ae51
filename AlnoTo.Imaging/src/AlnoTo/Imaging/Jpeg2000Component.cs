namespace AlnoTo.Imaging;

/// <summary>Black-box metadata for one decoded JP2 component plane.</summary>
public sealed record Jpeg2000Component(int BitDepth, bool Signed, int SubsamplingX, int SubsamplingY);
