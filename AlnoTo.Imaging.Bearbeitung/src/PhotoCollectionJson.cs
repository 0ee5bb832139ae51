/*
 * Keeps named photo collections as immutable records and converts lists of them to and from
 * indented camelCase JSON. Add and Remove return copies and match paths case-insensitively.
 * Serialize and Parse go through a nullable record type read by a source-generated context.
 * Missing names and paths become empty, and JSON errors are rethrown as InvalidDataException.
 */
using System.Collections.Generic;
using AlnoTo.Imaging;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ColorSpace;

namespace AlnoTo.Imaging.Bearbeitung
{
  public sealed record PhotoCollection(
      string Name,
      IReadOnlyList<string> Paths
  )
  {
    public PhotoCollection Add(string path)
    {
      ArgumentNullException.ThrowIfNull(path);
      // A path differing only in case counts as present, so adding "A.jpg" to ["a.jpg"] returns
      // this unchanged.
      return Paths.Contains(path, StringComparer.OrdinalIgnoreCase)
          ? this
          : this with { Paths = [.. Paths, path] };
    }

    public PhotoCollection Remove(string path)
    {
      ArgumentNullException.ThrowIfNull(path);
      // Drops every case-insensitive match and returns a new instance even when none matched.
      return this with { Paths = [.. Paths.Where(photoPath => !string.Equals(photoPath, path, StringComparison.OrdinalIgnoreCase))] };
    }

    public static string Serialize(IEnumerable<PhotoCollection> collections)
    {
      ArgumentNullException.ThrowIfNull(collections);
      return JsonSerializer.Serialize(collections.Select(collection => new PhotoCollectionRecord(collection.Name, collection.Paths.ToList())).ToList(), PhotoCollectionJsonContext.Default.RecordListTypeInfo);
    }

    public static IReadOnlyList<PhotoCollection> Parse(string json)
    {
      ArgumentNullException.ThrowIfNull(json);
      try
      {
        var documents = JsonSerializer.Deserialize<List<PhotoCollectionRecord>>(json, PhotoCollectionJsonContext.Default.RecordListTypeInfo);
        // A JSON null literal yields an empty list.
        return documents is null ? new List<PhotoCollection>() : documents.Select(document => new PhotoCollection(document.Name ?? string.Empty, document.Paths ?? [])).ToList();
      }
      catch (JsonException exception)
      {
        throw new InvalidDataException("The collections contain invalid JSON.", exception);
      }
    }
  }
}

namespace ColorSpace
{
  /// <summary>
  /// Both members are nullable because input may omit either property.
  /// </summary>
  internal sealed record PhotoCollectionRecord(string? Name, List<string>? Paths);

  [JsonSourceGenerationOptions(
      PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
      PropertyNameCaseInsensitive = true,
      WriteIndented = true)]
  [JsonSerializable(typeof(List<PhotoCollectionRecord>), TypeInfoPropertyName = "RecordListTypeInfo")]
  internal sealed partial class PhotoCollectionJsonContext : JsonSerializerContext;
}
