using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// One printed page (or sheet, when <see cref="IsSpread"/> is true).
/// </summary>
public sealed class LayoutPage
{
	private readonly PageSize _size;
	private readonly List<LayoutObject> _objects = new();
	private readonly IList<LayoutAnnotation> _annotations = new List<LayoutAnnotation>();
	private readonly IList<LayoutRedactionMark> _redactionMarks = new List<LayoutRedactionMark>();
	private readonly IList<LayoutSignatureField> _signatureFields = new List<LayoutSignatureField>();
	private readonly List<LayoutGuide> _guides = new();
	private readonly bool _isSpread;
	private int? _rotation;
	private PageBleed? _bleed;
	private PageBleed? _pasteboard;
	private VisioPageInfo? _visioInfo;
	private PptxSlideInfo? _pptxInfo;
	private IdmlPageInfo? _idmlInfo;
	private string? _masterPageName;
	private LayoutDocument? _owner;
	private IDictionary<string, string>? _masterData;
	private readonly List<string> _hiddenMasterItems = new();
	private readonly Dictionary<string, LayoutObject> _masterItemOverrides = new(StringComparer.Ordinal);
	private readonly List<string> _overriddenNames = new();

	/// <summary>Creates a normal single-side page.</summary>
	public LayoutPage(PageSize size)
		: this(size, isSpread: false)
	{
	}

	/// <summary>
	/// Creates a page. A spread's width equals twice its side's width.
	/// </summary>
	public LayoutPage(PageSize size, bool isSpread)
	{
		_size = size;
		_isSpread = isSpread;
	}

	/// <summary>The page's dimensions (one side, for a spread).</summary>
	public PageSize Size => _size;

	/// <summary>True when this page represents a whole two-up spread.</summary>
	public bool IsSpread => _isSpread;

	/// <summary>
	/// Width of the page's drawing sheet in points: the side's width for a single
	/// page, and twice that for a spread.
	/// </summary>
	public double SheetWidthPoints => IsSpread ? 2 * Size.WidthPoints : Size.WidthPoints;

	/// <summary>Conceptual rotation in degrees.</summary>
	public int? Rotation
	{
		get => _rotation;
		set => _rotation = value;
	}

	/// <summary>Per-page bleed geometry, or <c>null</c> to use the document defaults.</summary>
	public PageBleed? Bleed
	{
		get => _bleed;
		set => _bleed = value;
	}

	/// <summary>Per-page pasteboard geometry, or <c>null</c> to use the document defaults.</summary>
	public PageBleed? Pasteboard
	{
		get => _pasteboard;
		set => _pasteboard = value;
	}

	/// <summary>
	/// Horizontal offset from the sheet's left edge to the given side's left edge, in
	/// points: 0 for the left (and only, when not a spread) page, and the side's
	/// width for the right of a spread.
	/// </summary>
	public double SpreadOffset(SpreadSide side)
	{
		// Also rejects values cast to SpreadSide that match neither defined side.
		if (side is not (SpreadSide.Left or SpreadSide.Right))
		{
			throw new ArgumentOutOfRangeException(nameof(side), side,
				$"{nameof(side)} must be {nameof(SpreadSide)}.{nameof(SpreadSide.Left)} or {nameof(SpreadSide)}.{nameof(SpreadSide.Right)}.");
		}
		if (side == SpreadSide.Right && !IsSpread)
		{
			throw new InvalidOperationException(
				$"There is no right side on a single page; {nameof(SpreadSide.Right)} exists only on a spread page.");
		}
		// On a spread whose side is 300 points wide, the right side starts at 300 and the sheet is
		// 600 wide.
		return side == SpreadSide.Right ? _size.WidthPoints : 0;
	}

	/// <summary>
	/// This page's own content, in draw order. Use <see cref="Add"/> and the other
	/// editing methods to change it.
	/// </summary>
	public IReadOnlyList<LayoutObject> Objects => _objects;

	/// <summary>Print-related mark-ups, in sheet coordinates.</summary>
	public IList<LayoutAnnotation> Annotations => _annotations;

	/// <summary>Redaction marks, in sheet coordinates.</summary>
	public IList<LayoutRedactionMark> RedactionMarks => _redactionMarks;

