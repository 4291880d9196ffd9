/*
 * Holds one parsed spot as immutable values: the raw line, spotter, DX call, frequency, comment
 * and UTC time.
 */
namespace DxClusterApi;

public sealed class SpotRecord
{
    public string RawLine { get; }
    public string Spotter { get; }
    public string DxCall { get; }
    public double Frequency { get; }
    public string Comment { get; }
    public DateTimeOffset TimestampUtc { get; }

    public SpotRecord(string rawLine, string spotter, string dxCall, double frequency,
        string comment, DateTimeOffset timestampUtc)
    {
        RawLine = rawLine;
        Spotter = spotter;
        DxCall = dxCall;
        Frequency = frequency;
        Comment = comment;
        TimestampUtc = timestampUtc;
    }

    /// <summary>
    /// Rebuilds a cluster-style line whose frequency uses current culture formatting, so it can
    /// differ from RawLine.
    /// </summary>
    public override string ToString() =>
        $"DX de {Spotter}: {Frequency} {DxCall} {Comment} {TimestampUtc:HHmm}Z";
}
