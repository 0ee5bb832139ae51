/*
 * Computes an element's style for PDF layout from CSS: it inherits text properties from the parent
 * style, applies built-in element defaults and the HTML align/color attributes, and then runs the
 * cascade. The cascade applies normal declarations, then animation values at a configured time,
 * then !important declarations, then @starting-style transitions, and finally combines the
 * transform inputs into one matrix. Every declaration passes through ApplyOne, which resolves
 * var() references and either writes a text property or hands box-model properties to TryApplyBox.
 * The many static parsers turn CSS value strings into layout values, and diagnostics go to the
 * shared finding collector. Each step returns a new style record built with with-expressions
 * instead of changing its input.
 */
using System.Globalization;
using System.Text;
using AlnoTo.Grafik;
using AlnoTo.Html;
using AlnoTo.Html.Css;
using AlnoTo.Layout;
using AlnoTo.Pdf.Colors;

namespace Wellavik.PDFTools.Html;

/// <summary>
/// Bildet die CSS-Deklarationen eines Elements (Stylesheet, <c>style=""</c>, Praesentationsattribute,
/// Animationen und Uebergaenge) auf den berechneten Stil ab — als Teilmenge von CSS 3.
/// </summary>
internal sealed class HtmlStyleResolver
{
    private readonly CssStylesheet _stylesheet;
    /// <summary>
    /// Collects warnings and info messages about unsupported CSS. A message is added every time the
    /// triggering case is met, so one document can produce the same code many times.
    /// </summary>
    private readonly HtmlFindingCollector _findings;
    /// <summary>
    /// Root font size that goes into every CssLengthContext built here, so that rem values resolve
    /// against it.
    /// </summary>
    private readonly double _rootFontSize;
    /// <summary>
    /// Reference width that goes into every CssLengthContext. TryApplyBox chooses the viewport
    /// width as the percentage base for margins, paddings and widths.
    /// </summary>
    private readonly double _referenceWidth;
    /// <summary>
    /// Reference height. It is 0 unless the caller passes one, and it is used as the percentage
    /// base for height, min-height and max-height.
    /// </summary>
    private readonly double _referenceHeight;

    /// <summary>
    /// Zeitpunkt (in Sekunden nach dem Laden des Dokuments), zu dem die CSS-<c>@keyframes</c>-Animationen
    /// ausgewertet werden. TimeSpan.Zero (der Voreinstellungswert) belaesst es beim bisherigen Verhalten:
    /// der Grundwert jeder <c>animation-name</c>-Deklaration gilt. Positiv und endlich: die Animation wird an
    /// diesem Zeitpunkt gestillt. TimeSpan.MaxValue: das Ende jeder Animation.
    /// </summary>
    private readonly TimeSpan _animationTime;

    /// <param name="stylesheet">Aus dem gesamten Dokument gesammelt: CSS kann vor der Stelle stehen, an der es wirkt.</param>
    /// <param name="rootFontSize">Basisschriftgroesse fuer <c>rem</c>.</param>
    /// <param name="referenceWidth">Bezugsbreite der Laengenangaben.</param>
    /// <param name="animationTime">
    /// Zeitpunkt der CSS-Animationen in Sekunden nach dem Laden des Dokuments; Voreinstellung TimeSpan.Zero
    /// (die wirksamen Werte sind die Grundwerte jeder <c>animation-name</c>-Deklaration).
    /// </param>
    public HtmlStyleResolver(CssStylesheet stylesheet, double rootFontSize, double referenceWidth,
        HtmlFindingCollector findings, double referenceHeight = 0, TimeSpan animationTime = default)
    {
        // Only the stylesheet and the collector are checked. The numeric arguments and the
        // animation time are stored without validation.
        ArgumentNullException.ThrowIfNull(stylesheet);
        ArgumentNullException.ThrowIfNull(findings);
        _animationTime = animationTime;
        _stylesheet = stylesheet;
        _rootFontSize = rootFontSize;
        _referenceWidth = referenceWidth;
        _referenceHeight = referenceHeight;
        _findings = findings;
    }

    /// <summary>Bezugsbreite der Laengenangaben.</summary>
    public double ReferenceWidth => _referenceWidth;

    /// <summary>
    /// Builds the computed style of one element from its parent's style. The order of the steps
    /// sets priority: element defaults, then presentation attributes, then stylesheet and inline
    /// normal declarations, then animation values, then !important rules, then transitions, then
    /// the line-height recalculation and the transform composition. Each later step can overwrite
    /// what an earlier one wrote. Properties that are not copied below start from the defaults of
    /// HtmlComputedStyle, which is what makes them non-inherited.
    /// </summary>
    public HtmlComputedStyle Resolve(HtmlNode element, HtmlComputedStyle parent)
    {
        // Both arguments are required. The root element needs a parent style made up by the
        // caller.
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(parent);

        // Die vererbten Eigenschaften kommen vom Elternstil.
        var style = new HtmlComputedStyle
        {
            FontSize = parent.FontSize,
            FontSizeIsExplicit = parent.FontSizeIsExplicit,
            LineHeight = parent.LineHeight,
            LineHeightFactor = parent.LineHeightFactor,
            Color = parent.Color,
            Bold = parent.Bold,
            Italic = parent.Italic,
            Monospace = parent.Monospace,
            FontFamily = parent.FontFamily,
            TextTransform = parent.TextTransform,
            Underline = parent.Underline,
            LineThrough = parent.LineThrough,
            LetterSpacing = parent.LetterSpacing,
            WordSpacing = parent.WordSpacing,
            Opacity = parent.Opacity,
            Align = parent.Align,
            PreserveWhitespace = parent.PreserveWhitespace,
            NoWrap = parent.NoWrap,
            TextIndent = parent.TextIndent,
            Rise = parent.Rise,
            ListStyleType = parent.ListStyleType,
            CaptionSide = parent.CaptionSide,
            BorderSpacing = parent.BorderSpacing,
            BorderCollapse = parent.BorderCollapse,
            WritingMode = parent.WritingMode,
            TextShadowColor = parent.TextShadowColor,
            TextShadowOffsetX = parent.TextShadowOffsetX,
            TextShadowOffsetY = parent.TextShadowOffsetY,
            Hidden = parent.Hidden,
            CustomProperties = parent.CustomProperties, // custom properties inherit
        };

        // Defaults come first so that the presentation attributes and all CSS can override them.
        // For example, an h1 gets twice the parent size, but a font-size declaration on the same
        // element replaces that value.
        style = ApplyElementDefaults(element.Name, style, parent);
        // Presentation attributes rank below every stylesheet and inline declaration because the
        // cascade is applied after this line.
        style = ApplyPresentationAttributes(element, style);
        // Das Attribut 'hidden' verbirgt das Element wie 'display: none'.
        if (element.Attributes.ContainsKey("hidden"))
        {
            // The attribute only needs to be present. Its value is never read, and no later
            // declaration sets Hidden back to false.
            style = style with { Hidden = true };
        }

        // Kaskade: Regeln des Stylesheets, dann style="" obenauf, dann !important.
        var resolvedCascade = _stylesheet.CascadeFor(element);
        // An empty or missing style attribute gives an empty list, so the concatenations below
        // still work.
        var inline = element.Attribute("style") is { Length: > 0 } styleAttr
            ? CssParser.ParseInlineDeclarations(styleAttr, CssLimits.Default) : [];
        // Inline normal declarations are appended after the stylesheet ones. Apply walks the list
        // in order, so an inline value beats a stylesheet value of the same property at the same
        // importance.
        var normal = new List<CssDeclaration>(resolvedCascade.Normal.Count + inline.Count);
        normal.AddRange(resolvedCascade.Normal);
        normal.AddRange(inline.Where(d => !d.IsImportant));
        // The animation check sees all three declaration groups, because an animation property can
        // be declared in any of them, including with !important.
        var animations = ActiveAnimations(normal, resolvedCascade.Important, inline);

        // This set is also passed to the transition step, so that an animated property never gets
        // a transition value on top.
        HashSet<string> animated;
        if (animations.Count == 0)
        {
            animated = new HashSet<string>();
            // Without animations the normal declarations are applied in one pass.
            style = Apply(normal, style, parent, important: false);
        }
        else
        {
            // Erst die Deklarationen ohne die animierten Eigenschaften, dann die Animationswerte.
            animated = animations.SelectMany(a => CssAnimations.PropertiesOf(a.Keyframes)).ToHashSet(StringComparer.Ordinal);
            // Declarations of the animated properties are skipped here, so the animation value is
            // the only normal-level writer of those properties. For example, if an animation
            // changes opacity, a stylesheet opacity: 0.5 is not applied on top of it.
            style = Apply(
                [.. normal.Where(d => !animated.Contains(d.Property))],
                style, parent, important: false);
            // The full normal list is passed along, animated properties included, because
            // ApplyAnimations reads the declared value as the underlying value for additive
            // composition.
            style = ApplyAnimations(animations, normal, style, parent);
        }

        // Stylesheet !important rules come after the animation values and override them.
        style = Apply(resolvedCascade.Important, style, parent, important: true);
        // Only the !important part of the inline list passes the filter in Apply. It goes last, so
        // it beats a stylesheet !important rule of the same property.
        style = Apply(inline, style, parent, important: true);

        // Transitions run after the whole cascade, so that their target value is the final
        // declared value.
        style = ApplyStartingStyleTransitions(element, normal, resolvedCascade.Important, inline, animated, style, parent);

        // Zeilenhoehe aus Schriftgroesse und Faktor erst, wenn beide feststehen.
        if (style.LineHeightFactor > 0)
        {
            // A unitless line-height stores a factor and not a fixed height. It is multiplied
            // here, once the font size is final, so line-height: 1.5 followed by font-size: 20px
            // gives 30 and not 1.5 times the inherited size.
            style = style with { LineHeight = style.FontSize * style.LineHeightFactor };
        }
        // The transform is composed last because it needs the final translate, rotate, scale,
        // transform and origin values of this element and the scene matrix of the parent.
        return FinalizeTransform(style, parent);
    }

