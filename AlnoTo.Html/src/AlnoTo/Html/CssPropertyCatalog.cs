namespace AlnoTo.Html;

/// <summary>
/// Unterstützte CSS-Eigenschaften und für ausgewählte Eigenschaften die gängigen Werte.
/// </summary>
public static class CssPropertyCatalog
{
  /// <summary>Alle unterstützten Eigenschaftsnamen in Kleinschreibung, in deklarierter Reihenfolge.</summary>
  public static readonly IReadOnlyList<string> SupportedProperties =
  [
    "align-items", "align-self", "animation",
    "animation-delay", "animation-direction", "animation-duration",
    "animation-fill-mode", "animation-iteration-count",
    "animation-name", "animation-play-state",
    "animation-timing-function", "backface-visibility", "background",
    "background-color", "background-image",
    "background-position", "background-repeat", "background-size", "border",
    "border-bottom", "border-bottom-color", "border-bottom-left-radius",
    "border-bottom-right-radius", "border-bottom-width",
    "border-collapse", "border-color", "border-left",
    "border-left-color", "border-left-width", "border-radius",
    "border-right", "border-right-color",
    "border-right-width", "border-spacing", "border-style", "border-top",
    "border-top-color", "border-top-left-radius", "border-top-right-radius",
    "border-top-width", "border-width", "bottom", "box-shadow",
    "box-sizing", "break-after", "break-before", "break-inside", "caption-side", "clear", "clip-path",
    "color", "column-count", "column-gap", "columns", "content", "cursor",
    "direction", "display", "empty-cells", "flex", "flex-basis", "flex-direction",
    "flex-grow", "flex-shrink", "flex-wrap", "float",
    "font", "font-family", "font-size",
    "font-style", "font-weight", "gap", "grid-column", "grid-row",
    "grid-template-columns", "grid-template-rows", "height",
    "justify-content", "left", "letter-spacing",
    "line-height", "list-style", "list-style-type", "margin",
    "margin-bottom", "margin-left", "margin-right", "margin-top", "max-height",
    "max-width", "min-height", "min-width", "opacity", "order", "outline",
    "outline-color", "outline-offset", "outline-style", "overflow",
    "overflow-x", "overflow-y", "padding",
    "padding-bottom", "padding-left", "padding-right", "padding-top",
    "page-break-after", "page-break-before", "page-break-inside",
    "perspective", "perspective-origin", "position",
    "right", "row-gap", "tab-size",
    "table-layout", "text-align", "text-transform",
    "top", "transform", "transform-origin", "user-select", "vertical-align",
    "view-timeline", "view-timeline-axis", "view-timeline-inset",
    "view-timeline-name", "view-transition-name", "visibility", "white-space", "width",
    "word-break", "word-wrap",
    "z-index",
  ];

  /// <summary>
  /// Für ausgewählte Eigenschaften die gängigen Schlüsselwortwerte (Schlüssel ohne Beachtung
  /// der Groß-/Kleinschreibung).
  /// </summary>
  public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> CommonValues =
    new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
    {
      ["display"] = ["block", "inline", "inline-block", "flex", "inline-flex", "grid", "inline-grid", "none", "table", "table-row", "table-cell"],
      ["position"] = ["static", "relative", "absolute", "fixed", "sticky"],
      ["text-align"] = ["left", "right", "center", "justify"],
      ["font-weight"] = ["normal", "bold", "bolder", "lighter"],
      ["font-style"] = ["normal", "italic", "oblique"],
      ["overflow"] = ["visible", "hidden", "scroll", "auto"],
      ["overflow-x"] = ["visible", "hidden", "scroll", "auto"],
      ["overflow-y"] = ["visible", "hidden", "scroll", "auto"],
      ["visibility"] = ["visible", "hidden", "collapse"],
      ["white-space"] = ["normal", "nowrap", "pre", "pre-wrap", "pre-line"],
      ["box-sizing"] = ["content-box", "border-box"],
      ["text-transform"] = ["none", "capitalize", "uppercase", "lowercase"],
      ["user-select"] = ["none", "text", "all", "contain"],
      ["float"] = ["none", "left", "right"],
      ["clear"] = ["none", "left", "right", "both"],
      ["border-style"] = ["none", "solid", "dashed", "dotted", "double"],
      ["list-style-type"] = ["none", "disc", "circle", "square", "decimal", "lower-alpha", "upper-alpha", "lower-roman", "upper-roman"],
      ["flex-direction"] = ["row", "row-reverse", "column", "column-reverse"],
      ["flex-wrap"] = ["nowrap", "wrap", "wrap-reverse"],
      ["justify-content"] = ["flex-start", "flex-end", "center", "space-between", "space-around", "space-evenly"],
      ["align-items"] = ["flex-start", "flex-end", "center", "stretch", "baseline"],
      ["backface-visibility"] = ["visible", "hidden"],
      ["animation-direction"] = ["normal", "reverse", "alternate", "alternate-reverse"],
      ["animation-fill-mode"] = ["none", "forwards", "backwards", "both"],
      ["animation-play-state"] = ["running", "paused"],
      ["animation-timing-function"] = ["ease", "linear", "ease-in", "ease-out", "ease-in-out", "step-start", "step-end"],
    };
}
