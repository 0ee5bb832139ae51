using AlnoTo.Html;

namespace Wellavik.PDFTools.Html;

/// <summary>Declarative transition configuration.</summary>
internal readonly record struct CssTransitionSpec(string Property, double Duration, double Delay, CssEasing Easing);
