using System;

namespace AlnoTo.Layout;

/// <summary>Neutral metadata copied from a document container so it round-trips through other formats.</summary>
public sealed record FlowExportMetadata(
    string? Title = null,
    string? Author = null,
    string? Subject = null,
    string? Keywords = null,
    string? Creator = null,
    string? Category = null,
    string? Comments = null,
    string? Company = null,
    string? ContentStatus = null,
    string? LastModifiedBy = null,
    DateTimeOffset? Created = null,
    DateTimeOffset? Modified = null)
{
    /// <summary>True when every field is unset, so callers can skip creating empty metadata parts.</summary>
    public bool IsEmpty =>
        string.IsNullOrEmpty(Title) &&
        string.IsNullOrEmpty(Author) &&
        string.IsNullOrEmpty(Subject) &&
        string.IsNullOrEmpty(Keywords) &&
        string.IsNullOrEmpty(Creator) &&
        string.IsNullOrEmpty(Category) &&
        string.IsNullOrEmpty(Comments) &&
        string.IsNullOrEmpty(Company) &&
        string.IsNullOrEmpty(ContentStatus) &&
        string.IsNullOrEmpty(LastModifiedBy) &&
        Created is null &&
        Modified is null;
}
