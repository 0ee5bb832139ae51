using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace AlnoTo.Pdf.Syntax
{
    /// <summary>Kind of a single token in a PDF body.</summary>
    public enum PdfTokenType
    {
        /// <summary>
        /// As the first member, a default-initialised value is EndOfInput. true, false and null
        /// come back as Keyword tokens; there is no separate boolean or null kind.
        /// </summary>
        EndOfInput,
        /// <summary>Integer (PDF 32000-1:2008, 7.3.3).</summary>
        Integer,
        /// <summary>Real number (PDF 32000-1:2008, 7.3.3).</summary>
        Real,
        /// <summary>Name (PDF 32000-1:2008, 7.3.5).</summary>
        Name,
        /// <summary>Literal string, delimiters stripped (PDF 32000-1:2008, 7.3.4.2).</summary>
        LiteralString,
        /// <summary>Hexadecimal string, delimiters stripped (PDF 32000-1:2008, 7.3.4.3).</summary>
        HexString,
        /// <summary>Raw array delimiter.</summary>
        ArrayStart,
        /// <summary>Raw array delimiter.</summary>
        ArrayEnd,
        /// <summary>Dictionary delimiter "&lt;&lt;".</summary>
        DictionaryStart,
        /// <summary>Dictionary delimiter ">>".</summary>
        DictionaryEnd,
        /// <summary>Procedure delimiter (PDF 32000-1:2008, 7.8.3).</summary>
        BraceOpen,
        /// <summary>Procedure delimiter (PDF 32000-1:2008, 7.8.3).</summary>
        BraceClose,
        /// <summary>Bare keyword: true, false, null, or an operator name.</summary>
        Keyword
    }
}
