/*
 * Checks the IPP message model, writer and reader. Messages are built from IppMessage groups and
 * IppAttribute factories and written with IppWriter. Some are compared byte for byte with captured
 * ipptool bodies, and some are read back with IppReader and queried through Find, FindAnywhere and
 * the As… accessors. Other tests read hand-written responses and nested collections through
 * IppCollection.Parse. The rest check version negotiation, the rejection of malformed bytes, the
 * reader's size limits at their exact bounds, and the wire encodings of individual value types.
 */
using System.Buffers.Binary;
using System.Text;
using AlnoTo.Ipp;

namespace AlnoTo.Ipp.Tests;

// Data/ipptool-*.ipp are request bodies that Debian's CUPS ipptool (cups-ipp-utils) sent to a
// loopback HTTP endpoint for the same attributes that the tests build here.
public class IppTests
{
    /// <summary>
    /// Fixtures are read from a Data folder beside the test assembly.
    /// </summary>
    private static byte[] Fixture(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    /// <summary>
    /// Adds the four attributes in a fixed order: charset, natural language, printer URI, then user
    /// name. RFC 8011 puts charset and natural language first, and the fixture comparisons are byte
    /// for byte, so reordering would break them. The group is returned so callers can chain more
    /// attributes.
    /// </summary>
    private static IppAttributeGroup OperationAttributes(IppMessage message, string printerUri)
        => message.AddGroup(IppDelimiterTag.OperationAttributes)
            .Add(IppAttribute.Text(IppValueTag.Charset, "attributes-charset", "utf-8"))
            .Add(IppAttribute.Text(IppValueTag.NaturalLanguage, "attributes-natural-language", "en"))
            .Add(IppAttribute.Text(IppValueTag.Uri, "printer-uri", printerUri))
            .Add(IppAttribute.Text(IppValueTag.NameWithoutLanguage, "requesting-user-name", "example"));

    [Fact]
    public void GetPrinterAttributesRequestIsWrittenAsIpptoolWritesItAndReadsBack()
    {
        // No version is given here; the assertions below show the message defaults to 2.0.
        IppMessage request = new(IppOperation.GetPrinterAttributes, 1);
        OperationAttributes(request, "ipp://localhost:8631/ipp/print")
            .Add(IppAttribute.Keywords("requested-attributes", ["printer-name", "printer-state", "media-col-default"]));

        byte[] bytes = IppWriter.Write(request);

        Assert.Equal(Fixture("ipptool-get-printer-attributes.ipp"), bytes);
        IppMessage back = IppReader.Read(bytes);
        Assert.False(back.IsResponse);
        Assert.Equal(IppOperation.GetPrinterAttributes, back.Operation);
        Assert.Equal((2, 0, 1), (back.VersionMajor, back.VersionMinor, back.RequestId));
        Assert.Equal(["printer-name", "printer-state", "media-col-default"],
            back.Find(IppDelimiterTag.OperationAttributes, "requested-attributes")!.AsTextValues());
        // No document was set, so nothing follows the end-of-attributes tag.
        Assert.True(back.Data.IsEmpty);
    }

    [Fact]
    public void PrintJobCarriesItsDocumentBehindTheEndTag()
    {
        // The document contains byte 0x03, the value of the end-of-attributes tag. It must come
        // back whole, so the reader takes every byte after the first end tag as data.
        byte[] document = Encoding.ASCII.GetBytes("%!PS\n\x03\x01 data");
        IppMessage request = new(IppOperation.PrintJob, 7) { Data = document };
        OperationAttributes(request, "ipp://localhost/ipp/print");
        request.AddGroup(IppDelimiterTag.JobAttributes).Add(IppAttribute.Integer("copies", 2));

        byte[] bytes = IppWriter.Write(request);
        IppMessage back = IppReader.Read(bytes);

        Assert.Equal(document, back.Data.ToArray());
        Assert.Equal(IppOperation.PrintJob, back.Operation);
        Assert.Equal(2, back.Find(IppDelimiterTag.JobAttributes, "copies")!.AsInteger());
        // Find searches only the named group, so copies is not found among the operation
        // attributes.
        Assert.Null(back.Find(IppDelimiterTag.OperationAttributes, "copies"));
    }

    [Fact]
    public void ResponseIsReadFromHandWrittenBytes()
    {
        // The header is version (2 bytes), status (2) and request id (4). Each attribute is a
        // value tag, a 2-byte name length, the name, a 2-byte value length and the value. A zero
        // name length marks another value of the preceding attribute.
        byte[] bytes =
        [
            1, 1, 0x04, 0x06, 0, 0, 0, 42,                       // IPP/1.1, client-error-not-found, id 42
            0x01,                                                 // operation-attributes-tag
            0x47, 0, 18, .. "attributes-charset"u8, 0, 5, .. "utf-8"u8,
            0x04,                                                 // printer-attributes-tag
            0x23, 0, 13, .. "printer-state"u8, 0, 4, 0, 0, 0, 5,
            0x33, 0, 16, .. "copies-supported"u8, 0, 8, 0, 0, 0, 1, 0, 0, 0, 99,
            0x33, 0, 0, 0, 8, 0, 0, 0, 200, 0, 0, 1, 0,           // second range, zero-length name
            0x22, 0, 15, .. "color-supported"u8, 0, 1, 1,
            0x03,
        ];

        IppMessage response = IppReader.Read(bytes);

        Assert.True(response.IsResponse);
        Assert.Equal(IppStatus.ClientErrorNotFound, response.Status);
        Assert.Equal((1, 1, 42), (response.VersionMajor, response.VersionMinor, response.RequestId));
        Assert.Equal([IppDelimiterTag.OperationAttributes, IppDelimiterTag.PrinterAttributes], response.Groups.Select(g => g.Tag));
        Assert.Equal("utf-8", response.FindAnywhere("attributes-charset")!.AsText());
        Assert.Equal(5, response.FindAnywhere("printer-state")!.AsInteger());
        // The second range's upper bytes 0,0,1,0 read as 256, big-endian.
        Assert.Equal([(1, 99), (200, 256)], response.FindAnywhere("copies-supported")!.AsRanges());
        Assert.True(response.FindAnywhere("color-supported")!.AsBoolean());
        // Writing the parsed response reproduces the input exactly, so additional values and group
        // order survive the round trip.
        Assert.Equal(bytes, IppWriter.Write(response));
    }

    [Fact]
    public void ResponseToRequestEchoesIdAndNegotiatesVersion()
    {
        // The request is IPP 1.0 with request id bytes 0,0,1,0, which is 256, and it has no
        // groups.
        IppMessage request = IppReader.Read(new byte[] { 1, 0, 0, 0x0B, 0, 0, 1, 0, 0x03 });

        IppMessage response = IppMessage.Response(IppStatus.Ok, request);
        IppMessage back = IppReader.Read(IppWriter.Write(response));

        Assert.True(back.IsResponse);
        Assert.Equal(IppStatus.Ok, back.Status);
        // The response echoes id 256 and answers the 1.0 request as 1.1, following the negotiation
        // table tested below.
        Assert.Equal((1, 1, 256), (back.VersionMajor, back.VersionMinor, back.RequestId));
        // The overload that takes only a request id has no version to negotiate and answers 2.0.
        Assert.Equal((2, 0), (IppMessage.Response(IppStatus.Ok, 1).VersionMajor, IppMessage.Response(IppStatus.Ok, 1).VersionMinor));
    }

    [Fact]
    public void MediaColCollectionIsWrittenAsIpptoolWritesItAndParsedBack()
    {
        // IPP media dimensions are in hundredths of a millimetre, so these are 210 mm by 297 mm.
        IppCollection size = new IppCollection().AddInteger("x-dimension", 21000).AddInteger("y-dimension", 29700);
        IppCollection media = new IppCollection().AddCollection("media-size", size).AddKeyword("media-source", "main");
        IppMessage request = new(IppOperation.PrintJob, 3);
        OperationAttributes(request, "ipp://localhost/ipp/print");
        request.AddGroup(IppDelimiterTag.JobAttributes).Add(IppAttribute.Collections("media-col", [media]));

        byte[] bytes = IppWriter.Write(request);

        Assert.Equal(Fixture("ipptool-media-col.ipp"), bytes);
        IppAttribute attribute = IppReader.Read(bytes).Find(IppDelimiterTag.JobAttributes, "media-col")!;
        Assert.Equal(IppValueTag.BeginCollection, attribute.Tag);
        // Parse returns one collection per value of the attribute; media-col carries exactly one
        // here.
        IppCollection parsed = Assert.Single(IppCollection.Parse(attribute));
        Assert.Equal(21000, parsed.Collection("media-size")!.Integer("x-dimension"));
        Assert.Equal(29700, parsed.Collection("media-size")!.Integer("y-dimension"));
        Assert.Equal("main", parsed.Keyword("media-source"));
    }

    [Fact]
    public void CollectionParseKeepsSetsOfCollectionsAndUnnamedExtraValues()
    {
        // Tagged builds the raw value list. The second keyword, which has no member name, becomes
        // a second value of media-type.
        IppAttribute attribute = IppAttribute.Tagged("media-col-database",
        [
            (IppValueTag.BeginCollection, []),
            (IppValueTag.MemberAttrName, "media-type"u8.ToArray()), (IppValueTag.Keyword, "stationery"u8.ToArray()),
            (IppValueTag.Keyword, "photo"u8.ToArray()),
            (IppValueTag.Integer, [0, 0, 0, 9]),                 // unnamed, other tag: dropped
            (IppValueTag.EndCollection, []),
            (IppValueTag.BeginCollection, []),
            (IppValueTag.MemberAttrName, "media-top-margin"u8.ToArray()), (IppValueTag.Integer, [0, 0, 1, 0]),
            (IppValueTag.EndCollection, []),
        ]);

        IReadOnlyList<IppCollection> collections = IppCollection.Parse(attribute);

        Assert.Equal(2, collections.Count);
        IppCollectionMember type = Assert.Single(collections[0].Members);
        Assert.Equal(["stationery", "photo"], type.Values.Select(v => Encoding.UTF8.GetString(v)));
        // Bytes 0,0,1,0 read as 256. media-type exists only in the first collection, so the second
        // returns null for it.
        Assert.Equal(256, collections[1].Integer("media-top-margin"));
        Assert.Null(collections[1].Integer("media-type"));
    }

    [Fact]
    public void CollectionParseKeepsEveryValueOfANestedSetOfCollections()
    {
        // 0x5208 is 21000 and 0x7404 is 29700. Both nested collections must end up as members
        // carrying their own Nested collection.
        IppAttribute attribute = IppAttribute.Tagged("media-col",
        [
            (IppValueTag.BeginCollection, []),
            (IppValueTag.MemberAttrName, "media-size"u8.ToArray()),
            (IppValueTag.BeginCollection, []),
            (IppValueTag.MemberAttrName, "x-dimension"u8.ToArray()), (IppValueTag.Integer, [0, 0, 0x52, 0x08]),
            (IppValueTag.EndCollection, []),
            (IppValueTag.BeginCollection, []),                   // second value, no member name
            (IppValueTag.MemberAttrName, "x-dimension"u8.ToArray()), (IppValueTag.Integer, [0, 0, 0x74, 0x04]),
            (IppValueTag.EndCollection, []),
            (IppValueTag.EndCollection, []),
        ]);

        IppCollection parsed = Assert.Single(IppCollection.Parse(attribute));

        Assert.Equal([21000, 29700], parsed.Members.Select(m => m.Nested!.Integer("x-dimension")!.Value));
    }

    /// <summary>
    /// 1.0 and 1.1 are answered as 1.1, any 2.x as 2.0, and unknown major versions fall back to
    /// 2.0.
    /// </summary>
    [Theory]
    [InlineData(1, 0, 1, 1)]
    [InlineData(1, 1, 1, 1)]
    [InlineData(2, 0, 2, 0)]
    [InlineData(2, 2, 2, 0)]
    [InlineData(3, 0, 2, 0)]
    [InlineData(0, 9, 2, 0)]
    public void VersionNegotiationAnswersImplementedVersionsOrFallsBack(int major, int minor, int expectedMajor, int expectedMinor)
    {
        Assert.Equal((expectedMajor, expectedMinor), IppVersionNegotiation.ForResponse(major, minor));
    }

    /// <summary>
    /// Each string begins with the eight-byte header of a 2.0 request, then the damage its comment
    /// names.
    /// </summary>
    [Theory]
    [InlineData("02000002000000")]                                         // shorter than the header
    [InlineData("0200000200000001")]                                       // no end-of-attributes tag
    [InlineData("020000020000000106")]                                     // 0x06 names no group
    [InlineData("02000002000000014400016100016103")]                       // attribute before any group
    [InlineData("0200000200000001014400000001610003")]                     // continuation without an attribute
    [InlineData("020000020000000101440001610001610244000000016203")]       // continuation right after a new group
    [InlineData("02000002000000010144000561")]                             // name runs past the end
    [InlineData("0200000200000001014400")]                                 // name length cut off
    [InlineData("020000020000000101440001610009610003")]                   // value runs past the end
    public void MalformedMessagesThrowIppProtocolException(string hex)
    {
        Assert.Throws<IppProtocolException>(() => IppReader.Read(Convert.FromHexString(hex)));
    }

    /// <summary>
    /// Builds a message with a single operation group and no charset, followed by dataLength zero
    /// bytes of document data, to probe the reader's limits.
    /// </summary>
    private static byte[] WithGroup(IEnumerable<IppAttribute> attributes, int dataLength = 0)
    {
        IppMessage message = new(IppOperation.GetJobs, 1) { Data = new byte[dataLength] };
        IppAttributeGroup group = message.AddGroup(IppDelimiterTag.OperationAttributes);
        foreach (IppAttribute attribute in attributes)
        {
            group.Add(attribute);
        }
        return IppWriter.Write(message);
    }

    [Fact]
    public void ReaderLimitsHoldAtTheirBounds()
    {
        // One Integer attribute named "a" costs 20 bytes with the header: 8 header + 1 group tag +
        // 1 value tag + 2 + 1 name + 2 + 4 value + 1 end tag. Data of MaxMessageBytes - 20
        // therefore fills the message exactly, and one more byte is rejected.
        byte[] atSize = WithGroup([IppAttribute.Integer("a", 1)], IppReader.MaxMessageBytes - 20);
        Assert.Equal(IppReader.MaxMessageBytes, atSize.Length);
        Assert.Equal(IppReader.MaxMessageBytes - 20, IppReader.Read(atSize).Data.Length);
        Assert.Throws<IppProtocolException>(() => IppReader.Read(WithGroup([IppAttribute.Integer("a", 1)], IppReader.MaxMessageBytes - 19)));

        // The value limit is inclusive: exactly MaxValuesPerAttribute values are read, and one
        // more throws.
        IppMessage full = IppReader.Read(WithGroup([IppAttribute.Integers("a", Enumerable.Range(0, IppReader.MaxValuesPerAttribute))]));
        Assert.Equal(IppReader.MaxValuesPerAttribute, full.FindAnywhere("a")!.Values.Count);
        Assert.Throws<IppProtocolException>(() => IppReader.Read(WithGroup([IppAttribute.Integers("a", Enumerable.Range(0, IppReader.MaxValuesPerAttribute + 1))])));

        // Distinct names "a0", "a1", … keep each entry a separate attribute rather than an
        // additional value.
        Assert.Equal(IppReader.MaxAttributes, IppReader.Read(WithGroup(Enumerable.Range(0, IppReader.MaxAttributes).Select(i => IppAttribute.Integer("a" + i, i)))).Groups[0].Attributes.Count);
        Assert.Throws<IppProtocolException>(() => IppReader.Read(WithGroup(Enumerable.Range(0, IppReader.MaxAttributes + 1).Select(i => IppAttribute.Integer("a" + i, i)))));
    }

    [Fact]
    public void WriterAndAttributesRejectWhatTheWireCannotCarry()
    {
        // A text of 65536 characters does not fit the 2-byte length field and is refused when
        // written; 65535 still round-trips.
        Assert.Throws<ArgumentException>(() => WithGroup([IppAttribute.Text(IppValueTag.TextWithoutLanguage, "a", new string('x', ushort.MaxValue + 1))]));
        Assert.Equal(ushort.MaxValue, IppReader.Read(WithGroup([IppAttribute.Text(IppValueTag.TextWithoutLanguage, "a", new string('x', ushort.MaxValue))])).FindAnywhere("a")!.Values[0].Length);
        // Empty value sets are refused, since an attribute on the wire needs at least one value.
        Assert.Throws<ArgumentException>(() => IppAttribute.Keywords("a", []));
        Assert.Throws<ArgumentException>(() => IppAttribute.Collections("a", []));
        Assert.Throws<ArgumentException>(() => new IppCollection().Add("a", IppValueTag.Integer, []));
    }

    [Fact]
    public void ValueEncodingsFollowRfc8010()
    {
        // The offset of -330 minutes is written as direction '-' (0x2D), 5 hours and 30 minutes,
        // and 789 ms as 7 deciseconds.
        Assert.Equal(Convert.FromHexString("07EA0C1F17373B072D051E"),
            IppAttribute.DateTime("d", new DateTimeOffset(2026, 12, 31, 23, 55, 59, 789, TimeSpan.FromMinutes(-330))).Values[0]);
        // 600 is 0x258 and 300 is 0x12C, each as 4 big-endian bytes, followed by the units byte 4.
        Assert.Equal(Convert.FromHexString("000002580000012C04"), IppAttribute.Resolution("r", 600, 300, 4).Values[0]);
        // Negative enum values are written as 4-byte big-endian two's complement.
        Assert.Equal(Convert.FromHexString("FFFFFFFE"), IppAttribute.Enumeration("e", -2).Values[0]);
        Assert.Equal(IppValueTag.Enum, IppAttribute.Enumeration("e", -2).Tag);
        Assert.Equal([(byte)0], IppAttribute.Boolean("b", false).Values[0]);
        // An out-of-band no-value attribute has no integer to return.
        Assert.Null(IppAttribute.Empty(IppValueTag.NoValue, "n").AsInteger());
    }
}
