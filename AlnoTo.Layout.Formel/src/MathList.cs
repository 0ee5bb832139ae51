namespace AlnoTo.Layout.Formel;

/// <summary>An ordered list of math atoms laid out in sequence, with inter-atom spacing decided by the atom
/// kinds (TeX's inter-atom glue table).</summary>
public sealed class MathList
{
    private readonly List<MathAtom> _atoms;

    public MathList()
    {
        _atoms = new List<MathAtom>();
    }

    public MathList(IEnumerable<MathAtom> atoms)
    {
        ArgumentNullException.ThrowIfNull(atoms);
        // ToList takes a snapshot, so later changes to the source sequence do not affect this
        // list.
        _atoms = atoms.ToList();
    }

    public IReadOnlyList<MathAtom> Atoms => _atoms;

    /// <summary>Appends the atom and returns it, so a script can be attached in one expression.</summary>
    public MathAtom Add(MathAtom atom)
    {
        ArgumentNullException.ThrowIfNull(atom);
        _atoms.Add(atom);
        return atom;
    }

    /// <summary>Replaces the atom at the index (e.g. re-stacking a large operator's limits).</summary>
    public void Replace(int index, MathAtom atom)
    {
        ArgumentNullException.ThrowIfNull(atom);
        // Only an existing position can be replaced; this never appends.
        if (index < 0 || index >= _atoms.Count)
            throw new ArgumentOutOfRangeException(nameof(index), index, "The index is out of bounds.");
        _atoms[index] = atom;
    }

    /// <summary>Convenience: appends one symbol atom.</summary>
    public MathAtom AddSymbol(char character, MathAtomType type = MathAtomType.Ordinary)
    {
        return Add(new MathAtom(type, new SymbolNucleus(character)));
    }

    /// <summary>Convenience: appends an Inner atom holding a fraction rule.</summary>
    public MathAtom AddFraction(MathList numerator, MathList denominator)
    {
        return Add(new MathAtom(MathAtomType.Inner, new FractionNucleus(numerator, denominator)));
    }

    /// <summary>
    /// Builds a new list holding one symbol, e.g. as a script operand.
    /// </summary>
    public static MathList Symbol(char character, MathAtomType type = MathAtomType.Ordinary)
    {
        var list = new MathList();
        list.AddSymbol(character, type);
        return list;
    }
}
