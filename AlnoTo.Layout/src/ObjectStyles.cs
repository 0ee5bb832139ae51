using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Object-Stufe für <c>pdf:object/@style</c>: eine
/// Bündel-Definition für Layout-Objekte. Spiegelbild der
/// Paragraph-/Character-Styles in der Objektwelt; die darstellbaren
/// Eigenschaften sind die von <see cref="LayoutObject"/>.
/// Jede Eigenschaft ist ein <see cref="StyleValue{T}"/> — nicht
/// belegt wird nicht angewandt.
/// </summary>
public sealed class ObjectStyle
{
    /// <summary>Name des Basis-Stils (null = keiner).</summary>
    public string? BasedOn { get; set; }

    /// <summary>Drehung in Grad.</summary>
    public StyleValue<double> Rotation { get; set; } = StyleValue<double>.Unset;

    /// <summary>Deckkraft.</summary>
    public StyleValue<double> Opacity { get; set; } = StyleValue<double>.Unset;

    /// <summary>Anpass-Verhalten des Frames.</summary>
    public StyleValue<SizingMode> Sizing { get; set; } = StyleValue<SizingMode>.Unset;

    /// <summary>Textumfluss-Modus.</summary>
    public StyleValue<TextWrapMode> WrapMode { get; set; } = StyleValue<TextWrapMode>.Unset;

    /// <summary>Welche Seite des Frames den Umfluss aufnimmt.</summary>
    public StyleValue<TextWrapSide> WrapSide { get; set; } = StyleValue<TextWrapSide>.Unset;

    /// <summary>Einheitlicher Umfluss-Abstand (alle vier Seiten gleich).</summary>
    public StyleValue<double> WrapInset { get; set; } = StyleValue<double>.Unset;

    /// <summary>Überlauf anzeigen (true) oder verbergen (false).</summary>
    public StyleValue<bool> OverflowShow { get; set; } = StyleValue<bool>.Unset;

    /// <summary>PDF-Mischmodus-Name (null = Normal).</summary>
    public StyleValue<string> BlendMode { get; set; } = StyleValue<string>.Unset;

    /// <summary>Schlagschatten.</summary>
    public StyleValue<TableShadow> DropShadow { get; set; } = StyleValue<TableShadow>.Unset;

    /// <summary>Füllfarbe des Objekts (gilt nur für Formen).</summary>
    public StyleValue<IReadOnlyList<double>> FillColor { get; set; } = StyleValue<IReadOnlyList<double>>.Unset;

    /// <summary>Strichfarbe des Objekts (gilt nur für Formen).</summary>
    public StyleValue<IReadOnlyList<double>> StrokeColor { get; set; } = StyleValue<IReadOnlyList<double>>.Unset;

    /// <summary>Strichstärke des Objekts in Punkten (gilt nur für Formen).</summary>
    public StyleValue<double> StrokeWidth { get; set; } = StyleValue<double>.Unset;

    /// <summary>
    /// Zusammenführen dieses Objekt-Stils mit einem anderen: ungesetzte
    /// Eigenschaften des anderen fallen auf diesen Stil zurück.
    /// </summary>
    public ObjectStyle MergedWith(ObjectStyle other)
    {
        // The other style wins wherever it is set and this style is only the fallback. BasedOn is
        // not copied, so a merged result never names a base.
        ObjectStyle merged = new ObjectStyle();
        merged.Rotation = other.Rotation.IsSet ? other.Rotation : Rotation;
        merged.Opacity = other.Opacity.IsSet ? other.Opacity : Opacity;
        merged.Sizing = other.Sizing.IsSet ? other.Sizing : Sizing;
        merged.WrapMode = other.WrapMode.IsSet ? other.WrapMode : WrapMode;
        merged.WrapSide = other.WrapSide.IsSet ? other.WrapSide : WrapSide;
        merged.WrapInset = other.WrapInset.IsSet ? other.WrapInset : WrapInset;
        merged.OverflowShow = other.OverflowShow.IsSet ? other.OverflowShow : OverflowShow;
        merged.BlendMode = other.BlendMode.IsSet ? other.BlendMode : BlendMode;
        merged.DropShadow = other.DropShadow.IsSet ? other.DropShadow : DropShadow;
        merged.FillColor = other.FillColor.IsSet ? other.FillColor : FillColor;
        merged.StrokeColor = other.StrokeColor.IsSet ? other.StrokeColor : StrokeColor;
        merged.StrokeWidth = other.StrokeWidth.IsSet ? other.StrokeWidth : StrokeWidth;
        return merged;
    }

