using System;

namespace Wellavik.PDFTools.Net;

/// <summary>Holt eine entfernte Ressource byte-begrenzt.</summary>
public interface IRemoteResourceLoader
{
    /// <summary>Laedt den Inhalt des URI mit hoechstens <paramref name="maxBytes"/> Bytes; <c>false</c>, wenn das nicht gelingt.</summary>
    bool TryLoad(Uri uri, long maxBytes, out byte[] bytes);
}
