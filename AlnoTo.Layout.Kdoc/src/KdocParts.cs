using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

/// <summary>owned text parts and resources of a document</summary>
public sealed class KdocParts
{
    /// <summary>owned text parts</summary>
    public Dictionary<string, string> Texts => texts;

    /// <summary>owned resources over ReadOnlyMemory views</summary>
    public Dictionary<string, ReadOnlyMemory<byte>> Resources => resources;

    /// <summary>
    /// Both maps compare keys ordinally, case-sensitive and culture-independent, so "Part" and
    /// "part" are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly Dictionary<string, ReadOnlyMemory<byte>> resources = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
}
