using System.Collections.Generic;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// A document-level background design with named items, referenced by pages.
/// </summary>
/// <remarks>
/// A 見開き master (<see cref="IsSpread"/>) behind a non-spread page is placed at
/// <see cref="SpreadOffset"/> on the sheet.
/// </remarks>
public sealed class MasterPage
{
    /// <summary>
    /// Insertion order is drawing order, and Add keeps names unique under ordinal comparison.
    /// </summary>
    private readonly List<MasterPageItem> _items = [];

    /// <summary>
    /// Initializes a master page with its name, size, and spread flag.
    /// </summary>
    /// <param name="name">Master page name.</param>
    /// <param name="size">Master page size. A 見開き master's size is the single page — the sheet is 2×.</param>
    /// <param name="isSpread">True for a 見開き (spread) master — its <see cref="Size"/> is the <b>single page</b>; the sheet geometry (<see cref="SheetWidthPoints"/> / <see cref="SpreadOffset"/>) is derived from it.</param>
    public MasterPage(string name, PageSize size, bool isSpread)
    {
        this.Name = name;
        this.Size = size;
        // Size is one page even for a spread: width 420 gives SheetWidthPoints 840 and
        // SpreadOffset 420, while a non-spread master gives 420 and 0.
        this.IsSpread = isSpread;
    }

    /// <summary>Master page name (lookup key for pages and parent references).</summary>
    public string Name { get; }

    /// <summary>Master page size. A 見開き master's size is the single page — the sheet is 2×.</summary>
    public PageSize Size { get; }

    /// <summary>Whether this master is a 見開き (spread) master; fixed at construction.</summary>
    public bool IsSpread { get; }

    // WHY: マスター算出幅の本体 — 見開き master は Size が単ページ幅、シート = 2×。
    /// <summary>This master's own sheet width in points (<c>Size.WidthPoints</c>, 見開き master = 2×).</summary>
    public double SheetWidthPoints => this.IsSpread ? 2d * this.Size.WidthPoints : this.Size.WidthPoints;

    // WHY: the page-to-sheet offset of a 見開き master paired with a non-spread
    //   page — 0 for a non-spread master.
    /// <summary>The master-sheet offset of a 見開き (spread) master paired with a non-spread page: <c>Size.WidthPoints</c> for a 見開き master, <c>0</c> otherwise.</summary>
    public double SpreadOffset => this.IsSpread ? this.Size.WidthPoints : 0d;

    /// <summary>Master page this one is based on. Null for a base master.</summary>
    public string? BasedOn { get; set; }

    /// <summary>Items in insertion (drawing) order.</summary>
    public IReadOnlyList<MasterPageItem> Items => this._items;

    /// <summary>
    /// Adds an item; item names are unique within a master.
    /// </summary>
    /// <param name="itemName">Unique item name within the master.</param>
    /// <param name="obj">Layout object.</param>
    /// <returns>This master.</returns>
    /// <exception cref="System.ArgumentException"><paramref name="itemName"/> is empty or already exists.</exception>
    public MasterPage Add(string itemName, LayoutObject obj)
    {
        // Null and empty names are both rejected, before obj is checked.
        if (string.IsNullOrEmpty(itemName))
        {
            throw new System.ArgumentException("Item name must not be empty.", nameof(itemName));
        }

        System.ArgumentNullException.ThrowIfNull(obj);
        // Ordinal comparison is case-sensitive, so "Logo" and "logo" can coexist. The check scans
        // every item.
        if (this._items.Exists(item => string.Equals(item.Name, itemName, System.StringComparison.Ordinal)))
        {
            throw new System.ArgumentException(
                "Master page '" + this.Name + "' already has an item named '" + itemName + "'.",
                nameof(itemName));
        }

        // The item is appended last, so it draws after the existing ones.
        this._items.Add(new MasterPageItem(itemName, obj));
        return this;
    }

    /// <summary>
    /// Removes an item by name.
    /// </summary>
    /// <param name="itemName">Item name.</param>
    /// <returns>True when an item was removed.</returns>
    public bool Remove(string itemName)
    {
        // A null or unknown name matches nothing and returns false. Because Add keeps names
        // unique, at most one item is removed.
        return this._items.RemoveAll(item => string.Equals(item.Name, itemName, System.StringComparison.Ordinal)) > 0;
    }
}
