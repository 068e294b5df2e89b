using System.Collections;
using ZendeRio;
using Xunit;

namespace ZendeRio.Tests
{
    public class SmallTypesTests
    {
        [Fact]
        public void JsonEscapesAndNullsWhatAPageCannotRead()
        {
            Assert.Equal("\"a\\\"b\\\\c\\n\\u0001\"", Json.Str("a\"b\\c\n\u0001"));
            Assert.Equal("null", Json.Num(double.NaN));
            Assert.Equal("1.5", Json.Num(1.5));
        }
    }
}
