/*
 * Checks that adding a second "action" parameter joins it to the first with "|" instead of adding
 * a new entry. Also checks that the API base URL uses https.
 */
using System.Linq;
using Com.Torbevex.Styx;
using Xunit;

namespace Styx.Tests
{
    public class ApiTests
    {
        [Fact]
        public void SecondActionJoinsTheFirst()
        {
            var p = new Api.Parameters { { "action", "playSimple" }, { "psLogin", "player" } };
            p.Add("action", "appPatch");
            Assert.Equal(2, p.Count);
            Assert.Equal("playSimple|appPatch", p.Single(kv => kv.Key == "action").Value);
            Assert.StartsWith("https://", Config.ApiBaseUrl);
        }
    }
}
