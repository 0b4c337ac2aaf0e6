/*
 * Checks that SplitLines keeps the empty entry between CR and LF by default, and drops it when
 * asked.
 */
using Xunit;

namespace Debugger.Tests
{
    public class StringExtensionTests
    {
        [Fact]
        public void SplitLinesKeepsTheEmptyEntryBetweenCrAndLfUnlessEmptyLinesAreRemoved()
        {
            Assert.Equal(new[] { "a", "", "b" }, "a\r\nb".SplitLines());
            Assert.Equal(new[] { "a", "b" }, "a\r\nb".SplitLines(true));
        }
    }
}
