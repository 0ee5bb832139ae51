/*
 * Defines a surface that draws a MathFormula at a given position, and the categories a formula
 * atom can take.
 */
namespace AlnoTo.Layout.Formel;

public interface IFormelFlaeche
{
    void ZeichneFormel(MathFormula formel, double x, double y);
    void ZeichneFormelInPunkten(MathFormula formel, double xPunkte, double grundliniePunkte);
}

public enum MathAtomType
{
    Ordinary,
    Operator,
    Binary,
    Relation,
    Open,
    Close,
    Punctuation,
    Inner
}
