/*
 * A paragraph: its text runs in order and their shared paragraph style.
 */
namespace Wellavik.PDFTools.Xfa;

using System.Collections.Generic;


internal sealed record XfaAbsatz(IReadOnlyList<XfaLauf> Laeufe, XfaPara Para);
