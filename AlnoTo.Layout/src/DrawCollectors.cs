namespace AlnoTo.Layout;

/// <summary>
/// The collectors one layout pass can feed; kept as one value because every
/// site that renders needs the same set and reads a subset of it.
/// </summary>
public sealed class DrawCollectors
{
    /// <summary>
    /// Holds one state per concrete type T, created lazily by Nachlauf&lt;T&gt;.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Type, IZeichenNachlauf> _nachlaeufe =
        new System.Collections.Generic.Dictionary<System.Type, IZeichenNachlauf>();

    public IndexCollector? Index { get; init; }

    public OutlineCollector? Outline { get; init; }

    public CrossReferenceCollector? CrossReferences { get; init; }

    public OutlineCollector? HeadingPages { get; init; }

    public FootnoteCollector? Footnotes { get; init; }

    public CrossReferenceCollector? FramePages { get; init; }

    /// <summary>
    /// The pass-local state of type <typeparamref name="T"/>, created on first
    /// use and kept for the rest of this pass.
    /// </summary>
    public T Nachlauf<T>() where T : class, IZeichenNachlauf, new()
    {
        // Later calls with the same T return this same instance, so state builds up over the whole
        // pass.
        if (!_nachlaeufe.TryGetValue(typeof(T), out IZeichenNachlauf? nachlauf))
        {
            nachlauf = new T();
            _nachlaeufe[typeof(T)] = nachlauf;
        }

        return (T)nachlauf;
    }

    /// <summary>
    /// Lets every state created during this pass finish its job.
    /// </summary>
    public void NachlaeufeAnwenden()
    {
        // Dictionary order is not fixed, so states must not depend on each other's Anwenden order.
        // Requesting a new state type inside Anwenden changes the dictionary during enumeration,
        // which throws.
        foreach (IZeichenNachlauf nachlauf in _nachlaeufe.Values)
        {
            nachlauf.Anwenden();
        }
    }
}