	/// <summary>Signature fields, in sheet coordinates.</summary>
	public IList<LayoutSignatureField> SignatureFields => _signatureFields;

	/// <summary>
	/// Positional guide marks on this page. See <see cref="LayoutGuide"/>.
	/// </summary>
	public IReadOnlyList<LayoutGuide> Guides => _guides;

	/// <summary>
	/// The Visio-sourced metadata for this page, or <c>null</c> for pages that don't
	/// originate from a Visio file.
	/// </summary>
	public VisioPageInfo? VisioInfo
	{
		get => _visioInfo;
		set => _visioInfo = value;
	}

	/// <summary>
	/// The slide-sourced metadata for this page, or <c>null</c> for pages that don't
	/// originate from a slide file.
	/// </summary>
	public PptxSlideInfo? PptxInfo
	{
		get => _pptxInfo;
		set => _pptxInfo = value;
	}

	/// <summary>
	/// The IDML-sourced metadata for this page, or <c>null</c> for pages that don't
	/// originate from an IDML file.
	/// </summary>
	public IdmlPageInfo? IdmlInfo
	{
		get => _idmlInfo;
		set => _idmlInfo = value;
	}

	/// <summary>
	/// Appends a guide and returns this page (for fluent construction).
	/// </summary>
	public LayoutPage AddGuide(LayoutGuide guide)
	{
		ArgumentNullException.ThrowIfNull(guide);
		_guides.Add(guide);
		return this;
	}

	/// <summary>
	/// Removes a guide. Returns <c>true</c> if found and removed.
	/// </summary>
	public bool RemoveGuide(LayoutGuide guide) =>
		guide is not null && _guides.Remove(guide);

	/// <summary>
	/// Removes the guide at the given index. Returns <c>true</c> if valid.
	/// </summary>
	public bool RemoveGuideAt(int index)
	{
		// The unsigned cast rejects negatives in the same comparison. For example, -1 becomes
		// 4294967295, which is never below Count.
		if ((uint)index >= (uint)_guides.Count)
		{
			return false;
		}
		_guides.RemoveAt(index);
		return true;
	}

	/// <summary>
	/// Replaces the guide at the given index.
	/// </summary>
	public bool ReplaceGuideAt(int index, LayoutGuide guide)
	{
		ArgumentNullException.ThrowIfNull(guide);
		if ((uint)index >= (uint)_guides.Count)
		{
			return false;
		}
		_guides[index] = guide;
		return true;
	}

	/// <summary>
	/// Clears all guides.
	/// </summary>
	public void ClearGuides() => _guides.Clear();

	/// <summary>
	/// The master page name applied to this page, or <c>null</c> to use the owning
	/// document's <see cref="LayoutDocument.DefaultMasterPageName"/>.
	/// </summary>
	public string? MasterPageName
	{
		get => _masterPageName;
		set => _masterPageName = value;
	}

	/// <summary>The owning document, or <c>null</c>.</summary>
	public LayoutDocument? Owner
	{
		get => _owner;
		set => _owner = value;
	}

	/// <summary>
	/// Extra per-page string data.
	/// </summary>
	public IDictionary<string, string>? MasterData
	{
		get => _masterData;
		set => _masterData = value;
	}

	/// <summary>
	/// Placements of this page as reported by the owning document; empty when the
	/// page has no owner.
	/// </summary>
	public IReadOnlyList<PlacedObject> Placements =>
		Owner?.PlacementsOfPage(this) ?? Array.Empty<PlacedObject>();

	/// <summary>
	/// Names of master items hidden on this page.
	/// </summary>
	public IReadOnlyList<string> HiddenMasterItems => _hiddenMasterItems;

	/// <summary>
	/// Master-item overrides on this page. <see cref="OverrideMasterItem"/> adds or
	/// replaces one; <see cref="CloneMasterItem"/> takes a master item and overrides it
	/// with its own clone.
	/// </summary>
	public IReadOnlyDictionary<string, LayoutObject> MasterItemOverrides => _masterItemOverrides;

