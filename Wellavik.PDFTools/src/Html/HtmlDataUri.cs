/*
 * Recognises data: URIs and decodes their payload to bytes. TryDecode trims the URI and splits it
 * at the first comma. If the header ends in ";base64", the payload is percent-unescaped and then
 * Base64-decoded. Otherwise the percent-unescaped text becomes UTF-8 bytes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Wellavik.PDFTools.Html;

/// <summary>Eingebettete Ressourcen als data:-URI (RFC 2397): Base64 oder prozentkodiert.</summary>
internal static class HtmlDataUri
{
    public static bool IsDataUri([NotNullWhen(true)] string? url)
        => url is not null && url.TrimStart().StartsWith("data:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Liest die Nutzdaten hinter dem ersten Komma; ohne Komma oder mit fehlerhaftem Base64 false.</summary>
    public static bool TryDecode(string url, out byte[] bytes)
    {
        bytes = [];
        string text = url.Trim();
        int comma = text.IndexOf(',');
        if (!IsDataUri(text) || comma < 0)
        {
            return false;
        }

        // IsDataUri has confirmed that the trimmed text starts with "data:", so index 5 follows
        // the colon and the comma lies at index 5 or later.
        string header = text[5..comma];
        string payload = text[(comma + 1)..];
        if (header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Unescaping first lets the Base64 payload carry percent-encoded characters; "%2B"
                // becomes "+" before decoding.
                bytes = Convert.FromBase64String(Uri.UnescapeDataString(payload));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        bytes = System.Text.Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
        return true;
    }
}
