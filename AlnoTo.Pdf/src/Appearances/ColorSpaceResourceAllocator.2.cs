using System;
using System.Collections.Generic;
using System.Globalization;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Hands out stable <c>/CSn</c> color-space resource names and collects the resource objects consumers must serialize.
/// </summary>
public sealed class ColorSpaceResourceAllocator
{
	private readonly Func<PdfObject, PdfReference>? _externalAddIndirect;

	private int _nextObjectNumber;
    private readonly Dictionary<string, string> _nameByKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PdfObject> _resources = new(StringComparer.Ordinal);
    private readonly List<(PdfObjectId Id, PdfObject Value)> _extraObjects = new();

	/// <param name="firstObjectNumber">Object number assigned to the first extra indirect object; the rest continue sequentially.</param>
	public ColorSpaceResourceAllocator(int firstObjectNumber)
    {
		this._nextObjectNumber = firstObjectNumber;
    }

	/// <summary>
	/// Creates an allocator whose indirect color-space objects are registered through
	/// <paramref name="addIndirect"/>.
	/// </summary>
	public ColorSpaceResourceAllocator(Func<PdfObject, PdfReference> addIndirect)
	{
		ArgumentNullException.ThrowIfNull(addIndirect);
		this._externalAddIndirect = addIndirect;
	}

    /// <summary>
    /// Returns the stable resource name for <paramref name="space"/>, registering the resource on first use.
    /// </summary>
    public string NameFor(PdfColorSpace space)
    {
        ArgumentNullException.ThrowIfNull(space);

        // A repeated ResourceKey returns the same name, so each color space is registered and
        // built only once.
        if (this._nameByKey.TryGetValue(space.ResourceKey, out string? existing))
        {
            return existing;
        }

        // Names follow the count of distinct keys in order of first use: ACS0, ACS1, and so on.
        string name = "ACS" + this._nameByKey.Count.ToString(CultureInfo.InvariantCulture);
        this._nameByKey[space.ResourceKey] = name;
        // Building the object may call AddIndirect for nested objects, which adds to the extra
        // objects or goes through the external callback.
        this._resources[name] = space.BuildObject(this.AddIndirect);
        return name;
    }

    /// <summary>
    /// Gets the accumulated color-space resource objects keyed by resource name.
    /// </summary>
    public IReadOnlyDictionary<string, PdfObject> ColorSpaceResources => this._resources;

    /// <summary>
    /// Gets the indirect objects that must be appended to the document.
    /// </summary>
    public IReadOnlyList<(PdfObjectId Id, PdfObject Value)> ExtraObjects => this._extraObjects;

    /// <summary>
    /// Gets the next free object number after allocation.
    /// </summary>
    public int NextObjectNumber => this._nextObjectNumber;

    private PdfReference AddIndirect(PdfObject value)
    {
		Func<PdfObject, PdfReference>? external = this._externalAddIndirect;
		// With an external callback, ExtraObjects stays empty and NextObjectNumber is never
		// advanced.
		if (external != null)
		{
			return external(value);
		}

        // Post-increment gives the first object firstObjectNumber, always with generation 0.
        // Starting at 40 yields objects 40, 41 and so on.
        PdfObjectId id = new(this._nextObjectNumber++, 0);
        this._extraObjects.Add((id, value));
        return new PdfReference(id);
    }
}
