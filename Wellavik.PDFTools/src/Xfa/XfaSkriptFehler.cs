/*
 * An exception type that only carries the given message text.
 */
using System.Runtime.CompilerServices;

namespace Wellavik.PDFTools.Xfa;

internal sealed class XfaSkriptFehler(string meldung) : Exception(meldung);
