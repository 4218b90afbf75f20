namespace NetOcd.Abstractions;

using System.Globalization;

/// <summary>Parses debug probe clock strings (Hz / khz / MHz, not IEC 2^N).</summary>
public static class DebugFrequency
{
    /// <summary>Supports 1000, 1k, 1K, 2.5m, 100kHz (Hz suffix optional). Requires a positive integer Hz value.</summary>
    public static bool TryParse(string? text, out uint frequencyHz)
    {
        frequencyHz = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only one "Hz" suffix is stripped, with spaces trimmed on both sides of it, so "100 kHz"
        // becomes "100 k".
        var s = text.Trim();
        if (s.EndsWith("Hz", StringComparison.OrdinalIgnoreCase))
        {
            s = s[..^2].TrimEnd();
        }

        var scale = decimal.One;
        // 'm' and 'M' both mean mega here; there is no milli, so "2.5m" is 2,500,000 Hz.
        if (s.EndsWith('k') || s.EndsWith('K'))
        {
            scale = 1000m;
            s = s[..^1];
        }
        else if (s.EndsWith('m') || s.EndsWith('M'))
        {
            scale = 1_000_000m;
            s = s[..^1];
        }

        // Invariant culture keeps '.' as the decimal point, so "2,5m" fails on every machine.
        if (!decimal.TryParse(
                s,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var mantissa))
        {
            return false;
        }

        // A mantissa already above uint.MaxValue is not scaled, so the product cannot overflow decimal.
        var hz = mantissa > uint.MaxValue ? mantissa : mantissa * scale;
        // Zero, negative and values above uint.MaxValue are rejected, so the cast below cannot
        // overflow.
        if (hz <= 0m || hz > uint.MaxValue)
        {
            return false;
        }

        // Fractions are rejected, not rounded: "1.5" fails while "1.5k" gives 1500.
        if (hz != decimal.Truncate(hz))
        {
            return false;
        }

        frequencyHz = (uint)hz;
        return true;
    }
}
