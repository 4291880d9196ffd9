// Prints the spots of a DX cluster node and sends each line typed on standard input to it.
using DxClusterApi;

if (args.Length < 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: DxClusterConsole <host> <port> [login]");
    return 2;
}

await using var client = new DxClusterClient();
try
{
    await client.ConnectAsync(args[0], port, args.Length > 2 ? args[2] : null);
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Failed to connect: {ex.Message}");
    return 1;
}

// Ends when the node closes the connection.
var spots = Task.Run(async () =>
{
    await foreach (var spot in client.GetSpotsAsync())
        Console.WriteLine(spot);
});

// Ends at the end of the input.
var input = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
        await client.SendAsync(line);
});

await Task.WhenAny(spots, input);
return 0;
