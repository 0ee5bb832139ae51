namespace AlnoTo.Layout.Formel;

/// <summary>One math atom: a nucleus with optional exponent and subscript math lists. Classic TeX
/// math-atom model (the kind dictates spacing between neighbors).</summary>
public sealed class MathAtom
{
    private readonly MathAtomType _type;
    private readonly MathNucleus _nucleus;
    private MathList _superscript;
    private MathList _subscript;

    /// <summary>
    /// The nucleus is fixed, but the scripts below stay settable after construction.
    /// </summary>
    public MathAtom(MathAtomType type, MathNucleus nucleus)
    {
        ArgumentNullException.ThrowIfNull(nucleus);
        _type = type;
        _nucleus = nucleus;
    }

    public MathAtomType Type => _type;

    public MathNucleus Nucleus => _nucleus;

    /// <summary>Exponent; null when absent.</summary>
    public MathList Superscript { get => _superscript; set => _superscript = value; }

    /// <summary>Subscript; null when absent.</summary>
    public MathList Subscript { get => _subscript; set => _subscript = value; }

    /// <summary>
    /// Sets the script on this instance and returns it; no copy is made.
    /// </summary>
    public MathAtom WithSuperscript(MathList superscript)
    {
        Superscript = superscript;
        return this;
    }

    public MathAtom WithSubscript(MathList subscript)
    {
        Subscript = subscript;
        return this;
    }
}
