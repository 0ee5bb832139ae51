using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Rendering;

/// <summary>A resolved pattern paint: a spatial shading sampler (shading pattern,
/// type 2, or a tiling pattern) plus its pattern matrix.</summary>
internal sealed record RenderPatternShading(
    IShadingSampler? Sampler,
    TextMatrix Matrix);
