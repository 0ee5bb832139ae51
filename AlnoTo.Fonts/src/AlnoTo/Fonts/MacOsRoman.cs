using System.Text;

namespace AlnoTo.Fonts;

/// <summary>Mac OS Roman text (name records of platform 1, encoding 0), through the runtime's code page 10000.</summary>
internal static class MacOsRoman
{
    private static readonly Encoding Roman = CodePagesEncodingProvider.Instance.GetEncoding(10000)!;

    public static byte[] Encode(string text) => Roman.GetBytes(text);

    public static string Decode(ReadOnlySpan<byte> data) => Roman.GetString(data);
}
