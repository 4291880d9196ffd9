/*
 * Runs a WPF window that connects through DxClusterClient, streams spots into a bound list and
 * disconnects. The Connect handler runs the connection inside a Polly pipeline with timeout and
 * retries, then may send SH/DX under a shorter timeout. It then starts a background task that
 * reads spots and hands each one to the UI thread. The client, cancellation source and reader task
 * are fields created on connect and shared with CleanupAsync, which cancels, waits for the reader,
 * disconnects, disposes and clears them. Button enabled states decide which of Connect and
 * Disconnect can be pressed.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DxClusterApi;
using Polly;
using Polly.Retry;
// Explicitly alias Timeout so it doesn't conflict with System.Threading.Timeout
using PollyTimeout = Polly.Timeout;

namespace DxClusterWpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These stay null until a connect starts, and CleanupAsync sets them back to null.
        /// </summary>
        private DxClusterClient? _client;
        private CancellationTokenSource? _cts;
        private Task? _spotTask;

        // Pipelines for resiliency
        private readonly ResiliencePipeline _connectionPipeline;
        private readonly ResiliencePipeline _commandPipeline;

        /// <summary>
        /// Holds both spot lines and bracketed status messages, and the list box displays it; it
        /// must be changed only on the UI thread.
        /// </summary>
        public ObservableCollection<string> Spots { get; } = [];

        public MainWindow()
        {
            InitializeComponent();
            SpotsListBox.ItemsSource = Spots;

            // The handler is an async lambda, so closing the window starts cleanup without the
            // close waiting for it to finish.
            Closed += async (_, __) => await CleanupAsync();

            // Configure resilience pipelines
            _connectionPipeline = new ResiliencePipelineBuilder()
                .AddTimeout(TimeSpan.FromSeconds(15)) // Total overall timeout per attempt
                .AddRetry(new RetryStrategyOptions
                {
                    MaxRetryAttempts = 2, // Retry a couple times for flaky connections
                    Delay = TimeSpan.FromSeconds(1),
                    BackoffType = DelayBackoffType.Exponential,
                    OnRetry = args =>
                    {
                        // Log retries to the UI so the user knows it is trying again
                        Dispatcher.Invoke(() =>
                        {
                            // With MaxRetryAttempts at 2 there are at most three attempts, and
                            // exponential backoff from 1s gives delays of 1s and then 2s;
                            // AttemptNumber counts from zero, hence the +1.
                            Spots.Add($"[Retry] Attempt {args.AttemptNumber + 1} after {args.RetryDelay.TotalSeconds}s delay...");
                        });
                        // Returns a completed ValueTask, since the logging above is synchronous.
                        return default;
                    }
                })
                .Build();

            _commandPipeline = new ResiliencePipelineBuilder()
                .AddTimeout(TimeSpan.FromSeconds(5)) // Short timeout just for sending commands like SH/DX
                .Build();
        }

        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while connecting so a second click cannot start a parallel connection.
            ConnectButton.IsEnabled = false;
            try
            {
                string host = HostTextBox.Text.Trim();
                if (!int.TryParse(PortTextBox.Text.Trim(), out int port))
                {
                    MessageBox.Show("Invalid port number.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A blank login is sent as none.
                string login = LoginTextBox.Text.Trim();

                _client = new DxClusterClient();
                _cts = new CancellationTokenSource();

                // Wrap the connect call in the connection pipeline
                try
                {
                    await _connectionPipeline.ExecuteAsync(async (ct) =>
                    {
                        await _client.ConnectAsync(host, port, string.IsNullOrWhiteSpace(login) ? null : login, null, ct);
                    }, _cts.Token);

                    // Status messages go into the same Spots list as the spot lines.
                    Spots.Add($"[Connected] Successfully connected to {host}:{port}");
                }
                catch (PollyTimeout.TimeoutRejectedException)
                {
                    // Caught before the general handler so a timeout gets its own message; cleanup
                    // then disposes the half-made client and re-enables Connect.
                    MessageBox.Show("Connection timed out.", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    await CleanupAsync();
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to connect: {ex.Message}", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    await CleanupAsync();
                    return;
                }


                DisconnectButton.IsEnabled = true;

                // Optionally: SH/DX
                if (SendShDxCheckBox.IsChecked == true)
                {
                    // Wrap the send command in the command pipeline
                    try
                    {
                        await _commandPipeline.ExecuteAsync(async (ct) =>
                        {
                            await _client.SendAsync("SH/DX");
                        }, _cts.Token);
                    }
                    catch (Exception ex)
                    {
                        // A failed SH/DX is only reported and does not abort the connection or the
                        // spot reader.
                        Spots.Add($"[Warning] Failed to send SH/DX: {ex.Message}");
                    }
                }

                // Start the spot-reading task
                _spotTask = Task.Run(async () =>
                {
                    try
                    {
                        // Runs on the thread pool; _spotTask is kept so CleanupAsync can wait for
                        // this loop to end before disposing the client.
                        await foreach (var spot in _client.GetSpotsAsync(_cts.Token))
                        {
                            // Marshal to UI thread
                            string line = spot.ToString();
                            // The string is built on the background thread, and only the
                            // collection change is marshalled, as WPF requires.
                            await Dispatcher.InvokeAsync(() => Spots.Add(line));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling _cts in CleanupAsync is the normal way this loop ends.
                        await Dispatcher.InvokeAsync(() => Spots.Add("[Disconnected] Spot stream ended."));
                    }
                    catch (Exception ex)
                    {
                        await Dispatcher.InvokeAsync(() => Spots.Add($"[Error] {ex.Message}"));
                    }
                });
            }
            finally
            {
                // After a successful connect Disconnect is enabled, so Connect stays off; on a bad
                // port or a failed connect it comes back on.
                ConnectButton.IsEnabled = !DisconnectButton.IsEnabled;
            }
        }

        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            await CleanupAsync();
        }

        /// <summary>
        /// Order matters: cancel, wait for the reader, then disconnect and dispose, so the reader
        /// never uses a disposed client.
        /// </summary>
        private async Task CleanupAsync()
        {
            // Prevent double-execute
            DisconnectButton.IsEnabled = false;
            try
            {
                _cts?.Cancel();

                if (_spotTask != null)
                {
                    try
                    {
                        // Resumes on the UI thread so the later button and field updates run
                        // there.
                        await _spotTask.ConfigureAwait(true);
                    }
                    catch
                    {
                        // Swallow
                    }
                }

                if (_client is not null)
                {
                    try
                    {
                        // Disconnect errors are swallowed so DisposeAsync still runs.
                        await _client.DisconnectAsync();
                    }
                    catch { /* swallow */ }
                    await _client.DisposeAsync();
                }
            }
            finally
            {
                // Clearing state in finally lets the next connect start fresh even if disposal
                // throws.
                _spotTask = null;
                _cts?.Dispose();
                _cts = null;
                _client = null;
                ConnectButton.IsEnabled = true;
            }
        }
    }
}
