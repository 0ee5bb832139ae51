using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

// ====================================================================
// IMAGE REGISTRY
// ====================================================================
public sealed class ImageRegistry
{
    private readonly Dictionary<string, ImageEntry> _entries = new();
    /// <summary>
    /// Returns a new list on each call.
    /// </summary>
    public IReadOnlyList<ImageEntry> Images => _entries.Values.ToList();

    /// <summary>
    /// Registers an image by its content hash and returns a stable resource
    /// name (e.g. "Im1"). Duplicate images share one resource.
    /// </summary>
    public string Register(byte[] bytes)
    {
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        if (_entries.TryGetValue(hash, out var existing)) return existing.ResourceName;

        // Entries are never removed, so the count only grows and names run Im1, Im2, … without
        // repeats.
        var name = $"Im{_entries.Count + 1}";
        _entries[hash] = new ImageEntry(name, bytes, null);
        return name;
    }

    /// <summary>
    /// Replaces the image at <paramref name="resourceName"/> with the raw
    /// encoded <paramref name="bytes"/>. The decoded raster is discarded so
    /// the new bytes are used at output. Throws if no image has that
    /// resource name.
    /// </summary>
    public void Replace(string resourceName, byte[] bytes)
    {
        var key = MatchKey(resourceName);
        // ImageEntry is a struct, so the modified copy must be stored back into the dictionary.
        // The hash key stays the same.
        _entries[key] = _entries[key] with { Bytes = bytes, Decoded = null };
    }

    /// <summary>
    /// Replaces the image at <paramref name="resourceName"/> with an
    /// already decoded <see cref="IRasterImage"/>. Throws if no image has
    /// that resource name.
    /// </summary>
    public void ReplaceWithImage(string resourceName, IRasterImage image)
    {
        var key = MatchKey(resourceName);
        // Bytes are left as they were, but Resolve prefers Decoded, so this image wins at output.
        _entries[key] = _entries[key] with { Decoded = image };
    }

    /// <summary>
    /// Entries are keyed by content hash, so lookup by name is a linear, case-sensitive scan.
    /// </summary>
    private string MatchKey(string resourceName)
    {
        foreach (var key in _entries.Keys)
        {
            if (string.Equals(_entries[key].ResourceName, resourceName, StringComparison.Ordinal))
                return key;
        }

        throw new ArgumentException(
            $"No image with resource name '{resourceName}' is registered on this page " +
            $"(available: {DescribeKnownImages()}).",
            nameof(resourceName));
    }

    private string DescribeKnownImages() =>
        _entries.Count == 0
            ? "<none>"
            : string.Join(", ", _entries.Values.Select(e => e.ResourceName));

    public readonly record struct ImageEntry(
        string ResourceName,
        byte[] Bytes,
        IRasterImage? Decoded)
    {
        /// <summary>
        /// Without a decoded image, the bytes are parsed again on every call.
        /// </summary>
        public IRasterImage Resolve() => Decoded ?? RasterImage.Parse(Bytes);
    }
}
