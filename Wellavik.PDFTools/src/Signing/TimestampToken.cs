namespace Wellavik.PDFTools.Signing;
/// <summary>Sendet eine Zeitstempel-Anfrage und liefert die Antwort.</summary>
public delegate byte[] TimestampRequester(byte[] timestampRequest);
