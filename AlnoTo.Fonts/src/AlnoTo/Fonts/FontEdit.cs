using System.Buffers.Binary;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlnoTo.Fonts;

/// <summary>
/// Wird ausgeloest, wenn eine Bearbeitungsanfrage ungueltig ist.
///
/// Raised when an edit request cannot be carried out as given.
/// </summary>
public sealed class FontEditRequestException : ArgumentException
{
    /// <summary>
    /// Derives from ArgumentException, so handlers for ArgumentException also catch it.
    /// </summary>
    public FontEditRequestException(string message) : base(message)
    {
    }

    public FontEditRequestException()
    {
    }

    public FontEditRequestException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// The result of one edit: the font bytes and a plain-text report of what was done.
/// </summary>
public sealed record FontEditResult(byte[] Font, string Report);
