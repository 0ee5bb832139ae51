using System;
using System.Collections.Generic;
using AlnoTo.Html;

namespace Wellavik.PDFTools.Html;

/// <summary>
/// CSS-Animation — die Spezifikation einer einzelnen Animation: Name, Dauer, Verzögerung,
/// Wiederholungen, Richtung, Fill-Mode (vorwärts/rückwärts), Easing, Pause-Zustand und
/// <c>animation-composition</c>.
/// </summary>
internal sealed record CssAnimationSpec(
    string Name, double Duration, double Delay, double Iterations,
    CssAnimationDirection Direction, bool FillForwards, bool FillBackwards, CssEasing Easing, bool Paused,
    CssAnimationComposition Composition = CssAnimationComposition.Replace);

/// <summary>
/// Ein animierbarer Transform-Wert — der rohe Text und die geparste Funktionsliste.
/// </summary>
internal sealed record CssAnimatedValue(string Text, IReadOnlyList<CssTransformFunction> Functions);
