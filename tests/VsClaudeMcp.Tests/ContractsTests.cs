/*
 * Tests the shared Contracts helpers. JsonWriter output is compared character for character and
 * then read back with JsonScanner. JsonScanner's typed getters and its refusal of malformed input
 * are checked, and BridgeProtocol frames are written and read through memory streams.
 */
using System.Text;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Tests;

public class ContractsTests
{
    [Fact]
    public void JsonWriter_WritesCompactEscapedJson()
    {
        var json = new JsonWriter().BeginObject()
            .Prop("success", true)
            .Prop("text", "a \"quote\"\\ \n\t\u0001é")
            .Prop("none", (string?)null)
            .Prop("count", (int?)null)
            .Name("list").BeginArray().Value(1).Value("x").Null().BeginObject().EndObject().EndArray()
            .EndObject().ToString();
        Assert.Equal("{\"success\":true,\"text\":\"a \\\"quote\\\"\\\\ \\n\\t\\u0001é\",\"none\":null,\"count\":null,\"list\":[1,\"x\",null,{}]}", json);

        // What the writer wrote, the scanner reads back as it was.
        var d = JsonScanner.ReadObject(json);
        Assert.Equal("a \"quote\"\\ \n\t\u0001é", JsonScanner.Get(d, "text"));
        Assert.Null(JsonScanner.Get(d, "none"));
        // GetRaw returns a nested member's JSON text unparsed.
        Assert.Equal("[1,\"x\",null,{}]", JsonScanner.GetRaw(d, "list"));
        Assert.Equal("true", JsonScanner.Get(d, "success"));
    }

    [Fact]
    public void JsonScanner_ReadsRawMembersAndNumbers()
    {
        var d = JsonScanner.ReadObject(" { \"n\" : -12 , \"s\":\"42\", \"f\": 2.5e3, \"u\":\"\\u00e9\\/\", \"o\":{\"a\":[true,false]} } ");
        Assert.Equal(-12, JsonScanner.GetInt(d, "n", 0));
        // A quoted "42" is still read as an integer, while 2.5e3 on the next line falls back to
        // the default 7.
        Assert.Equal(42, JsonScanner.GetInt(d, "s", 0));
        Assert.Equal(7, JsonScanner.GetInt(d, "f", 7));
        Assert.Equal(7, JsonScanner.GetInt(d, "missing", 7));
        Assert.Equal("é/", JsonScanner.Get(d, "u"));
        Assert.Equal("{\"a\":[true,false]}", JsonScanner.GetRaw(d, "o"));
        Assert.Null(JsonScanner.GetRaw(d, "missing"));
        Assert.Null(JsonScanner.AsString("null"));
    }

    [Theory]
    [InlineData("[1]")]
    [InlineData("{\"a\":1")]
    [InlineData("{\"a\":[1,]}")]
    public void JsonScanner_RefusesMalformedInput(string json)
    {
        // A top-level array, an unclosed object and a trailing comma are all rejected.
        Assert.Throws<FormatException>(() => JsonScanner.ReadObject(json));
    }

    [Fact]
    public void Frames_RoundTrip_CloseCleanlyAsNull_AndBreakMidFrameAsIOException()
    {
        var stream = new MemoryStream();
        BridgeProtocol.WriteFrame(stream, Encoding.UTF8.GetBytes("first"));
        BridgeProtocol.WriteFrame(stream, Array.Empty<byte>());
        stream.Position = 0;
        Assert.Equal("first", Encoding.UTF8.GetString(BridgeProtocol.ReadFrame(stream)));
        // An empty frame reads as an empty array, which differs from the null returned at a clean
        // end of stream.
        Assert.Empty(BridgeProtocol.ReadFrame(stream));
        Assert.Null(BridgeProtocol.ReadFrame(stream));

        var whole = new MemoryStream();
        BridgeProtocol.WriteFrame(whole, Encoding.UTF8.GetBytes("truncated"));
        // The stream is cut after 6 bytes, inside the frame, so ReadFrame throws IOException
        // instead of returning null.
        Assert.Throws<IOException>(() => BridgeProtocol.ReadFrame(new MemoryStream(whole.ToArray()[..6])));
        Assert.Throws<IOException>(() => BridgeProtocol.ReadFrame(new MemoryStream(new byte[] { 1, 0 })));

        // A payload that is not JSON still crosses, so the server can report it as a tool bug.
        Assert.Equal("{broken", BridgeResponse.FromJson(BridgeResponse.Ok("r", "{broken").ToJson()).PayloadJson);
    }
}
