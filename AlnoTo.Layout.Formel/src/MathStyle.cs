namespace AlnoTo.Layout.Formel;

/// <summary>The eight TeX math styles: four sizes, each plain or cramped.</summary>
public enum MathStyle
{
    Display,
    DisplayCramped,
    Text,
    TextCramped,
    Script,
    ScriptCramped,
    ScriptScript,
    ScriptScriptCramped
}
