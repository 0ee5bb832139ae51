using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Eine Seite des Layouts: Format plus Z-geordnete Objektliste, Hilfslinien
    /// und Musterseiten-Übersteuerungen.
    /// </summary>
    public sealed class LayoutPage
    {
        /// <summary>
        /// Back to front: index 0 is drawn first, and the last entry lies on top.
        /// </summary>
        readonly List<LayoutObject> _objects = new List<LayoutObject>();
        /// <param name="size">Format (z. B. <see cref="PageSize.A4"/>).</param>
        public LayoutPage(PageSize size) : this(size, false) { }

        /// <param name="size">Format einer Einzelseite.</param>
        /// <param name="isSpread"><c>true</c> fuer eine Doppelseite.</param>
        public LayoutPage(PageSize size, bool isSpread)
        {
            Size = size;
            IsSpread = isSpread;
        }

        /// <summary>Die Seitenabmessung; bei einer Doppelseite das Format der Einzelseite.</summary>
        public PageSize Size { get; }

        /// <summary><c>true</c> fuer eine Doppelseite (zwei Formate nebeneinander).</summary>
        public bool IsSpread { get; }

        /// <summary>
        /// Breite des ganzen Bogens: bei einer Doppelseite die doppelte
        /// <see cref="PageSize.WidthPoints"/>, sonst die einfache.
        /// </summary>
        public double SheetWidthPoints => IsSpread ? 2 * Size.WidthPoints : Size.WidthPoints;

        /// <summary>Rotation der ganzen Seite.</summary>
        public int? Rotation { get; set; }

        /// <summary>
        /// Randbeschnitt (Anschnitt): hinausragender Format-Rand fuer gedruckte Seiten.
        /// </summary>
        public PageBleed? Bleed { get; set; }

        /// <summary>Uebergroesse der Arbeitsflaeche.</summary>
        public PageBleed? Pasteboard { get; set; }

        /// <summary>
        /// Horizontaler Versatz (in Punkt) einer Doppelseiten-Haelfte: die linke
        /// beginnt bei <c>0</c>, die rechte bei <see cref="PageSize.WidthPoints"/>.
        /// Die rechte Haelfte gibt es nur auf einer Doppelseite.
        /// </summary>
        public double SpreadOffset(SpreadSide side)
        {
            // Also rejects undefined values cast to SpreadSide.
            if (side is not (SpreadSide.Left or SpreadSide.Right))
                throw new ArgumentOutOfRangeException(nameof(side), side, "Unbekannte Doppelseiten-Haelfte.");
            // Asking for the left half is always allowed; only the right half needs a spread.
            if (side == SpreadSide.Right && !IsSpread)
                throw new InvalidOperationException(
                    "Die rechte Haelfte gibt es nur auf einer Doppelseite (LayoutDocument.AddSpread); diese Seite ist eine Einzelseite.");
            // Example: with WidthPoints 500, the right half starts at 500 on a 1000-point sheet.
            // The left half is 0 on single pages as well.
            return side == SpreadSide.Right ? Size.WidthPoints : 0;
        }

        /// <summary>Z-Reihenfolge, hinten zuerst.</summary>
        public IReadOnlyList<LayoutObject> Objects => _objects;

        /// <summary>Anmerkungen dieser Seite.</summary>
        public IList<LayoutAnnotation> Annotations { get; } = new List<LayoutAnnotation>();

        /// <summary>Schwärzungsmarken dieser Seite.</summary>
        public IList<LayoutRedactionMark> RedactionMarks { get; } = new List<LayoutRedactionMark>();

        /// <summary>Signaturfelder dieser Seite.</summary>
        public IList<LayoutSignatureField> SignatureFields { get; } = new List<LayoutSignatureField>();

        /// <summary>
        /// Duplicates are allowed, and RemoveGuide removes only the first occurrence.
        /// </summary>
        readonly List<LayoutGuide> _guides = new List<LayoutGuide>();

        /// <summary>Die Hilfslinien dieser Seite, in Reihenfolge der Anlage.</summary>
        public IReadOnlyList<LayoutGuide> Guides => _guides;

        /// <summary>Metadaten fuer den Visio-Export dieser Seite (<c>null</c> = keine).</summary>
        public VisioPageInfo VisioInfo { get; set; }

        /// <summary>Metadaten fuer den PowerPoint-Export dieser Seite (<c>null</c> = keine).</summary>
        public PptxSlideInfo PptxInfo { get; set; }

        /// <summary>Metadaten fuer den IDML-Export dieser Seite (<c>null</c> = keine).</summary>
        public IdmlPageInfo IdmlInfo { get; set; }

        /// <summary>Haengt eine Hilfslinie an.</summary>
        /// <returns>Diese Seite selbst, verkettbar.</returns>
        public LayoutPage AddGuide(LayoutGuide guide)
        {
            ArgumentNullException.ThrowIfNull(guide, nameof(guide));
            _guides.Add(guide);
            return this;
        }

        /// <summary>Entfernt die angegebene Hilfslinie (<c>false</c>, wenn nicht vorhanden).</summary>
        public bool RemoveGuide(LayoutGuide guide) => guide != null && _guides.Remove(guide);

        /// <summary>
        /// Entfernt die Hilfslinie an <paramref name="index"/> (<c>false</c>
        /// ohne Wirkung außerhalb des gültigen Bereichs).
        /// </summary>
        public bool RemoveGuideAt(int index)
        {
            // The uint cast turns a negative index into a huge value, so one compare rejects both
            // ends.
            if ((uint)index >= (uint)_guides.Count) return false;
            _guides.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Tauscht die Hilfslinie an <paramref name="index"/> (<c>false</c> ohne
        /// Wirkung außerhalb des gültigen Bereichs).
        /// </summary>
        public bool ReplaceGuideAt(int index, LayoutGuide guide)
        {
            // The null check comes first, so a null guide throws even when the index is out of
            // range.
            ArgumentNullException.ThrowIfNull(guide, nameof(guide));
            if ((uint)index >= (uint)_guides.Count) return false;
            _guides[index] = guide;
            return true;
        }

        /// <summary>Entfernt alle Hilfslinien dieser Seite.</summary>
        public void ClearGuides() => _guides.Clear();

        /// <summary>
        /// Name der Musterseite, die unter dieser Seite liegt; <c>null</c>: die
        /// Vorgabe des Dokuments (<see cref="LayoutDocument.DefaultMasterPageName"/>) gilt.
        /// </summary>
        public string MasterPageName { get; set; }

        /// <summary>Das Dokument, das diese Seite traegt (<c>null</c> ohne Besitzer).</summary>
        public LayoutDocument Owner { get; set; }

        /// <summary>Datenkoffer fuer die Belegung der Musterseite dieser Seite.</summary>
        public System.Collections.Generic.IDictionary<string, string> MasterData { get; set; }

        /// <summary>
        /// Die Platzierungen dieser Seite — siehe
        /// <see cref="LayoutDocument.PlacementsOfPage"/>; leer ohne Besitzer.
        /// </summary>
        public IReadOnlyList<PlacedObject> Placements =>
            Owner != null ? Owner.PlacementsOfPage(this) : Array.Empty<PlacedObject>();

        readonly List<string> _hiddenMasterItems = new List<string>();
        /// <summary>
        /// The default string comparer is ordinal, matching how hidden names are compared.
        /// </summary>
        readonly Dictionary<string, LayoutObject> _masterItemOverrides =
            new Dictionary<string, LayoutObject>();
        /// <summary>
        /// Keeps the first-override order of the dictionary keys, because MasterOverrides reports
        /// names in this order. Every key appears here exactly once. Add and remove it together
        /// with _masterItemOverrides.
        /// </summary>
        readonly List<string> _overrideOrder = new List<string>();

        /// <summary>
        /// Namen von Musterseiten-Elementen, die diese Seite nicht zeichnen soll
        /// — siehe <see cref="HideMasterItem"/>.
        /// </summary>
        public IReadOnlyList<string> HiddenMasterItems => _hiddenMasterItems;

        /// <summary>
        /// Seitenspezifische Ersatz-Instanzen je Musterelement-Name — siehe
        /// <see cref="OverrideMasterItem"/>.
        /// </summary>
        public IReadOnlyDictionary<string, LayoutObject> MasterItemOverrides => _masterItemOverrides;

        /// <summary>
        /// Ersetzt ein Musterelement auf dieser Seite durch ein eigenes
        /// <see cref="LayoutObject"/>; ein erneuter Aufruf mit demselben
        /// <paramref name="itemName"/> ersetzt die vorige Ersatz-Instanz.
        /// </summary>
        /// <returns>Diese Seite selbst, verkettbar.</returns>
        public LayoutPage OverrideMasterItem(string itemName, LayoutObject replacement)
        {
            if (string.IsNullOrEmpty(itemName))
                throw new ArgumentException("Elementname darf nicht leer sein.", nameof(itemName));
            ArgumentNullException.ThrowIfNull(replacement);
            // Only a new name is appended, so overriding the same name again keeps its original
            // place and never duplicates it.
            if (!_masterItemOverrides.ContainsKey(itemName)) _overrideOrder.Add(itemName);
            _masterItemOverrides[itemName] = replacement;
            return this;
        }

        /// <summary>
        /// Klont das Musterelement <paramref name="itemName"/> der geltenden
        /// Musterseite und hinterlegt den Klon als Ersatz auf dieser Seite.
        /// </summary>
        /// <returns>Der hinterlegte Klon.</returns>
        public LayoutObject CloneMasterItem(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
                throw new ArgumentException("Elementname darf nicht leer sein.", nameof(itemName));
            // The page's own master name wins over the document default. With no owner and no own
            // name this throws the "no master page" message, not the "no owner" one below.
            var masterName = MasterPageName ?? Owner?.DefaultMasterPageName
                ?? throw new InvalidOperationException(
                    "Diese Seite hat keine Musterseite (weder einen eigenen Namen noch eine Dokument-Vorgabe), es gibt also kein Musterelement zum Klonen.");
            if (Owner == null)
                throw new InvalidOperationException(
                    "Diese Seite ist keinem Dokument zugeordnet — die Musterseite laesst sich nicht aufloesen.");
            // Names match ordinally, and the first item in the order ResolveMasterItems yields
            // wins. That order is why a name on the page's own master can shadow one further down
            // the chain.
            var source = Owner.ResolveMasterItems(masterName)
                .FirstOrDefault(item => string.Equals(item.Name, itemName, StringComparison.Ordinal))
                ?? throw new InvalidOperationException(
                    $"Die Musterseite '{masterName}' (einschliesslich ihrer „Basiert auf\"-Kette) kennt kein " +
                    $"Element namens '{itemName}'.");
            var clone = source.Object.Clone();
            // Stored through OverrideMasterItem so the override order stays in step. An existing
            // override for the name is replaced and keeps its position.
            OverrideMasterItem(itemName, clone);
            return clone;
        }

        /// <summary>
        /// Hebt eine <see cref="OverrideMasterItem"/>-Ersetzung auf. <c>false</c>
        /// (ohne Effekt), falls kein Ersatz hinterlegt war.
        /// </summary>
        public bool ClearMasterItemOverride(string itemName)
        {
            // The order list is touched only when the dictionary held the name, which keeps both
            // collections in sync. A null name throws from Dictionary.Remove.
            if (!_masterItemOverrides.Remove(itemName)) return false;
            _overrideOrder.Remove(itemName);
            return true;
        }

        /// <summary>
        /// Unterdrückt das Musterelement <paramref name="itemName"/> auf dieser
        /// Seite; der Name wird ordinal verglichen.
        /// </summary>
        /// <returns>Diese Seite selbst, verkettbar.</returns>
        public LayoutPage HideMasterItem(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
                throw new ArgumentException("Elementname darf nicht leer sein.", nameof(itemName));
            // No duplicate entries, so the single Remove in ShowMasterItem fully unhides a name.
            if (!_hiddenMasterItems.Contains(itemName, StringComparer.Ordinal))
                _hiddenMasterItems.Add(itemName);
            return this;
        }

        /// <summary>Hebt eine <see cref="HideMasterItem"/>-Unterdrückung auf.</summary>
        public bool ShowMasterItem(string itemName) => _hiddenMasterItems.Remove(itemName);

        /// <summary>
        /// Schnappschuss der Musterseiten-Übersteuerung dieser Seite: welche
        /// Musterseite gilt (die eigene <see cref="MasterPageName"/> hat Vorrang,
        /// sonst die Dokument-Vorgabe), welche Musterelemente ersetzt und welche
        /// unterdrückt sind.
        /// </summary>
        public MasterOverrideReport MasterOverrides => new MasterOverrideReport
        {
            MasterPage = MasterPageName ?? Owner?.DefaultMasterPageName,
            OverriddenItems = _overrideOrder.ToArray(),
            HiddenItems = _hiddenMasterItems.ToArray()
        };
        /// <summary>
        /// The object is appended last, which puts it frontmost in Z order. The same instance is
        /// not checked for and can be added twice.
        /// </summary>
        public LayoutPage Add(LayoutObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            _objects.Add(obj);
            return this;
        }

        /// <summary>Entfernt das Objekt an <paramref name="index"/> (<c>false</c> ohne Wirkung außerhalb des gültigen Bereichs).</summary>
        /// <remarks>Ein Vorgänger, der über <c>LinkNext</c> auf das entfernte Objekt
        /// zeigte, wird auf dessen Nachfolger umverdrahtet.</remarks>
        public bool RemoveAt(int index)
        {
            if (index < 0 || index >= _objects.Count) return false;
            var removed = _objects[index];
            _objects.RemoveAt(index);
            // Runs after the list removal, so the predecessor search cannot find the removed
            // object itself.
            RethreadAfterRemoval(removed);
            return true;
        }

        /// <summary>
        /// Verkettet den Vorgänger eines herausgenommenen Objekts mit dessen
        /// Nachfolger und löst das herausgenommene Objekt aus der Kette.
        /// </summary>
        void RethreadAfterRemoval(LayoutObject removed)
        {
            // Taken first, while the removed object still leads to its successor. Example: A→B→C
            // with B removed becomes A→C, and B ends up with no link.
            var successor = removed.LinkNext;

            LayoutObject predecessor = null;
            // Only objects still on this page are searched, and only the first one pointing at the
            // removed object is rewired.
            foreach (var obj in _objects)
                if (obj.LinkNext == removed) { predecessor = obj; break; }

            removed.Unlink();
            if (predecessor != null)
            {
                predecessor.Unlink();
                // With no successor, the predecessor just becomes the end of the chain.
                if (successor != null)
                    predecessor.LinkTo(successor);
            }
        }

        /// <summary>
        /// Verschiebt das Objekt an <paramref name="fromIndex"/> auf
        /// <paramref name="toIndex"/> (Position nach dem Herausnehmen, geklemmt
        /// auf den gültigen Bereich). Ungültiges <paramref name="fromIndex"/>
        /// ohne Wirkung.
        /// </summary>
        /// <returns>Der neue Index des Objekts, <c>-1</c> bei
        /// ungültigem <paramref name="fromIndex"/>.</returns>
        public int MoveObject(int fromIndex, int toIndex)
        {
            if (fromIndex < 0 || fromIndex >= _objects.Count) return -1;
            // After the removal the valid insert range is 0..Count-1. Example: with 5 objects,
            // MoveObject(1, 99) puts the object last, at index 4.
            var target = Math.Clamp(toIndex, 0, _objects.Count - 1);
            // An unchanged position returns early without touching the list.
            if (target == fromIndex) return fromIndex;
            var obj = _objects[fromIndex];
            _objects.RemoveAt(fromIndex);
            _objects.Insert(target, obj);
            return target;
        }

        /// <summary>
        /// Ersetzt das Objekt an <paramref name="index"/> durch
        /// <paramref name="obj"/> (<c>false</c> ohne Wirkung außerhalb des
        /// gültigen Bereichs). Ein Vorgänger, der über <c>LinkNext</c> auf das
        /// ersetzte Objekt zeigte, wird auf <paramref name="obj"/> umverdrahtet.
        /// </summary>
        public bool ReplaceAt(int index, LayoutObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            if (index < 0 || index >= _objects.Count) return false;
            var old = _objects[index];
            _objects[index] = obj;
            // Only the incoming link is moved; whatever the old object links to stays on the old
            // object.
            TransferIncomingLink(old, obj);
            return true;
        }

        /// <summary>
        /// Überträgt die eingehende <c>LinkNext</c>-Kante von <paramref name="old"/>
        /// auf <paramref name="replacement"/>, sofern dieses noch kein Kettenziel ist.
        /// </summary>
        void TransferIncomingLink(LayoutObject old, LayoutObject replacement)
        {
            // Putting the same instance back changes no links.
            if (ReferenceEquals(old, replacement)) return;
            LayoutObject predecessor = null;
            foreach (var o in _objects)
                if (o.LinkNext == old) { predecessor = o; break; }
            // Skipped when the predecessor is the replacement itself, which would otherwise link
            // to itself. Also skipped when the replacement is already some chain's target. In both
            // cases the predecessor keeps pointing at the old object.
            if (predecessor != null && !ReferenceEquals(predecessor, replacement) &&
                !replacement._isLinkTarget)
            {
                predecessor.Unlink();
                predecessor.LinkTo(replacement);
            }
        }

        /// <summary>Fügt das Objekt an <paramref name="index"/> ein, geklemmt auf den gültigen Bereich.</summary>
        public void InsertAt(int index, LayoutObject obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            // Insert accepts 0..Count inclusive, so an index past the end appends and a negative
            // one prepends.
            _objects.Insert(Math.Clamp(index, 0, _objects.Count), obj);
        }
    }
}
