namespace AlnoTo.Layout;

/// <summary>
/// One PowerPoint section: a name plus the 0-based slide indices it
/// covers.
/// </summary>
/// <param name="Name">Display name (e.g. <c>"Intro"</c>).</param>
/// <param name="SlideIndices">0-based indices of the slides the section covers, in section order.</param>
public sealed record PptxSectionInfo(string Name, IReadOnlyList<int> SlideIndices);
