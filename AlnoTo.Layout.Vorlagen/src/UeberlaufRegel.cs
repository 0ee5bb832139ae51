namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die Regel, nach der mit Inhalt verfahren wird, der nicht in seinen Rahmen passt.
/// </summary>
public abstract partial record UeberlaufRegel
{
    /// <summary>
    /// These three rules are created once and shared, so every access to the matching property
    /// returns the same instance.
    /// </summary>
    private static readonly UeberlaufRegel nextFrameRule;
    private static readonly UeberlaufRegel reportRule;
    private static readonly UeberlaufRegel splitRule;

    static UeberlaufRegel()
    {
        nextFrameRule = new ClipOverflowRule();
        reportRule = new ReportingRule();
        splitRule = new HideOverflowRule();
    }

    /// <summary>
    /// The private constructor means only types nested inside this record can derive from it, so
    /// the set of rules stays closed.
    /// </summary>
    private UeberlaufRegel()
    {
    }

    /// <summary>Der Überlauf geht im nächsten Rahmen weiter.</summary>
    public static UeberlaufRegel NaechsterRahmen => nextFrameRule;

    /// <summary>Der Überlauf wird gemeldet.</summary>
    public static UeberlaufRegel Melden => reportRule;

    /// <summary>Der Inhalt wird geteilt.</summary>
    public static UeberlaufRegel Teilen => splitRule;

    /// <summary>Der Überlauf geht auf einer Folgeseite weiter.</summary>
    /// <param name="musterseite">Die Musterseite der Folgeseite (<c>null</c> für die Vorgabe).</param>
    public static UeberlaufRegel Folgeseite(string musterseite = null)
        => new FollowPageRule(musterseite);

    /// <summary>Der Inhalt wird gekürzt und mit einer Marke abgeschlossen.</summary>
    /// <param name="marke">Die Kürzungsmarke (<c>null</c> für keine).</param>
    /// <param name="stil">Der Textstil der Marke.</param>
    public static UeberlaufRegel Kuerzen(string marke, TextStyle stil = null)
        => new StyledTextRule(marke ?? string.Empty, stil);
}
