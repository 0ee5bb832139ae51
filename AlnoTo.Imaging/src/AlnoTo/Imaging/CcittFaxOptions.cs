namespace AlnoTo.Imaging;

/// <summary>
/// Parameters of a CCITT fax stream: <c>K</c> selects the scheme (negative Group 4, 0 Group 3
/// one-dimensional), <c>Columns</c> and <c>Rows</c> the size (Rows 0 or less: until the data ends),
/// <c>BlackIs1</c> the bit value of black pixels and <c>EncodedByteAlign</c> whether each row
/// starts on a byte boundary.
/// </summary>
public sealed record CcittFaxOptions(int K = 0, int Columns = 1728, int Rows = 0, bool BlackIs1 = false, bool EncodedByteAlign = false);
