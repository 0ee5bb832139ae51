using System.Globalization;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// A catalog row for one image file: its path, name, size and modification
/// time, plus rating, label, keywords, hierarchical keywords, title, creator,
/// camera make and model, lens and capture time read from its metadata.
/// </summary>
/// <remarks>
/// <para>
/// A file whose metadata container cannot be read still yields an entry - name,
/// size and modification time, with Problem carrying the reason and every
/// metadata field absent, so the catalog row tells why rather than going blank.
/// </para>
/// </remarks>
public sealed record PhotoCatalogEntry
{
	/// <summary>
	/// Initializes a new instance of the <see cref="PhotoCatalogEntry"/> class.
	/// </summary>
	/// <param name="Path">Full path of the image file.</param>
	/// <param name="FileName">File name without directory.</param>
	/// <param name="SizeBytes">Size of the image file in bytes.</param>
	/// <param name="Modified">Last modification time.</param>
	/// <param name="Rating">xmp:Rating of 0 through 5, <see langword="null"/> when unrated.</param>
	/// <param name="Label">xmp:Label color name.</param>
	/// <param name="Keywords">dc:subject flat keywords.</param>
	/// <param name="HierarchicalKeywords">lr:hierarchicalSubject paths.</param>
	/// <param name="Title">dc:title.</param>
	/// <param name="Creator">dc:creator.</param>
	/// <param name="CameraMake">exif:Make.</param>
	/// <param name="CameraModel">exif:Model.</param>
	/// <param name="LensModel">exifEX:LensModel.</param>
	/// <param name="CaptureTime">exif:DateTimeOriginal.</param>
	/// <param name="Problem">Why the image could not be read, <see langword="null"/> when it was.</param>
	public PhotoCatalogEntry(string Path, string FileName, long SizeBytes, DateTime Modified, int? Rating = null, string? Label = null, IReadOnlyList<string>? Keywords = null, IReadOnlyList<string>? HierarchicalKeywords = null, string? Title = null, string? Creator = null, string? CameraMake = null, string? CameraModel = null, string? LensModel = null, DateTime? CaptureTime = null, string? Problem = null)
	{
		this.Path = Path;
		this.FileName = FileName;
		this.SizeBytes = SizeBytes;
		this.Modified = Modified;
		this.Rating = Rating;
		this.Label = Label;
		this.Title = Title;
		this.Creator = Creator;
		this.CameraMake = CameraMake;
		this.CameraModel = CameraModel;
		this.LensModel = LensModel;
		this.CaptureTime = CaptureTime;
		this.Problem = Problem;
		// The constructor never stores a null keyword list, so readers of these lists get an empty
		// list rather than null.
		this.Keywords = Keywords ?? Array.Empty<string>();
		this.HierarchicalKeywords = HierarchicalKeywords ?? Array.Empty<string>();
	}

	/// <summary>Gets the full path of the image file.</summary>
	/// <value>A value of this image file.</value>
	public string Path { get; init; }

	/// <summary>Gets the file name without directory.</summary>
	/// <value>A value of this image file.</value>
	public string FileName { get; init; }

	/// <summary>Gets the size of the image file in bytes.</summary>
	/// <value>A value of this image file.</value>
	public long SizeBytes { get; init; }

	/// <summary>Gets the last modification time.</summary>
	/// <value>A value of this image file.</value>
	public DateTime Modified { get; init; }

	/// <summary>Gets the xmp:Rating of 0 through 5, <see langword="null"/> when unrated.</summary>
	/// <value>A value of this image file.</value>
	public int? Rating { get; init; }

	/// <summary>Gets the xmp:Label color name.</summary>
	/// <value>A value of this image file.</value>
	public string? Label { get; init; }

	/// <summary>Gets the dc:title.</summary>
	/// <value>A value of this image file.</value>
	public string? Title { get; init; }

	/// <summary>Gets the dc:creator.</summary>
	/// <value>A value of this image file.</value>
	public string? Creator { get; init; }

	/// <summary>Gets the exif:Make.</summary>
	/// <value>A value of this image file.</value>
	public string? CameraMake { get; init; }

	/// <summary>Gets the exif:Model.</summary>
	/// <value>A value of this image file.</value>
	public string? CameraModel { get; init; }

	/// <summary>Gets the exifEX:LensModel.</summary>
	/// <value>A value of this image file.</value>
	public string? LensModel { get; init; }

	/// <summary>Gets the exif:DateTimeOriginal.</summary>
	/// <value>A value of this image file.</value>
	public DateTime? CaptureTime { get; init; }

	/// <summary>
	/// Gets why the image could not be read, <see langword="null"/> when it was. An
	/// entry with a Problem still carries the file's name, size and modification time.
	/// </summary>
	/// <value>A value of this image file.</value>
	public string? Problem { get; init; }

	/// <summary>Gets the dc:subject flat keywords.</summary>
	/// <value>A value of this image file.</value>
	public IReadOnlyList<string> Keywords { get; init; }

	/// <summary>Gets the lr:hierarchicalSubject paths.</summary>
	/// <value>A value of this image file.</value>
	public IReadOnlyList<string> HierarchicalKeywords { get; init; }

