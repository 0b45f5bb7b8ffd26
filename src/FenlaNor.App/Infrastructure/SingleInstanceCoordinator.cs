using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace FenlaNor.App.Infrastructure;

/// <summary>
/// The first process to open the named mutex is primary and serves a named pipe; a later launch
/// forwards its request there. The version and the user's name are part of both names, so other
/// versions and other users never meet.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private const int ConnectTimeoutMilliseconds = 5000;
    private const PipeOptions Options = PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly;
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private CancellationTokenSource? _listening;
    private Task _listenLoop = Task.CompletedTask;

    public SingleInstanceCoordinator(string version)
    {
        // Kept short: on Linux the pipe is a socket whose path has a length limit.
        _pipeName = $"FenlaNor.{version}.{Environment.UserName}";
        // Held open until Dispose and never acquired.
        _mutex = new Mutex(false, $"Local\\{_pipeName}", out bool createdNew);
        IsPrimary = createdNew;
    }

    public bool IsPrimary { get; }

    public void StartListening(Func<IpcMessage, Task> handler)
    {
        _listening = new CancellationTokenSource();
        _listenLoop = Task.Run(() => ListenAsync(handler, _listening.Token));
    }

    public async Task ForwardAsync(IpcMessage message)
    {
        await using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, Options);
        // Waits for a primary that is still starting; throws TimeoutException when none answers.
        await client.ConnectAsync(ConnectTimeoutMilliseconds);
        await client.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n"));
        await client.FlushAsync();
        // The primary answers one byte once it has read the message.
        if (await client.ReadAsync(new byte[1]) == 0)
        {
            throw new IOException("FenlaNor closed the connection before it read the request.");
        }
    }

    public async Task StopAsync()
    {
        _listening?.Cancel();
        await _listenLoop;
    }

    public void Dispose()
    {
        _listening?.Cancel();
        _mutex.Dispose();
    }

    private async Task ListenAsync(Func<IpcMessage, Task> handler, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    _pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, Options);
                await server.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(server, leaveOpen: true);
                string? line = await reader.ReadLineAsync(cancellationToken);
                IpcMessage? message = line is null ? null : JsonSerializer.Deserialize<IpcMessage>(line);
                if (message is not null && (message.Command != IpcCommand.Mount || message.Path is not null))
                {
                    // Not awaited, so a handler's wait never keeps the next launch from connecting.
                    _ = RunHandlerAsync(handler, message);
                }

                await server.WriteAsync(new byte[] { 1 }, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is JsonException or IOException)
            {
                // A malformed message or a dropped connection ends only that connection.
                Trace.WriteLine(exception);
            }
        }
    }

    private static async Task RunHandlerAsync(Func<IpcMessage, Task> handler, IpcMessage message)
    {
        try
        {
            await handler(message);
        }
        catch (Exception exception)
        {
            Trace.WriteLine(exception);
        }
    }
}
