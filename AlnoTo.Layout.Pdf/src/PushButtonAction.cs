namespace AlnoTo.Layout.Pdf;

/// <summary>Aktion einer Schaltfläche.</summary>
public abstract record PushButtonAction
{
    /// <summary>
    /// Only types in this assembly can derive, so outside callers use Submit or Reset.
    /// </summary>
    private protected PushButtonAction()
    {
    }

    /// <summary>Formular absenden. Beispiel: PushButtonAction.Submit("<url>").</summary>
    public static PushButtonAction Submit(string url)
    {
        // A null or empty url throws.
        ArgumentException.ThrowIfNullOrEmpty(url);
        return new SubmitFormAction(url);
    }

    /// <summary>Formularfelder auf Standardwerte zurücksetzen.</summary>
    public static PushButtonAction Reset() => new ResetFormAction();
}
