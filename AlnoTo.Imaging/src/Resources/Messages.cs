namespace Resources;

/// <summary>
/// The message table that AniDecoder and Av1FrameHeader read their chunk names and messages from.
/// The table's data is not in the source: the entries stay empty, so each accessor throws when it
/// is called.
/// </summary>
internal static class Messages
{
    /// <summary>One slot per accessor; no data is present.</summary>
    private static readonly string?[] Entries = new string?[13];

    private static string Entry(int index) =>
        Entries[index] ?? throw new InvalidOperationException($"Resources.Messages entry {index}: the table's data is not in the source.");

    public static string ArtChunkAcon() => Entry(0);
    public static string ArtChunkIcon() => Entry(1);
    public static string ArtChunkInfo() => Entry(2);
    public static string ArtChunkList() => Entry(3);
    public static string ArtChunkRate() => Entry(4);
    public static string ArtChunkRiff() => Entry(5);
    public static string ArtChunkSeq() => Entry(6);
    public static string ArtInvalidAni() => Entry(7);
    public static string ArtInvalidAniNoDecodableFrames() => Entry(8);
    public static string ArtInvalidAniNoFrames() => Entry(9);
    public static string ArtList() => Entry(10);
    public static string Bf() => Entry(11);
    public static string BG() => Entry(12);
}
