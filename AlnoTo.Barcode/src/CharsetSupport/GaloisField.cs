/*
 * Table-driven arithmetic in a field of size elements: pow holds successive powers of 2 and
 * companionTable their logarithms.
 */
namespace CharsetSupport;

internal sealed class GaloisField
{
    private readonly int[] pow;
    private readonly int[] companionTable;
    private readonly int size;

    /// <summary>
    /// Each step doubles and XORs companion on overflow; with 256 and 285, 128 doubles to 256 and
    /// becomes 29. The second half of pow repeats the first, so Multiply can add two logarithms
    /// without a modulo.
    /// </summary>
    public GaloisField(int size, int companion)
    {
        this.size = size;

        pow = new int[size * 2];
        companionTable = new int[size];

        var tmp = 1;
        for (var index = 0; index < size - 1; ++index)
        {
            pow[index] = tmp;
            companionTable[tmp] = index;
            tmp <<= 1;
            if (tmp >= size)
                tmp ^= companion;
        }

        for (var index = size - 1; index < size * 2 - 1; ++index)
            pow[index] = pow[index - (size - 1)];
    }

    public int FieldSize => size;

    public int Exp(int pow)
    {
        var index = pow % (FieldSize - 1);
        if (index < 0)
            index += FieldSize - 1;
        return this.pow[index];
    }

    public int Log(int inits) => companionTable[inits];

    public int Multiply(int left, int right)
    {
        if (left == 0 || right == 0)
            return 0;
        return pow[companionTable[left] + companionTable[right]];
    }

    /// <summary>
    /// 1 has log 0 and reads pow[size - 1], which the copy loop set to 1.
    /// </summary>
    public int Inverse(int pow) => this.pow[FieldSize - 1 - companionTable[pow]];
}
