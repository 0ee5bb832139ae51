namespace AlnoTo.Layout;

/// <summary>Zählung und Zustand der Zeilennummerierung über einen Umbruch hinweg.</summary>
/// <remarks>
/// Die Zählung läuft über die Seiten weiter oder beginnt je Seite neu, wie die Optionen es verlangen.
/// </remarks>
public sealed class LineNumberState
{
    public LineNumberState(LineNumberOptions options) => Options = options;

    public LineNumberOptions Options { get; }

    /// <summary>
    /// Ob die Nummerierung eingeschaltet ist.
    /// </summary>
    public bool Active { get; set; }

    private int _counter;
    private object? _lastPage;

    /// <summary>Stellt die Zählung wieder auf den Anfang.</summary>
    public void Reset()
    {
        _counter = 0;
        _lastPage = null;
    }

    /// <summary>Die nächste Nummer einer Zeile auf <paramref name="page"/>.</summary>
    public int Next(object? page)
    {
        // Pages are compared by reference: any other page object, including null after a page,
        // restarts the count.
        if (Options.RestartEachPage && page != _lastPage)
            _counter = 0;
        _lastPage = page;
        // Post-increment: the first line after a restart gets Start, the next Start + 1.
        return Options.Start + _counter++;
    }
}