	/// <summary>
	/// Overrides a named master item on this page with a replacement object. Fluent.
	/// </summary>
	public LayoutPage OverrideMasterItem(string itemName, LayoutObject replacement)
	{
		if (string.IsNullOrEmpty(itemName))
		{
			throw new ArgumentException("Master item name is required.", nameof(itemName));
		}
		ArgumentNullException.ThrowIfNull(replacement);
		// _overriddenNames holds each name once, in first-override order. Overriding the same name
		// again swaps the object but keeps the name's position in MasterOverrides.
		if (!_masterItemOverrides.ContainsKey(itemName))
		{
			_overriddenNames.Add(itemName);
		}
		_masterItemOverrides[itemName] = replacement;
		return this;
	}

	/// <summary>
	/// Resolves the named item from the applied master, clones it, and registers the
	/// clone as an override on this page. Returns the clone.
	/// </summary>
	public LayoutObject CloneMasterItem(string itemName)
	{
		if (string.IsNullOrEmpty(itemName))
		{
			throw new ArgumentException("Master item name is required.", nameof(itemName));
		}
		// The page's own master name takes precedence over the document default.
		string? masterName = MasterPageName ?? Owner?.DefaultMasterPageName;
		if (masterName is null)
		{
			throw new InvalidOperationException(
				"This page has no master applied (no MasterPageName and no Owner default master).");
		}
		// This is checked after the master name. A detached page with its own MasterPageName
		// therefore reports that it is not attached, rather than that it has no master.
		if (Owner is null)
		{
			throw new InvalidOperationException(
				"This page is not attached to a document, so its master items cannot be resolved.");
		}
		MasterPageItem? item = Owner?.ResolveMasterItems(masterName)
			.FirstOrDefault(x => string.Equals(x.Name, itemName, StringComparison.Ordinal))
			?? throw new InvalidOperationException($"Master \"{masterName}\" has no item named \"{itemName}\".");

		// The clone, not the master's own object, is stored as the override and returned.
		LayoutObject clone = item.Object.Clone();
		OverrideMasterItem(itemName, clone);
		return clone;
	}

	/// <summary>
	/// Removes an override for a named master item (the master item shows again).
	/// Returns true if one existed.
	/// </summary>
	public bool ClearMasterItemOverride(string itemName)
	{
		if (!_masterItemOverrides.Remove(itemName))
		{
			return false;
		}
		// Kept in step with the dictionary so that MasterOverrides lists only names that still
		// have an override.
		_overriddenNames.Remove(itemName);
		return true;
	}

	/// <summary>
	/// Hides a master item on this page without replacing it. Fluent.
	/// </summary>
	public LayoutPage HideMasterItem(string itemName)
	{
		if (string.IsNullOrEmpty(itemName))
		{
			throw new ArgumentException("Master item name is required.", nameof(itemName));
		}
		// Ordinal match. Hiding the same name twice leaves a single entry.
		if (!_hiddenMasterItems.Contains(itemName, StringComparer.Ordinal))
		{
			_hiddenMasterItems.Add(itemName);
		}
		return this;
	}

	/// <summary>
	/// Un-hides a master item that was hidden. Returns true if it was hidden.
	/// </summary>
	public bool ShowMasterItem(string itemName) => _hiddenMasterItems.Remove(itemName);

	/// <summary>
	/// This page's master-item override/hide state as a machine-readable record.
	/// </summary>
	public MasterOverrideReport MasterOverrides => new()
	{
		MasterPage = MasterPageName ?? Owner?.DefaultMasterPageName,
		OverriddenItems = _overriddenNames.ToArray(),
		HiddenItems = _hiddenMasterItems.ToArray()
	};

	/// <summary>
	/// Appends an object and returns this page (for fluent construction).
	/// </summary>
	public LayoutPage Add(LayoutObject obj)
	{
		ArgumentNullException.ThrowIfNull(obj);
		_objects.Add(obj);
		return this;
	}

	/// <summary>
	/// Removes the object at the given index from <see cref="Objects"/>. Returns
	/// <c>true</c> if the index was valid and the object removed; <c>false</c> for
	/// an out-of-range index.
	///
	/// <para>The removed object is unlinked, and the link chain is re-joined at the
	/// gap: an object that linked to the removed one is repointed at the removed
	/// object's own link target.</para>
	/// </summary>
	public bool RemoveAt(int index)
	{
		if (index < 0 || index >= _objects.Count)
		{
			return false;
		}
		LayoutObject removed = _objects[index];
		// Removing from the list first keeps the removed object out of the predecessor search.
		_objects.RemoveAt(index);
		RejoinLinkGap(removed);
		return true;
	}

