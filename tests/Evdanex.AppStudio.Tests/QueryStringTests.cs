/*
 * Checks parsing of a URI's query into ordered, unescaped pairs, changing and removing values,
 * writing the pairs back and cloning them, and storing a dictionary under a key prefix.
 */
using Evdanex.AppStudio.Net;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public class QueryStringTests
    {
        [Fact]
        public void ParsesUnescapesAndWritesBackInOrder()
        {
            // The query has four pairs but the test expects three. The pair with an empty name is
            // dropped, and the bare "flag" gets an empty value.
            var qs = QueryString.CreateFromUri("app://host/page?b=2&a=x%20y&flag&=skipped");
            Assert.Equal(3, qs.Count);
            Assert.Equal(new[] { "b", "a", "flag" }, qs.Keys);
            Assert.Equal("x y", qs["a"]);
            Assert.Equal("", qs["flag"]);
            qs.SetValue("b", 3).SetValue("flag", null);
            Assert.Equal("b=3&a=x%20y", qs.ToString());
            Assert.Equal("b=3&a=x%20y", qs.Clone().ToString());
        }

        [Fact]
        public void DictionaryRoundTripsUnderPrefix()
        {
            var qs = QueryString.Create().SetDictionary("p.", new System.Collections.Generic.Dictionary<string, string> { ["k"] = "v" });
            qs.SetValue("other", 1);
            var d = qs.GetDictionary("p.");
            Assert.Single(d);
            Assert.Equal("v", d["k"]);
        }
    }
}
