/*
 * A run of text with its font and an optional Einbettung, null by default.
 */
namespace Wellavik.PDFTools.Xfa;


internal sealed record XfaLauf(string Text, XfaSchrift Schrift, string? Einbettung = null);