	private void RejoinLinkGap(LayoutObject removed)
	{
		// Read before Unlink so the gap can be bridged to the removed object's successor. When
		// there is none, the predecessor is left unlinked.
		LayoutObject? next = removed.LinkNext;
		LayoutObject? prev = null;
		// Only objects on this page are searched, and only the first one in draw order that links
		// to the removed object is repointed.
		foreach (LayoutObject candidate in _objects)
		{
			if (ReferenceEquals(candidate.LinkNext, removed))
			{
				prev = candidate;
				break;
			}
		}
		removed.Unlink();
		if (prev is not null)
		{
			prev.Unlink();
			if (next is not null)
			{
				prev.LinkTo(next);
			}
		}
	}

	/// <summary>
	/// Moves an object within <see cref="Objects"/> from <paramref name="fromIndex"/>
	/// to <paramref name="toIndex"/> (clamped to valid range). Only the draw order
	/// changes; link chains are left as they are.
	/// </summary>
	/// <returns>The object's final zero-based index in <see cref="Objects"/>
	/// (after clamping), or <c>-1</c> if <paramref name="fromIndex"/> was invalid.</returns>
	public int MoveObject(int fromIndex, int toIndex)
	{
		if (fromIndex < 0 || fromIndex >= _objects.Count)
		{
			return -1;
		}
		// The upper bound is Count - 1 because the target index applies after the removal. With 5
		// objects, MoveObject(1, 99) removes index 1 and inserts at 4, so the object ends up last
		// and 4 is returned.
		int clamped = Math.Clamp(toIndex, 0, _objects.Count - 1);
		if (clamped == fromIndex)
		{
			return fromIndex;
		}
		LayoutObject moved = _objects[fromIndex];
		_objects.RemoveAt(fromIndex);
		_objects.Insert(clamped, moved);
		return clamped;
	}

	/// <summary>
	/// Replaces the object at the given index with a new object, keeping its index and
	/// therefore its draw-order position. Returns <c>true</c> if the index was valid.
	///
	/// <para>When another object links to the replaced one, that link is repointed at
	/// the replacement, unless the replacement is already a link target.</para>
	/// </summary>
	public bool ReplaceAt(int index, LayoutObject obj)
	{
		ArgumentNullException.ThrowIfNull(obj);
		if (index < 0 || index >= _objects.Count)
		{
			return false;
		}
		LayoutObject existing = _objects[index];
		// The slot is overwritten before the predecessor search, so the replaced object is no
		// longer in the list and cannot be picked as its own predecessor.
		_objects[index] = obj;
		RewireChainAroundReplacement(existing, obj);
		return true;
	}

	private void RewireChainAroundReplacement(LayoutObject existing, LayoutObject replacement)
	{
		if (ReferenceEquals(existing, replacement))
		{
			return;
		}
		LayoutObject? pred = null;
		foreach (LayoutObject candidate in _objects)
		{
			if (ReferenceEquals(candidate.LinkNext, existing))
			{
				pred = candidate;
				break;
			}
		}
		// The predecessor is repointed only when it is not the replacement itself, which would
		// then link to itself, and when the replacement is not already some object's link target,
		// so an existing link into it stays as it is.
		if (pred is not null && !ReferenceEquals(pred, replacement) && !replacement._isLinkTarget)
		{
			// A replacement that is already another object's link target keeps that
			// link; otherwise the predecessor now points at the replacement.
			pred.Unlink();
			pred.LinkTo(replacement);
		}
		// An already-linked replacement keeps its own LinkNext — no re-wire.
	}

	/// <summary>
	/// Inserts an object at the given index in <see cref="Objects"/>, shifting the
	/// object currently at that position (and everything after it) down by one. Index
	/// is clamped to valid range, so an insert into an empty page or one past the end
	/// simply appends.
	/// </summary>
	public void InsertAt(int index, LayoutObject obj)
	{
		ArgumentNullException.ThrowIfNull(obj);
		// The upper bound is Count, not Count - 1, because Insert at Count appends.
		int clamped = Math.Clamp(index, 0, _objects.Count);
		_objects.Insert(clamped, obj);
	}
}
