using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>Benannte Gruppe gemeinsamer Objekteigenschaften.</summary>
/// <remarks>
/// <para>
/// Ein Objektstil kann Drehung, Deckkraft, Größenmodus, Umfluss (Modus, Seite, Abstand), Überlauf, Überblendmodus, Schlagschatten
/// sowie Farben und Linienbreite eines Formrahmens festlegen. Nicht festgelegte Werte bleiben beim bestehenden
/// lokalen Wert des Objekts. Farben und Linienbreite gehören zum Formrahmen – bei einem anderen Objekt sind sie ohne Wirkung.
/// </para>
/// <para>
/// Ein Stil kann über <see cref="BasedOn"/> auf genau einem anderen gleichartigen Stil aufbauen. Werte des übergeordneten Stils
/// bleiben erhalten, soweit der Unterstil einen bestimmten Wert nicht selbst festlegt. Werte sind einzeln optional; zyklische Ketten
/// werden beim Registrieren, unbekannte Stilnamen bei der Anwendung als Fehler gemeldet.
/// </para>
/// </remarks>
public sealed class ObjectStyle
{
    /// <summary>
    /// Name of the parent style in the catalog; null ends the chain.
    /// </summary>
    public string? BasedOn { get; set; }
    /// <summary>Erzeugt einen neuen Stil, in dem die gesetzten Werte von <paramref name="other"/> Vorrang haben und fehlende Werte aus diesem Stil übernommen werden.</summary>
    public ObjectStyle MergedWith(ObjectStyle other) => new()
    {
        Rotation = other.Rotation.IsSet ? other.Rotation : Rotation,
        Opacity = other.Opacity.IsSet ? other.Opacity : Opacity,
        Sizing = other.Sizing.IsSet ? other.Sizing : Sizing,
        WrapMode = other.WrapMode.IsSet ? other.WrapMode : WrapMode,
        WrapSide = other.WrapSide.IsSet ? other.WrapSide : WrapSide,
        WrapInset = other.WrapInset.IsSet ? other.WrapInset : WrapInset,
        OverflowShow = other.OverflowShow.IsSet ? other.OverflowShow : OverflowShow,
        BlendMode = other.BlendMode.IsSet ? other.BlendMode : BlendMode,
        DropShadow = other.DropShadow.IsSet ? other.DropShadow : DropShadow,
        FillColor = other.FillColor.IsSet ? other.FillColor : FillColor,
        StrokeColor = other.StrokeColor.IsSet ? other.StrokeColor : StrokeColor,
        StrokeWidth = other.StrokeWidth.IsSet ? other.StrokeWidth : StrokeWidth,
    };

    /// <summary>
    /// Writes only values that are set; unset values leave the object's local value unchanged.
    /// </summary>
    public void ApplyTo(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (Rotation.TryGet(out var rotation))
            obj.Rotation = rotation;
        if (Opacity.TryGet(out var opacity))
            obj.Opacity = opacity;
        if (Sizing.TryGet(out var sizing))
            obj.Sizing = sizing;
        if (WrapMode.TryGet(out var wrapMode))
            obj.TextWrap.Mode = wrapMode;
        if (WrapSide.TryGet(out var wrapSide))
            obj.TextWrap.Side = wrapSide;
        // One inset value is applied to every side.
        if (WrapInset.TryGet(out var wrapInset))
            obj.TextWrap.SetAllInsets(wrapInset);
        if (OverflowShow.TryGet(out var overflowShow))
            obj.Overflow.Show = overflowShow;
        if (BlendMode.TryGet(out var blendMode))
            obj.BlendMode = blendMode;
        if (DropShadow.TryGet(out var dropShadow))
            obj.DropShadow = dropShadow;

        // Fill, stroke and line width reach only a ShapeFrame and are silently ignored on other
        // objects.
        if (obj is ShapeFrame frame)
        {
            if (FillColor.TryGet(out var fill))
                frame.FillColor = fill;
            if (StrokeColor.TryGet(out var stroke))
                frame.StrokeColor = stroke;
            if (StrokeWidth.TryGet(out var lineWidth))
                frame.LineWidth = lineWidth;
        }
    }

