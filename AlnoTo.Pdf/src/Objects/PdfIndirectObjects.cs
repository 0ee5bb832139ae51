namespace AlnoTo.Pdf.Objects;


/// <summary>
/// Object identifier: an object number and the generation it identifies.
/// </summary>
public readonly record struct PdfObjectId( int Number, int Generation )
{
   /// <summary>
   /// Number and generation are separated by a space, e.g. "12 0", with no trailing R.
   /// </summary>
   public override string ToString() => $"{Number} {Generation}";
}


/// <summary>
/// Reference object (<c>n g R</c>) naming an object by number and generation.
/// </summary>
public sealed class PdfReference : PdfObject
{
   PdfObjectId objectId;


   public PdfReference( PdfObjectId id ) { objectId = id; }


   public PdfReference( int number, int generation ) : this( new PdfObjectId( number, generation ) ) { }


   /// <summary>
   /// Id is a record struct, so two references naming the same number and generation have equal
   /// Ids.
   /// </summary>
   public PdfObjectId Id => objectId;

   public override string ToString() => Id.ToString() ;
}


/// <summary>
/// Object kept as its raw bytes.
/// </summary>
public sealed class PdfRawObject : PdfObject
{
   ReadOnlyMemory<byte> data ;


   /// <summary>
   /// The bytes are kept unparsed, exactly as given.
   /// </summary>
   public PdfRawObject( ReadOnlyMemory<byte> bytes ) { data = bytes; }


   public ReadOnlyMemory<byte> Bytes => data;

   public override string ToString() => $"(raw: {Bytes.Length} bytes)" ;
}
