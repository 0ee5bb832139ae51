/*
 * Holds line-numbering settings and a counter that hands out numbers, optionally restarting
 * whenever the page object changes.
 */
namespace AlnoTo.Layout;

public sealed class LineNumberOptions
{
    public int Start { get; init; } = 1;

    public int Interval { get; init; } = 1;

    public bool RestartEachPage { get; init; }

    public double Gutter { get; init; } = 8;

    public TextStyle? Style { get; init; }
}

public sealed class LineNumberState
{
    private int counter;
    private object? page;

    public LineNumberState(LineNumberOptions options)
    {
        Options = options;
    }

    public LineNumberOptions Options { get; }

    public bool Active { get; set; }

    public void Reset()
    {
        counter = 0;
        page = null;
    }

    /// <summary>
    /// Pages are compared by reference. With Start 1 and restarts on, each new page yields 1, 2, 3
    /// again; otherwise numbering continues across pages.
    /// </summary>
    public int Next(object page)
    {
        if (Options.RestartEachPage && page != this.page)
        {
            counter = 0;
        }

        this.page = page;
        return Options.Start + counter++;
    }
}
