namespace Wellavik.PDFTools.PostScript;

/// <summary>Die Zeichenoperation eines Pfades.</summary>
internal enum PostScriptPaint { Fill, EoFill, Stroke }

/// <summary>Die Art eines PostScript-Tokens.</summary>
internal enum PostScriptTokenKind
{
    /// <summary>
    /// In PostScript, /name is a literal name, //name is an immediate name and a bare name is
    /// executable.
    /// </summary>
    Integer, Real, LiteralName, ImmediateName, ExecutableName, StringLiteral, HexString, ArrayOpen, ArrayClose, ProcedureOpen, ProcedureClose
}

/// <summary>Die Art eines Farbraums.</summary>
internal enum PsColorSpaceKind { Device, Pattern, Separation, Indexed }
