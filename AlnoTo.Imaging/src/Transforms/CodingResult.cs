/*
 * Carries the outcome of BlockCoder.CodeBlock: the end-of-block count, the signed level array, the
 * level sum capped at 63 and the DC sign flag. It adds value equality, deconstruction and a text
 * form built from resource labels.
 */
namespace Transforms;

using System;
using System.Text;

/// <summary>
/// Init accessors let a with expression change single fields of a copy, while the levels array
/// reference stays shared between the copies.
/// </summary>
internal readonly struct CodingResult : IEquatable<CodingResult>
{
    private readonly int length;
    private readonly int[] levels;
    private readonly int sum;
    private readonly int flag;

    /// <summary>
    /// Keeps the array reference, so the result and any other holder of that array see the same
    /// contents.
    /// </summary>
    public CodingResult(int length, int[] levels, int sum, int flag)
    {
        this.length = length;
        this.levels = levels;
        this.sum = sum;
        this.flag = flag;
    }

    public int Length
    {
        get
        {
            return this.length;
        }
        init
        {
            this.length = value;
        }
    }

    public int[] Levels
    {
        get
        {
            return this.levels;
        }
        init
        {
            this.levels = value;
        }
    }

    public int Sum
    {
        get
        {
            return this.sum;
        }
        init
        {
            this.sum = value;
        }
    }

    public int Flag
    {
        get
        {
            return this.flag;
        }
        init
        {
            this.flag = value;
        }
    }

    /// <summary>
    /// The labels come from resource strings. The space before the closing brace is always added,
    /// because AppendMembers always returns true.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(Resources.Messages.ac());
        _ = builder.Append(Resources.Messages.a());
        if (this.AppendMembers(builder))
        {
            _ = builder.Append(' ');
        }
        _ = builder.Append('}');
        return builder.ToString();
    }

    private bool AppendMembers(StringBuilder builder)
    {
        _ = builder.Append(Resources.Messages.aD());
        _ = builder.Append(this.Length.ToString());
        _ = builder.Append(Resources.Messages.ad());
        _ = builder.Append((object)this.Levels);
        _ = builder.Append(Resources.Messages.aE());
        _ = builder.Append(this.Sum.ToString());
        _ = builder.Append(Resources.Messages.ae());
        _ = builder.Append(this.Flag.ToString());

        return true;
    }

    public static bool operator !=(CodingResult left, CodingResult right)
    {
        return !(left == right);
    }

    public static bool operator ==(CodingResult left, CodingResult right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Combines the four fields with a fixed multiplier. The array contributes its reference hash,
    /// which keeps the hash consistent with Equals.
    /// </summary>
    public override readonly int GetHashCode()
    {
        return (((-1521134295 * System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.length)) +
            System.Collections.Generic.EqualityComparer<int[]>.Default.GetHashCode(this.levels)) * -1521134295 +
            System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.sum)) * -1521134295 +
            System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.flag);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is CodingResult other && this.Equals(other);
    }

    /// <summary>
    /// The levels arrays are compared by reference, so two results with equal contents in different
    /// arrays are not equal.
    /// </summary>
    public readonly bool Equals(CodingResult other)
    {
        return System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.length, other.length) &&
            System.Collections.Generic.EqualityComparer<int[]>.Default.Equals(this.levels, other.levels) &&
            System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.sum, other.sum) &&
            System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.flag, other.flag);
    }

    /// <summary>
    /// Lets callers write var (eob, levels, sum, flag) = result.
    /// </summary>
    public readonly void Deconstruct(out int length, out int[] levels, out int sum, out int flag)
    {
        length = this.Length;
        levels = this.Levels;
        sum = this.Sum;
        flag = this.Flag;
    }
}
