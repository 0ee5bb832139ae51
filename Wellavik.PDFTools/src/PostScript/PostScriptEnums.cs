namespace Wellavik.PDFTools.PostScript;

/// <summary>Die Zeichenoperation eines Pfades.</summary>
internal enum PostScriptPaint { Fill, EoFill, Stroke }

// PostScriptTokenKind: the copy in PostScriptToken.cs is built.

/// <summary>Die Art eines Farbraums.</summary>
internal enum PsColorSpaceKind { Device, Pattern, Separation, Indexed }
