// InfluxClient.cs und SparqlClient.cs binden diesen Namensraum ein; was sie daraus nutzen,
// steht in Wellavik.Data.Zugaenge.
namespace Wellavik.Data.Zugaenge.Verbund
{
}
