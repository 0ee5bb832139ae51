namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Laufzeitwert bei der Verarbeitung einer PostScript-Schrift.
/// </summary>
internal abstract record PostScriptValue
{
    /// <summary>Zahlenwert fuer <see cref="PsInt"/> und <see cref="PsReal"/>, sonst <c>null</c>.</summary>
    public virtual double? AsNumber => null;
}

internal sealed record PsInt(long Value) : PostScriptValue
{
    /// <summary>
    /// Converting a long to double is not exact above 2^53.
    /// </summary>
    public override double? AsNumber => Value;
}

internal sealed record PsReal(double Value) : PostScriptValue
{
    public override double? AsNumber => Value;
}

internal sealed record PsBool(bool Value) : PostScriptValue;

/// <summary>
/// Executable is false for the /name form and true for the bare form.
/// </summary>
internal sealed record PsName(string Value, bool Executable) : PostScriptValue
{
    // PostScript <c>/name</c> Literal- (Speicherintention) versus <c>name</c> Ausführungsform
}

internal sealed record PsString(byte[] Value) : PostScriptValue;
