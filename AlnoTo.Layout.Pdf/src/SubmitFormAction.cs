namespace AlnoTo.Layout.Pdf;

/// <summary>Submit-Form-Aktion.</summary>
public sealed record SubmitFormAction(string Url) : PushButtonAction;
