/*
 * Checks DxLineParser.TryParse on single lines from a node: which fields it extracts, which parts
 * of a spot line are optional, how the clock time is resolved against the current UTC time, and
 * that lines which are not spots give false and a null spot.
 */
using DxClusterApi;

namespace DxClusterApi.Tests;

public class DxLineParserTests
{
    private static SpotRecord Parse(string line)
    {
        // The line itself becomes the failure message.
        Assert.True(DxLineParser.TryParse(line, out var spot), line);
        return spot!;
    }

    [Theory]
    [InlineData("DX de K1ABC: 14025.0 JA1XYZ CQ 1234Z", "CQ")]
    [InlineData("DX de K1ABC 14025.0 JA1XYZ CQ 1234", "CQ")]
    [InlineData("DX de K1ABC:  14025.0  JA1XYZ   1234Z", "")]
    public void ColonCommentAndZAreOptional(string line, string comment)
    {
        var spot = Parse(line);
        Assert.Equal(("K1ABC", 14025.0, "JA1XYZ", comment), (spot.Spotter, spot.Frequency, spot.DxCall, spot.Comment));
        Assert.Equal((12, 34), (spot.TimestampUtc.Hour, spot.TimestampUtc.Minute));
        Assert.Equal(line, spot.RawLine);
        // ToString writes the colon and the Z even when the input has neither, and prints 14025.0
        // as 14025; an empty comment leaves two spaces.
        Assert.Equal($"DX de K1ABC: 14025 JA1XYZ {comment} 1234Z", spot.ToString());
    }

    [Fact]
    public void ThreeDigitOrNoClockTimeFallsBackToNowAndAFutureTimeIsYesterday()
    {
        var now = DateTimeOffset.UtcNow;
        // None of these is a valid clock time: 123Z has three digits, 2460Z has minute 60 and 1275
        // has minute 75.
        foreach (var time in new[] { "123Z", "2460Z", "1275" })
            Assert.InRange(Parse($"DX de K1ABC: 14025.0 JA1XYZ CQ {time}").TimestampUtc, now.AddMinutes(-1), now.AddMinutes(1));

        // 13 hours ahead on the clock reads as 11 hours ago, whether or not that crosses midnight.
        var ahead = now.AddHours(13);
        var spot = Parse($"DX de K1ABC: 14025.0 JA1XYZ CQ {ahead:HHmm}Z");
        // The window allows for the seconds that HHmm formatting drops.
        Assert.InRange(spot.TimestampUtc, now.AddHours(-11).AddMinutes(-2), now.AddHours(-11).AddMinutes(1));
    }

    [Theory]
    [InlineData("")]
    [InlineData("Hello K1ABC, welcome to the node")]
    [InlineData("DX de K1ABC: JA1XYZ CQ 1234Z")]
    [InlineData("WWV de W0MU <18>:   SFI=150, A=5, K=1")]
    public void LinesThatAreNoSpotAreRejected(string line)
    {
        Assert.False(DxLineParser.TryParse(line, out var spot));
        Assert.Null(spot);
    }
}
