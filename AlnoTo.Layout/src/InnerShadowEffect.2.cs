using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Füll-Effekt <b>Innenschatten</b>: eine nach innen versetzte, weichgezeichnete Kopie der
/// Form in der Effektfarbe.
/// </summary>
/// <param name="offsetX">Versatz nach rechts in pt (nicht endlich → 0).</param>
/// <param name="offsetY">Versatz nach oben positiv in pt (nicht endlich → 0).</param>
/// <param name="color">Effektfarbe als Farbwerte 0..1; null → Schwarz.</param>
/// <param name="opacity">Deckkraft, auf [0;1] begrenzt (nicht endlich → 0.5).</param>
/// <param name="blur">Weichzeichnungsradius in pt (0 = harte Kante).</param>
public sealed record InnerShadowEffect
{
    /// <summary>
    /// Values are normalized once in the constructor and the properties have no setters. Neither an
    /// initializer nor a with expression can bypass the rules below.
    /// </summary>
    private readonly double _offsetX;
    private readonly double _offsetY;
    /// <summary>
    /// Record equality compares this list by reference. Two instances whose colors hold equal
    /// values in separate lists are not equal.
    /// </summary>
    private readonly IReadOnlyList<double> _color;
    private readonly double _opacity;
    private readonly double _blur;

    public InnerShadowEffect(double offsetX = 3.0, double offsetY = -3.0,
        IReadOnlyList<double>? color = null, double opacity = 0.5, double blur = 4.0)
    {
        // A non-finite offset falls back to 0, meaning no shift, and not to the defaults 3 and −3.
        _offsetX = double.IsFinite(offsetX) ? offsetX : 0;
        _offsetY = double.IsFinite(offsetY) ? offsetY : 0;
        // Null becomes a one-value list holding 0.0.
        _color = color ?? new[] { 0.0 };
        // NaN is caught before Math.Clamp, which would pass NaN through. Infinities also fall back
        // to 0.5 rather than clamping to 1. Example: 1.7 becomes 1 and −0.2 becomes 0.
        _opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.0, 1.0) : 0.5;
        // NaN, infinities and values ≤ 0 all become 0.
        _blur = double.IsFinite(blur) && blur > 0 ? blur : 0;
    }

    public double OffsetX => _offsetX;

    public double OffsetY => _offsetY;

    public IReadOnlyList<double> Color => _color;

    public double Opacity => _opacity;

    public double Blur => _blur;
}

/// <summary>
/// Füll-Effekt <b>Glühen</b>: ein weicher Schein in der Effektfarbe außerhalb oder innerhalb
/// der Form.
/// </summary>
/// <param name="inner"><c>false</c> = außen (Default), <c>true</c> = innen.</param>
/// <param name="color">Effektfarbe als Farbwerte 0..1; null → Weiß.</param>
/// <param name="opacity">Deckkraft, auf [0;1] begrenzt (nicht endlich → 0.6).</param>
/// <param name="radius">Breite des Scheins in pt.</param>
public sealed record GlowEffect
{
    private readonly bool _inner;
    private readonly IReadOnlyList<double> _color;
    private readonly double _opacity;
    private readonly double _radius;

    public GlowEffect(bool inner = false, IReadOnlyList<double>? color = null,
        double opacity = 0.6, double radius = 6.0)
    {
        _inner = inner;
        // Null becomes a one-value list holding 1.0.
        _color = color ?? new[] { 1.0 };
        // Same opacity rule as InnerShadowEffect, with 0.6 as the fallback.
        _opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.0, 1.0) : 0.6;
        // A zero, negative or non-finite radius becomes 0.
        _radius = double.IsFinite(radius) && radius > 0 ? radius : 0;
    }

    public bool Inner => _inner;

    public IReadOnlyList<double> Color => _color;

    public double Opacity => _opacity;

    public double Radius => _radius;
}