	/// <summary>
	/// Interprets an image file's bytes as a catalog entry.
	/// </summary>
	/// <param name="path">The file's full path - kept as metadata only, it is named without being read.</param>
	/// <param name="image">The file contents' bytes, as the file reader hands them.</param>
	/// <param name="sidecarXmp">An XMP sidecar document whose fields take precedence over the embedded XMP.</param>
	/// <param name="sizeBytes"><see cref="SizeBytes"/>, as the caller reports it.</param>
	/// <param name="modified"><see cref="Modified"/>, the Unix epoch when <see langword="null"/>.</param>
	/// <returns>The entry describing the file.</returns>
	/// <remarks>
	/// <para>
	/// Title, creator and keywords come from the XMP and fall back to the IPTC
	/// block where the XMP is silent; camera, lens and capture time come from the
	/// EXIF block, the capture time falling back to the EXIF modification stamp.
	/// An unreadable sidecar counts as an empty one.
	/// </para>
	/// <para>
	/// A read that fails because the container declines the bytes comes back as an
	/// entry too: the image's name, size and modification time, Problem carrying the
	/// reason, every metadata field absent.
	/// </para>
	/// </remarks>
	/// <exception cref="ArgumentNullException">The path is null.</exception>
	public static PhotoCatalogEntry Read(string path, ReadOnlyMemory<byte> image, string? sidecarXmp = null, long sizeBytes = 0, DateTime? modified = null)
	{
		ArgumentNullException.ThrowIfNull(path);
		string name = System.IO.Path.GetFileName(path);
		// A missing modification time becomes the Unix epoch, not the current time.
		DateTime time = modified ?? DateTime.UnixEpoch;
		ImageMetadata root;
		try
		{
			root = PhotoMetadataContainer.Read(image);
		}
		catch (Exception ex) when (ex is System.IO.InvalidDataException or NotSupportedException or ArgumentException)
		{
			return new PhotoCatalogEntry(path, name, sizeBytes, time, Problem: ex.Message);
		}

		// Missing XMP is treated as a set of all-null fields, so the merge and fallbacks below
		// need no separate null checks.
		XmpFields xmp = root.Xmp ?? new XmpFields(null, null, null, null, null, null, null, null);
		// A sidecar that fails to parse yields all-null fields, so the embedded values pass
		// through unchanged.
		XmpFields fields = sidecarXmp is null
			? xmp
			: Sidecar(xmp, Sidecar(sidecarXmp));
		IptcData? iptc = root.Iptc;
		ExifData? exif = root.Exif;
		// An empty but non-null XMP keyword list still blocks the IPTC fallback. Hierarchical
		// keywords, rating and label have no IPTC source. For capture time, DateTimeOriginal is
		// chosen whenever it is present, before parsing, so a malformed value does not fall back
		// to DateTime.
		return new PhotoCatalogEntry(path, name, sizeBytes, time, fields.Rating, fields.Label, fields.Keywords ?? iptc?.Keywords ?? Array.Empty<string>(), fields.HierarchicalKeywords ?? Array.Empty<string>(), fields.Title ?? iptc?.Title, fields.Creator ?? iptc?.Creator, exif?.Make, exif?.Model, exif?.LensModel, Capture(exif?.DateTimeOriginal ?? exif?.DateTime), null);
	}

	private static XmpFields Sidecar(string extendedXml)
	{
		try
		{
			return XmpImagePacket.Parse(extendedXml);
		}
		catch (InvalidDataException)
		{
			return new XmpFields(null, null, null, null, null, null, null, null);
		}
	}

	private static XmpFields Sidecar(XmpFields file, XmpFields sidecar)
	{
		// Precedence is decided field by field on null only. A sidecar rating of 0 overrides an
		// embedded rating of 3, while a missing sidecar title keeps the embedded one.
		return new XmpFields(sidecar.Title ?? file.Title, sidecar.Description ?? file.Description, sidecar.Creator ?? file.Creator, sidecar.Rights ?? file.Rights, sidecar.Keywords ?? file.Keywords, sidecar.Rating ?? file.Rating, sidecar.Label ?? file.Label, sidecar.HierarchicalKeywords ?? file.HierarchicalKeywords);
	}

	// A stamp outside the expected form is no time at all rather than a crash in
	// a long-running scan.
	private static DateTime? Capture(string? value)
	{
		// With DateTimeStyles.None and no offset in the text, the result has Kind Unspecified.
		// Parsing with the invariant culture keeps it independent of the machine's locale.
		return value is not null && DateTime.TryParseExact(value.Trim(), Localization.ExceptionMessages.ExifDateTimeFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime captured) ? captured : null;
	}

	/// <summary>
	/// Deconstructs the entry into its values.
	/// </summary>
	public void Deconstruct(out string Path, out string FileName, out long SizeBytes, out DateTime Modified, out int? Rating, out string? Label, out IReadOnlyList<string> Keywords, out IReadOnlyList<string> HierarchicalKeywords, out string? Title, out string? Creator, out string? CameraMake, out string? CameraModel, out string? LensModel, out DateTime? CaptureTime, out string? Problem)
	{
		// The out parameters follow the constructor's parameter order, not the property order, so
		// positional deconstruction lines up with constructor arguments.
		Path = this.Path;
		FileName = this.FileName;
		SizeBytes = this.SizeBytes;
		Modified = this.Modified;
		Rating = this.Rating;
		Label = this.Label;
		Keywords = this.Keywords;
		HierarchicalKeywords = this.HierarchicalKeywords;
		Title = this.Title;
		Creator = this.Creator;
		CameraMake = this.CameraMake;
		CameraModel = this.CameraModel;
		LensModel = this.LensModel;
		CaptureTime = this.CaptureTime;
		Problem = this.Problem;
	}
}
