/*
 * Defines the client contract: connect with optional login lines, disconnect, send raw commands,
 * and receive spots either as an event or as an async stream. Disposal is asynchronous.
 */
namespace DxClusterApi;

public interface IDxClusterClient : IAsyncDisposable
{
    Task ConnectAsync(string host, int port, string? login = null, string? password = null,
        CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);

    bool IsConnected { get; }

    Task SendAsync(string command, CancellationToken cancellationToken = default);

    event EventHandler<SpotRecord> SpotReceived;

    IAsyncEnumerable<SpotRecord> GetSpotsAsync(CancellationToken cancellationToken = default);
}
