/*
 * Maps a MathStyle to its size level and to its cramped and display flags. It also derives the
 * styles for superscripts, subscripts and fraction parts. Derived styles keep the source style's
 * cramping, and subscripts and denominators are always cramped.
 */
namespace AlnoTo.Layout.Formel;

/// <summary>Style helpers shared by builders.</summary>
public static class MathStyleRules
{
    /// <summary>
    /// Display and text styles are level 0 and script styles are level 1. Any other value, meaning
    /// the scriptscript styles, is level 2. MathSpacing drops flagged gaps at level 1 or more.
    /// </summary>
    public static int SizeLevel(this MathStyle style) => style switch
    {
        MathStyle.Display or MathStyle.DisplayCramped or
        MathStyle.Text or MathStyle.TextCramped => 0,
        MathStyle.Script or MathStyle.ScriptCramped => 1,
        _ => 2,
    };

    public static bool IsCramped(this MathStyle style) => style is
        MathStyle.DisplayCramped or MathStyle.TextCramped or
        MathStyle.ScriptCramped or MathStyle.ScriptScriptCramped;

    public static bool IsDisplay(this MathStyle style) => style is
        MathStyle.Display or MathStyle.DisplayCramped;

    /// <summary>
    /// Styles that are already cramped map to themselves.
    /// </summary>
    public static MathStyle Cramp(this MathStyle style) => style switch
    {
        MathStyle.Display => MathStyle.DisplayCramped,
        MathStyle.Text => MathStyle.TextCramped,
        MathStyle.Script => MathStyle.ScriptCramped,
        MathStyle.ScriptScript => MathStyle.ScriptScriptCramped,
        _ => style,
    };

    public static MathStyle Superscript(this MathStyle style)
    {
        // ScriptScript and ScriptScriptCramped fall to the default case and stay as they are. For
        // example, Text becomes Script.
        var sup = style switch
        {
            MathStyle.Display or MathStyle.Text => MathStyle.Script,
            MathStyle.DisplayCramped or MathStyle.TextCramped => MathStyle.ScriptCramped,
            MathStyle.Script => MathStyle.ScriptScript,
            MathStyle.ScriptCramped => MathStyle.ScriptScriptCramped,
            _ => style,
        };
        return style.IsCramped() ? sup.Cramp() : sup;
    }

    public static MathStyle Subscript(this MathStyle style) => style.Superscript().Cramp();

    public static MathStyle FractionNumerator(this MathStyle style)
    {
        // Numerators drop one size level, with scriptscript as the floor. Display becomes Text,
        // Text becomes Script, and Script becomes ScriptScript.
        var num = style switch
        {
            MathStyle.Display or MathStyle.DisplayCramped => MathStyle.Text,
            MathStyle.Text or MathStyle.TextCramped => MathStyle.Script,
            MathStyle.Script or MathStyle.ScriptCramped => MathStyle.ScriptScript,
            _ => MathStyle.ScriptScript,
        };
        return style.IsCramped() ? num.Cramp() : num;
    }

    /// <summary>
    /// The denominator uses the numerator's size, always cramped. For example, Display gives
    /// TextCramped.
    /// </summary>
    public static MathStyle FractionDenominator(this MathStyle style) => style.FractionNumerator().Cramp();
}