    /// <summary>
    /// Every value starts unset, so a new style changes nothing, and merging keeps the other
    /// style's value.
    /// </summary>
    public StyleValue<double> Rotation { get; set; } = StyleValue<double>.Unset;
    public StyleValue<double> Opacity { get; set; } = StyleValue<double>.Unset;
    public StyleValue<SizingMode> Sizing { get; set; } = StyleValue<SizingMode>.Unset;
    public StyleValue<TextWrapMode> WrapMode { get; set; } = StyleValue<TextWrapMode>.Unset;
    public StyleValue<TextWrapSide> WrapSide { get; set; } = StyleValue<TextWrapSide>.Unset;
    public StyleValue<double> WrapInset { get; set; } = StyleValue<double>.Unset;
    public StyleValue<bool> OverflowShow { get; set; } = StyleValue<bool>.Unset;
    /// <summary>Überblendmodus-Name (z. B. <c>"Multiply"</c>).</summary>
    public StyleValue<string> BlendMode { get; set; } = StyleValue<string>.Unset;
    /// <summary>Schlagschatten des Objekts.</summary>
    public StyleValue<TableShadow> DropShadow { get; set; } = StyleValue<TableShadow>.Unset;
    public StyleValue<System.Collections.Generic.IReadOnlyList<double>> FillColor { get; set; } = StyleValue<System.Collections.Generic.IReadOnlyList<double>>.Unset;
    public StyleValue<System.Collections.Generic.IReadOnlyList<double>> StrokeColor { get; set; } = StyleValue<System.Collections.Generic.IReadOnlyList<double>>.Unset;
    public StyleValue<double> StrokeWidth { get; set; } = StyleValue<double>.Unset;
}

/// <summary>Benannte Objektformate.</summary>
public sealed class ObjectStyleCatalog
{
    /// <summary>
    /// Style names are compared ordinally, so they are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, ObjectStyle> _styles = new(StringComparer.Ordinal);

    public IReadOnlyCollection<string> ObjectStyleNames => _styles.Keys;

    public ObjectStyleCatalog DefineObjectStyle(string name, ObjectStyle style)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Der Formatname darf nicht leer sein.", nameof(name));
        ArgumentNullException.ThrowIfNull(style);
        // The new style's BasedOn is checked under its own name before storing, so a style that
        // would close a cycle leaves the catalog unchanged. Defining an existing name replaces it.
        LayoutStyleChain.EnsureNoCycle(name, n => n == name ? style.BasedOn : _styles.TryGetValue(n, out var s) ? s.BasedOn : null, "Objektformat");
        _styles[name] = style;
        return this;
    }

    /// <summary>
    /// Returns the registered style as stored, without resolving its chain.
    /// </summary>
    public ObjectStyle? GetObjectStyle(string name) => _styles.TryGetValue(name, out var style) ? style : null;

    /// <summary>Merge entlang der Kette des genannten Stils (späterer Wert schlägt früheren Wert).</summary>
    public ObjectStyle ResolveObjectStyle(string name)
    {
        if (!_styles.ContainsKey(name))
            throw new ArgumentException(LayoutStyleChain.UnknownStyleMessage("Objektformat", name, _styles.Keys), nameof(name));

        // The chain is resolved on every call, so catalog changes show up on the next apply.
        var chain = LayoutStyleChain.BuildChain(name, n => _styles.TryGetValue(n, out var s) ? s.BasedOn : null);
        var result = new ObjectStyle();
        foreach (var styleName in chain)
        {
            // Chain names that are not registered are skipped. Merging in chain order lets a later
            // style override an earlier one.
            if (_styles.TryGetValue(styleName, out var style))
                result = result.MergedWith(style);
        }
        return result;
    }

    public LayoutObject ApplyObjectStyle(string name, LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        ResolveObjectStyle(name).ApplyTo(obj);
        return obj;
    }
}
