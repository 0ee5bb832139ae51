namespace AlnoTo.Layout;

/// <summary>
/// Eine Master-Seite: wiederkehrender Inhalt (Seitenzahl, Marke, Wasserzeichen), den jede
/// Seite haben kann, die sie nennt.
/// </summary>
public sealed class MasterPage
{
    private readonly List<MasterPageItem> _items = new();

    /// <summary>Erstellt eine Master-Seite.</summary>
    /// <param name="name">Der eindeutige Name. Wird nicht getrimmt und nicht angepasst.</param>
    /// <param name="size">Die Groesse. Bei einer Doppelseite die <b>Haelft</b>sbreite — die
    /// Gesamtbreite steht in <see cref="SheetWidthPoints"/>.</param>
    /// <param name="isSpread"><c>true</c>, wenn die Master-Seite eine Doppelseite ist.</param>
    public MasterPage(string name, PageSize size, bool isSpread)
    {
        // The values are stored as given. For a spread, size is the half width, so 420 gives
        // SheetWidthPoints 840 and SpreadOffset 420.
        Name = name;
        Size = size;
        IsSpread = isSpread;
    }

    /// <summary>Der eindeutige Name der Master-Seite.</summary>
    public string Name { get; }

    /// <summary>
    /// Die Groesse. Bei einer Doppelseite die <b>Haelft</b>sbreite.
    /// </summary>
    public PageSize Size { get; }

    /// <summary>
    /// <c>true</c>, wenn die Master-Seite eine Doppelseite ist.
    /// </summary>
    public bool IsSpread { get; }

    /// <summary>Die gesamte Breite der Master-Seite in Punkt.</summary>
    public double SheetWidthPoints => IsSpread ? 2 * Size.WidthPoints : Size.WidthPoints;

    /// <summary>
    /// Der Versatz der rechten Einzelseite in Punkt; <c>0</c> ohne Doppelseite.
    /// </summary>
    public double SpreadOffset => IsSpread ? Size.WidthPoints : 0;

    /// <summary>
    /// <see cref="Name"/> einer anderen Master-Seite desselben Dokuments, oder <c>null</c>.
    /// </summary>
    public string? BasedOn { get; set; }

    /// <summary>Die Elemente in der Reihenfolge des Hinzufuegens.</summary>
    public IReadOnlyList<MasterPageItem> Items => _items;

    /// <summary>
    /// Legt <paramref name="obj"/> unter dem Namen <paramref name="itemName"/> ab. Der Name wird nicht angepasst.
    /// </summary>
    /// <exception cref="ArgumentException">Name ist leer oder bereits vorhanden.</exception>
    public MasterPage Add(string itemName, LayoutObject obj)
    {
        // The name is checked before the object, so an empty name is reported even when the object
        // is null.
        if (string.IsNullOrEmpty(itemName))
        {
            throw new ArgumentException("Elementname darf nicht leer sein.", nameof(itemName));
        }

        ArgumentNullException.ThrowIfNull(obj);

        // Names compare ordinally, so "Logo" and "logo" are different items. Duplicates are
        // refused because overriding and hiding look items up by name.
        if (_items.Exists(i => string.Equals(i.Name, itemName, StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                $"Die Musterseite '{Name}' hat bereits ein Element namens '{itemName}'. "
                + "Elementnamen muessen eindeutig sein, weil sie der Bezug fuer Ueberschreiben und Ausblenden sind.",
                nameof(itemName));
        }

        // Items keep the order in which they were added.
        _items.Add(new MasterPageItem(itemName, obj));
        // Returning this lets calls to Add be chained.
        return this;
    }

    /// <summary>
    /// Entfernt alle Elemente mit diesem Namen; <c>true</c>, wenn mindestens eines entfernt wurde.
    /// </summary>
    public bool Remove(string itemName)
    {
        // Matching is ordinal, the same as in Add.
        return _items.RemoveAll(i => string.Equals(i.Name, itemName, StringComparison.Ordinal)) > 0;
    }
}

/// <summary>Ein benanntes Element einer <see cref="MasterPage"/>.</summary>
/// <param name="Name">Der eindeutige Elementname.</param>
/// <param name="Object">Das Objekt.</param>
public sealed record MasterPageItem(string Name, LayoutObject Object);