    /// <summary>
    /// Uebergaenge von einem <c>@starting-style</c>-Wert zum deklarierten Wert, ausgewertet zum Zeitpunkt
    /// <see cref="_animationTime"/>. Animierte Eigenschaften bleiben unberuehrt.
    /// </summary>
    private HtmlComputedStyle ApplyStartingStyleTransitions(
        HtmlNode element,
        IReadOnlyList<CssDeclaration> normal,
        IReadOnlyList<CssDeclaration> important,
        IReadOnlyList<CssDeclaration> inline,
        HashSet<string> animated,
        HtmlComputedStyle style,
        HtmlComputedStyle parent)
    {
        // With the default time of zero, no transition is evaluated, so the declared end value
        // stays.
        if (_animationTime == TimeSpan.Zero)
        {
            return style;
        }
        // A single list so that both the transition declarations and the end values can be
        // searched together. Because of its order, an inline declaration is the last match for its
        // property.
        var merged = new List<CssDeclaration>(normal.Count + important.Count + inline.Count);
        merged.AddRange(normal);
        merged.AddRange(important);
        merged.AddRange(inline);
        // A cheap exit before the starting-style cascade is queried, for the common case of an
        // element without any transition property.
        if (!merged.Any(d => d.Property.StartsWith("transition", StringComparison.Ordinal)))
        {
            return style;
        }
        var start = _stylesheet.StartingCascadeFor(element);
        // With no @starting-style rule for the element there is no start value to move from, and
        // the declared values stay.
        if (start.IsEmpty)
        {
            return style;
        }
        var startValues = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var declaration in start.Normal.Concat(start.Important))
        {
            // Important start declarations are added after normal ones, so they overwrite a normal
            // start value of the same property.
            startValues[declaration.Property] = declaration.Value.Trim();
        }
        // If the transition declarations cannot be read into any spec, nothing is interpolated.
        var transitions = CssTransitions.Collect(merged);
        if (transitions.Count == 0)
        {
            return style;
        }
        var byProperty = new Dictionary<string, CssTransitionSpec>(StringComparer.Ordinal);
        foreach (var transition in transitions)
        {
            // When a property is listed in several transitions, the last spec wins.
            byProperty[transition.Property] = transition;
        }
        // TimeSpan.MaxValue ist der Anzeigezustand "Animationsende": jede Bewegung steht auf ihrem Ziel.
        var now = _animationTime == TimeSpan.MaxValue ? double.PositiveInfinity : _animationTime.TotalSeconds;
        // Built from the final font size of this element, so em values in start and end values
        // resolve against it.
        var lengths = new CssLengthContext(style.FontSize, _rootFontSize, parent.FontSize, _referenceWidth, _referenceHeight);
        // With transition: all, every property that has a start value is a candidate. Otherwise
        // only the listed properties are candidates, and each still needs its own start value.
        foreach (var property in (byProperty.ContainsKey("all") ? startValues.Keys.ToList() : byProperty.Keys.ToList()).Distinct(StringComparer.Ordinal))
        {
            // Properties driven by an animation keep the animation result. The animation longhands
            // themselves are never transitioned.
            if (animated.Contains(property) || CssAnimations.IsAnimationProperty(property))
            {
                continue;
            }
            if (!startValues.TryGetValue(property, out var startValue))
            {
                continue;
            }
            // A property without its own spec falls back to the all spec. For example, with
            // transitions for all and opacity, opacity uses its own timing and every other
            // property uses the timing of all.
            if (!byProperty.TryGetValue(property, out var transition) && !byProperty.TryGetValue("all", out transition))
            {
                continue;
            }
            // The end value is the last declared value in the merged list. A property that has a
            // start value but no declaration on the element is skipped.
            var endValue = MergedDeclaredValue(property, ref merged);
            if (endValue == null)
            {
                continue;
            }
            // Progress is the elapsed share of the duration after the delay, clamped to 0..1. For
            // example, with delay 0.5 s, duration 2 s and time 1.5 s: (1.5 − 0.5) / 2 = 0.5. With
            // a zero duration or at the animation end, the target is shown directly.
            var progress = double.IsPositiveInfinity(now) || transition.Duration <= 0
                ? 1.0
                : Math.Clamp((now - transition.Delay) / transition.Duration, 0.0, 1.0);
            // Easing maps linear progress onto the timing curve before interpolation, so the value
            // at 0.5 progress depends on the timing function.
            var eased = transition.Easing.Evaluate(progress);
            var value = CssAnimations.Interpolate(property, startValue, endValue, eased, lengths);
            // Each interpolated value goes back through the regular declaration path, so it is
            // parsed the same way as a normal declaration.
            style = ApplyInterpolatedValue(property, value, style, parent);
        }
        return style;
    }

    /// <summary>Schreibt einen interpolierten Wert in den uebergebenen Stil.</summary>
    private HtmlComputedStyle ApplyInterpolatedValue(string property, CssAnimatedValue value, HtmlComputedStyle style, HtmlComputedStyle parent)
    {
        // Transform-like values arrive as a function list and are written straight into the box,
        // with no string to parse again. Any property other than transform, translate or rotate
        // that reaches this branch is written to ScaleProperty.
        if (value.Functions is { } functions)
        {
            var box = style.Box;
            style = style with
            {
                Box = property switch
                {
                    "transform" => box with { TransformList = functions },
                    "translate" => box with { TranslateProperty = functions.Count > 0 ? functions[0] : null },
                    "rotate" => box with { RotateProperty = functions.Count > 0 ? functions[0] : null },
                    _ => box with { ScaleProperty = functions.Count > 0 ? functions[0] : null },
                },
            };
            return style;
        }
        // A value with neither functions nor text leaves the style unchanged.
        return value.Text is { } text
            ? ApplyOne(new CssDeclaration(property, text, false), style, parent)
            : style;
    }

    /// <summary>Der in den uebergebenen Deklarationen zuletzt stehende Wert der Eigenschaft, sonst null.</summary>
    private static string? MergedDeclaredValue(string property, ref List<CssDeclaration> declarations)
    {
        // Scans from the end, because the last declaration of a property is the one in effect. The
        // value is returned trimmed. Property names are compared ordinally and case-sensitively.
        for (var i = declarations.Count - 1; i >= 0; i--)
        {
            if (declarations[i].Property == property)
            {
                return declarations[i].Value.Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// Die wirksamen Animationen des Elements mit ihrem Fortschritt zum Zeitpunkt <see cref="_animationTime"/>.
    /// </summary>
    private List<(CssAnimationSpec Spec, CssKeyframesRule Keyframes, double Progress)> ActiveAnimations(
        IReadOnlyList<CssDeclaration> normal, IReadOnlyList<CssDeclaration> important, IReadOnlyList<CssDeclaration> inline)
    {
        // Returns an empty list when nothing animates, and Resolve then takes its single-pass
        // branch.
        var result = new List<(CssAnimationSpec, CssKeyframesRule, double)>();
        // Quick exit when no animation declaration exists in normal, stylesheet-important or
        // inline declarations.
        if (!normal.Concat(important).Concat(inline).Any(d => d.Property.StartsWith("animation", StringComparison.Ordinal)))
        {
            // Skips all keyframe lookups when no property name starts with "animation".
            return result;
        }
        // Only inline !important declarations are added here, because the non-important inline
        // ones are already part of the normal list. Adding them again would collect the same
        // animation twice.
        foreach (var spec in CssAnimations.Collect(normal.Concat(important).Concat(inline.Where(d => d.IsImportant))))
        {
            if (!_stylesheet.Keyframes.TryGetValue(spec.Name, out var keyframes))
            {
                // An unknown keyframes name is reported and skipped, so the element keeps its
                // declared values for the properties that animation would have changed.
                _findings.Add(HtmlFindingSeverity.Warning, "HTML_CSS_ANIMATION_KEYFRAMES_MISSING",
                    $"animation-name verweist auf »{spec.Name}«, aber das Dokument hat keine @keyframes "
                    + "dieses Namens. Nach CSS laeuft dann keine Animation; das Element zeigt seinen "
                    + "Grundwert.");
                continue;
            }
            // MaxValue stands for the end of all animations and is turned into positive infinity,
            // which the progress calculation treats specially.
            var now = _animationTime == TimeSpan.MaxValue ? double.PositiveInfinity : _animationTime.TotalSeconds;
            // The resulting progress can be null, for example outside the active interval. In that
            // case the animation still gets its info message but adds no values.
            var directed = CssAnimations.DirectedProgress(spec, now, out var endless);
            // The time is formatted with the invariant culture and at most three decimals, for
            // example "1.25 s".
            var moment = double.IsPositiveInfinity(now) ? "an ihrem Ende (HtmlConversionOptions.AnimationEnd)"
                : $"zum Zeitpunkt {now.ToString("0.###", CultureInfo.InvariantCulture)} s nach dem Laden";
            // An info message is added for every resolved animation, and also for those that end
            // up with null progress. For an endless animation the message also says that the end
            // of the first iteration is shown.
            _findings.Add(HtmlFindingSeverity.Info, "HTML_CSS_ANIMATION_STILL",
                $"Die CSS-Animation »{spec.Name}« wurde als Standbild {moment} ausgewertet "
                + "(HtmlConversionOptions.AnimationTime)."
                + (endless ? " Sie laeuft endlos und hat kein Ende; gezeigt ist nach Uebereinkunft das "
                    + "Ende ihrer ersten Iteration." : string.Empty));
            if (directed != null)
            {
                // The progress is kept together with the spec and the keyframes, so
                // ApplyAnimations can evaluate them without looking anything up again.
                result.Add((spec, keyframes, directed.Value));
            }
        }
        return result;
    }

    /// <summary>Schreibt die Werte der wirksamen Animationen nacheinander in den Stil; ein spaeterer Wert derselben Eigenschaft hat Vorrang.</summary>
    private HtmlComputedStyle ApplyAnimations(
        List<(CssAnimationSpec Spec, CssKeyframesRule Keyframes, double Progress)> animations,
        IReadOnlyList<CssDeclaration> normal,
        HtmlComputedStyle style,
        HtmlComputedStyle parent)
    {
        // Supplies the underlying value for keyframes that leave a property out and for additive
        // composition. It takes the last declared normal value, then the inherited color, then the
        // initial value that CssAnimations knows for the property.
        string? Current(string property)
        {
            for (var i = normal.Count - 1; i >= 0; i--)
            {
                if (normal[i].Property == property)
                {
                    return normal[i].Value.Trim();
                }
            }
            // color ist vererbt und steht daher oft nicht in den Deklarationen des Elements.
            if (property == "color" && parent.Color is { Count: >= 3 } c)
            {
                // Color components are stored as fractions and scaled here. A parent color of (1,
                // 0, 0) becomes "rgb(255,0,0)".
                return FormattableString.Invariant($"rgb({c[0] * 255},{c[1] * 255},{c[2] * 255})");
            }
            return CssAnimations.InitialValue(property);
        }

        // Captured once before the loop, from the font size in effect before any animation value
        // is applied.
        var lengths = new CssLengthContext(style.FontSize, _rootFontSize, parent.FontSize, _referenceWidth, _referenceHeight);
        var custom = style.CustomProperties;
        // Lets keyframe values use custom properties. If resolution fails, the raw text is passed
        // on unchanged.
        string? ResolveVars(string v) => v.Contains("var(", StringComparison.OrdinalIgnoreCase)
            && TryResolveVars(v, custom, out var r) ? r : v;

        // Animations are applied in list order, so when two animations set the same property, the
        // later one wins.
        foreach (var (spec, keyframes, progress) in animations)
        {
            foreach (var (property, value) in CssAnimations.Evaluate(keyframes, spec, progress, Current, ResolveVars, lengths))
            {
                // Transform functions are composed with the value the box already holds, not with
                // the declared text.
                if (value.Functions is { } functions)
                {
                    var box = style.Box;
                    IReadOnlyList<CssTransformFunction> composedList;
                    if (property == "transform")
                    {
                        // With the replace mode, the keyframe list is used as it is. Otherwise it
                        // is combined with the current transform list, and an empty list is used
                        // when none is set.
                        composedList = spec.Composition == CssAnimationComposition.Replace
                            ? functions
                            : CssAnimations.ComposeTransformList(box.TransformList ?? [], functions, spec.Composition);
                    }
                    else
                    {
                        // The individual transform properties hold one function each. The current
                        // one is combined with the first keyframe function.
                        var current = property switch
                        {
                            "translate" => box.TranslateProperty,
                            "rotate" => box.RotateProperty,
                            _ => box.ScaleProperty,
                        };
                        // An empty function list clears the individual property and does not
                        // compose anything.
                        composedList = functions.Count == 0
                            ? []
                            : [CssAnimations.ComposeTransformSingle(current, functions[0], spec.Composition)];
                    }
                    // Any property that is not transform, translate or rotate falls through to
                    // ScaleProperty.
                    style = style with
                    {
                        Box = property switch
                        {
                            "transform" => box with { TransformList = composedList },
                            "translate" => box with { TranslateProperty = composedList.Count > 0 ? composedList[0] : null },
                            "rotate" => box with { RotateProperty = composedList.Count > 0 ? composedList[0] : null },
                            _ => box with { ScaleProperty = composedList.Count > 0 ? composedList[0] : null },
                        },
                    };
                    // The text branch is skipped for values already written as functions.
                    continue;
                }
                if (value.Text is { } text)
                {
                    var composedText = text;
                    if (spec.Composition != CssAnimationComposition.Replace)
                    {
                        var underlying = Current(property);
                        // In a non-replace mode, a numeric keyframe value is added to the
                        // underlying declared value. When that fails, or there is no underlying
                        // value, the keyframe value replaces it.
                        composedText = underlying != null && CssAnimations.TryAddNumeric(underlying, text, out var added) ? added : text;
                    }
                    // Goes through ApplyOne, so animated text values are parsed exactly like
                    // declarations.
                    style = ApplyOne(new CssDeclaration(property, composedText, false), style, parent);
                }
            }
        }
        return style;
    }

    /// <summary>
    /// Setzt translate/rotate/scale/transform, transform-origin und die Perspektive des Elternelements zur
    /// wirksamen Transformation zusammen.
    /// </summary>
    private HtmlComputedStyle FinalizeTransform(HtmlComputedStyle style, HtmlComputedStyle parent)
    {
        var box = style.Box;
        // The full composition is skipped when the element has no transform input, does not
        // inherit a 3D scene from its parent and does not set preserve-3d.
        if (!box.HasTransformInput && parent.Box.SceneMatrix == null && !box.Preserve3d)
        {
            // A transform left in the box would otherwise carry into the result, so it is cleared
            // together with the scene matrix.
            return box.Transform.HasValue
                ? style with { Box = box with { Transform = null, SceneMatrix = null } }
                : style;
        }
        // The parent's perspective, perspective origin and scene matrix go in, because CSS
        // perspective applies to the children of the element that declares it.
        var composed = CssTransforms.Compose(
            box.TranslateProperty, box.RotateProperty, box.ScaleProperty, box.TransformList ?? [],
            box.TransformOrigin, parent.Box.Perspective, box.BackfaceHidden,
            parent.Box.PerspectiveOriginX, parent.Box.PerspectiveOriginY, parent.Box.SceneMatrix);
        // An element that ends up behind the viewer is hidden and reported as missing. Its
        // transform is not stored.
        if (composed.BehindViewer)
        {
            _findings.Add(HtmlFindingSeverity.Missing, "HTML_CSS_TRANSFORM_BEHIND_VIEWER",
                "Ein Element liegt nach seiner 3D-Transformation mit seinem transform-origin hinter dem Betrachter "
                + "(perspektivische Tiefe nicht positiv). Ein Browser zeichnet es nicht; es fehlt auch im PDF.");
            return style with { Hidden = true };
        }
        // An approximated transform is still used. The warning only tells the user that its edges
        // differ from the browser rendering.
        if (composed.Approximated)
        {
            _findings.Add(HtmlFindingSeverity.Warning, "HTML_CSS_TRANSFORM_APPROXIMATED",
                "Eine perspektivische 3D-Transformation (perspective mit Kippung aus der Ebene) wurde affin genaehert: "
                + "eine PDF-cm-Matrix kann ein Rechteck nicht zum Trapez verzerren. Gezeichnet ist die "
                + "Tangentialabbildung am transform-origin — dort exakt, zu den Raendern hin abweichend.");
        }
        // A back face turned toward the viewer with backface-visibility: hidden hides the element,
        // without a finding.
        if (composed.BackfaceHidden)
        {
            return style with { Hidden = true };
        }
        // The scene matrix is only passed on to children when this element keeps them in its 3D
        // space through preserve-3d. Otherwise each child starts a new flat context.
        var sceneMatrix = box.Preserve3d ? composed.SceneMatrix : null;
        return style with
        {
            Box = box with { Transform = composed.Transform, Projective = composed.Projective, SceneMatrix = sceneMatrix },
        };
    }

    /// <summary>
    /// Stil des Pseudoelements <c>::before</c> bzw. <c>::after</c>; null, wenn keine Regel greift oder kein
    /// <c>content</c> gesetzt ist.
    /// </summary>
    public HtmlComputedStyle? ResolvePseudo(HtmlNode element, HtmlComputedStyle elementStyle, bool before)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(elementStyle);
        // The pseudo-element's own cascade is queried. An empty cascade means no rule targets it,
        // and no style is built.
        var cascade = _stylesheet.CascadeFor(element, before ? CssPseudoElement.Before : CssPseudoElement.After);
        if (cascade.IsEmpty)
        {
            return null;
        }
        // Only text-related values are copied from the element. Alignment, whitespace handling,
        // hidden state and box values start from the defaults.
        var style = new HtmlComputedStyle
        {
            FontSize = elementStyle.FontSize,
            LineHeight = elementStyle.LineHeight,
            LineHeightFactor = elementStyle.LineHeightFactor,
            Color = elementStyle.Color,
            Bold = elementStyle.Bold,
            Italic = elementStyle.Italic,
            Monospace = elementStyle.Monospace,
            FontFamily = elementStyle.FontFamily,
            TextTransform = elementStyle.TextTransform,
            Underline = elementStyle.Underline,
            LineThrough = elementStyle.LineThrough,
            LetterSpacing = elementStyle.LetterSpacing,
            WordSpacing = elementStyle.WordSpacing,
            Opacity = elementStyle.Opacity,
            Rise = elementStyle.Rise,
            CustomProperties = elementStyle.CustomProperties,
        };
        // The element's style acts as the parent, so inherit and em inside the pseudo-element
        // refer to the element.
        style = Apply(cascade.Normal, style, elementStyle, important: false);
        style = Apply(cascade.Important, style, elementStyle, important: true);
        // A pseudo-element without content is not generated, even when other rules matched it.
        return style.Content != null ? style : null;
    }

    /// <summary>
    /// Wertet einen <c>content</c>-Wert aus: Zeichenketten, <c>attr()</c> und <c>counter()</c>. Null bei
    /// <c>none</c>/<c>normal</c> oder nicht unterstuetzten Bestandteilen.
    /// </summary>
    public static string? FormatContent(string? raw, HtmlNode element, IReadOnlyDictionary<string, int> counters)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(counters);
        // Null, empty or whitespace-only content produces no text.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var text = raw.Trim();
        // These keywords are compared case-insensitively after trimming, and both suppress
        // generation.
        if (text.Equals("none", StringComparison.OrdinalIgnoreCase) || text.Equals("normal", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var builder = new StringBuilder();
        var i = 0;
        // Reads the value token by token and joins the pieces with no separator. Any token it does
        // not support makes the whole result null, not a partial string.
        while (i < text.Length)
        {
            var c = text[i];
            if (c is '"' or '\'')
            {
                // A string ends at the next matching quote. Backslash escapes are not interpreted.
                // An unclosed string invalidates the whole value.
                var close = text.IndexOf(c, i + 1);
                if (close < 0)
                {
                    return null;
                }
                builder.Append(text[(i + 1)..close]);
                i = close + 1;
            }
            else if (char.IsWhiteSpace(c))
            {
                // Whitespace between tokens is dropped, so "a" "b" gives "ab".
                i++;
            }
            else if (text.AsSpan(i).StartsWith("attr(", StringComparison.OrdinalIgnoreCase))
            {
                // The argument ends at the first closing parenthesis, so attr() cannot contain
                // nested parentheses.
                var close = text.IndexOf(')', i);
                if (close < 0)
                {
                    return null;
                }
                // The name is trimmed, any quotes are removed and it is lowercased before lookup.
                // attr(Data-X) reads data-x.
                var name = text[(i + 5)..close].Trim().Trim('"', '\'').ToLowerInvariant();
                // A missing attribute adds nothing, and the rest of the content still appears.
                builder.Append(element.Attribute(name) ?? string.Empty);
                i = close + 1;
            }
            else if (text.AsSpan(i).StartsWith("counter(", StringComparison.OrdinalIgnoreCase))
            {
                var close = text.IndexOf(')', i);
                if (close < 0)
                {
                    return null;
                }
                // The text between "counter(" and ")" is passed on, for example "fig,
                // upper-roman".
                builder.Append(FormatCounter(text[(i + 8)..close], counters));
                i = close + 1;
            }
            else
            {
                // Anything else, such as counters() or url(), makes the function return null.
                return null;
            }
        }
        return builder.ToString();
    }

    private static string FormatCounter(string args, IReadOnlyDictionary<string, int> counters)
    {
        // Only the first comma splits, so the name and the style are the only two parts.
        var parts = args.Split(',', 2);
        var name = parts[0].Trim();
        // Without a style argument the counter is formatted as a decimal number.
        var listStyle = parts.Length > 1 ? parts[1].Trim().ToLowerInvariant() : "decimal";
        // An unknown counter counts as 0. For example, counter(fig) with fig = 3 in the dictionary
        // gives "3".
        var value = counters.TryGetValue(name, out var counter) ? counter : 0;
        // Roman and letter styles use the page-label formatters and are lowercased for the lower-
        // variants. An unknown style name falls back to decimal digits.
        return listStyle switch
        {
            "lower-roman" => PageLabelFormatting.ToRoman(value).ToLowerInvariant(),
            "upper-roman" => PageLabelFormatting.ToRoman(value),
            "lower-alpha" or "lower-latin" => PageLabelFormatting.ToLetters(value).ToLowerInvariant(),
            "upper-alpha" or "upper-latin" => PageLabelFormatting.ToLetters(value),
            _ => value.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Liest <c>counter-reset</c>/<c>counter-increment</c>: Namen mit optionalem ganzzahligem Wert.</summary>
    private static IReadOnlyList<(string Name, int Value)> ParseCounters(string value, int defaultValue)
    {
        // Splitting with a null separator array splits on any whitespace.
        var tokens = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<(string, int)>();
        for (var i = 0; i < tokens.Length; i++)
        {
            var name = tokens[i];
            // none contributes no entry, so counter-reset: none gives an empty list.
            if (name.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var amount = defaultValue;
            // A following integer is the amount and is consumed together with the name. "a 2 b"
            // with default 1 gives (a, 2) and (b, 1).
            if (i + 1 < tokens.Length && int.TryParse(tokens[i + 1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed))
            {
                amount = parsed;
                i++;
            }
            result.Add((name, amount));
        }
        return result;
    }

    /// <summary>Die Voreinstellungen der Browser fuer einzelne Elemente (Ueberschriften, Hervorhebungen, pre usw.).</summary>
    private static HtmlComputedStyle ApplyElementDefaults(string name, HtmlComputedStyle style, HtmlComputedStyle parent)
    {
        // A positive heading level means h1 to h6. Headings return early, so they get none of the
        // name-based defaults below.
        var level = HtmlTags.HeadingLevel(name);
        if (level > 0)
        {
            // Factors relative to the parent font size. With a parent of 12, h1 becomes 24 and h6
            // about 8.04. Any level above 5 gets 0.67.
            var em = level switch { 1 => 2.0, 2 => 1.5, 3 => 1.17, 4 => 1.0, 5 => 0.83, _ => 0.67 };
            // FontSizeIsExplicit stays as inherited, so a heading size does not count as an
            // explicit font-size.
            return style with { FontSize = parent.FontSize * em, Bold = true };
        }
        // All sizes and rises refer to the parent font size. With a parent of 12, sup becomes 9
        // with a rise of 3.96 and sub 9 with a rise of −1.8.
        return name switch
        {
            "strong" or "b" or "th" or "dt" or "legend" => style with { Bold = true },
            "em" or "i" or "cite" or "var" or "dfn" or "address" => style with { Italic = true },
            "tt" or "code" or "samp" or "kbd" => style with { Monospace = true },
            "pre" => style with { Monospace = true, PreserveWhitespace = true, NoWrap = true },
            "small" => style with { FontSize = parent.FontSize * 0.83 },
            "big" => style with { FontSize = parent.FontSize * 1.2 },
            "sup" => style with { FontSize = parent.FontSize * 0.75, Rise = parent.FontSize * 0.33 },
            "sub" => style with { FontSize = parent.FontSize * 0.75, Rise = -(parent.FontSize * 0.15) },
            "u" or "ins" => style with { Underline = true },
            "s" or "strike" or "del" => style with { LineThrough = true },
            "center" => style with { Align = HtmlTextAlign.Center },
            "caption" => style with { Align = HtmlTextAlign.Center },
            "script" or "head" or "meta" or "link" or "base" or "style" or "title" or "template" => style with { Hidden = true },
            _ => style,
        };
    }

    /// <summary>Die HTML-Praesentationsattribute <c>align</c> und <c>color</c>.</summary>
    private static HtmlComputedStyle ApplyPresentationAttributes(HtmlNode element, HtmlComputedStyle style)
    {
        // An align value that ParseAlign does not recognise leaves the inherited alignment
        // unchanged.
        if (element.Attribute("align") is { Length: > 0 } align)
        {
            var textAlign = ParseAlign(align);
            if (textAlign != HtmlTextAlign.Unset)
            {
                style = style with { Align = textAlign };
            }
        }
        // A color the parser cannot read is ignored and the inherited color stays.
        if (element.Attribute("color") is { Length: > 0 } color && HtmlColors.TryParse(color, out var rgb))
        {
            style = style with { Color = rgb };
        }
        return style;
    }

    /// <summary>
    /// Applies only the declarations whose importance matches the flag, in list order. The same
    /// list can therefore be passed once per importance level.
    /// </summary>
    private HtmlComputedStyle Apply(
        IReadOnlyList<CssDeclaration> declarations, HtmlComputedStyle style, HtmlComputedStyle parent, bool important)
    {
        foreach (var declaration in declarations)
        {
            if (declaration.IsImportant == important)
            {
                style = ApplyOne(declaration, style, parent);
            }
        }
        return style;
    }

    /// <summary>
    /// Einen <c>var(--name, fallback)</c>-Wert gegen die Custom Properties des Elements aufloesen.
    /// </summary>
    private static bool TryResolveVars(string value, IReadOnlyDictionary<string, string>? props, out string result)
    {
        // Replaces one var() per pass, leftmost first, and scans again. This also resolves
        // references that a substituted value brings in.
        var v = value;
        // At most 16 substitutions. A chain that still has var() after that is treated as
        // unresolvable, which also stops a custom property that refers to itself.
        for (var guard = 0; guard < 16; guard++) // zyklische/tiefe Ketten begrenzen
        {
            var start = v.IndexOf("var(", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                result = v;
                return true;
            }
            // start2 is the index of the opening parenthesis. The depth count below starts at that
            // parenthesis, so nested calls in a fallback such as var(--c, rgb(1,2,3)) are skipped
            // correctly.
            var start2 = start + 3;
            var depth = 0;
            int end = -1;
            for (var i = start2; i < v.Length; i++)
            {
                if (v[i] == '(')
                {
                    depth++;
                }
                else if (v[i] == ')' && --depth == 0)
                {
                    end = i;
                    break;
                }
            }
            // An unbalanced var( fails and returns the original input.
            if (end < 0)
            {
                result = value;
                return false;
            }
            var inner = v[(start2 + 1)..end];
            // Only a comma outside parentheses separates the name from the fallback. Everything
            // after it, commas included, is the fallback.
            var comma = IndexOfTopLevelComma(inner);
            var name = (comma < 0 ? inner : inner[..comma]).Trim();
            var fallback = comma < 0 ? null : inner[(comma + 1)..].Trim();
            string? resolved = null;
            // A defined custom property wins over the fallback. The name must start with "--" and
            // is compared ordinally, so the case must match.
            if (props is not null && name.StartsWith("--", StringComparison.Ordinal) && props.TryGetValue(name, out var set))
            {
                resolved = set;
            }
            else if (fallback is not null)
            {
                resolved = fallback;
            }
            // With neither a value nor a fallback the resolution fails. ApplyOne then drops the
            // whole declaration.
            if (resolved is null)
            {
                result = value;
                return false;
            }
            // The resolved text replaces the whole var(...) call. For example, "1px solid var(--c,
            // red)" without --c becomes "1px solid red".
            v = v[..start] + resolved + v[(end + 1)..];
        }
        // Reached only when the guard runs out. The caller gets the unresolved original.
        result = value;
        return false;
    }

    /// <summary>
    /// Returns the index of the first comma at parenthesis depth 0, or −1. In "--a, rgb(1,2,3)"
    /// that is index 3.
    /// </summary>
    private static int IndexOfTopLevelComma(string s)
    {
        var depth = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '(')
            {
                depth++;
            }
            else if (s[i] == ')')
            {
                depth--;
            }
            else if (s[i] == ',' && depth == 0)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Wendet eine einzelne Deklaration auf den Stil an.</summary>
    private HtmlComputedStyle ApplyOne(CssDeclaration declaration, HtmlComputedStyle style, HtmlComputedStyle parent)
    {
        // Custom properties are stored on the style as raw text. Their var() references are
        // resolved later, when another declaration uses them.
        if (declaration.Property.StartsWith("--", StringComparison.Ordinal))
        {
            // The dictionary is copied before it is written. The parent and its siblings share the
            // same instance through inheritance, and writing to it directly would leak this
            // element's value to them.
            var props = style.CustomProperties is { } p
                ? new Dictionary<string, string>(p, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
            props[declaration.Property] = declaration.Value.Trim();
            return style with { CustomProperties = props };
        }
        // Every value below is trimmed once here. The parsers can still trim again without harm.
        var v = declaration.Value.Trim();

        // var(--x[, Fallback]) gegen die Custom Properties des Elements aufloesen. Fehlen beide, entfaellt die Deklaration.
        if (v.Contains("var(", StringComparison.OrdinalIgnoreCase))
        {
            // An unresolvable reference drops the declaration, so an earlier value of the property
            // stays in effect.
            if (!TryResolveVars(v, style.CustomProperties, out v))
            {
                return style;
            }
        }

        // Explicit inheritance is handled only for these text properties. For any other property
        // the declaration is ignored and leaves the style unchanged.
        if (CssInheritance.IsExplicitInherit(v))
        {
            return declaration.Property switch
            {
                "color" => style with { Color = parent.Color },
                "font-size" => style with { FontSize = parent.FontSize, FontSizeIsExplicit = parent.FontSizeIsExplicit },
                "font-weight" => style with { Bold = parent.Bold },
                "font-style" => style with { Italic = parent.Italic },
                "text-align" => style with { Align = parent.Align },
                "line-height" => style with { LineHeight = parent.LineHeight, LineHeightFactor = parent.LineHeightFactor },
                _ => style,
            };
        }
        // Uses the element's current font size, which an earlier font-size declaration in the same
        // list may already have changed. So em refers to the element's own size for every property
        // except font-size.
        var context = new CssLengthContext(style.FontSize, _rootFontSize, parent.FontSize, _referenceWidth, _referenceHeight);
        switch (declaration.Property)
        {
            // Any value other than cover or fill, including none and scale-down, gives Contain.
            case "object-fit":
                return style with
                {
                    ObjectFit = v.Trim().ToLowerInvariant() switch
                    {
                        "cover" => ImageFit.Cover,
                        "fill" => ImageFit.Stretch,
                        _ => ImageFit.Contain,
                    },
                };
            // none clears the filters. A value with no supported function leaves the earlier
            // filters in place.
            case "filter":
                if (!v.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    var filters = ParseImageFilter(v);
                    return filters is { Count: > 0 } ? style with { Filter = filters } : style;
                }
                return style with { Filter = null };
            // none only sets Hidden. Flex and grid set Display. Every other value only sets or
            // clears InlineBlock and does not touch Display.
            case "display":
                if (v.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return style with { Hidden = true };
                }
                if (v.Equals("flex", StringComparison.OrdinalIgnoreCase) || v.Equals("inline-flex", StringComparison.OrdinalIgnoreCase))
                {
                    return style with { Display = HtmlDisplay.Flex };
                }
                if (v.Equals("grid", StringComparison.OrdinalIgnoreCase) || v.Equals("inline-grid", StringComparison.OrdinalIgnoreCase))
                {
                    return style with { Display = HtmlDisplay.Grid };
                }
                return style with { InlineBlock = v.Trim().Equals("inline-block", StringComparison.OrdinalIgnoreCase) };
            // Any value starting with "column", including column-reverse, gives Column. Everything
            // else gives Row.
            case "flex-direction":
                return style with { FlexDirection = v.StartsWith("column", StringComparison.OrdinalIgnoreCase) ? FlexDirection.Column : FlexDirection.Row };
            // wrap and wrap-reverse both turn wrapping on.
            case "flex-wrap":
                return style with { FlexWrap = v.StartsWith("wrap", StringComparison.OrdinalIgnoreCase) };
            // An unknown keyword keeps the current justification.
            case "justify-content":
                return style with { FlexJustify = ParseJustify(v, style.FlexJustify) };
            case "align-items":
                return style with { FlexAlign = ParseAlignItems(v, style.FlexAlign) };
            case "align-self":
                return style with { AlignSelf = ParseAlignSelf(v) };
            case "flex":
                return ParseFlexShorthand(v, context, style);
            case "flex-grow":
                // Negative or unreadable grow values are ignored.
                return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var g) && g >= 0 ? style with { FlexGrow = g } : style;
            case "flex-shrink":
                // Negative or unreadable shrink values are ignored.
                return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var h) && h >= 0 ? style with { FlexShrink = h } : style;
            case "flex-basis":
                // auto and content both clear the basis, so the item's content size is used.
                if (v.Equals("auto", StringComparison.OrdinalIgnoreCase) || v.Equals("content", StringComparison.OrdinalIgnoreCase))
                {
                    return style with { FlexBasis = null };
                }
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var basis) && basis >= 0 ? style with { FlexBasis = basis } : style;
            case "column-gap":
            case "row-gap":
            // All three properties write both Gap and ColumnGap with the same value. row-gap
            // therefore also changes the column gap.
            case "gap":
                if (!AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var gap) || gap < 0)
                {
                    return style;
                }
                return style with { Gap = gap, ColumnGap = gap };
            case "grid-template-columns":
                // The auto-fill form is tested first. It clears any explicit columns, and an
                // explicit list clears the auto-fill width again, so the last declaration decides
                // which mode applies.
                if (TryParseAutoFill(v, context, out var fillMin, out var fillFit))
                {
                    return style with { GridAutoFillMinPt = fillMin, GridAutoFit = fillFit, GridColumns = null };
                }
                if (!TryParseGridColumns(v, context, out var cols))
                {
                    return style;
                }
                return style with { GridColumns = cols, GridAutoFillMinPt = 0 };
            case "grid-template-rows":
                // Rows use the same track grammar as columns.
                return TryParseGridColumns(v, context, out var rows) ? style with { GridRows = rows } : style;
            case "grid-column-end":
            case "grid-column":
                // grid-column-end goes through the same span parser, so "span 2" works for both
                // properties.
                return TryParseColumnSpan(v, out var span) ? style with { GridColumnSpan = span } : style;
            case "order":
                return int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var order) ? style with { FlexOrder = order } : style;
            case "content":
                // content is stored raw. FormatContent evaluates it later against the counters of
                // that moment.
                return style with { Content = v.Trim() };
            case "counter-reset":
                return style with { CounterReset = ParseCounters(v, 0) };
            case "counter-increment":
                // counter-increment without a number adds 1 and counter-reset sets 0.
                return style with { CounterIncrement = ParseCounters(v, 1) };
            // Only hides. visibility: visible does not undo an inherited Hidden.
            case "visibility":
                return v.Equals("hidden", StringComparison.OrdinalIgnoreCase) || v.Equals("collapse", StringComparison.OrdinalIgnoreCase)
                    ? style with { Hidden = true }
                    : style;
            case "position":
                switch (v.Trim().ToLowerInvariant())
                {
                    case "absolute":
                        return style with { Position = HtmlPosition.Absolute };
                    case "fixed":
                        return style with { Position = HtmlPosition.Fixed };
                    case "relative":
                        return style with { Position = HtmlPosition.Relative };
                    // sticky is stored and reported. The layout treats it as normal flow,
                    // according to the warning text.
                    case "sticky":
                        _findings.Add(HtmlFindingSeverity.Warning, "HTML_LAYOUT_UNSUPPORTED",
                            "'position: sticky' ist ein Scroll-Verhalten und wird in einem seitenbasierten PDF "
                            + "nicht umgesetzt; der Inhalt fliesst an seiner Stelle.");
                        return style with { Position = HtmlPosition.Sticky };
                    default:
                        // Any other keyword, including static and unknown values, resets to
                        // Static.
                        return style with { Position = HtmlPosition.Static };
                }
            case "top":
                // Offsets are stored even when negative. An unreadable value keeps the earlier
                // offset.
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var positionTop) ? style with { PositionTop = positionTop } : style;
            case "left":
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var positionLeft) ? style with { PositionLeft = positionLeft } : style;
            case "right":
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var positionRight) ? style with { PositionRight = positionRight } : style;
            case "bottom":
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var positionBottom) ? style with { PositionBottom = positionBottom } : style;
            case "z-index":
                return int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var zindex) ? style with { ZIndex = zindex } : style;
            // Any value other than left or right, including none, clears the float.
            case "float":
                return v.Trim().ToLowerInvariant() switch
                {
                    "left" => style with { Float = FloatSide.Left },
                    "right" => style with { Float = FloatSide.Right },
                    _ => style with { Float = FloatSide.None },
                };
            case "clear":
                // none does not reset Clear. Only left, right or both set it.
                return v.Trim().ToLowerInvariant() is "left" or "right" or "both" ? style with { Clear = true } : style;
            case "page-break-before":
            case "break-before":
                // Anything other than a forced break keyword, for example auto or avoid, clears
                // the flag.
                return style with { PageBreakBefore = IsForcedBreak(v) };
            case "break-after":
            case "page-break-after":
                return style with { PageBreakAfter = IsForcedBreak(v) };
            case "page-break-inside":
            case "break-inside":
                // Only avoid sets the flag. Any other value clears it.
                return style with { BreakInsideAvoid = v.Trim().Equals("avoid", StringComparison.OrdinalIgnoreCase) };
            case "color":
                return HtmlColors.TryParse(v, out var rgb) ? style with { Color = rgb } : style;
            case "text-shadow":
                // A readable shadow is stored. none clears it. Anything else unreadable keeps the
                // earlier shadow, because ParseTextShadow returns null in both of the last two
                // cases.
                if (ParseTextShadow(v, context, style.Color) is { } shadow)
                {
                    return style with { TextShadowColor = shadow.Color, TextShadowOffsetX = shadow.X, TextShadowOffsetY = shadow.Y };
                }
                return v.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)
                    ? style with { TextShadowColor = null }
                    : style;
            // font-size resolves em and % against the inherited size and not against the element's
            // current size. With a parent of 16, 1.5em gives 24.
            case "font-size":
                // em und % der Schriftgroesse beziehen sich auf die geerbte Groesse.
                var fontContext = context;
                fontContext = fontContext with { FontSize = parent.FontSize };
                // A zero or negative size is rejected, and the value is then tried as a keyword
                // such as small.
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref fontContext, out var fontSize) && fontSize > 0
                    ? style with { FontSize = fontSize, FontSizeIsExplicit = true }
                    : ApplyNamedFontSize(v, style, parent);
            case "font-weight":
                // Unknown weights keep the current bold state.
                return style with { Bold = IsBold(v, style.Bold) };
            case "font-style":
                // Any value other than italic or oblique, normal included, turns italics off.
                return style with { Italic = v.Equals("italic", StringComparison.OrdinalIgnoreCase) || v.Equals("oblique", StringComparison.OrdinalIgnoreCase) };
            case "font-family":
                // The monospace flag checks the whole family list, while FontFamily keeps only its
                // first entry.
                return style with { Monospace = IsMonospace(v), FontFamily = FirstFontFamily(v) };
            case "font":
                return ParseFontShorthand(v, style, parent, context);
            case "text-align":
                var align = ParseAlign(v);
                // Unknown keywords keep the inherited alignment.
                return align == HtmlTextAlign.Unset ? style : style with { Align = align };
            case "text-transform":
                return style with { TextTransform = ParseTextTransform(v) };
            case "letter-spacing":
                // normal resets the spacing to 0.
                if (v.Trim().Equals("normal", StringComparison.OrdinalIgnoreCase))
                {
                    return style with { LetterSpacing = 0 };
                }
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var ls) ? style with { LetterSpacing = ls } : style;
            case "word-spacing":
                if (v.Trim().Equals("normal", StringComparison.OrdinalIgnoreCase))
                {
                    return style with { WordSpacing = 0 };
                }
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var ws) ? style with { WordSpacing = ws } : style;
            case "text-indent":
                // Negative indents are ignored.
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var ti) && ti >= 0 ? style with { TextIndent = ti } : style;
            case "vertical-align":
                // The rise is measured from the parent baseline in the units of the font sizes.
                switch (v.Trim().ToLowerInvariant())
                {
                    case "super":
                        // Rise depends on the element's size at this point. A font-size declared
                        // later does not update it.
                        return style with { Rise = style.FontSize * 0.33 };
                    case "sub":
                        return style with { Rise = -(style.FontSize * 0.15) };
                    case "baseline":
                        return style with { Rise = 0 };
                    case "top" or "text-top":
                        // The rise moves the smaller text toward the top of the parent line. For a
                        // parent of 12 and a child of 9: 0.8 × 3 = 2.4. The cell and inline modes
                        // are also recorded by name.
                        return style with { Rise = 0.8 * (parent.FontSize - style.FontSize), CellVerticalAlign = "top", VerticalAlignMode = "top" };
                    case "bottom" or "text-bottom":
                        return style with { Rise = -0.2 * (parent.FontSize - style.FontSize), CellVerticalAlign = "bottom", VerticalAlignMode = "bottom" };
                    case "middle":
                        // For a parent of 12 and a child of 9: 0.25 × 12 − 0.3 × 9 = 0.3.
                        return style with { Rise = (0.25 * parent.FontSize) - (0.3 * style.FontSize), CellVerticalAlign = "middle", VerticalAlignMode = "middle" };
                    default:
                        // A length is taken as a direct rise. An unreadable value keeps the
                        // earlier rise.
                        return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var len)
                            ? style with { Rise = len }
                            : style;
                }
            case "caption-side":
                var side = v.Trim().ToLowerInvariant();
                // Unknown values keep the earlier side.
                return side == "top" || side == "bottom" ? style with { CaptionSide = side } : style;
            case "border-spacing":
                // Nur der erste Wert wird beruecksichtigt.
                var spacing = v.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // The first value is used even when two are given. Negative spacing is ignored.
                return spacing.Length > 0 && AlnoTo.Html.Css.CssLength.TryParse(spacing[0], ref context, out var sp) && sp >= 0
                    ? style with { BorderSpacing = sp }
                    : style;
            case "border-collapse":
                return style with { BorderCollapse = v.Trim().ToLowerInvariant() == "collapse" };
            case "column-count":
                // An unreadable or too small value resets the column count to 0. A fractional
                // count is truncated, so 2.7 becomes 2.
                return AlnoTo.Html.Css.CssLength.TryParseNumber(v.Trim(), out var count) && count >= 1 ? style with { ColumnCount = (int)count } : style with { ColumnCount = 0 };
            case "columns":
                // Die erste ganze Zahl der Kurzform ist die Spaltenzahl.
                foreach (var token in v.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The first token that reads as a whole number of at least 1 is the column
                    // count. Tokens with a decimal point are skipped, so "2.5em 3" gives 3.
                    if (AlnoTo.Html.Css.CssLength.TryParseNumber(token, out var n) && n >= 1 && !token.Contains('.', StringComparison.Ordinal))
                    {
                        return style with { ColumnCount = (int)n };
                    }
                }
                return style;
            case "writing-mode":
                // The sideways modes map to the vertical modes. Anything else, horizontal-tb
                // included, clears WritingMode.
                return v.Trim().ToLowerInvariant() switch
                {
                    "vertical-rl" or "sideways-rl" => style with { WritingMode = "vertical-rl" },
                    "vertical-lr" or "sideways-lr" => style with { WritingMode = "vertical-lr" },
                    _ => style with { WritingMode = null },
                };
            case "mix-blend-mode":
                // Unknown modes and normal give null, which leaves blending off.
                return style with { BlendMode = CssBlendModeToPdf(v) };
            // Die Animationseigenschaften wertet ActiveAnimations aus.
            case "animation-name":
            case "animation":
            case "animation-delay":
            case "animation-composition":
            case "animation-duration":
            case "animation-timeline":
            case "animation-iteration-count":
            case "animation-timing-function":
            case "animation-direction":
            case "animation-fill-mode":
            case "animation-play-state":
                // The animation properties change no style field directly. Without this case they
                // would reach TryApplyBox and fall through to its default.
                return style;
            // Die Uebergaenge wertet ApplyStartingStyleTransitions aus.
            case "transition":
            case "transition-delay":
            case "transition-property":
            case "transition-duration":
            case "transition-behavior":
            case "transition-timing-function":
                // The transition properties are read by ApplyStartingStyleTransitions from the raw
                // declarations instead.
                return style;
            case "opacity":
                // The value is multiplied into the current opacity, which starts as the inherited
                // one, so 0.5 inside a 0.5 parent gives 0.25. "50%" is divided by 100, and the
                // factor is clamped to 0..1.
                return AlnoTo.Html.Css.CssLength.TryParseNumber(v.TrimEnd('%'), out var opacity)
                    ? style with { Opacity = style.Opacity * Math.Clamp(v.TrimEnd().EndsWith('%') ? opacity / 100 : opacity, 0, 1) }
                    : style;
            case "text-decoration":
            case "text-decoration-line":
                var td = v.ToLowerInvariant();
                // Any value containing none removes both decorations, including inherited ones.
                if (td.Contains("none", StringComparison.Ordinal))
                {
                    return style with { Underline = false, LineThrough = false };
                }
                // Otherwise decorations are only added. An inherited underline stays when
                // line-through is declared.
                return style with
                {
                    Underline = style.Underline || td.Contains("underline", StringComparison.Ordinal),
                    LineThrough = style.LineThrough || td.Contains("line-through", StringComparison.Ordinal),
                };
            case "line-height":
                // The unitless form stores a factor. Resolve recomputes LineHeight from it once
                // the final font size is known.
                if (AlnoTo.Html.Css.CssLength.TryParseNumber(v, out var lineFactor) && lineFactor > 0)
                {
                    return style with { LineHeight = style.FontSize * lineFactor, LineHeightFactor = lineFactor };
                }
                if (v.Trim().Equals("normal", StringComparison.OrdinalIgnoreCase))
                {
                    // normal stores 0 for both values, and 0 means the layout picks its default
                    // line height.
                    return style with { LineHeight = 0, LineHeightFactor = 0 };
                }
                // An absolute height clears the factor, so the later recalculation in Resolve
                // leaves it alone.
                return AlnoTo.Html.Css.CssLength.TryParse(v, ref context, out var lh) && lh > 0 ? style with { LineHeight = lh, LineHeightFactor = 0 } : style;
            case "white-space":
                var whiteSpace = v.Trim().ToLowerInvariant();
                // pre, pre-wrap and pre-line keep whitespace. Only nowrap and pre stop wrapping.
                return style with
                {
                    PreserveWhitespace = whiteSpace.StartsWith("pre", StringComparison.Ordinal),
                    NoWrap = whiteSpace is "nowrap" or "pre",
                };
            case "list-style-type":
                // Any value is stored lowercased without validation.
                return style with { ListStyleType = v.Trim().ToLowerInvariant() };
            case "list-style":
                if (ExtractListStyleType(v) is { } listType)
                {
                    return style with { ListStyleType = listType };
                }
                return style;
            default:
                // Every property this switch does not list is tried as a box-model property. A
                // null result means the property is not supported, and the style stays unchanged.
                if (TryApplyBox(declaration.Property, v, style.Box, context) is { } box)
                {
                    return style with { Box = box };
                }
                return style;
        }
    }

    internal static double PercentOf(string value)
    {
        var v = value.Trim();
        // Returns the number before the percent sign, not a fraction: "50%" gives 50. Non-percent,
        // non-finite and non-positive values give 0.
        return v.EndsWith('%') && double.TryParse(v[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) && double.IsFinite(pct) && pct > 0 ? pct : 0;
    }

    /// <summary>Die Eigenschaften des Boxmodells; null, wenn die Eigenschaft keine solche ist.</summary>
    private static HtmlBoxModel? TryApplyBox(string property, string value, HtmlBoxModel box, CssLengthContext context)
    {
        // Prozentwerte von Abstaenden und Breiten beziehen sich auf die Breite, die der Hoehen auf die Hoehe.
        if (property.StartsWith("margin", StringComparison.Ordinal) || property.StartsWith("padding", StringComparison.Ordinal)
            || property is "width" or "min-width" or "max-width")
        {
            // Margins and paddings resolve percentages against the viewport width, even on the top
            // and bottom sides.
            context = context with { PercentageBase = context.ViewportWidth };
        }
        else if (property is "height" or "min-height" or "max-height")
        {
            // Heights use the viewport height, which is the reference height passed to the
            // constructor.
            context = context with { PercentageBase = context.ViewportHeight };
        }
        switch (property)
        {
            case "margin":
                // The auto flags are read from the same value, because an auto side gives 0 in
                // ParseInsets.
                var (marginLeftAuto, marginRightAuto) = HorizontalMarginAuto(value);
                return box with
                {
                    Margin = ParseInsets(value, context, box.Margin),
                    MarginLeftAuto = marginLeftAuto,
                    MarginRightAuto = marginRightAuto,
                    VerticalMarginSet = true,
                };
            case "margin-top":
                return box with { Margin = box.Margin with { Top = Length(value, context, box.Margin.Top) }, VerticalMarginSet = true };
            case "margin-right":
                // An unreadable value, auto included, gives 0 here, not the earlier margin. Auto
                // is recorded in the flag instead.
                return box with { Margin = box.Margin with { Right = Length(value, context, 0) }, MarginRightAuto = IsAuto(value) };
            case "margin-bottom":
                return box with { Margin = box.Margin with { Bottom = Length(value, context, box.Margin.Bottom) }, VerticalMarginSet = true };
            case "margin-left":
                return box with { Margin = box.Margin with { Left = Length(value, context, 0) }, MarginLeftAuto = IsAuto(value) };
            case "padding":
                // Padding shorthands with zero or more than four parts keep the earlier padding.
                return box with { Padding = ParseInsets(value, context, box.Padding) };
            case "padding-top":
                return box with { Padding = box.Padding with { Top = Length(value, context, box.Padding.Top) } };
            case "padding-right":
                return box with { Padding = box.Padding with { Right = Length(value, context, box.Padding.Right) } };
            case "padding-bottom":
                return box with { Padding = box.Padding with { Bottom = Length(value, context, box.Padding.Bottom) } };
            case "padding-left":
                return box with { Padding = box.Padding with { Left = Length(value, context, box.Padding.Left) } };
            case "background-image":
                // Conic gradients are tried first, then linear and radial gradients, then url(). A
                // value can set only one of these per declaration.
                if (TryParseConicGradient(value, out var imageConic))
                {
                    return box with { BackgroundConic = imageConic };
                }
                if (TryParseBackgroundGradient(value, context, out var imageGradient))
                {
                    return box with { BackgroundGradient = imageGradient };
                }
                return TryParseBackgroundUrl(value, out var imageUrl) ? box with { BackgroundImageUrl = imageUrl } : box;
            case "background-size":
                // contain and cover are the only sizes recognised. Lengths and auto keep the
                // earlier fit.
                if (value.Trim().Equals("contain", StringComparison.OrdinalIgnoreCase))
                {
                    return box with { BackgroundImageFit = ImageFit.Contain };
                }
                return value.Trim().Equals("cover", StringComparison.OrdinalIgnoreCase)
                    ? box with { BackgroundImageFit = ImageFit.Cover }
                    : box;
            case "background-position":
                // Positions outside the nine anchors leave the earlier anchor in place.
                return ParseBackgroundPosition(value) is { } anchor ? box with { BackgroundImageAnchor = anchor } : box;
            case "background-repeat":
                return box with { BackgroundImageRepeat = ParseBackgroundRepeat(value) };
            case "background":
            case "background-color":
                // The shorthand follows the same order as background-image. A gradient ignores any
                // color given with it, while url() also picks up a color token.
                if (TryParseConicGradient(value, out var backgroundConic))
                {
                    return box with { BackgroundConic = backgroundConic };
                }
                if (TryParseBackgroundGradient(value, context, out var backgroundGradient))
                {
                    return box with { BackgroundGradient = backgroundGradient };
                }
                if (TryParseBackgroundUrl(value, out var backgroundUrl))
                {
                    // For example, "#fff url(a.png)" sets both the image and the white background.
                    return HtmlColors.TryParse(FirstColorToken(value), out var urlColor)
                        ? box with { BackgroundImageUrl = backgroundUrl, BackgroundColor = urlColor }
                        : box with { BackgroundImageUrl = backgroundUrl };
                }
                // A shorthand without any color token passes its whole text to the color parser,
                // so "rgb(1, 2, 3)", which spaces split apart, still parses.
                return HtmlColors.TryParse(FirstColorToken(value), out var backgroundColor) ? box with { BackgroundColor = backgroundColor } : box;
            case "width":
                // Zero and negative widths are ignored, so "width: 0" keeps the earlier width.
                // WidthPercent is 0 unless the value is a percentage.
                return AlnoTo.Html.Css.CssLength.TryParse(value, ref context, out var width) && width > 0
                    ? box with { Width = width, WidthPercent = PercentOf(value) }
                    : box;
            case "min-width":
                return AlnoTo.Html.Css.CssLength.TryParse(value, ref context, out var minWidth) && minWidth > 0 ? box with { MinWidth = minWidth } : box;
            case "max-width":
                return AlnoTo.Html.Css.CssLength.TryParse(value, ref context, out var maxWidth) && maxWidth > 0 ? box with { MaxWidth = maxWidth } : box;
            case "height":
                return AlnoTo.Html.Css.CssLength.TryParse(value, ref context, out var height) && height > 0 ? box with { Height = height } : box;
            case "min-height":
                return AlnoTo.Html.Css.CssLength.TryParse(value, ref context, out var minHeight) && minHeight > 0 ? box with { MinHeight = minHeight } : box;
            case "max-height":
                return AlnoTo.Html.Css.CssLength.TryParse(value, ref context, out var maxHeight) && maxHeight > 0 ? box with { MaxHeight = maxHeight } : box;
            case "box-sizing":
                return value.Trim().ToLowerInvariant() switch
                {
                    "border-box" => box with { BorderBox = true },
                    "content-box" => box with { BorderBox = false },
                    _ => box,
                };
            case "box-shadow":
                // A value that yields no shadow keeps the earlier one.
                return box with { Shadow = ParseBoxShadow(value, context) ?? box.Shadow };
            case "transform":
                // The transform parsers receive the length context so that translations in em or %
                // resolve here.
                return CssTransforms.TryParseList(value, context, out var transformList) ? box with { TransformList = transformList } : box;
            case "translate":
                return CssTransforms.TryParseTranslateProperty(value, context, out var translate) ? box with { TranslateProperty = translate } : box;
            case "rotate":
                return CssTransforms.TryParseRotateProperty(value, out var rotate) ? box with { RotateProperty = rotate } : box;
            case "scale":
                return CssTransforms.TryParseScaleProperty(value, out var scale) ? box with { ScaleProperty = scale } : box;
            case "perspective":
                if (value.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return box with { Perspective = null };
                }
                // Zero is accepted and negative values are ignored.
                return AlnoTo.Html.Css.CssLength.TryParse(value, ref context, out var perspective) && perspective >= 0
                    ? box with { Perspective = perspective }
                    : box;
            case "backface-visibility":
                return value.Trim().ToLowerInvariant() switch
                {
                    "hidden" => box with { BackfaceHidden = true },
                    "visible" => box with { BackfaceHidden = false },
                    _ => box,
                };
            case "perspective-origin":
                return ParsePerspectiveOrigin(value) is { } perspectiveOrigin
                    ? box with { PerspectiveOriginX = perspectiveOrigin.X, PerspectiveOriginY = perspectiveOrigin.Y }
                    : box;
            case "transform-style":
                // Any value other than preserve-3d, flat included, turns 3D preservation off.
                return box with { Preserve3d = value.Trim().Equals("preserve-3d", StringComparison.OrdinalIgnoreCase) };
            case "transform-box":
                // Accepted so that the property does not fall into the unsupported default. It has
                // no effect.
                return box;
            case "clip-path":
                if (value.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return box with { ClipPath = null };
                }
                return TryParseClipPath(value, context, out var clipShape) ? box with { ClipPath = clipShape } : box;
            case "transform-origin":
                // The origin is stored as parsed and also as two fractions of the box.
                return CssTransforms.TryParseOrigin(value, context, out var transformOrigin)
                    ? box with { TransformOrigin = transformOrigin, TransformOriginX = transformOrigin.FractionX, TransformOriginY = transformOrigin.FractionY }
                    : box;
            case "overflow-x":
            case "overflow-y":
            case "overflow":
                var overflow = value.Trim().ToLowerInvariant();
                // Every non-visible overflow mode clips, because a PDF page cannot scroll.
                if (overflow is "hidden" or "clip" or "scroll" or "auto")
                {
                    return box with { ClipOverflow = true };
                }
                // Unknown keywords keep the earlier setting.
                return overflow == "visible" ? box with { ClipOverflow = false } : box;
            case "border-radius":
                return ParseBorderRadius(value, context, box);
            case "border-top-left-radius":
                // Corner indices run clockwise from the top left: 0 top-left, 1 top-right, 2
                // bottom-right, 3 bottom-left.
                return SetCorner(box, context, 0, value);
            case "border-top-right-radius":
                return SetCorner(box, context, 1, value);
            case "border-bottom-right-radius":
                return SetCorner(box, context, 2, value);
            case "border-bottom-left-radius":
                return SetCorner(box, context, 3, value);
            case "border":
                var edge = ParseBorderShorthand(value, context);
                // The shorthand replaces all four edges with one parsed edge. Width, color and
                // style missing from the value fall back to the defaults of ParseBorderShorthand,
                // not to the earlier edges.
                return box with { BorderTop = edge, BorderRight = edge, BorderBottom = edge, BorderLeft = edge };
            case "outline":
                return box with { Outline = ParseBorderShorthand(value, context) };
            case "outline-offset":
                return AlnoTo.Html.Css.CssLength.TryParse(value, ref context, out var outlineOffset) ? box with { OutlineOffset = outlineOffset } : box;
            case "border-top":
                return box with { BorderTop = ParseBorderShorthand(value, context) };
            case "border-right":
                return box with { BorderRight = ParseBorderShorthand(value, context) };
            case "border-bottom":
                return box with { BorderBottom = ParseBorderShorthand(value, context) };
            case "border-left":
                return box with { BorderLeft = ParseBorderShorthand(value, context) };
            case "border-width":
                // The whole value is read as one length and applied to all four edges. An
                // unreadable value gives width 0.
                var borderWidth = Length(value, context, 0);
                return box with
                {
                    BorderTop = box.BorderTop with { Width = borderWidth },
                    BorderRight = box.BorderRight with { Width = borderWidth },
                    BorderBottom = box.BorderBottom with { Width = borderWidth },
                    BorderLeft = box.BorderLeft with { Width = borderWidth },
                };
            case "border-color":
                // An unreadable color sets null on all four edges.
                var borderColor = HtmlColors.TryParse(value.Trim(), out var parsedBorderColor) ? parsedBorderColor : null;
                return box with
                {
                    BorderTop = box.BorderTop with { Color = borderColor },
                    BorderRight = box.BorderRight with { Color = borderColor },
                    BorderBottom = box.BorderBottom with { Color = borderColor },
                    BorderLeft = box.BorderLeft with { Color = borderColor },
                };
            case "border-style":
                var borderStyle = value.Trim().ToLowerInvariant();
                // none and hidden remove the borders by setting their width to 0. The color and
                // dash pattern stay.
                if (borderStyle is "none" or "hidden")
                {
                    return box with
                    {
                        BorderTop = box.BorderTop with { Width = 0 },
                        BorderRight = box.BorderRight with { Width = 0 },
                        BorderBottom = box.BorderBottom with { Width = 0 },
                        BorderLeft = box.BorderLeft with { Width = 0 },
                    };
                }
                // Any other unknown keyword keeps the edges unchanged.
                if (ParseBorderStyle(borderStyle) is { } dash)
                {
                    return box with
                    {
                        BorderTop = box.BorderTop with { Dash = dash },
                        BorderRight = box.BorderRight with { Dash = dash },
                        BorderBottom = box.BorderBottom with { Dash = dash },
                        BorderLeft = box.BorderLeft with { Dash = dash },
                    };
                }
                return box;
            case "border-top-width":
                // Side-specific widths and colors keep the earlier value when they cannot be read.
                return box with { BorderTop = box.BorderTop with { Width = Length(value, context, box.BorderTop.Width) } };
            case "border-right-width":
                return box with { BorderRight = box.BorderRight with { Width = Length(value, context, box.BorderRight.Width) } };
            case "border-bottom-width":
                return box with { BorderBottom = box.BorderBottom with { Width = Length(value, context, box.BorderBottom.Width) } };
            case "border-left-width":
                return box with { BorderLeft = box.BorderLeft with { Width = Length(value, context, box.BorderLeft.Width) } };
            case "border-top-color":
                return box with { BorderTop = box.BorderTop with { Color = HtmlColors.TryParse(value.Trim(), out var topColor) ? topColor : box.BorderTop.Color } };
            case "border-right-color":
                return box with { BorderRight = box.BorderRight with { Color = HtmlColors.TryParse(value.Trim(), out var rightColor) ? rightColor : box.BorderRight.Color } };
            case "border-bottom-color":
                return box with { BorderBottom = box.BorderBottom with { Color = HtmlColors.TryParse(value.Trim(), out var bottomColor) ? bottomColor : box.BorderBottom.Color } };
            case "border-left-color":
                return box with { BorderLeft = box.BorderLeft with { Color = HtmlColors.TryParse(value.Trim(), out var leftColor) ? leftColor : box.BorderLeft.Color } };
            default:
                // Null tells ApplyOne that the property belongs to no supported group.
                return null;
        }
    }

    /// <summary>
    /// Only the forcing keywords return true. auto, avoid and unknown values return false.
    /// </summary>
    private static bool IsForcedBreak(string value) =>
        value.Trim().ToLowerInvariant() is "always" or "page" or "left" or "right" or "recto" or "verso";

    /// <summary>Eine Laengenangabe in Punkten; <paramref name="fallback"/>, wenn sie nicht lesbar ist.</summary>
    private static double Length(string value, CssLengthContext context, double fallback)
    {
        var token = value.Trim();
        // Unitless zero is accepted directly, without relying on the CssLength parser.
        if (token == "0")
        {
            return 0;
        }
        return AlnoTo.Html.Css.CssLength.TryParse(token, ref context, out var points) ? points : fallback;
    }

    private static bool IsAuto(string value) => value.Trim().Equals("auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ob der linke und der rechte Aussenabstand der <c>margin</c>-Kurzform <c>auto</c> sind.</summary>
    private static (bool Left, bool Right) HorizontalMarginAuto(string value)
    {
        // Maps the one to four value forms to sides. In the four-value form the left side is the
        // fourth value and the right side the second. "0 auto" gives (true, true).
        var t = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return t.Length switch
        {
            1 => (IsAuto(t[0]), IsAuto(t[0])),
            2 or 3 => (IsAuto(t[1]), IsAuto(t[1])),
            4 => (IsAuto(t[3]), IsAuto(t[1])),
            _ => (false, false),
        };
    }

    /// <summary>Die Kurzform mit ein bis vier Werten (oben, rechts, unten, links).</summary>
    private static BoxInsets ParseInsets(string value, CssLengthContext context, BoxInsets fallback)
    {
        var parts = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Unreadable parts give 0 and do not cancel the shorthand.
        double At(int i) => Length(parts[i], context, 0);
        // Follows the CSS one-to-four value expansion. Zero or more than four parts keep the
        // fallback.
        return parts.Length switch
        {
            1 => BoxInsets.All(At(0)),
            2 => BoxInsets.Symmetric(At(0), At(1)),
            3 => new BoxInsets(Top: At(0), Right: At(1), Bottom: At(2), Left: At(1)),
            4 => new BoxInsets(Top: At(0), Right: At(1), Bottom: At(2), Left: At(3)),
            _ => fallback,
        };
    }

    /// <summary><c>clip-path</c>: <c>inset()</c>, <c>circle()</c> und <c>polygon()</c>.</summary>
    private static bool TryParseClipPath(string value, CssLengthContext context, out ClipShape? shape)
    {
        shape = null;
        var v = value.Trim();
        // inset() values are read as 1 to 4 lengths or percentages. A rounding part after "round"
        // is cut off and ignored.
        if (ExtractFunction(v, "inset") is { } inset)
        {
            var body = inset;
            var round = body.IndexOf("round", StringComparison.OrdinalIgnoreCase);
            if (round >= 0)
            {
                body = body[..round];
            }
            var tokens = body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Too few or too many values reject the whole clip-path.
            if (tokens.Length is < 1 or > 4)
            {
                return false;
            }
            var values = new List<double>();
            var percents = new List<bool>();
            foreach (var token in tokens)
            {
                if (!TryLenOrPct(token, context, out var length, out var isPercent))
                {
                    return false;
                }
                values.Add(length);
                percents.Add(isPercent);
            }
            (double Value, bool Percent) At(int i) => (values[i], percents[i]);
            var top = At(0);
            // Missing sides are copied as in the margin shorthand. One value sets all four sides,
            // and with three values the left side copies the right.
            var right = tokens.Length < 2 ? top : At(1);
            var bottom = tokens.Length < 3 ? top : At(2);
            var left = tokens.Length < 4 ? right : At(3);
            shape = new ClipShape(ClipShapeKind.Inset,
                [top.Value, right.Value, bottom.Value, left.Value],
                [top.Percent, right.Percent, bottom.Percent, left.Percent]);
            return true;
        }
        if (ExtractFunction(v, "circle") is { } circle)
        {
            // Splits at every "at" substring, so the radius comes before it and the center after
            // it.
            var parts = circle.Split(new[] { "at" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var radiusText = parts.Length > 0 ? parts[0].Trim() : string.Empty;
            if (radiusText.Length == 0 || !TryLenOrPct(radiusText, context, out var radius, out var radiusPercent))
            {
                return false;
            }
            // Without a position the circle is centered at 50 %/50 %, given as percentage
            // fractions.
            double centerX = 0.5, centerY = 0.5;
            bool centerXPercent = true, centerYPercent = true;
            if (parts.Length >= 2)
            {
                var center = parts[1].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (center.Length >= 1 && !TryLenOrPct(center[0], context, out centerX, out centerXPercent))
                {
                    return false;
                }
                if (center.Length >= 2 && !TryLenOrPct(center[1], context, out centerY, out centerYPercent))
                {
                    return false;
                }
            }
            shape = new ClipShape(ClipShapeKind.Circle,
                [radius, centerX, centerY],
                [radiusPercent, centerXPercent, centerYPercent]);
            return true;
        }
        if (ExtractFunction(v, "polygon") is { } polygon)
        {
            var points = SplitTopLevelCommas(polygon);
            // A polygon needs at least three points, each written as "x y" and separated by
            // top-level commas.
            if (points.Count < 3)
            {
                return false;
            }
            var values = new List<double>();
            var percents = new List<bool>();
            foreach (var point in points)
            {
                var xy = point.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (xy.Length != 2
                    || !TryLenOrPct(xy[0], context, out var x, out var xPercent)
                    || !TryLenOrPct(xy[1], context, out var y, out var yPercent))
                {
                    return false;
                }
                values.Add(x);
                values.Add(y);
                percents.Add(xPercent);
                percents.Add(yPercent);
            }
            // Coordinates are stored as interleaved x, y values, with a matching flag list that
            // marks percentages.
            shape = new ClipShape(ClipShapeKind.Polygon, values, percents);
            return true;
        }
        return false;
    }

    /// <summary>Eine Laenge in Punkten oder ein Prozentwert als Anteil.</summary>
    private static bool TryLenOrPct(string token, CssLengthContext context, out double value, out bool isPercent)
    {
        token = token.Trim();
        // Percentages are returned as fractions with the flag set, for example 25% gives 0.25.
        // They are not clamped.
        if (token.EndsWith('%') && double.TryParse(token[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
        {
            value = pct / 100.0;
            isPercent = true;
            return true;
        }
        isPercent = false;
        // Everything else must read as a length. The out value is then in points.
        return AlnoTo.Html.Css.CssLength.TryParse(token, ref context, out value);
    }

    /// <summary>Die Filterfunktionen von <c>filter</c>; unbekannte Funktionen entfallen.</summary>
    private static IReadOnlyList<AlnoTo.Layout.Pdf.ImageFilterOp> ParseImageFilter(string value)
    {
        var result = new List<AlnoTo.Layout.Pdf.ImageFilterOp>();
        var pos = 0;
        // Reads name(argument) pairs from left to right. "grayscale(50%) blur(2px)" gives
        // Grayscale 0.5 and Blur 2.
        while (pos < value.Length)
        {
            var open = value.IndexOf('(', pos);
            if (open < 0)
            {
                break;
            }
            var name = value[pos..open].Trim().ToLowerInvariant();
            // An argument ends at the first closing parenthesis. Parsing stops when an opening
            // parenthesis has no close.
            var close = value.IndexOf(')', open);
            if (close < 0)
            {
                break;
            }
            var argument = value[(open + 1)..close].Trim();
            pos = close + 1;
            AlnoTo.Layout.Pdf.ImageFilterKind? kind = name switch
            {
                "grayscale" => AlnoTo.Layout.Pdf.ImageFilterKind.Grayscale,
                "sepia" => AlnoTo.Layout.Pdf.ImageFilterKind.Sepia,
                "invert" => AlnoTo.Layout.Pdf.ImageFilterKind.Invert,
                "brightness" => AlnoTo.Layout.Pdf.ImageFilterKind.Brightness,
                "contrast" => AlnoTo.Layout.Pdf.ImageFilterKind.Contrast,
                "saturate" => AlnoTo.Layout.Pdf.ImageFilterKind.Saturate,
                "blur" => AlnoTo.Layout.Pdf.ImageFilterKind.Blur,
                _ => null,
            };
            // Unsupported functions are skipped, and the scan moves on past their closing
            // parenthesis.
            if (kind is null)
            {
                continue;
            }
            result.Add(new AlnoTo.Layout.Pdf.ImageFilterOp(kind.Value, ParseFilterAmount(argument, name)));
        }
        return result;
    }

    /// <summary>Der Betrag einer Filterfunktion; ohne Angabe 1 (bei <c>blur</c> 0).</summary>
    private static double ParseFilterAmount(string token, string name)
    {
        if (token.Length == 0)
        {
            // An empty argument gives no blur, and amount 1 for the other filters.
            return name == "blur" ? 0 : 1;
        }
        // Percentages become fractions, so 80% gives 0.8.
        if (token.EndsWith('%') && double.TryParse(token[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
        {
            return percent / 100.0;
        }
        var end = 0;
        // Reads the leading number and ignores a unit, so "2px" gives 2 and "0.5" gives 0.5.
        while (end < token.Length && (char.IsDigit(token[end]) || token[end] is '.' or '-' or '+'))
        {
            end++;
        }
        return end > 0 && double.TryParse(token[..end], NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : name == "blur" ? 0 : 1;
    }

    /// <summary>
    /// Groove, ridge, inset and outset are drawn as solid lines. Unknown styles give null.
    /// </summary>
    private static AlnoTo.Layout.TableLineDash? ParseBorderStyle(string token) => token switch
    {
        "dashed" => AlnoTo.Layout.TableLineDash.Dashed,
        "dotted" => AlnoTo.Layout.TableLineDash.Dotted,
        "double" => AlnoTo.Layout.TableLineDash.Double,
        "solid" or "groove" or "ridge" or "inset" or "outset" => AlnoTo.Layout.TableLineDash.Solid,
        _ => null,
    };

    /// <summary>Ein Eckenradius als Laenge in Punkten oder als Prozentanteil; eine blanke 0 ist erlaubt.</summary>
    private static bool TryParseCornerValue(string token, CssLengthContext context, out double points, out double percent)
    {
        points = 0;
        percent = 0;
        token = token.Trim();
        // Percentages must not be negative and are returned as fractions in the second out value.
        if (token.EndsWith('%') && double.TryParse(token[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) && pct >= 0)
        {
            percent = pct / 100.0;
            return true;
        }
        if (AlnoTo.Html.Css.CssLength.TryParse(token, ref context, out var pts) && pts >= 0)
        {
            points = pts;
            return true;
        }
        // A bare 0 is accepted with both values 0. Any other plain number is rejected.
        return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var zero) && zero == 0;
    }

    /// <summary>Setzt den Radius einer einzelnen Ecke (0 oben links, im Uhrzeigersinn).</summary>
    private static HtmlBoxModel SetCorner(HtmlBoxModel box, CssLengthContext context, int corner, string value)
    {
        // Only the first radius is used, so the second radius of an elliptical corner is ignored.
        var token = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (token is null || !TryParseCornerValue(token, context, out var points, out var percent))
        {
            return box;
        }
        // If no point radii exist yet, the other corners get −1, so that they differ from a corner
        // that is set to 0. Percent radii start at 0.
        var p = box.CornerRadiiPoints is { } curP ? (double[])curP.Clone() : [-1, -1, -1, -1];
        // The arrays are cloned before one corner is written, so the box this style was derived
        // from keeps its radii.
        var q = box.CornerRadiiPercent is { } curQ ? (double[])curQ.Clone() : new double[4];
        p[corner] = points;
        q[corner] = percent;
        return box with { CornerRadiiPoints = p, CornerRadiiPercent = q };
    }

    /// <summary><c>border-radius</c> mit ein bis vier Werten; der Teil nach <c>/</c> wird nicht ausgewertet.</summary>
    private static HtmlBoxModel ParseBorderRadius(string value, CssLengthContext context, HtmlBoxModel box)
    {
        // Only the horizontal radii before the slash are used.
        var horizontal = value.Split('/')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (horizontal.Length == 0)
        {
            return box;
        }
        var points = new double[4];
        var percents = new double[4];
        for (var corner = 0; corner < 4; corner++)
        {
            // Maps the 1 to 4 value forms onto corners clockwise from the top left. With two
            // values, corners 0 and 2 take the first and corners 1 and 3 the second. With three
            // values, 1 and 3 share the middle value.
            var index = horizontal.Length == 1 ? 0
                : horizontal.Length == 2 ? (corner == 0 || corner == 2 ? 0 : 1)
                : horizontal.Length == 3 ? (corner == 0 ? 0 : corner == 2 ? 2 : 1)
                : corner;
            // One unreadable corner rejects the whole declaration.
            if (!TryParseCornerValue(horizontal[Math.Min(index, horizontal.Length - 1)], context, out points[corner], out percents[corner]))
            {
                return box;
            }
        }
        return box with { CornerRadiiPoints = points, CornerRadiiPercent = percents };
    }

    /// <summary>Die Kurzform einer Kante: Breite, Farbe und Linienart; ohne Breite 0,75 pt.</summary>
    private static HtmlBorderEdge ParseBorderShorthand(string value, CssLengthContext context)
    {
        double width = 0;
        var hasWidth = false;
        IReadOnlyList<double>? color = null;
        var hidden = false;
        var style = TableLineDash.Solid;
        foreach (var token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // none or hidden anywhere in the value forces width 0, even after a width was read.
            if (token is "none" or "hidden")
            {
                hidden = true;
            }
            else if (!hasWidth && (token == "0" || AlnoTo.Html.Css.CssLength.TryParse(token, ref context, out var co)))
            {
                // The first length is the width. Later length tokens are tried as colors and
                // border styles.
                width = token == "0" ? 0 : AlnoTo.Html.Css.CssLength.TryParse(token, ref context, out var w) ? w : 0;
                hasWidth = true;
            }
            else if (HtmlColors.TryParse(token, out var c))
            {
                color = c;
            }
            else if (ParseBorderStyle(token) is { } parsed)
            {
                style = parsed;
            }
        }
        if (hidden)
        {
            return new HtmlBorderEdge(0, color, style);
        }
        // Without a width the edge gets 0.75.
        return new HtmlBorderEdge(hasWidth ? width : 0.75, color, style);
    }

    /// <summary><c>box-shadow</c>: Versatz, Unschaerfe und Farbe des ersten Schattens; null ohne zwei Laengen.</summary>
    private static TableShadow? ParseBoxShadow(string value, CssLengthContext context)
    {
        var v = value.Trim();
        if (v.Length == 0 || v.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        IReadOnlyList<double>? color = null;
        // A functional color is cut out first, because its internal spaces and commas would
        // otherwise break the whitespace split below.
        var colorText = System.Text.RegularExpressions.Regex.Match(v, @"(?:rgba?|hsla?)\([^)]*\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (colorText.Success)
        {
            if (HtmlColors.TryParse(colorText.Value, out var argb))
            {
                color = argb;
            }
            v = v.Remove(colorText.Index, colorText.Length);
        }
        var lengths = new List<double>();
        foreach (var token in v.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // The inset keyword is ignored, so an inner shadow is treated as an outer one.
            if (token.Equals("inset", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (token == "0")
            {
                lengths.Add(0);
            }
            else if (AlnoTo.Html.Css.CssLength.TryParse(token, ref context, out var n))
            {
                lengths.Add(n);
            }
            else if (color is null && HtmlColors.TryParse(token, out var c))
            {
                color = c;
            }
        }
        // Fewer than two lengths means there is no offset, and no shadow is made.
        if (lengths.Count < 2)
        {
            return null;
        }
        var blur = lengths.Count >= 3 ? Math.Max(0, lengths[2]) : 0;
        // The vertical offset is negated before it is stored. The third length is the blur,
        // clamped at 0. Without a color the one-component default is used.
        return new TableShadow(lengths[0], -lengths[1], color ?? new double[] { 0.5 }, 1, blur);
    }

    /// <summary><c>text-shadow</c>: Farbe und Versatz des ersten Schattens; ohne Farbe gilt die Textfarbe.</summary>
    private static (IReadOnlyList<double> Color, double X, double Y)? ParseTextShadow(string value, CssLengthContext context, IReadOnlyList<double>? currentColor)
    {
        var v = value.Trim();
        if (v.Length == 0 || v.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Nur der erste von mehreren Schatten.
        v = SplitTopLevelCommas(v)[0].Trim();
        IReadOnlyList<double>? color = null;
        var colorText = System.Text.RegularExpressions.Regex.Match(v, @"(?:rgba?|hsla?)\([^)]*\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (colorText.Success)
        {
            if (HtmlColors.TryParse(colorText.Value, out var argb))
            {
                color = argb;
            }
            v = v.Remove(colorText.Index, colorText.Length);
        }
        var lengths = new List<double>();
        foreach (var token in v.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (token == "0")
            {
                lengths.Add(0);
            }
            else if (AlnoTo.Html.Css.CssLength.TryParse(token, ref context, out var n))
            {
                lengths.Add(n);
            }
            else if (color is null && HtmlColors.TryParse(token, out var c))
            {
                color = c;
            }
        }
        if (lengths.Count < 2)
        {
            return null;
        }
        // Unlike the box shadow, the vertical offset keeps its CSS sign. Without a color of its
        // own the current text color is used, then the one-component default.
        return (color ?? currentColor ?? new double[] { 0 }, lengths[0], lengths[1]);
    }

    /// <summary><c>background-repeat</c> mit einem oder zwei Werten.</summary>
    private static AlnoTo.Layout.BackgroundRepeat ParseBackgroundRepeat(string value)
    {
        static bool Rep(string t) => t is "repeat" or "round" or "space";
        var tokens = value.Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // In the two-value form each axis repeats on repeat, round or space. "repeat no-repeat"
        // gives RepeatX.
        if (tokens.Length >= 2)
        {
            bool x = Rep(tokens[0]), y = Rep(tokens[1]);
            return x && y ? AlnoTo.Layout.BackgroundRepeat.Both
                : x ? AlnoTo.Layout.BackgroundRepeat.RepeatX
                : y ? AlnoTo.Layout.BackgroundRepeat.RepeatY
                : AlnoTo.Layout.BackgroundRepeat.None;
        }
        // A single keyword covers both axes except for repeat-x and repeat-y. no-repeat and
        // unknown words give None.
        return tokens.Length switch
        {
            1 => tokens[0] switch
            {
                "repeat-x" => AlnoTo.Layout.BackgroundRepeat.RepeatX,
                "repeat-y" => AlnoTo.Layout.BackgroundRepeat.RepeatY,
                "repeat" or "round" or "space" => AlnoTo.Layout.BackgroundRepeat.Both,
                _ => AlnoTo.Layout.BackgroundRepeat.None, // no-repeat
            },
            _ => AlnoTo.Layout.BackgroundRepeat.None,
        };
    }

    /// <summary><c>perspective-origin</c> als Anteile der Box; ohne zweiten Wert ist die Hoehe 0,5.</summary>
    private static (double X, double Y)? ParsePerspectiveOrigin(string value)
    {
        double? x = null;
        double? y = null;
        foreach (var token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = token.ToLowerInvariant();
            // Keywords are assigned by position, not by axis: the first recognised token is X and
            // the second is Y. "right 25%" gives (1, 0.25), and "top" alone gives (0, 0.5).
            double? fraction = t switch
            {
                "left" or "top" => 0,
                "center" => 0.5,
                "right" or "bottom" => 1,
                _ => t.EndsWith('%') && AlnoTo.Html.Css.CssLength.TryParseNumber(t[..^1], out var pct) ? pct / 100 : null,
            };
            if (fraction.HasValue)
            {
                if (!x.HasValue)
                {
                    x = fraction;
                }
                else if (!y.HasValue)
                {
                    y = fraction;
                }
            }
        }
        // Lengths and unknown tokens are skipped. No usable token gives null.
        return x.HasValue ? (x.Value, y ?? 0.5) : null;
    }

    /// <summary>
    /// <c>background-position</c> aus Schluesselwoertern und 0 %/50 %/100 % als einer von neun Ankerpunkten.
    /// </summary>
    private static ImageAnchor? ParseBackgroundPosition(string value)
    {
        // The anchor is a 3×3 grid with 0, 1 and 2 per axis, starting at the center.
        int horizontal = 1, vertical = 1;
        var sawHorizontal = false; var sawVertical = false; var sawAny = false;
        foreach (var token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            switch (token.ToLowerInvariant())
            {
                case "left": horizontal = 0; sawHorizontal = true; sawAny = true; continue;
                case "right": horizontal = 2; sawHorizontal = true; sawAny = true; continue;
                case "top": vertical = 0; sawVertical = true; sawAny = true; continue;
                case "bottom": vertical = 2; sawVertical = true; sawAny = true; continue;
                // center fills the horizontal axis first and the vertical one after it. "center
                // top" gives TopCenter.
                case "center":
                    if (!sawHorizontal) { horizontal = 1; sawHorizontal = true; } else { vertical = 1; sawVertical = true; }
                    sawAny = true; continue;
                case "0%":
                    AssignPercent(0, ref horizontal, ref vertical, ref sawHorizontal, ref sawVertical); sawAny = true; continue;
                case "50%":
                    AssignPercent(1, ref horizontal, ref vertical, ref sawHorizontal, ref sawVertical); sawAny = true; continue;
                case "100%":
                    AssignPercent(2, ref horizontal, ref vertical, ref sawHorizontal, ref sawVertical); sawAny = true; continue;
            }
        }
        // Positions made only of unsupported tokens, such as 25% or lengths, give null, and the
        // earlier anchor stays.
        if (!sawAny)
        {
            return null;
        }
        // For example, "right bottom" becomes (2, 2), which is BottomRight.
        return (horizontal, vertical) switch
        {
            (0, 0) => ImageAnchor.TopLeft, (1, 0) => ImageAnchor.TopCenter, (2, 0) => ImageAnchor.TopRight,
            (0, 1) => ImageAnchor.MiddleLeft, (1, 1) => ImageAnchor.Center, (2, 1) => ImageAnchor.MiddleRight,
            (0, 2) => ImageAnchor.BottomLeft, (1, 2) => ImageAnchor.BottomCenter, (2, 2) => ImageAnchor.BottomRight,
            _ => ImageAnchor.Center,
        };
    }

    /// <summary>
    /// A percentage token fills the horizontal axis first and the vertical one after it, the same
    /// as the center rule.
    /// </summary>
    private static void AssignPercent(int pos, ref int h, ref int v, ref bool sawH, ref bool sawV)
    {
        if (!sawH)
        {
            h = pos;
            sawH = true;
            return;
        }
        v = pos;
        sawV = true;
    }

    /// <summary>Der PDF-Name der Mischmethode zu <c>mix-blend-mode</c>; null fuer <c>normal</c> und Unbekanntes.</summary>
    private static string? CssBlendModeToPdf(string value) => value.Trim().ToLowerInvariant() switch
    {
        "multiply" => "Multiply",
        "screen" => "Screen",
        "overlay" => "Overlay",
        "darken" => "Darken",
        "lighten" => "Lighten",
        "color-dodge" => "ColorDodge",
        "color-burn" => "ColorBurn",
        "hard-light" => "HardLight",
        "soft-light" => "SoftLight",
        "difference" => "Difference",
        "exclusion" => "Exclusion",
        "hue" => "Hue",
        "saturation" => "Saturation",
        "color" => "Color",
        "luminosity" => "Luminosity",
        _ => null,
    };

    /// <summary>Das erste Wort der Kurzform, das eine Farbe ist; sonst der ganze Wert.</summary>
    private static string FirstColorToken(string value)
    {
        // Returns the first whitespace-separated token that is a color.
        foreach (var token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (HtmlColors.TryParse(token, out _))
            {
                return token;
            }
        }
        // The whole trimmed value is the fallback. A color with internal spaces such as "rgb(1, 2,
        // 3)" is split into tokens that fail, and so it still reaches the parser in one piece.
        return value.Trim();
    }

    /// <summary>Die Adresse aus <c>url(...)</c>.</summary>
    private static bool TryParseBackgroundUrl(string value, out string url)
    {
        url = string.Empty;
        // The opening quote, if any, must be matched by the same closing quote. The address
        // excludes quotes and the closing parenthesis.
        var match = System.Text.RegularExpressions.Regex.Match(value, @"url\(\s*(['""]?)([^'""\)]+)\1\s*\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }
        url = match.Groups[2].Value.Trim();
        // url() with only whitespace inside is treated as no image.
        return url.Length > 0;
    }

    /// <summary>CSS-<c>conic-gradient()</c> mit optionalem <c>from &lt;Winkel&gt; at &lt;Position&gt;</c>.</summary>
    private static bool TryParseConicGradient(string value, out AlnoTo.Layout.ConicGradient? conic)
    {
        conic = null;
        var body = ExtractFunction(value, "conic-gradient");
        if (body is null)
        {
            return false;
        }
        var angledProfile = SplitTopLevelCommas(body);
        // optional "from <Winkel> at <x> <y>"
        double startDeg = 0, cx = 0.5, cy = 0.5;
        var i = 0;
        // If the first part is not a color stop, it is the "from angle at position" header. Parts
        // with an angle position are not recognised as color stops here, so such a part is also
        // taken as the header.
        if (angledProfile.Count > 0 && !TryParseColorStop(angledProfile[0], out _, out _))
        {
            var head = angledProfile[0].Trim();
            var fromAt = head.IndexOf("from", StringComparison.OrdinalIgnoreCase);
            var atAt = head.IndexOf("at", StringComparison.OrdinalIgnoreCase);
            if (fromAt >= 0)
            {
                var end = atAt > fromAt ? atAt : head.Length;
                // The text between "from" and "at", or up to the end, must be a readable angle.
                // Otherwise the whole gradient is rejected.
                if (!TryParseAngleDeg(head.Substring(fromAt + 4, end - fromAt - 4).Trim(), out startDeg))
                {
                    return false;
                }
            }
            // The center uses the nine background-position anchors. An unreadable position keeps
            // the 0.5/0.5 center.
            if (atAt >= 0 && ParseBackgroundPosition(head[(atAt + 2)..]) is { } anchor)
            {
                (cx, cy) = AnchorToFractions(anchor);
            }
            i = 1;
        }
        // Farbstopps mit optionaler Winkel- oder Prozentposition ("red 210deg")
        var colors = new List<IReadOnlyList<double>>();
        var percents = new List<double?>();
        for (; i < angledProfile.Count; i++)
        {
            if (!TryParseConicColorStop(angledProfile[i], out var rgb, out var percent))
            {
                return false;
            }
            colors.Add(rgb);
            percents.Add(percent);
        }
        // A conic gradient needs at least two stops.
        if (colors.Count < 2)
        {
            return false;
        }
        var count = colors.Count;
        var positions = new double[count];
        for (var k = 0; k < count; k++)
        {
            // Missing positions are spread evenly over the whole circle by index, not between
            // neighbours. Four stops without positions get 0, 1/3, 2/3 and 1.
            positions[k] = percents[k] ?? (k == 0 ? 0 : k == count - 1 ? 1.0 : (double)k / (count - 1));
        }
        for (var k = 1; k < count; k++)
        {
            // A position smaller than the one before is raised to it, so the stops never run
            // backwards.
            if (positions[k] < positions[k - 1])
            {
                positions[k] = positions[k - 1];
            }
        }
        var interpolation = new List<AlnoTo.Layout.ConicColorStop>(count);
        for (var k = 0; k < count; k++)
        {
            // Positions from angles can fall outside 0..1 and are clamped only here.
            interpolation.Add(new AlnoTo.Layout.ConicColorStop(Math.Clamp(positions[k], 0, 1), colors[k]));
        }
        conic = new AlnoTo.Layout.ConicGradient(cx, cy, startDeg, interpolation);
        return true;
    }

    /// <summary>Farbstopp eines konischen Verlaufs; die Position als Anteil des Vollkreises.</summary>
    private static bool TryParseConicColorStop(string part, out IReadOnlyList<double> rgb, out double? percent)
    {
        rgb = Array.Empty<double>();
        percent = null;
        var d = part.Trim();
        var space = LastTopLevelSpace(d);
        // The position is the text after the last space outside parentheses, so "rgb(0, 0, 0) 50%"
        // splits correctly.
        if (space > 0 && HtmlColors.TryParse(d[..space].Trim(), out var color))
        {
            var tail = d[(space + 1)..].Trim();
            if (tail.EndsWith('%') && double.TryParse(tail[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
            {
                rgb = color;
                // Percentages are clamped to the full circle. 50% gives 0.5.
                percent = Math.Clamp(pct / 100.0, 0, 1);
                return true;
            }
            if (TryParseAngleDeg(tail, out var deg))
            {
                rgb = color;
                // Angles become a share of the full circle without clamping. 90deg gives 0.25.
                percent = deg / 360.0;
                return true;
            }
        }
        if (HtmlColors.TryParse(d, out var plain))
        {
            rgb = plain;
            return true;
        }
        return false;
    }

    /// <summary>Ein Winkel in Grad aus deg, turn, grad, rad oder einer Zahl ohne Einheit.</summary>
    private static bool TryParseAngleDeg(string token, out double deg)
    {
        static double Num(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;

        deg = 0;
        var t = token.Trim().ToLowerInvariant();
        // "grad" must be tested before "rad", because "10grad" also ends in "rad". A bare number
        // is read as degrees.
        double value =
            t.EndsWith("deg") ? Num(t[..^3]) :
            t.EndsWith("turn") ? Num(t[..^4]) * 360 :
            t.EndsWith("grad") ? Num(t[..^4]) * 0.9 :
            t.EndsWith("rad") ? Num(t[..^3]) * (180.0 / Math.PI) :
            Num(t); // unitless angle
        // Any unreadable number turns into NaN and fails the parse.
        if (double.IsNaN(value))
        {
            return false;
        }
        deg = value;
        return true;
    }

    /// <summary>
    /// Maps each anchor to fractions of the box, with y growing downward. Center and unknown
    /// anchors give (0.5, 0.5).
    /// </summary>
    private static (double X, double Y) AnchorToFractions(ImageAnchor anchor) => anchor switch
    {
        ImageAnchor.TopLeft => (0, 0),
        ImageAnchor.TopCenter => (0.5, 0),
        ImageAnchor.TopRight => (1, 0),
        ImageAnchor.MiddleLeft => (0, 0.5),
        ImageAnchor.MiddleRight => (1, 0.5),
        ImageAnchor.BottomLeft => (0, 1),
        ImageAnchor.BottomCenter => (0.5, 1),
        ImageAnchor.BottomRight => (1, 1),
        _ => (0.5, 0.5),
    };

    /// <summary>
    /// Einen <c>linear-gradient()</c> oder <c>radial-gradient()</c> aus dem Wert von
    /// <c>background-image</c> aufloesen. Farbstopps mit Laengenposition werden als Punktversatz mitgegeben.
    /// </summary>
    private static bool TryParseBackgroundGradient(string value, CssLengthContext context, out FrameGradient? gradient)
    {
        gradient = null;
        var radial = false;
        // The linear form is searched first. A value that contains both kinds is treated as
        // linear.
        var body = ExtractFunction(value, "linear-gradient");
        if (body is null)
        {
            body = ExtractFunction(value, "radial-gradient");
            radial = true;
        }
        if (body is null)
        {
            return false;
        }
        var angledProfile = SplitTopLevelCommas(body);
        // 180 degrees is the default direction, top to bottom.
        var angleDeg = 180.0;
        var start = 0;
        if (angledProfile.Count > 0 && !TryParseColorStop(angledProfile[0], out _, out _))
        {
            // Erster Teil ist keine Farbe: Richtungsangabe (z. B. "90deg").
            if (!radial && !TryParseDirection(angledProfile[0], out angleDeg))
            {
                return false;
            }
            start = 1;
        }
        var colors = new List<IReadOnlyList<double>>();
        var weights = new List<double?>();
        var points = new List<double?>();
        var hasPoints = false;
        for (var i = start; i < angledProfile.Count; i++)
        {
            // Any unreadable stop rejects the whole gradient.
            if (!TryParseColorStopWithLength(angledProfile[i], context, out var rgb, out var w, out var pt))
            {
                return false;
            }
            colors.Add(rgb);
            weights.Add(w);
            points.Add(pt);
            hasPoints |= pt.HasValue;
        }
        if (colors.Count < 2)
        {
            return false;
        }
        // BuildStops fills the missing percentage positions in the weights list itself.
        var stops = BuildStops(colors, weights);
        // Length positions are passed along only when at least one stop has one, and the list then
        // keeps nulls for the other stops.
        List<double?>? stopPoints = hasPoints ? points : null;
        try
        {
            // A radial gradient is always centered with radius 0.5. A linear gradient runs between
            // the end points derived from the angle.
            gradient = radial
                ? FrameGradient.Radial(0.5, 0.5, 0.5, (Farbraum)PdfColorSpace.DeviceRgb, stops, true, true, stopPoints)
                : FrameGradient.Linear(
                    DirectionEndpoints(angleDeg).X1, DirectionEndpoints(angleDeg).Y1,
                    DirectionEndpoints(angleDeg).X2, DirectionEndpoints(angleDeg).Y2,
                    (Farbraum)PdfColorSpace.DeviceRgb, stops, true, true, stopPoints);
            return true;
        }
        catch (ArgumentException)
        {
            // The gradient constructors can throw ArgumentException. That is turned into a failed
            // parse, and the declaration keeps the earlier background.
            gradient = null;
            return false;
        }
    }

    /// <summary>
    /// Farbstopp mit optionaler Position. <paramref name="position"/> ist eine Prozentposition als Anteil,
    /// <paramref name="pointOffset"/> eine Laengenposition in Punkten.
    /// </summary>
    private static bool TryParseColorStopWithLength(
        string part,
        CssLengthContext context,
        out IReadOnlyList<double> rgb,
        out double? position,
        out double? pointOffset)
    {
        rgb = Array.Empty<double>();
        position = null;
        pointOffset = null;
        var d = part.Trim();
        if (d.Length == 0)
        {
            return false;
        }
        var space = LastTopLevelSpace(d);
        if (space > 0 && HtmlColors.TryParse(d[..space].Trim(), out var color))
        {
            var tail = d[(space + 1)..].Trim();
            // A percentage is tried before a length. Both are read from the text after the last
            // top-level space.
            if (TryParsePercent(tail, out var percent))
            {
                rgb = color;
                position = percent;
                return true;
            }
            // Only when the tail is not a percentage is it read as a length in points.
            if (AlnoTo.Html.Css.CssLength.TryParse(tail, ref context, out var px))
            {
                rgb = color;
                pointOffset = px;
                return true;
            }
        }
        if (HtmlColors.TryParse(d, out var plain))
        {
            rgb = plain;
            return true; // eine Farbe ohne Stopp
        }
        return false;
    }

    private static string? ExtractFunction(string value, string name)
    {
        // The name is searched case-insensitively, and the first occurrence is used.
        var start = value.IndexOf(name + "(", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }
        // open points at the opening parenthesis, and depth counting starts there. The body
        // excludes the outer parentheses and keeps any nested calls whole.
        var open = start + name.Length;
        var depth = 0;
        for (var i = open; i < value.Length; i++)
        {
            if (value[i] == '(')
            {
                depth++;
            }
            else if (value[i] == ')' && --depth == 0)
            {
                return value[(open + 1)..i];
            }
        }
        // Without a balanced closing parenthesis the function is treated as absent.
        return null;
    }

    private static List<string> SplitTopLevelCommas(string s)
    {
        var parts = new List<string>();
        var depth = 0;
        var from = 0;
        // Commas inside parentheses do not split. Stray closing parentheses cannot make the depth
        // negative. Every part is trimmed.
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '(')
            {
                depth++;
            }
            else if (c == ')' && depth > 0)
            {
                depth--;
            }
            else if (c == ',' && depth == 0)
            {
                parts.Add(s[from..i].Trim());
                from = i + 1;
            }
        }
        // The last part is always added, so an empty input gives one empty part.
        parts.Add(s[from..].Trim());
        return parts;
    }

    /// <summary>Farbstopp mit optionaler Prozentposition.</summary>
    private static bool TryParseColorStop(string part, out IReadOnlyList<double> rgb, out double? position)
    {
        rgb = Array.Empty<double>();
        position = null;
        var d = part.Trim();
        if (d.Length == 0)
        {
            return false;
        }
        var space = LastTopLevelSpace(d);
        // A percentage position is only taken when the text before it is a color. Lengths and
        // angles make the part fail, unless the whole text is a color.
        if (space > 0 && TryParsePercent(d[(space + 1)..].Trim(), out var percent)
            && HtmlColors.TryParse(d[..space].Trim(), out rgb))
        {
            position = percent;
            return true;
        }
        if (HtmlColors.TryParse(d, out rgb))
        {
            return true; // eine Farbe ohne Stopp
        }
        return false;
    }

    private static int LastTopLevelSpace(string s)
    {
        var depth = 0;
        var at = -1;
        // Returns the index of the last whitespace at depth 0, or −1. Callers require a value
        // above 0, so leading whitespace never counts as a separator.
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '(')
            {
                depth++;
            }
            else if (c == ')' && depth > 0)
            {
                depth--;
            }
            else if (depth == 0 && char.IsWhiteSpace(c))
            {
                at = i;
            }
        }
        return at;
    }

    /// <summary>Ein Prozentwert als Anteil zwischen 0 und 1.</summary>
    private static bool TryParsePercent(string s, out double fraction)
    {
        fraction = 0;
        if (s.EndsWith('%') && double.TryParse(s[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
        {
            // Percentages are clamped to 0..1, so 120% gives 1.
            fraction = Math.Clamp(pct / 100.0, 0, 1);
            return true;
        }
        return false;
    }

    /// <summary>Die Richtung eines linearen Verlaufs: <c>to &lt;Seite&gt;</c> oder ein Winkel.</summary>
    private static bool TryParseDirection(string dir, out double angleDeg)
    {
        angleDeg = 180;
        var d = dir.Trim().ToLowerInvariant();
        if (d.StartsWith("to ", StringComparison.Ordinal))
        {
            // "to" is followed by one or two side keywords. An unknown word or more than two words
            // rejects the direction.
            var sides = d[3..].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (sides.Length is 0 or > 2)
            {
                return false;
            }
            foreach (var side in sides)
            {
                if (side is not ("top" or "bottom" or "left" or "right"))
                {
                    return false;
                }
            }
            var top = sides.Contains("top");
            var bottom = sides.Contains("bottom");
            var left = sides.Contains("left");
            var right = sides.Contains("right");
            // The sides map clockwise from the top. To top gives 0, to right 90, to bottom right
            // 135 and to top left 315.
            angleDeg = top
                ? (right ? 45 : bottom ? (left ? 225 : 0) : left ? 315 : 0)
                : right ? (bottom ? 135 : 90) : !bottom ? 270 : left ? 225 : 180;
            return true;
        }
        // Units are tried in this order. grad comes before rad because "grad" also ends in "rad".
        // A unitless angle is not accepted here.
        return TryParseAngleUnit(d, "deg", 1, out angleDeg)
            || TryParseAngleUnit(d, "grad", 0.9, out angleDeg)
            || TryParseAngleUnit(d, "turn", 360, out angleDeg)
            || TryParseAngleUnit(d, "rad", 180.0 / Math.PI, out angleDeg);
    }

    private static bool TryParseAngleUnit(string d, string unit, double toDegrees, out double angleDeg)
    {
        angleDeg = 180;
        // The number before the unit must be finite. For example, 0.25turn gives 90.
        if (d.EndsWith(unit, StringComparison.Ordinal)
            && double.TryParse(d[..^unit.Length], NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            && double.IsFinite(number))
        {
            angleDeg = number * toDegrees;
            return true;
        }
        return false;
    }

    private static (double X1, double Y1, double X2, double Y2) DirectionEndpoints(double angleDeg)
    {
        // CSS: 0deg = "to top", im Uhrzeigersinn; y waechst nach unten.
        var r = angleDeg * Math.PI / 180.0;
        var s = Math.Sin(r);
        var cosine = Math.Cos(r);
        // End points lie on a unit box centered at (0.5, 0.5), with y growing downward. 90deg
        // gives (0, 0.5) to (1, 0.5), and 180deg gives (0.5, 0) to (0.5, 1).
        return (0.5 - 0.5 * s, 0.5 - 0.5 * cosine, 0.5 + 0.5 * s, 0.5 + 0.5 * cosine);
    }

    /// <summary>
    /// Verteilung der Stopp-Positionen: gegebene bleiben, fehlende werden gleichmaessig zwischen ihren
    /// Nachbarn eingesetzt. Keine Position ist kleiner als die vorangehende.
    /// </summary>
    private static IReadOnlyList<ColorStop> BuildStops(List<IReadOnlyList<double>> colors, List<double?> positions)
    {
        var n = colors.Count;
        // Erster und letzter Stopp ohne Position: bei 0 %/100 % (CSS-Default).
        if (!positions[0].HasValue)
        {
            positions[0] = 0.0;
        }
        if (!positions[n - 1].HasValue)
        {
            positions[n - 1] = 1.0;
        }
        var resolved = new double[n];
        for (var i = 0; i < n; i++)
        {
            if (positions[i] is { } p)
            {
                resolved[i] = p;
                continue;
            }
            var prev = i - 1;
            var next = i + 1;
            // The last position is always set, so the search for the next set position always
            // finds one.
            while (positions[next] is null)
            {
                next++;
            }
            var t = (double)(i - prev) / (next - prev);
            // Missing positions are interpolated linearly between their neighbours. For positions
            // null, null, 0.6, null, the first becomes 0, the last 1 and the second 0.3.
            resolved[i] = resolved[prev] + (t * (positions[next]!.Value - resolved[prev]));
        }
        var monotone = 0.0;
        var stops = new List<ColorStop>(n);
        for (var i = 0; i < n; i++)
        {
            // A running maximum keeps the stops non-decreasing after clamping to 0..1. A stop
            // written below its predecessor is moved up to it.
            monotone = Math.Max(monotone, Math.Clamp(resolved[i], 0, 1));
            stops.Add(new ColorStop(monotone, colors[i]));
        }
        return stops;
    }

    /// <summary>
    /// Unknown keywords keep the current justification, which is passed in as the fallback.
    /// </summary>
    private static FlexJustify ParseJustify(string value, FlexJustify fallback) => value.Trim().ToLowerInvariant() switch
    {
        "flex-start" or "start" or "left" => FlexJustify.Start,
        "flex-end" or "end" or "right" => FlexJustify.End,
        "center" => FlexJustify.Center,
        "space-between" => FlexJustify.SpaceBetween,
        "space-around" => FlexJustify.SpaceAround,
        "space-evenly" => FlexJustify.SpaceEvenly,
        _ => fallback,
    };

    /// <summary>flex-grow/-shrink/-basis aus der Kurzform <c>flex</c>.</summary>
    private static HtmlComputedStyle ParseFlexShorthand(string value, CssLengthContext context, HtmlComputedStyle style)
    {
        var d = value.Trim();
        // The keyword forms set all three values at once. auto keeps grow and shrink at 1 and
        // leaves the basis to the content.
        switch (d.ToLowerInvariant())
        {
            case "none":
                return style with { FlexGrow = 0, FlexShrink = 0, FlexBasis = null };
            case "auto":
                return style with { FlexGrow = 1, FlexShrink = 1, FlexBasis = null };
            case "initial":
                return style with { FlexGrow = 0, FlexShrink = 1, FlexBasis = null };
        }
        var tokens = d.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return style;
        }
        var inv = CultureInfo.InvariantCulture;
        var sty = NumberStyles.Float;
        // The first token must be a non-negative number, otherwise the shorthand is ignored.
        if (!double.TryParse(tokens[0], sty, inv, out var grow) || grow < 0)
        {
            return style;
        }
        var shrink = 1.0;
        // A lone number gives basis 0, so "flex: 2" sets grow 2, shrink 1 and basis 0.
        double? basis = 0; // flex: <n> --> flex-basis 0
        for (var i = 1; i < tokens.Length; i++)
        {
            var t = tokens[i];
            // auto or content anywhere after the grow value clears the basis. "flex: 3 auto" gives
            // grow 3 with a content-sized basis.
            if (t.Equals("auto", StringComparison.OrdinalIgnoreCase) || t.Equals("content", StringComparison.OrdinalIgnoreCase))
            {
                basis = null;
                continue;
            }
            // A token that reads as a length is taken as the basis. Only a token that fails as a
            // length and reads as a number is taken as the shrink value.
            if (AlnoTo.Html.Css.CssLength.TryParse(t, ref context, out var n) && n >= 0)
            {
                basis = n;
            }
            else if (double.TryParse(t, sty, inv, out var f) && f >= 0)
            {
                shrink = f; // reine Zahl --> shrink
            }
        }
        return style with { FlexGrow = grow, FlexShrink = shrink, FlexBasis = basis };
    }

    /// <summary>
    /// normal and stretch both stretch. Unknown values keep the fallback.
    /// </summary>
    private static FlexAlign ParseAlignItems(string value, FlexAlign fallback) => value.Trim().ToLowerInvariant() switch
    {
        "flex-start" or "start" => FlexAlign.Start,
        "flex-end" or "end" => FlexAlign.End,
        "center" => FlexAlign.Center,
        "normal" or "stretch" => FlexAlign.Stretch,
        _ => fallback,
    };

    /// <summary>
    /// Unknown values, auto included, give null, so the container's alignment applies.
    /// </summary>
    private static FlexAlign? ParseAlignSelf(string value) => value.Trim().ToLowerInvariant() switch
    {
        "flex-start" or "start" => FlexAlign.Start,
        "flex-end" or "end" => FlexAlign.End,
        "center" => FlexAlign.Center,
        "stretch" => FlexAlign.Stretch,
        _ => null,
    };

    /// <summary>
    /// Spaltenspanne aus <c>grid-column</c>: <c>span N</c>, <c>a / span N</c> oder <c>a / b</c>.
    /// </summary>
    private static bool TryParseColumnSpan(string value, out int span)
    {
        span = 1;
        var v = value.Trim().ToLowerInvariant();
        var slash = v.IndexOf('/');
        if (slash >= 0)
        {
            var a = v[..slash].Trim();
            var b = v[(slash + 1)..].Trim();
            // A span after the slash is used directly: "2 / span 3" gives 3.
            if (b.StartsWith("span", StringComparison.Ordinal) && int.TryParse(b.AsSpan(4).Trim(), out var n) && n >= 1)
            {
                span = n;
                return true;
            }
            // Two line numbers give their difference when the end is larger: "1 / 4" gives 3.
            // Negative end lines such as −1 fail.
            if (int.TryParse(a, out var s) && int.TryParse(b, out var e) && e > s)
            {
                span = e - s;
                return true;
            }
            return false;
        }
        // A bare "span N" needs N of at least 1. Any other single value fails, and the span stays
        // as it was.
        if (v.StartsWith("span", StringComparison.Ordinal) && int.TryParse(v.AsSpan(4).Trim(), out var single) && single >= 1)
        {
            span = single;
            return true;
        }
        return false;
    }

    /// <summary>
    /// grid-template-columns-Liste: <c>repeat(n, ...)</c>, <c>minmax(a, b)</c>, <c>fr</c>, Laengen und <c>auto</c>.
    /// </summary>
    private static bool TryParseGridColumns(string value, CssLengthContext context, out IReadOnlyList<GridTrack> columns)
    {
        var tracks = new List<GridTrack>();
        var tokens = ExpandRepeats(value);
        // A malformed repeat() rejects the whole list.
        if (tokens is null)
        {
            columns = tracks;
            return false;
        }
        foreach (var token in tokens)
        {
            // One unreadable track rejects the whole list, and the earlier columns stay.
            if (TryParseSingleTrack(token, context, out var track))
            {
                tracks.Add(track);
            }
            else
            {
                columns = tracks;
                return false;
            }
        }
        columns = tracks;
        // An empty list counts as a failure.
        return tracks.Count > 0;
    }

    private static bool TryParseSingleTrack(string token, CssLengthContext context, out GridTrack track)
    {
        var t = token.Trim();
        if (t.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            // auto is approximated as one fraction unit.
            track = GridTrack.Fraction(1);
            return true;
        }
        if (t.StartsWith("minmax(", StringComparison.OrdinalIgnoreCase) && t.EndsWith(")", StringComparison.Ordinal))
        {
            var inner = t[7..^1];
            var comma = inner.IndexOf(',');
            if (comma < 0)
            {
                track = default;
                return false;
            }
            // Of minmax only the maximum is used, found at the first comma. minmax(100px, 1fr)
            // becomes Fraction(1).
            return TryParseSizeTrack(inner[(comma + 1)..].Trim(), context, out track);
        }
        return TryParseSizeTrack(t, context, out track);
    }

    private static bool TryParseSizeTrack(string token, CssLengthContext context, out GridTrack track)
    {
        // The fr suffix is checked first, so "2fr" becomes Fraction(2). Negative fractions are
        // rejected.
        if (token.EndsWith("fr", StringComparison.OrdinalIgnoreCase) &&
            double.TryParse(token[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var fr) && fr >= 0)
        {
            track = GridTrack.Fraction(fr);
            return true;
        }
        // Any non-negative length becomes a fixed track in points.
        if (AlnoTo.Html.Css.CssLength.TryParse(token, ref context, out var pt) && pt >= 0)
        {
            track = GridTrack.Fixed(pt);
            return true;
        }
        track = default;
        return false;
    }

    /// <summary>
    /// <c>repeat(auto-fill|auto-fit, minmax(&lt;Laenge&gt;, &lt;n&gt;fr))</c>: gibt die Mindestbreite in Punkten
    /// und ob <c>auto-fit</c> zurueck.
    /// </summary>
    private static bool TryParseAutoFill(string value, CssLengthContext context, out double minPt, out bool fit)
    {
        minPt = 0;
        fit = false;
        var v = value.Trim();
        // Only the exact form repeat(auto-fill or auto-fit, minmax(length, fraction)) is accepted.
        if (!v.StartsWith("repeat(", StringComparison.OrdinalIgnoreCase) || !v.EndsWith(")", StringComparison.Ordinal))
        {
            return false;
        }
        var inner = v[7..^1];
        var comma = inner.IndexOf(',');
        if (comma < 0)
        {
            return false;
        }
        var repeat = inner[..comma].Trim().ToLowerInvariant();
        if (repeat != "auto-fill" && repeat != "auto-fit")
        {
            return false;
        }
        fit = repeat == "auto-fit";
        var pattern = inner[(comma + 1)..].Trim();
        if (!pattern.StartsWith("minmax(", StringComparison.OrdinalIgnoreCase) || !pattern.EndsWith(")", StringComparison.Ordinal))
        {
            return false;
        }
        var arguments = pattern[7..^1];
        var patternComma = arguments.IndexOf(',');
        if (patternComma < 0)
        {
            return false;
        }
        // The maximum must end in fr, but its number is not read.
        if (!arguments[(patternComma + 1)..].Trim().EndsWith("fr", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The minimum must be a positive length. "repeat(auto-fit, minmax(120px, 1fr))" gives the
        // points of 120px with fit set.
        return AlnoTo.Html.Css.CssLength.TryParse(arguments[..patternComma].Trim(), ref context, out minPt) && minPt > 0;
    }

    /// <summary>Expandiert <c>repeat(n, ...)</c> eine Ebene tief.</summary>
    private static List<string>? ExpandRepeats(string value)
    {
        var tokens = new List<string>();
        foreach (var token in SplitTopLevelTracks(value))
        {
            if (token.StartsWith("repeat(", StringComparison.OrdinalIgnoreCase) && token.EndsWith(")", StringComparison.Ordinal))
            {
                var inner = token[7..^1];
                var comma = inner.IndexOf(',');
                // The count must be an integer from 1 to 1000, so an oversized repeat cannot
                // create a huge track list.
                if (comma < 0 || !int.TryParse(inner[..comma].Trim(), out var count) || count < 1 || count > 1000)
                {
                    return null;
                }
                // The pattern tracks are copied count times. "repeat(3, 1fr 2fr)" gives six
                // tokens. A nested repeat() stays unexpanded and later fails as a track.
                var pattern = SplitTopLevelTracks(inner[(comma + 1)..]);
                for (var i = 0; i < count; i++)
                {
                    tokens.AddRange(pattern);
                }
            }
            else
            {
                tokens.Add(token);
            }
        }
        return tokens;
    }

    /// <summary>Teilt an Leerraum ausserhalb von Klammern.</summary>
    private static List<string> SplitTopLevelTracks(string value)
    {
        var parts = new List<string>();
        var depth = 0;
        var start = -1;
        // Whitespace inside parentheses is kept as part of the token. A stray closing parenthesis
        // never makes the depth negative.
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth = Math.Max(0, depth - 1);
            }
            if (depth == 0 && char.IsWhiteSpace(c))
            {
                if (start >= 0)
                {
                    parts.Add(value[start..i]);
                    start = -1;
                }
            }
            else if (start < 0)
            {
                start = i;
            }
        }
        // The last token is added after the loop, because no trailing whitespace ends it.
        if (start >= 0)
        {
            parts.Add(value[start..]);
        }
        return parts;
    }

    /// <summary>Die benannten Schriftgroessen (<c>small</c>, <c>larger</c> usw.) relativ zur geerbten Groesse.</summary>
    private static HtmlComputedStyle ApplyNamedFontSize(string value, HtmlComputedStyle style, HtmlComputedStyle parent)
    {
        // Every keyword scales the parent size, medium included. With a parent of 12, small gives
        // about 10, x-large 18, and smaller the same as small.
        double? factor = value.ToLowerInvariant() switch
        {
            "xx-small" => 0.5787,
            "x-small" => 0.6944,
            "small" => 0.8333,
            "medium" => 1.0,
            "large" => 1.2,
            "x-large" => 1.5,
            "xx-large" => 2.0,
            "smaller" => 0.8333,
            "larger" => 1.2,
            _ => null,
        };
        // Unknown text leaves the size unchanged. A keyword size counts as explicit, the same as a
        // length.
        return factor.HasValue
            ? style with { FontSize = parent.FontSize * factor.Value, FontSizeIsExplicit = true }
            : style;
    }

    /// <summary>Ob ein <c>font-weight</c>-Wert fett ist; unbekannte Werte behalten den bisherigen Zustand.</summary>
    private static bool IsBold(string value, bool current) => value.ToLowerInvariant() switch
    {
        "bold" or "bolder" or "600" or "700" or "800" or "900" => true,
        "normal" or "100" or "200" or "300" or "400" or "500" or "lighter" => false,
        _ => current,
    };

    /// <summary>Die Kurzform <c>font</c>: Stil und Gewicht vor der Groesse, die Schriftfamilie danach.</summary>
    private HtmlComputedStyle ParseFontShorthand(string value, HtmlComputedStyle style, HtmlComputedStyle parent, CssLengthContext context)
    {
        var tokens = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return style;
        }
        int sizeIndex = -1;
        // The size is the first token that is a positive length, or a size keyword, after any
        // "/line-height" part is cut off.
        for (var i = 0; i < tokens.Length; i++)
        {
            var t = tokens[i].Split('/')[0]; // "12px/1.5" --> "12px"
            var ctx = context;
            ctx = ctx with { FontSize = parent.FontSize };
            // em is resolved against the parent size, as in the font-size declaration.
            if (AlnoTo.Html.Css.CssLength.TryParse(t, ref ctx, out var probe) && probe > 0 || IsNamedFontSize(t))
            {
                sizeIndex = i;
                break;
            }
        }
        if (sizeIndex < 0)
        {
            // A font shorthand without a size is ignored completely, style and family included.
            return style; // keine Groesse — unveraendert
        }
        var result = style;
        for (var i = 0; i < sizeIndex; i++)
        {
            var t = tokens[i].ToLowerInvariant();
            // Only italic, oblique and bold-type weights before the size are read. normal and
            // other words there do not reset anything.
            if (t is "italic" or "oblique")
            {
                result = result with { Italic = true };
            }
            else if (IsBold(t, current: false))
            {
                result = result with { Bold = true };
            }
        }
        // The line-height after the slash is dropped and not applied.
        var sizeToken = tokens[sizeIndex].Split('/')[0];
        var sctx = context;
        sctx = sctx with { FontSize = parent.FontSize };
        result = AlnoTo.Html.Css.CssLength.TryParse(sizeToken, ref sctx, out var size) && size > 0
            ? result with { FontSize = size, FontSizeIsExplicit = true }
            : ApplyNamedFontSize(sizeToken, result, parent);
        if (sizeIndex + 1 < tokens.Length)
        {
            // Everything after the size is the family list. "italic bold 12px/1.5 Georgia, serif"
            // gives italic, bold, 12px and Georgia.
            var family = string.Join(' ', tokens[(sizeIndex + 1)..]);
            result = result with { Monospace = IsMonospace(family), FontFamily = FirstFontFamily(family) };
        }
        return result;
    }

    private static bool IsNamedFontSize(string token)
    {
        var lower = token.ToLowerInvariant();
        return lower is "xx-small" or "xx-large" or "x-small" or "x-large" or "smaller" or "small" or "large" or "medium" or "larger";
    }

    private static string? FirstFontFamily(string value)
    {
        // Only the first family of the list is kept, without quotes. An empty name gives null.
        var first = value.Split(',')[0].Trim().Trim('"', '\'').Trim();
        return first.Length == 0 ? null : first;
    }

    /// <summary>
    /// Unknown values, none included, give None.
    /// </summary>
    private static HtmlTextTransform ParseTextTransform(string value) => value.Trim().ToLowerInvariant() switch
    {
        "uppercase" => HtmlTextTransform.Uppercase,
        "lowercase" => HtmlTextTransform.Lowercase,
        "capitalize" => HtmlTextTransform.Capitalize,
        _ => HtmlTextTransform.None,
    };

    /// <summary>Der Listentyp aus der Kurzform <c>list-style</c>; null, wenn keiner angegeben ist.</summary>
    private static string? ExtractListStyleType(string value)
    {
        string? found = null;
        foreach (var token in value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = token.ToLowerInvariant();
            // The last recognised list type wins. none is recognised and stored like any other
            // type.
            if (t is "disc" or "none" or "circle" or "square" or "decimal" or "lower-roman" or "upper-roman" or "lower-alpha" or "upper-alpha" or "lower-latin" or "upper-latin")
            {
                found = t;
            }
        }
        return found;
    }

    /// <summary>
    /// A substring match, so any family list that names one of these anywhere counts as monospace.
    /// </summary>
    private static bool IsMonospace(string value) =>
        value.Contains("monospace", StringComparison.OrdinalIgnoreCase)
        || value.Contains("courier", StringComparison.OrdinalIgnoreCase)
        || value.Contains("consolas", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The value is compared lowercased but not trimmed. Unknown values give Unset, and callers
    /// then keep the current alignment.
    /// </summary>
    private static HtmlTextAlign ParseAlign(string value) => value.ToLowerInvariant() switch
    {
        "left" or "start" => HtmlTextAlign.Left,
        "center" or "middle" => HtmlTextAlign.Center,
        "right" or "end" => HtmlTextAlign.Right,
        "justify" => HtmlTextAlign.Justify,
        _ => HtmlTextAlign.Unset,
    };
}
