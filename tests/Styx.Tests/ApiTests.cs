using System.Collections.Generic;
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
            Assert.Equal(new[] { new KeyValuePair<string, object>("psLogin", "player"), new KeyValuePair<string, object>("action", "playSimple|appPatch") }, p.ToArray());
        }
    }
}