    /// <summary>
    /// Wendet alle gesetzten Eigenschaften auf ein Objekt an —
    /// Füllfarbe/Strichstärke/Strichfarbe nur für
    /// <see cref="ShapeFrame"/>-Objekte.
    /// </summary>
    public void ApplyTo(LayoutObject obj)
    {
        // Only set values are written, so properties of the object that the style leaves unset
        // keep their current values.
        if (obj == null)
        {
            throw new ArgumentNullException(nameof(obj));
        }
        if (Rotation.TryGet(out double rotation)) { obj.Rotation = rotation; }
        if (Opacity.TryGet(out double opacity)) { obj.Opacity = opacity; }
        if (Sizing.TryGet(out SizingMode sizing)) { obj.Sizing = sizing; }
        if (WrapMode.TryGet(out TextWrapMode wrapMode)) { obj.TextWrap.Mode = wrapMode; }
        if (WrapSide.TryGet(out TextWrapSide wrapSide)) { obj.TextWrap.Side = wrapSide; }
        // One inset is written to all four sides and replaces any per-side insets the object had.
        if (WrapInset.TryGet(out double wrapInset)) { obj.TextWrap.SetAllInsets(wrapInset); }
        if (OverflowShow.TryGet(out bool overflowShow)) { obj.Overflow.Show = overflowShow; }
        if (BlendMode.TryGet(out string blendMode)) { obj.BlendMode = blendMode; }
        if (DropShadow.TryGet(out TableShadow shadow)) { obj.DropShadow = shadow; }
        // Fill, stroke colour and stroke width only reach ShapeFrame objects; for any other object
        // they are silently dropped.
        if (obj is ShapeFrame shape)
        {
            if (FillColor.TryGet(out IReadOnlyList<double> fill)) { shape.FillColor = fill; }
            if (StrokeColor.TryGet(out IReadOnlyList<double> stroke)) { shape.StrokeColor = stroke; }
            if (StrokeWidth.TryGet(out double width)) { shape.LineWidth = width; }
        }
    }
}

/// <summary>
/// Katalog der Objekt-Stile für <c>pdf:object</c> — Stile mit
/// <c>based_on</c>, unabhängig von der Paragraph-/Character-Stilwelt.
/// Ein benannter Stil lässt sich direkt auf Objekte anwenden.
/// </summary>
public sealed class ObjectStyleCatalog
{
    /// <summary>
    /// Ordinal comparison makes style names case-sensitive, so "Box" and "box" are two different
    /// styles.
    /// </summary>
    private readonly Dictionary<string, ObjectStyle> objectStyles = new Dictionary<string, ObjectStyle>(StringComparer.Ordinal);

    /// <summary>Namen der Objekt-Stile.</summary>
    public IReadOnlyCollection<string> ObjectStyleNames
    {
        // This is the dictionary's live key view, so it reflects styles defined later.
        get { return objectStyles.Keys; }
    }

    /// <summary>
    /// Objekt-Stil definieren (<c>based_on</c> kommt aus
    /// <see cref="ObjectStyle.BasedOn"/> des Stils); Zyklen werden abgewiesen.
    /// </summary>
    public ObjectStyleCatalog DefineObjectStyle(string name, ObjectStyle style)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException(LayoutStringTable.HX(), nameof(name));
        }
        if (style == null)
        {
            throw new ArgumentNullException(nameof(style));
        }
        // The lookup answers with the new style's BasedOn for the name being defined. The cycle
        // check therefore sees the chain as it will be after this definition, including when an
        // existing name is redefined. The check runs before storing, so a rejected style leaves
        // the catalog unchanged.
        LayoutStyleChain.EnsureNoCycle(name, schlüssel => schlüssel == name ? style.BasedOn : ObjectStyleBasedOn(schlüssel), LayoutStringTable.HY());
        // Redefining a name replaces the earlier style outright.
        objectStyles[name] = style;
        return this;
    }

    /// <summary>Objekt-Stil nach Namen (null ohne Eintrag).</summary>
    public ObjectStyle GetObjectStyle(string name)
    {
        if (objectStyles.TryGetValue(name, out ObjectStyle style)) { return style; }
        return null;
    }

    /// <summary>
    /// Aufgelöster Objekt-Stil — Merge laut
    /// <see cref="ObjectStyle.MergedWith"/> entlang der
    /// <c>based_on</c>-Kette; ein unbekannter Stil löst eine
    /// ArgumentException aus.
    /// </summary>
    public ObjectStyle ResolveObjectStyle(string name)
    {
        // Only the requested name must exist. Base names further along the chain that have no
        // entry are skipped below.
        if (!objectStyles.ContainsKey(name))
        {
            throw new ArgumentException(LayoutStyleChain.UnknownStyleMessage(LayoutStringTable.HY(), name, objectStyles.Keys), nameof(name));
        }
        // Each later chain entry overrides the earlier ones, so the order BuildChain returns
        // decides which style wins.
        List<string> chain = LayoutStyleChain.BuildChain(name, schlüssel => ObjectStyleBasedOn(schlüssel));
        // Merging starts from an empty style and builds new objects, so the stored styles are
        // never modified.
        ObjectStyle merged = new ObjectStyle();
        foreach (string schlüssel in chain)
        {
            if (objectStyles.TryGetValue(schlüssel, out ObjectStyle style))
            {
                merged = merged.MergedWith(style);
            }
        }
        return merged;
    }

    /// <summary>
    /// Benannten Stil direkt auf das Objekt anwenden.
    /// </summary>
    public LayoutObject ApplyObjectStyle(string name, LayoutObject obj)
    {
        if (obj == null)
        {
            throw new ArgumentNullException(nameof(obj));
        }
        // The chain is resolved on every call, so later redefinitions of any style in the chain
        // take effect.
        ResolveObjectStyle(name).ApplyTo(obj);
        return obj;
    }

    /// <summary>
    /// Returning null for an unknown name ends the based_on chain there.
    /// </summary>
    private string? ObjectStyleBasedOn(string name)
    {
        if (!objectStyles.TryGetValue(name, out ObjectStyle style))
        {
            return null;
        }
        return style.BasedOn;
    }
}
