using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Office.Xlsx;

/// <summary>
/// Ergebnis des Import-Versuchs: das verlustfrei zurückgebaute Dokument plus der
/// kompakte Import-Report fuer die Oberflaeche.
/// </summary>
public sealed record XlsxToKdocResult(KdocDocument Kdoc, XlsxKdocReport Report);