/// <summary>
/// Füll-Effekt <b>Abgeschrägt und geprägt</b>: eine Schrägkante mit Licht- und Schattenseite,
/// ausgerichtet nach der Licht-Richtung <see cref="Angle"/>.
/// </summary>
/// <param name="depth">Abschrägungsbreite in pt.</param>
/// <param name="angle">Licht-Richtung in Grad (nicht endlich → 135).</param>
/// <param name="highlightColor">Farbwerte 0..1 der Lichtseite; null → Weiß.</param>
/// <param name="shadowColor">Farbwerte 0..1 der Schattenseite; null → Schwarz.</param>
/// <param name="opacity">Deckkraft, auf [0;1] begrenzt (nicht endlich → 0.6).</param>
/// <param name="blur">Weichzeichnungsradius in pt (0 = harte Ecken).</param>
public sealed record BevelEmbossEffect
{
    private readonly double _depth;
    private readonly double _angle;
    private readonly IReadOnlyList<double> _highlightColor;
    private readonly IReadOnlyList<double> _shadowColor;
    private readonly double _opacity;
    private readonly double _blur;

    public BevelEmbossEffect(double depth = 2.0, double angle = 135.0,
        IReadOnlyList<double>? highlightColor = null, IReadOnlyList<double>? shadowColor = null,
        double opacity = 0.6, double blur = 3.0)
    {
        // A zero, negative or non-finite depth becomes 0.
        _depth = double.IsFinite(depth) && depth > 0 ? depth : 0;
        // Any finite angle is kept as given and is not wrapped into 0..360. For example, 495 stays
        // 495.
        _angle = double.IsFinite(angle) ? angle : 135;
        _highlightColor = highlightColor ?? new[] { 1.0 };
        _shadowColor = shadowColor ?? new[] { 0.0 };
        _opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.0, 1.0) : 0.6;
        _blur = double.IsFinite(blur) && blur > 0 ? blur : 0;
    }

    public double Depth => _depth;

    public double Angle => _angle;

    public IReadOnlyList<double> HighlightColor => _highlightColor;

    public IReadOnlyList<double> ShadowColor => _shadowColor;

    public double Opacity => _opacity;

    public double Blur => _blur;
}

/// <summary>
/// Füll-Effekt <b>Satin</b>: eine diagonal versetzte, weichgezeichnete Schattierung innerhalb
/// der Form.
/// </summary>
/// <param name="offsetX">Versatz nach rechts in pt.</param>
/// <param name="offsetY">Versatz nach oben positiv in pt.</param>
/// <param name="color">Effektfarbe als Farbwerte 0..1; null → Schwarz.</param>
/// <param name="opacity">Deckkraft, auf [0;1] begrenzt (nicht endlich → 0.4).</param>
/// <param name="blur">Weichzeichnungsradius in pt.</param>
public sealed record SatinEffect
{
    private readonly double _offsetX;
    private readonly double _offsetY;
    private readonly IReadOnlyList<double> _color;
    private readonly double _opacity;
    private readonly double _blur;

    public SatinEffect(double offsetX = 6.0, double offsetY = -6.0,
        IReadOnlyList<double>? color = null, double opacity = 0.4, double blur = 6.0)
    {
        // Same rules as InnerShadowEffect; only the opacity fallback differs, at 0.4.
        _offsetX = double.IsFinite(offsetX) ? offsetX : 0;
        _offsetY = double.IsFinite(offsetY) ? offsetY : 0;
        _color = color ?? new[] { 0.0 };
        _opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.0, 1.0) : 0.4;
        _blur = double.IsFinite(blur) && blur > 0 ? blur : 0;
    }

    public double OffsetX => _offsetX;

    public double OffsetY => _offsetY;

    public IReadOnlyList<double> Color => _color;

    public double Opacity => _opacity;

    public double Blur => _blur;
}

/// <summary>
/// Füll-Effekt <b>Weiche Kante</b>: die Form wird zur Kontur hin schrittweise durchsichtig.
/// <paramref name="steps"/> wird auf 2..64 begrenzt.
/// </summary>
/// <param name="radius">Federbreite in pt (nicht endlich oder ≤ 0 → 0).</param>
/// <param name="steps">Anzahl der Abstufungen, 2..64.</param>
public sealed record FeatherEffect
{
    private readonly double _radius;
    private readonly int _steps;

    public FeatherEffect(double radius = 6.0, int steps = 24)
    {
        _radius = double.IsFinite(radius) && radius > 0 ? radius : 0;
        // Example: 1 becomes 2 and 100 becomes 64. The default of 24 lies inside the range.
        _steps = Math.Clamp(steps, 2, 64);
    }

    public double Radius => _radius;

    public int Steps => _steps;
}
