/*
 * Declares shared enums and interfaces that the rest of the library builds on; none of them holds
 * logic or state. The cipher and encryptor contracts take the bytes together with an object number
 * and generation, so every transform runs in the context of the object that holds the data. The
 * filter, glyph-width, raster-image and form-content contracts let callers work with pluggable
 * implementations instead of concrete types. The flags enums are combined by bitwise OR.
 */
using AlnoTo.Imaging;
using AlnoTo.Krypto;
using System;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.Formats.Asn1;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Structure;
using AlnoTo.Pdf.Syntax;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Fonts;
using System.IO.Compression;
using Encryption;
using AlnoTo.Pdf.Pages;
using AlnoTo.Kompression;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using AlnoTo.Grafik;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Writer;
using System.Collections.Concurrent;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Filters;


namespace Encryption
{
    internal enum CipherOperation { Encrypt, Decrypt, Sign, Verify }

    internal interface IByteCipher
    {
        AlnoTo.Pdf.Objects.PdfDictionary GetDictionary();
        /// <summary>
        /// Encode and Decode take the same object number and generation next to the data, and both
        /// return a byte array rather than writing into the input span.
        /// </summary>
        byte[] Encode(System.ReadOnlySpan<byte> data, int objectNumber, int generation);
        byte[] Decode(System.ReadOnlySpan<byte> data, int objectNumber, int generation);
    }

    internal interface IStreamCipher
    {
        /// <summary>
        /// One method serves both directions and the encrypt flag chooses which, unlike
        /// IByteCipher, which splits them into Encode and Decode.
        /// </summary>
        byte[] Transform(System.ReadOnlySpan<byte> data, int objectNumber, int generation, bool encrypt);
    }
}

namespace AlnoTo.Pdf
{
    public enum PdfLoadStatus
    {
        Success,
        Repaired,
        Corrupt,
        Encrypted,
        PasswordRequired
    }

    public enum PdfDiagnosticSeverity
    {
        Information,
        Warning,
        Error
    }
}

namespace AlnoTo.Pdf.Content
{
    /// <summary>
    /// Each space is a distinct bit, so a set of spaces fits in one value; for example Gray | Cmyk
    /// is 1 + 4 = 5, and None (0) means no device space at all.
    /// </summary>
    [Flags]
    public enum DeviceColorSpaces
    {
        None = 0,
        Gray = 1,
        Rgb = 2,
        Cmyk = 4
    }

    public interface IFormXObjectSource
    {
        /// <summary>
        /// Enter returns a nullable result, so callers must check for null before using the form
        /// content; Leave takes no argument.
        /// </summary>
        FormXObjectContent? Enter(string resourceName);
        void Leave();
    }

    public interface IGlyphWidthSource
    {
        double MeasureWidth(string fontResource, ReadOnlySpan<byte> bytes);
    }

    public interface IRasterImage
    {
        int Width { get; }
        int Height { get; }
        PdfStream BuildXObject();
        EmbeddedImage Embed(int firstObjectNumber);
    }

    public enum PathPaint
    {
        None,
        Stroke,
        Fill,
        EoFill,
        FillStroke,
        EoFillStroke,
        Clip
    }

    public enum PngColorSpace
    {
        Gray,
        Rgb,
        Indexed
    }

    public interface IGraphicsFormXObjectSource
    {
        /// <summary>
        /// Same Enter and Leave shape as IFormXObjectSource, but yields GraphicsFormXObjectContent,
        /// and the result is again nullable.
        /// </summary>
        GraphicsFormXObjectContent? Enter(string resourceName);
        void Leave();
    }
}

namespace AlnoTo.Pdf.Filters
{
    public interface IPdfFilter
    {
        string Name { get; }

        /// <summary>
        /// The parameters dictionary is nullable, so implementations must cope with it being
        /// absent; maxDecodedBytes is a long that the caller passes in as the output limit.
        /// </summary>
        byte[] Decode(ReadOnlySpan<byte> data, PdfDictionary? parameters, long maxDecodedBytes);
    }
}

namespace AlnoTo.Pdf.Fonts
{
    public enum SymbolicFont
    {
        Symbol,
        ZapfDingbats,
    }
}

namespace AlnoTo.Pdf.Pages
{
    public enum IntendedColorSpace
    {
        Unspecified,
        Rgb,
        Cmyk,
        Gray,
    }

    public enum PreflightSeverity
    {
        Info,
        Warning,
        Error,
    }
}

namespace AlnoTo.Pdf.Security
{
    public enum PdfEncryptionAlgorithm
    {
        Aes256,
        Aes128,
        Rc4_128
    }

    /// <summary>
    /// Each permission is a single bit from 1 &lt;&lt; 2 up to 1 &lt;&lt; 11, and bits 0, 1, 6 and
    /// 7 are never assigned. All is 4 + 8 + 16 + 32 + 256 + 512 + 1024 + 2048 = 3900, which is
    /// every listed flag combined.
    /// </summary>
    [Flags]
    public enum PdfPermissions
    {
        None = 0,
        Print = 1 << 2,
        Modify = 1 << 3,
        Copy = 1 << 4,
        Annotate = 1 << 5,
        FillForms = 1 << 8,
        ExtractForAccessibility = 1 << 9,
        Assemble = 1 << 10,
        HighQualityPrint = 1 << 11,
        All = 3900,
    }
}

namespace AlnoTo.Pdf.Structure
{
    public enum XRefEntryType
    {
        Free,          // 'f' — logically absent
        Normal,        // 'n' — actual byte offset
        Compressed     // Type 2 — stored inside an object stream
    }
}

namespace AlnoTo.Pdf.Syntax
{
    public enum PdfTokenType
    {
        EndOfInput,
        Integer,
        Real,
        Name,
        LiteralString,
        HexString,
        ArrayStart,
        ArrayEnd,
        DictionaryStart,
        DictionaryEnd,
        BraceOpen,
        BraceClose,
        Keyword,
    }
}

namespace AlnoTo.Pdf.Writer
{
    /// <summary>
    /// Strings and streams get separate methods, and both are keyed by object number and
    /// generation.
    /// </summary>
    public interface IPdfEncryptor
    {
        byte[] EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation);
        byte[] EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation);
    }
}
