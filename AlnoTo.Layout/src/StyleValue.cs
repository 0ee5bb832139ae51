namespace AlnoTo.Layout;

/// <summary>
/// A theme or layout-rule property with an explicitly unset state.
/// </summary>
public readonly struct StyleValue<T> : IEquatable<StyleValue<T>>
{
    /// <summary>
    /// This holds default(T) whenever isSet is false. Equals and GetHashCode never read it in that
    /// state.
    /// </summary>
    private readonly T val;
    private readonly bool isSet;

    private StyleValue(T value)
    {
        val = value;
        // Only this constructor sets the flag, so default(StyleValue<T>) is the unset value.
        isSet = true;
    }

    /// <summary>Gets whether this property has been set.</summary>
    public bool IsSet => isSet;

    /// <summary>Gets the effective value, or throws when this property is unset.</summary>
    public T Value
    {
        get
        {
            if (!IsSet)
            {
                throw new InvalidOperationException("Cannot read an unset " + typeof(T).Name + " property value.");
            }

            return val;
        }
    }

    /// <summary>Gets a value meaning “not specified.”</summary>
    public static StyleValue<T> Unset => default;

    /// <summary>Creates a set property value.</summary>
    public static StyleValue<T> Set(T value)
    {
        return new StyleValue<T>(value);
    }

    /// <summary>Tries to get the explicit value without throwing.</summary>
    public bool TryGet(out T value)
    {
        // When unset this yields default(T), so callers must check the return value first.
        value = val;
        return IsSet;
    }

    /// <summary>Converts a non-null value to a set property value.</summary>
    public static implicit operator StyleValue<T>(T value)
    {
        return Set(value);
    }

    /// <summary>Returns whether this value equals another property value.</summary>
    public bool Equals(StyleValue<T> other)
    {
        // Any two unset values compare equal. Set values compare with T's default comparer.
        return IsSet == other.IsSet && (!IsSet || EqualityComparer<T>.Default.Equals(val, other.val));
    }

    /// <summary>Returns whether this value equals another object.</summary>
    public override bool Equals(object? obj)
    {
        return obj is StyleValue<T> other && Equals(other);
    }

    /// <summary>Returns the hash code for this value.</summary>
    public override int GetHashCode()
    {
        // Unset hashes to 0, which matches Equals treating every unset value as equal.
        return IsSet ? HashCode.Combine(true, val) : 0;
    }

    /// <summary>Returns whether two property values are equal.</summary>
    public static bool operator ==(StyleValue<T> left, StyleValue<T> right)
    {
        return left.Equals(right);
    }

    /// <summary>Returns whether two property values are different.</summary>
    public static bool operator !=(StyleValue<T> left, StyleValue<T> right)
    {
        return !left.Equals(right);
    }

    /// <summary>Returns the value, or a marker for an unset value.</summary>
    public override string ToString()
    {
        // A set null prints "null" so it stays distinct from "Unset".
        return IsSet ? val?.ToString() ?? "null" : "Unset";
    }
}
