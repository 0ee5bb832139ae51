namespace AlnoTo.Text;

/// <summary>Ein Lauf gleichen Schriftsystems: Startindex, Länge und Schriftsystem.</summary>
public readonly record struct ScriptRun(int Start, int Length, Script Script);
