/*
 * Produces Reed-Solomon correction codewords over GF(929) for levels 0 to 8, with field arithmetic
 * done by Gf929. ComputeErrorCodewords validates the level through GetEcCodewordCount, builds the
 * generator with BuildGeneratorPolynomial, feeds the data through a shift register and returns
 * that register negated and reversed.
 */
namespace CharsetSupport;

/// <summary>
/// Berechnet die Reed-Solomon-Fehlerkorrekturcodewörter über dem Restkörper <c>GF(929)</c>.
/// </summary>
internal static class ErrorCorrector
{
    internal const int MaxSecurityLevel = 8;

    internal static int GetEcCodewordCount(int schutzstufe)
    {
        _sa_pruefe_schutzstufe(schutzstufe);
        // The count doubles per level: level 0 gives 2, level 8 gives 512.
        return 1 << (schutzstufe + 1);
    }

    internal static IReadOnlyList<int> BuildGeneratorPolynomial(int schutzstufe)
    {
        var _sa_worte = GetEcCodewordCount(schutzstufe);
        // Coefficients are stored lowest power first; k roots need k+1 slots.
        var _sa_koeffizienten = new int[_sa_worte + 1];
        _sa_koeffizienten[0] = 1;
        var _sa_grad = 1;

        for (var _sa_wurzelindex = 1; _sa_wurzelindex <= _sa_worte; _sa_wurzelindex++)
        {
            var _sa_wurzel = Gf929.Power(3, _sa_wurzelindex);

            // Going from the top down multiplies by (x - root) in place, because each slot reads
            // the slot below before that one is overwritten.
            for (var _sa_stelle = _sa_grad; _sa_stelle >= 0; _sa_stelle--)
            {
                var _sa_vorgaenger = _sa_stelle > 0 ? _sa_koeffizienten[_sa_stelle - 1] : 0;
                _sa_koeffizienten[_sa_stelle] = Gf929.Subtract(
                    _sa_vorgaenger,
                    Gf929.Multiply(_sa_koeffizienten[_sa_stelle], _sa_wurzel));
            }

            _sa_grad++;
        }

        // The leading coefficient is always 1 and is dropped, leaving the k coefficients the
        // register uses.
        return _sa_koeffizienten[.._sa_worte];
    }

    internal static IReadOnlyList<int> ComputeErrorCodewords(IReadOnlyList<int> data, int schutzstufe)
    {
        ArgumentNullException.ThrowIfNull(data);
        var _sa_worte = GetEcCodewordCount(schutzstufe);
        var _sa_entite_generator = BuildGeneratorPolynomial(schutzstufe);
        var _sa_register = new int[_sa_worte];

        foreach (var _sa_symbolwert in data)
        {
            // The incoming codeword combines with the highest register cell, which shifts out in
            // this step.
            var _sa_rueckfuehrung = Gf929.Add(_sa_symbolwert, _sa_register[^1]);

            for (var _sa_stelle = _sa_worte - 1; _sa_stelle >= 0; _sa_stelle--)
            {
                var _sa_vorgaenger = _sa_stelle > 0 ? _sa_register[_sa_stelle - 1] : 0;
                _sa_register[_sa_stelle] = Gf929.Subtract(
                    _sa_vorgaenger,
                    Gf929.Multiply(_sa_rueckfuehrung, _sa_entite_generator[_sa_stelle]));
            }
        }

        var _sa_fehlerkorrekturworte = new int[_sa_worte];

        for (var _sa_stelle = 0; _sa_stelle < _sa_worte; _sa_stelle++)
        {
            // Highest register cell comes out first, each negated modulo 929.
            _sa_fehlerkorrekturworte[_sa_stelle] = Gf929.Subtract(0, _sa_register[_sa_worte - 1 - _sa_stelle]);
        }

        return _sa_fehlerkorrekturworte;
    }

    private static void _sa_pruefe_schutzstufe(int schutzstufe)
    {
        if (schutzstufe is < 0 or > MaxSecurityLevel)
        {
            throw new ArgumentOutOfRangeException(nameof(schutzstufe), schutzstufe, $"Fehlerkorrekturstufe muss ganzzahlig im Bereich 0 bis {MaxSecurityLevel} liegen.");
        }
    }
}
