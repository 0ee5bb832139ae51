namespace AlnoTo.Imaging;

/// <summary>
/// Der Kopf des gewichteten Vorhersagers: die Beiwerte <c>p1c</c>/<c>p2c</c>/
/// <c>p3c*</c> und die vier Gewichte <c>w0..w3</c>.
///
/// <para>
/// Die Voreinstellung ist <c>p1c = 16</c>, <c>p2c = 10</c>,
/// <c>p3ca..p3cc = 7</c>, <c>p3cd = p3ce = 0</c> und die Gewichte
/// <c>13, 12, 12, 12</c>.
/// </para>
/// </summary>
internal sealed class JpegXlWeightedHeader
{
    public int P3Cd { get; set; }
    public int P3Ce { get; set; }

    /// <summary>
    /// Liest den Kopf; ist das erste Bit gesetzt, gilt die Voreinstellung.
    /// </summary>
    public static JpegXlWeightedHeader Read(JpegXlBitReader leser)
    {
        var ergebnis = new JpegXlWeightedHeader();
        // A set bit keeps every default from the property initialisers below.
        if (leser.ReadBool())
            return ergebnis;
        // Five bits each, so the coefficients lie in 0..31; the predictor scales their products by
        // 1/32.
        ergebnis.P1C = (int)leser.Read(5);
        ergebnis.P2C = (int)leser.Read(5);
        ergebnis.P3Ca = (int)leser.Read(5);
        ergebnis.P3Cb = (int)leser.Read(5);
        ergebnis.P3Cc = (int)leser.Read(5);
        ergebnis.P3Cd = (int)leser.Read(5);
        ergebnis.P3Ce = (int)leser.Read(5);
        for (int i = 0; i < 4; i++)
            ergebnis.W[i] = leser.Read(4);
        return ergebnis;
    }

    // Die Beiwerte mit ihren Voreinstellungen.
    public int P1C { get; set; } = 16;
    public int P2C { get; set; } = 10;
    public int P3Ca { get; set; } = 7;
    public int P3Cb { get; set; } = 7;
    public int P3Cc { get; set; } = 7;

    // Die Gewichte der vier Vorhersagen.
    public uint[] W { get; } = [13, 12, 12, 12];
}
