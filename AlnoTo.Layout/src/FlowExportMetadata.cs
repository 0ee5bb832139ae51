namespace AlnoTo.Layout;

/// <summary>
/// Package metadata common to the supported flow-form exchange formats.
/// </summary>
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
	DateTimeOffset? Modified = null) {
	/// <summary>Document title.</summary>
	public string? Title { get; init; } = Title;

	/// <summary>Document author.</summary>
	public string? Author { get; init; } = Author;

	/// <summary>Document subject.</summary>
	public string? Subject { get; init; } = Subject;

	/// <summary>Document keywords.</summary>
	public string? Keywords { get; init; } = Keywords;

	/// <summary>Application/generator name.</summary>
	public string? Creator { get; init; } = Creator;

	/// <summary>Category metadata.</summary>
	public string? Category { get; init; } = Category;

	/// <summary>Comments/description metadata.</summary>
	public string? Comments { get; init; } = Comments;

	/// <summary>Company metadata.</summary>
	public string? Company { get; init; } = Company;

	/// <summary>Content status metadata.</summary>
	public string? ContentStatus { get; init; } = ContentStatus;

	/// <summary>Author of the latest revision.</summary>
	public string? LastModifiedBy { get; init; } = LastModifiedBy;

	/// <summary>Creation timestamp.</summary>
	public DateTimeOffset? Created { get; init; } = Created;

	/// <summary>Modification timestamp.</summary>
	public DateTimeOffset? Modified { get; init; } = Modified;

	/// <summary>
	/// True only when every text field is null or empty and both timestamps are null, so an
	/// instance built with no arguments is empty. A whitespace-only value, such as a single space
	/// in Title, makes it non-empty, and one set timestamp alone is enough to make it non-empty.
	/// </summary>
	public bool IsEmpty =>
		string.IsNullOrEmpty(Title) && string.IsNullOrEmpty(Author) && string.IsNullOrEmpty(Subject) && string.IsNullOrEmpty(Keywords) && string.IsNullOrEmpty(Creator) && string.IsNullOrEmpty(Category) && string.IsNullOrEmpty(Comments) && string.IsNullOrEmpty(Company) && string.IsNullOrEmpty(ContentStatus) && string.IsNullOrEmpty(LastModifiedBy) && Created is null && Modified is null;
}
