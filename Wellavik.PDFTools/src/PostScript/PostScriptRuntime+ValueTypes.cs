namespace Wellavik.PDFTools.PostScript;

using AlnoTo.Fonts;

/// <summary>
/// Operand-stack value kinds specific to the interpreter. Composite,
/// executable-aware values use named records so <c>exec</c> can dispatch on
/// them by type. Plain shared instances (PsMark, PsDictMark) stay as readonly
/// records when a singleton is enough.
/// </summary>
internal sealed record PsArray(System.Collections.Generic.IReadOnlyList<PostScriptValue> Items,
    bool Executable) : PostScriptValue;

internal sealed record PsMark : PostScriptValue
{
    public static readonly PsMark Instance = new();
}

internal sealed record PsDictMark : PostScriptValue
{
    public static readonly PsDictMark Instance = new();
}

internal sealed record PsNull : PostScriptValue
{
    public static readonly PsNull Instance = new();
}

/// <summary>An operator (builtin or loaded-from-library).</summary>
internal sealed record PsOperator(string Name,
    System.Action<PostScriptInterpreter> Run) : PostScriptValue;

/// <summary>
/// Font is required even when one of the optional font forms is set; those default to null.
/// </summary>
internal sealed record PsFont(StandardFont Font, double Scale,
    PsType3Font? Type3 = null,
    AlnoTo.Fonts.Type1Font? Type1 = null,
    Type42Font? Type42 = null,
    CidKeyedFont? Cid = null) : PostScriptValue;

internal sealed record PsType1Private(Type1Private Private) : PostScriptValue;

/// <summary>
/// Not a PostScriptValue, so it reaches the stack only inside a PsFont.
/// </summary>
internal sealed record PsType3Font(
    PostScriptMatrix FontMatrix,
    PsDict CharProcs,
    System.Collections.Generic.IReadOnlyList<string> Encoding,
    PsDict FontDict);

/// <summary>
/// Stream produced by a filter when the source it pulls from is a literal
/// Latin-1 byte string. We could build a real stream object that pulls
/// one byte at a time, but most operators (run, findresource, etc.) just
/// need the whole payload — so we materialise eagerly. The <c>FilterName</c>
/// stays around so a follow-up <c>closefile</c> / <c>flushfile</c> can ignore
/// it cleanly.
/// </summary>
internal sealed record PsFilterFile(string FilterName, byte[] EagerBytes)
    : PostScriptValue;

/// <summary>
/// Record equality compares Entries by reference, so two dicts with the same contents are unequal,
/// and every copy of this value shares one mutable Dictionary.
/// </summary>
internal sealed record PsDict(
    System.Collections.Generic.Dictionary<string, PostScriptValue> Entries) : PostScriptValue;

internal sealed record PsFile : PostScriptValue
{
    public static readonly PsFile Instance = new();
}
