namespace AlnoTo.Rechnung.QrBill;

/// <summary>Eine Auffaelligkeit beim Zusammenbau des Zahlteils.</summary>
/// <param name="Code">Maschinenlesbarer Code, etwa <c>QRBILL_SECTION_OVERFLOW</c>.</param>
/// <param name="Severity">Wie schwer die Auffaelligkeit wiegt.</param>
/// <param name="Message">Meldung in Worten, eindeutig und sachlich.</param>
/// <param name="Location">
/// Wo sie auftritt, etwa "Zahlteil / Bereich Betrag".
/// </param>
public readonly record struct SwissQrBillFinding(
    string Code,
    SwissQrBillFindingSeverity Severity,
    string Message,
    string Location);
