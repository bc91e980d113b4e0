/*
 * Checks FormatDuration against these cases: negative seconds clamp to 0m, under a minute shows
 * seconds, then minutes with padded seconds (125 gives 2m 05s), then hours with padded minutes
 * (3725 gives 1h 02m).
 */
using Translumo.Infrastructure.Fennovex;
using Xunit;

namespace GamersTranslate.Tests
{
    public class FormatDurationTests
    {
        [Theory]
        [InlineData(-5, "0m")]
        [InlineData(45, "45s")]
        [InlineData(125, "2m 05s")]
        [InlineData(3725, "1h 02m")]
        public void FormatDurationPicksTheLargestUnits(long seconds, string expected)
        {
            Assert.Equal(expected, FennovexSessionService.FormatDuration(seconds));
        }
    }
}
