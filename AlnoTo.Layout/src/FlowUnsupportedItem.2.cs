namespace AlnoTo.Layout;

/// <summary>
/// Represents content that was not modeled by the text extractor.
/// </summary>
/// <param name="Description">Human-readable explanation of why the content was omitted.</param>
public sealed record FlowUnsupportedItem(string Description) : FlowContentItem;
