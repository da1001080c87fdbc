/*
 * IsFloat accepts a sign, a point or comma decimal and an exponent, but needs digits on both sides
 * of a decimal mark. It rejects blank, spaced, doubled-point, exponent-only and null input, and
 * sets the value to 0 when it rejects.
 */
using Xunit;

namespace ChannelProfileConfig.Tests
{
    public class RegexFloatMatchTests
    {
        [Fact]
        public void AcceptsPointAndCommaDecimalsAndExponents()
        {
            Assert.True(RegexFloatMatch.IsFloat("1,5", out double comma));
            Assert.Equal(1.5, comma);
            Assert.True(RegexFloatMatch.IsFloat("-2.0e3", out double exponent));
            Assert.Equal(-2000, exponent);
            Assert.True(RegexFloatMatch.IsFloat("+7", out double whole));
            Assert.Equal(7, whole);

            foreach (string text in new[] { ".5", "1.", "", "1 000", "1.2.3", "e5", null })
            {
                Assert.False(RegexFloatMatch.IsFloat(text, out double value));
                Assert.Equal(0, value);
            }
        }
    }
}
