namespace AlnoTo.Layout.Pdf;

/// <summary>Reset-Form-Aktion.</summary>
public sealed record ResetFormAction : PushButtonAction;
