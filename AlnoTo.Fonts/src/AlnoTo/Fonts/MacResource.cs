namespace AlnoTo.Fonts;

/// <summary>One resource of a Mac resource fork (dfont): four-character type, id, name and data.</summary>
public sealed record MacResource(string Type, short Id, string Name, byte[] Data);
