using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Ergebnis einer gelesenen .docx-Datei: das
/// <see cref="KdocDocument"/> plus ein <see cref="DocxReadReport"/>.
/// </summary>
public sealed record DocxToKdocResult(KdocDocument Kdoc, DocxReadReport Report);
