namespace Wellavik.PDFTools.Xfa;




/// <summary>
/// Eine gesetzte Zeichenfolge mit horizontaler Position
/// und Breite.
/// </summary>
internal sealed record XfaStueck(string Text, XfaSchrift Schrift, double X, double Breite);
