using AlnoTo.Pdf.Appearances;
using AlnoTo.Pdf.Interactive;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Pages;


namespace AlnoTo.Layout.Pdf;


/// <summary>
/// Was beim Drücken auf einen Push-Button passiert — eine Teilmenge der
/// PdfAction-Aktionstypen, die für interaktive Formulare typisch sind.
/// </summary>
public abstract record PushButtonAction
{
    /// <summary>
    /// Because the constructor is private protected, no further action kinds can be derived outside
    /// this assembly. Code there sees only SubmitFormAction and ResetFormAction.
    /// </summary>
    private protected PushButtonAction() { }


    /// <summary>
    /// Sendet die Formularfelder an <paramref name="url"/>
    /// (<c>/S /SubmitForm</c>).
    /// </summary>
    /// <param name="url">Endpunkt.</param>
    public static PushButtonAction Submit(string url)
    {
        // Only null and empty strings are rejected here. The URL's form and scheme are not checked
        // at this point.
        ArgumentException.ThrowIfNullOrEmpty(url);
        return new SubmitFormAction(url);
    }


    /// <summary>Setzt alle im Formular vorhandenen Felder zurück.</summary>
    public static PushButtonAction Reset() { return new ResetFormAction(); }
}


/// <summary>Push-Button → Formular an die Endpunkt-URL absenden.</summary>
public sealed record SubmitFormAction(string Url) : PushButtonAction;


/// <summary>Push-Button → Formulardaten zurücksetzen.</summary>
public sealed record ResetFormAction : PushButtonAction;


/// <summary>Optionen eines Push-Buttons (<c>Btn</c> + <see cref="FormFieldFlags.PushButton"/>).</summary>
public sealed class PushButtonOptions : FormFieldAppearanceOptions
{
    /// <summary>Beschriftungstext.</summary>
    public string Caption { get; set; } = "";


    /// <summary>Textfarbe.</summary>
    public AppearanceColor? TextColor { get; set; }


    /// <summary>Aktion beim Drücken.</summary>
    public PushButtonAction Action { get; set; } = PushButtonAction.Reset();


    /// <summary>Schriftgröße der Beschriftung.</summary>
    public double FontSize { get; set; }


    /// <summary>
    /// Optionale Bilddaten des Icons.
    /// </summary>
    public ReadOnlyMemory<byte>? Icon { get; set; }


    /// <inheritdoc cref="FormFieldFlags.ReadOnly"/>
    public bool ReadOnly { get; set; }
}


/// <summary>
/// Anstehender Push-Button. Optik + Aktion stehen im Options-Modell.
/// </summary>
public sealed class PendingPushButtonField : PendingFormField
{
    /// <summary>
    /// PushButtonOptions defaults Action to Reset, so a button without an explicit action resets
    /// the form instead of submitting it.
    /// </summary>
    public PendingPushButtonField(string name, PdfRectangle rect, PushButtonOptions options) : base(name, rect)
    {
        Options = options;
    }


    /// <summary>Die Optionen.</summary>
    public PushButtonOptions Options { get; }
}
