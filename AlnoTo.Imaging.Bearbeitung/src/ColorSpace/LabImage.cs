using AlnoTo.Imaging;

namespace ColorSpace;

/// <summary>
/// The size of an evaluation grid with an optional source image, caching the
/// image's Lab values and other per-image results by reference key.
/// </summary>
internal sealed class LabImage
{
	private double[]? labValues;

	/// <summary>
	/// Keys are compared by reference, so two distinct key objects that are equal by value still
	/// get separate cache entries.
	/// </summary>
	private readonly Dictionary<object, object?> cache = new Dictionary<object, object?>(ReferenceEqualityComparer.Instance);

	internal LabImage(int width, int height, RgbaImage? image)
	{
		this.Width = width;
		this.Height = height;
		// The cast makes this floating-point division, so a height of zero gives infinity, or NaN
		// when the width is zero too, rather than throwing.
		this.AspectRatio = (double)width / height;
		this.Image = image;
	}

	internal int Width { get; }

	internal int Height { get; }

	internal double AspectRatio { get; }

	internal RgbaImage? Image { get; }

	internal double[] GetLabValues(string consumer)
	{
		if (this.Image is null)
		{
			throw new InvalidOperationException(consumer + App.Strings.StringTable.ImageRequiredSuffix());
		}

		// The conversion runs on the first call only, and every later consumer receives the same
		// array.
		return this.labValues ??= LabConverter.ToLabArray(this.Image);
	}

	internal T GetOrAdd<T>(object key, Func<T> factory)
	{
		// A factory that returned null still counts as cached and is not run again. A key that is
		// reused with a different T fails at the cast below.
		if (!this.cache.TryGetValue(key, out object? value))
		{
			value = factory();
			this.cache[key] = value;
		}

		return (T)value!;
	}
}
