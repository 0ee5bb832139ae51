namespace AlnoTo.Imaging;

/// <summary>
/// Das Roh-Mosaik eines DNG-Bildes mit seinen Aufnahmeparametern.
/// </summary>
/// <param name="Width">Breite des Sensorfelds in Stichproben.</param>
/// <param name="Height">Hoehe des Sensorfelds in Stichproben.</param>
/// <param name="Samples">Die Roh-Stichproben, zeilenweise von oben links.</param>
/// <param name="Pattern">Die Farbindizes des Mosaikmusters.</param>
/// <param name="BlackLevel">Der Schwarzwert in Roh-Stichproben.</param>
/// <param name="WhiteLevel">Der Weisswert in Roh-Stichproben.</param>
/// <param name="AsShotNeutral">Der Weissabgleich bei der Aufnahme.</param>
/// <param name="ColorMatrix">Die Farbmatrix.</param>
/// <param name="CameraModel">Der Kameraname.</param>
public sealed record DngRawImage(
    int Width,
    int Height,
    ushort[] Samples,
    int[] Pattern,
    double BlackLevel,
    double WhiteLevel,
    double[] AsShotNeutral,
    double[] ColorMatrix,
    string CameraModel);
