/*
 * Holds optional EXIF camera, exposure and GPS values as an immutable record with value equality.
 */
namespace AlnoTo.Imaging;
using System;
/// <summary>
/// Every parameter defaults to null, which marks that tag as absent.
/// </summary>
public sealed record ExifData(
    string Make = null,
    string Model = null,
    string LensModel = null,
    int? Orientation = null,
    string DateTime = null,
    string DateTimeOriginal = null,
    ExifRational? ExposureTime = null,
    ExifRational? FNumber = null,
    int? Iso = null,
    ExifRational? FocalLength = null,
    ExifGpsCoordinate? GpsLatitude = null,
    ExifGpsCoordinate? GpsLongitude = null);
