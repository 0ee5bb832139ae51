using System.IO.Compression;
using AlnoTo;

namespace AlnoTo.Layout;
