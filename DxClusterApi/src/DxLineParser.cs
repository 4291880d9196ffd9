using System.Globalization;
using System.Text.RegularExpressions;

namespace DxClusterApi;

/// <summary>
/// Парсер строк DX-кластера.
/// </summary>
internal static partial class DxLineParser
{
    private static readonly Regex DxRegex = CreateRegex();

    /// <summary>
    /// The colon after the spotter is optional, and the lazy comment lets a trailing time split
    /// off. For example, "DX de K1ABC: 14025.0 JA1XYZ CQ 1234Z" gives de=K1ABC, freq=14025.0,
    /// dx=JA1XYZ, comment=CQ, time=1234Z.
    /// </summary>
    [GeneratedRegex(
        @"^\s*DX\s+de\s+(?<de>[^:]+):?\s+(?<freq>\d+(?:\.\d+)?)\s+(?<dx>\S+)(?<comment>.*?)(?:\s+(?<time>\d{3,4}Z?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex CreateRegex();

    public static bool TryParse(string line, out SpotRecord? record)
    {
        record = null;
        if (string.IsNullOrWhiteSpace(line))
            return false;

        var match = DxRegex.Match(line);
        if (!match.Success)
            return false;

        var de = match.Groups["de"].Value.Trim();
        var freqStr = match.Groups["freq"].Value.Trim();
        var dxCall = match.Groups["dx"].Value.Trim();
        var comment = match.Groups["comment"].Success ? match.Groups["comment"].Value.Trim() : string.Empty;
        var timeStr = match.Groups["time"].Success ? match.Groups["time"].Value.Trim() : null;

        // Invariant culture keeps "14025.0" parsing the same under any locale.
        if (!double.TryParse(freqStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var freq))
            return false;

        DateTimeOffset timestamp;
        if (!string.IsNullOrEmpty(timeStr) && timeStr.Length >= 3)
        {
            // время может быть с Z или без
            var timeNoZ = timeStr.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                ? timeStr[..^1]
                : timeStr;

            // Only four-digit times that are a clock time are used. A three-digit time, or one such
            // as 2460, falls back to the current time. Packed 1234 gives hh=12, mm=34.
            if (timeNoZ.Length == 4 && int.TryParse(timeNoZ, out var packed)
                && packed / 100 < 24 && packed % 100 < 60)
            {
                var hh = packed / 100;
                var mm = packed % 100;
                // Сегодняшняя дата UTC
                var now = DateTimeOffset.UtcNow;
                timestamp = new DateTimeOffset(now.Year, now.Month, now.Day, hh, mm, 0, TimeSpan.Zero);
                // Если оно «в будущем» на несколько часов, может сработать «вчера» — но упрощаем:
                if (timestamp - now > TimeSpan.FromHours(12))
                    timestamp = timestamp.AddDays(-1);
            }
            else
            {
                timestamp = DateTimeOffset.UtcNow;
            }
        }
        else
        {
            timestamp = DateTimeOffset.UtcNow;
        }

        record = new SpotRecord(line, de, dxCall, freq, comment, timestamp);
        return true;
    }
}
