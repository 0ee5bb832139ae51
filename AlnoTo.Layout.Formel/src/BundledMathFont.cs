using System;
using System.IO;
using System.Reflection;

namespace AlnoTo.Layout.Formel
{
    /// <summary>
    /// The OpenType MATH font TeX Gyre Termes Math, embedded as a resource at
    /// <c>MathFonts/texgyretermes-math.otf</c>. Optional: absent or unreadable -> <see cref="Bytes"/>
    /// is <c>null</c>.
    /// </summary>
    public static class BundledMathFont
    {
        private const string Resource = "AlnoTo.Layout.Formel.MathFonts.texgyretermes-math.otf";

        /// <summary>
        /// Lazy runs ResolveData once, thread-safe by default, so the resource is read at most
        /// once; a null result is cached too.
        /// </summary>
        private static readonly Lazy<byte[]?> Data = new Lazy<byte[]?>(ResolveData);

        /// <summary>
        /// The embedded font bytes, or <c>null</c> when the stream is missing or unreadable.
        /// </summary>
        public static ReadOnlyMemory<byte>? Bytes
        {
            get
            {
                byte[]? bytes = Data.Value;
                // The cached array is wrapped without copying; a missing font stays null rather
                // than becoming empty memory.
                return bytes != null ? new ReadOnlyMemory<byte>(bytes) : null;
            }
        }

        private static byte[]? ResolveData()
        {
            // Only I/O and unsupported-stream failures map to null; any other exception
            // propagates.
            try
            {
                using Stream stream = typeof(BundledMathFont).Assembly.GetManifestResourceStream(Resource);
                if (stream == null)
                {
                    return null;
                }
                using MemoryStream buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
            catch (Exception e) when (e is IOException || e is NotSupportedException)
            {
                return null;
            }
        }
    }
}
