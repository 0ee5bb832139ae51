namespace AlnoTo.Layout;

/// <summary>Builds a group of alternative states: each state is wrapped in a
/// <see cref="ConditionalFrame"/> guarded by its own layer named
/// <c>&lt;baseName&gt;.&lt;i+1&gt;</c>; only the layer of the active state starts visible.</summary>
public static class MultiStateObject
{
    /// <exception cref="ArgumentNullException"><paramref name="document"/> or
    /// <paramref name="states"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="baseName"/> is <see langword="null"/>
    /// or empty, <paramref name="states"/> is empty, or a state is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="activeState"/> is not a
    /// valid index into <paramref name="states"/>.</exception>
    public static ObjectGroup Build(LayoutDocument document, string baseName,
        IReadOnlyList<LayoutObject> states, int activeState = 0)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(states);

        if (string.IsNullOrEmpty(baseName))
            throw new ArgumentException(Messages.Npuast, nameof(baseName));
        if (states.Count == 0)
            throw new ArgumentException(Messages.Npussast, nameof(states));
        ArgumentOutOfRangeException.ThrowIfNegative(activeState);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(activeState, states.Count);

        // Every state sits inside this one auto-sized group.
        var balanceUpper = new ObjectGroup { Sizing = SizingMode.AutoSize };

        for (int i = 0; i < states.Count; i++)
        {
            // A null state throws only when the loop reaches it. By then the layers for the
            // earlier states are already added to the document.
            LayoutObject state = states[i]
                ?? throw new ArgumentException(Messages.Npusst, nameof(states));
            // Layer names are 1-based. Base "Tab" with three states gives Tab.1, Tab.2 and Tab.3.
            // With activeState 0, only Tab.1 starts visible.
            PdfLayer layer = document.AddLayer($"{baseName}.{i + 1}", visible: i == activeState);
            balanceUpper.Add(new ConditionalFrame(state) { Layer = layer });
        }

        return balanceUpper;
    }
}
