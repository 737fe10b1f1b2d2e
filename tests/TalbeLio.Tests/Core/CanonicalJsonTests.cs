/*
 * Pins the canonical JSON form that link messages use: keys sorted by UTF-16 code units, minimal
 * escaping, ECMAScript number text, refusal of input that has no single canonical form, and a link
 * decoder that accepts a body only when its bytes are already canonical.
 */
using System.Text;
using TalbeLio.Core.Json;
using TalbeLio.Core.Link;

namespace TalbeLio.Tests.Core;

public class CanonicalJsonTests
{
    [Fact]
    public void Serialize_SortsKeysByUtf16UnitsAndEscapesMinimally()
    {
        var msg = LinkEncoding.Msg("hello",
            ("\ufb33", 3), ("\ud83d\ude00", 2L), ("\u20ac", true),
            ("s", "q\"\\\b\f\n\r\t\u0001\u007f/é"), ("l", new List<int> { 1, 2 }), ("n", new List<string>()), ("z", null));

        Assert.Equal("{\"l\":[1,2],\"n\":[],\"s\":\"q\\\"\\\\\\b\\f\\n\\r\\t\\u0001\u007f/é\",\"t\":\"hello\",\"z\":null,"
            + "\"\u20ac\":true,\"\ud83d\ude00\":2,\"\ufb33\":3}", LinkEncoding.CanonicalString(msg));
    }

    [Fact]
    public void Canonicalize_WritesEcmaScriptNumbers()
    {
        // 1.0 becomes 1, -0 becomes 0, 1e20 is written in full while 1e21 switches to exponent
        // form, 1E-7 keeps an exponent while 0.000001 stays decimal, and trailing zeros drop.
        Assert.Equal("[1,100,0,1e+21,100000000000000000000,1e-7,0.000001,-1.5,123.456,5e-324,1.7976931348623157e+308]",
            CanonicalJson.Canonicalize("[1.0, 1e2, -0, 1e21, 1e20, 1E-7, 0.000001, -1.50, 123.4560, 5e-324, 1.7976931348623157e308]"));
    }

    [Theory]
    [InlineData("{\"a\":1,\"b\":{\"a\":2,\"a\":3}}", "duplicate-key")]
    [InlineData("[\"\\ud800x\"]", "lone-surrogate")]
    [InlineData("{\"\\udc00\":1}", "lone-surrogate")]
    [InlineData("[1e400]", "non-finite-number")]
    [InlineData("{\"a\":", "bad-json")]
    public void Canonicalize_RefusesWhatHasNoCanonicalForm(string json, string code)
    {
        // A duplicate key is refused even inside a nested object.
        Assert.Equal(code, Assert.Throws<CanonicalJsonException>(() => CanonicalJson.Canonicalize(json)).Code);
    }

    [Fact]
    public void Serialize_RefusesNonFiniteAndLoneSurrogate()
    {
        Assert.Equal("non-finite-number", Assert.Throws<CanonicalJsonException>(() => CanonicalJson.Serialize(double.NaN)).Code);
        Assert.Equal("lone-surrogate", Assert.Throws<CanonicalJsonException>(() => CanonicalJson.Serialize("a\ud800")).Code);
    }

    [Fact]
    public void LinkDecode_AcceptsOnlyTheCanonicalBytes()
    {
        using (var m = LinkEncoding.Decode(LinkEncoding.Encode(LinkEncoding.Msg("ping", ("n", 1)))))
            Assert.Equal("ping", m.Type);

        // Keys out of order, 1.0 instead of 1, and a repeated "t" key each differ from the
        // canonical bytes, so each is refused.
        foreach (var body in new[] { "{\"t\":\"ping\",\"n\":1}", "{\"n\":1.0,\"t\":\"ping\"}", "{\"n\":1,\"t\":\"ping\",\"t\":\"ping\"}" })
            Assert.Equal("non-canonical", Assert.Throws<LinkException>(() => LinkEncoding.Decode(Encoding.UTF8.GetBytes(body))).Code);
    }
}
