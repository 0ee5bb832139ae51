/*
 * Defines the scalar PDF objects: a null singleton, two shared booleans, 64-bit integers, doubles
 * and names. Fields are set only in constructors, and ToString gives each value's PDF text form.
 */
using System.Globalization;


namespace AlnoTo.Pdf.Objects;


public sealed class PdfNull : PdfObject
{
   public static readonly PdfNull Instance = new PdfNull();


   /// <summary>
   /// The private constructor makes Instance the only PdfNull, so it can be tested by reference.
   /// </summary>
   private PdfNull() { }



   public override string ToString() => "null" ;
}


public sealed class PdfBoolean : PdfObject
{
  public static readonly PdfBoolean True = new PdfBoolean( true );

   public static readonly PdfBoolean False = new PdfBoolean( false );

   bool flag;


   PdfBoolean(bool value ) { flag = value; }


   public bool Value => flag;


   /// <summary>
   /// The constructor is private, so True and False are the only instances and reference equality
   /// agrees with Value.
   /// </summary>
   public static PdfBoolean Of( bool value ) => value ? True : False ;


   public override string ToString() => Value ? "true" : "false";
}


// Integers round-trip as integers, not floats. Real values go through PdfReal below.
public sealed class PdfInteger : PdfObject
{
   long number;


   public PdfInteger(long value ) { number = value; }


   public long Value => number;

   public override string ToString() => Value.ToString( CultureInfo.InvariantCulture );
}


// Real (fractional) value.
public sealed class PdfReal : PdfObject
{
   double number;


   public PdfReal(double value ) { number = value; }


   public double Value => number;


   /// <summary>
   /// The "R" round-trip format with invariant culture parses back to the same double; 0.5 gives
   /// "0.5" even under a culture that uses a decimal comma.
   /// </summary>
   public override string ToString() => Value.ToString( "R", CultureInfo.InvariantCulture );
}


/// <summary>
/// PDF name object, stored without the leading solidus.
/// </summary>
public sealed class PdfName : PdfObject, IEquatable<PdfName>
{
   string text;


   public PdfName(string value )
   {
      ArgumentNullException.ThrowIfNull( value );

      // "Type" is accepted and prints as "/Type", while "/Type" throws here, so ToString never
      // doubles the solidus.
      if ( value.StartsWith( '/' ) )
         throw new ArgumentException( "The name must not include the leading solidus." , nameof( value ) );

      text = value;
   }


   public string Value => text;

   public bool Equals( PdfName? other ) => other != null && string.Equals( Value, other.Value, StringComparison.Ordinal );

   public override bool Equals( object? obj ) => Equals( obj as PdfName );

   public override int GetHashCode() => StringComparer.Ordinal.GetHashCode( Value );

   public override string ToString() => "/" + Value ;
}
