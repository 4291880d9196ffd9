/*
 * Runs DxClusterClient against a loopback TcpListener that plays the node's side of the
 * connection, and checks what the node receives and what the client yields. Node accepts one
 * connection and gives the test a line reader and writer on it. Every wait is capped by Bound, so
 * a lost line or an enumeration that never ends fails the test instead of hanging it. Each test
 * starts AcceptAsync, then calls ConnectAsync, then awaits the accept.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DxClusterApi;

namespace DxClusterApi.Tests;

public class DxClusterClientTests
{
    /// <summary>
    /// Ten seconds is a ceiling on a wait, not an expected delay.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    /// <summary>The node's side of one loopback connection.</summary>
    private sealed class Node : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, and Port reads that port back after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private TcpClient? _peer;
        /// <summary>
        /// Reader and Writer stay null until AcceptAsync has completed.
        /// </summary>
        public StreamReader Reader = null!;
        public StreamWriter Writer = null!;

        public Node() => _listener.Start();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public async Task AcceptAsync()
        {
            _peer = await _listener.AcceptTcpClientAsync().WaitAsync(Bound);
            Reader = new StreamReader(_peer.GetStream(), Encoding.UTF8);
            // AutoFlush sends each written line to the client at once, with CRLF line ends and no
            // byte order mark.
            Writer = new StreamWriter(_peer.GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        }

        public Task<string?> ReadLineAsync() => Reader.ReadLineAsync().WaitAsync(Bound);
        /// <summary>
        /// This half-closes the socket, so the client reads end of stream while the node can still
        /// read what the client sends.
        /// </summary>
        public void EndSending() => _peer!.Client.Shutdown(SocketShutdown.Send);

        public void Dispose()
        {
            _peer?.Dispose();
            _listener.Stop();
        }
    }

    [Fact]
    public async Task SessionLogsInYieldsSpotsSendsCommandsAndEndsAndClosesWhenTheNodeCloses()
    {
        using var node = new Node();
        await using var client = new DxClusterClient();
        var raised = new List<SpotRecord>();
        client.SpotReceived += (_, spot) => { lock (raised) raised.Add(spot); };

        // Awaiting the accept before ConnectAsync would block, because no client would be
        // connecting yet.
        var accept = node.AcceptAsync();
        await client.ConnectAsync("127.0.0.1", node.Port, "N0CALL", "secret");
        await accept;
        // The login and then the password each arrive as a line of their own.
        Assert.Equal("N0CALL", await node.ReadLineAsync());
        Assert.Equal("secret", await node.ReadLineAsync());

        await node.Writer.WriteLineAsync("Hello N0CALL, this is the node");
        await node.Writer.WriteLineAsync("DX de K1ABC: 14025.0 JA1XYZ CQ up 2 1234Z");
        await node.Writer.WriteLineAsync("DX de W2DEF:  7010.5 DL1AA  599 0815Z");
        await client.SendAsync("SH/DX");
        Assert.Equal("SH/DX", await node.ReadLineAsync());

        var spots = new List<SpotRecord>();
        await using var enumerator = client.GetSpotsAsync().GetAsyncEnumerator();
        // Only the two spot lines count, so the greeting line must not be yielded as a spot.
        while (spots.Count < 2 && await enumerator.MoveNextAsync().AsTask().WaitAsync(Bound))
            spots.Add(enumerator.Current);
        // No third spot was sent, so this call must still be pending, and the half-close must then
        // complete it with false.
        var waiting = enumerator.MoveNextAsync().AsTask();
        Assert.False(waiting.IsCompleted);
        node.EndSending();
        Assert.False(await waiting.WaitAsync(Bound));

        Assert.False(client.IsConnected);
        // The node then reads end of stream, as a null line.
        await client.DisconnectAsync(); // still closes the connection
        Assert.Null(await node.ReadLineAsync());
        Assert.Equal(new[] { "K1ABC", "W2DEF" }, spots.Select(s => s.Spotter));
        Assert.Equal(new[] { "JA1XYZ", "DL1AA" }, spots.Select(s => s.DxCall));
        Assert.Equal(new[] { 14025.0, 7010.5 }, spots.Select(s => s.Frequency));
        Assert.Equal(new[] { "CQ up 2", "599" }, spots.Select(s => s.Comment));
        // The handler appends under a lock because it may run on another thread, and it must have
        // seen the same spots in the same order.
        lock (raised) Assert.Equal(spots, raised);
    }

    [Fact]
    public async Task ThrowingHandlerDoesNotStopTheStreamAndDisconnectEndsAWaitingEnumeration()
    {
        using var node = new Node();
        await using var client = new DxClusterClient();
        // Every call throws, yet both spots below must still be yielded.
        client.SpotReceived += (_, _) => throw new InvalidOperationException("handler fault");

        var accept = node.AcceptAsync();
        await client.ConnectAsync("127.0.0.1", node.Port);
        await accept;
        await node.Writer.WriteLineAsync("DX de K1ABC: 14025.0 JA1XYZ CQ 1234Z");
        await node.Writer.WriteLineAsync("DX de K1ABC: 21025.0 VK2XYZ CQ 1235Z");

        await using var spots = client.GetSpotsAsync().GetAsyncEnumerator();
        Assert.True(await spots.MoveNextAsync().AsTask().WaitAsync(Bound));
        Assert.True(await spots.MoveNextAsync().AsTask().WaitAsync(Bound));
        Assert.Equal("VK2XYZ", spots.Current.DxCall);

        // A pending MoveNextAsync must end with false once the client itself disconnects.
        var waiting = spots.MoveNextAsync().AsTask();
        await client.DisconnectAsync();
        Assert.False(await waiting.WaitAsync(Bound));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task ErrorPaths()
    {
        await using var client = new DxClusterClient();
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendAsync("SH/DX"));
        // SendAsync throws when not connected, but an empty command returns without throwing even
        // then.
        await client.SendAsync(""); // an empty command is ignored

        using (var node = new Node())
        {
            var accept = node.AcceptAsync();
            await client.ConnectAsync("127.0.0.1", node.Port);
            await accept;
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync("127.0.0.1", node.Port));
            await client.DisconnectAsync();
        }

        // Starting and stopping a listener gives a port with nothing listening, so the connection
        // is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        await using var other = new DxClusterClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => other.ConnectAsync("127.0.0.1", port));
        Assert.False(other.IsConnected);
    }
}
