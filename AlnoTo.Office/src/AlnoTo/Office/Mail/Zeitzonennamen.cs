namespace AlnoTo.Office.Mail;

/// <summary>Die Zuordnung der Zeitzonennamen von Windows und IANA, wie die Laufzeit sie kennt.</summary>
internal static class Zeitzonennamen
{
    /// <summary>Der Windows-Name zu einem IANA-Namen, sonst <c>null</c>.</summary>
    public static string? Windows(string iana) =>
        TimeZoneInfo.TryConvertIanaIdToWindowsId(iana, out var windows) ? windows : null;

    /// <summary>Der IANA-Name zu einem Windows-Namen, sonst <c>null</c>.</summary>
    public static string? Iana(string windows) =>
        TimeZoneInfo.TryConvertWindowsIdToIanaId(windows, out var iana) ? iana : null;
}
