/*
 * Checks that DebugFrequency.TryParse reads a positive whole number of hertz, optionally with a k
 * or M multiplier and a Hz suffix in any case and spacing, and that it yields 0 on every failure.
 */
using NetOcd.Abstractions;

namespace Alrero.Offline.Tests;

public class DebugFrequencyTests
{
    [Theory]
    [InlineData("1000", 1000u)]
    [InlineData("1K", 1000u)]
    [InlineData("100kHz", 100_000u)]
    [InlineData(" 100 k Hz ", 100_000u)]
    [InlineData("8 MHZ", 8_000_000u)]
    [InlineData("2.5m", 2_500_000u)]
    [InlineData("1.5k", 1500u)]
    [InlineData("4294967295", uint.MaxValue)]
    public void TryParse_accepts_hz_k_and_m_forms(string text, uint expected)
    {
        // Decimals are accepted when the multiplier makes the result whole: 2.5m is 2 500 000 Hz.
        Assert.True(DebugFrequency.TryParse(text, out var hz));
        Assert.Equal(expected, hz);
    }

    /// <summary>
    /// Rejected forms include a fraction of a hertz ("1.5", unlike "1.5k", which is exactly 1500)
    /// and a comma as the decimal mark. Also rejected are 4294967296, one past uint.MaxValue, a
    /// doubled unit, and a value far beyond range once scaled by M.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("Hz")]
    [InlineData("0")]
    [InlineData("-1k")]
    [InlineData("1.5")]
    [InlineData("2,5m")]
    [InlineData("4294967296")]
    [InlineData("1kHzHz")]
    [InlineData("100000000000000000000000000m")]
    public void TryParse_rejects_empty_nonpositive_fractional_and_oversized(string? text)
    {
        Assert.False(DebugFrequency.TryParse(text, out var hz));
        Assert.Equal(0u, hz);
    }
}
