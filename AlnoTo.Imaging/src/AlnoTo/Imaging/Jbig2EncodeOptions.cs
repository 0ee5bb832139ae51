/*
 * Groups the encoder's settings, including optional component bounds, into one immutable record.
 */
namespace AlnoTo.Imaging;

public sealed record Jbig2EncodeOptions(
    int Template = 0,
    bool Tpgdon = true,
    bool UseSymbolDictionary = true,
    Jbig2ComponentOptions? Components = null,
    bool Mmr = false,
    bool RefineSimilarSymbols = true);
