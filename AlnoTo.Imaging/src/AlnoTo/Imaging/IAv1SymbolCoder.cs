/*
 * Codes three symbol kinds: CDF-driven values, single booleans and fixed-width literals.
 */
namespace AlnoTo.Imaging;

internal interface IAv1SymbolCoder
{
    int Symbol(Span<ushort> cdf, int value);

    bool Bool(bool value = false);

    uint Literal(int bits, uint value = 0);
}
