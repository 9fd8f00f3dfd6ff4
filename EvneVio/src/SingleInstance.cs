using System.IO.Pipes;
using EvneVio.Core;

namespace EvneVio;

/// <summary>
/// Single-instance hand-off over a named pipe: the first instance listens, a later one sends it a
/// message (such as "SHOW") and exits.
/// </summary>
public static class SingleInstance
{
    private static readonly string PipeName = $"{BuildEnvironment.SingleInstanceBaseName}.{Environment.UserName}";

    /// <summary>
    /// Hand a message to a running instance. Returns false when none is listening.
    /// </summary>
    public static bool TrySend(string message, int timeoutMs = 500)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(timeoutMs);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(message);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Listen for messages from later instances until cancelled, passing each one to the handler.
    /// </summary>
    public static async Task StartServerAsync(Func<string, Task> handler, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(server);
                var message = await reader.ReadLineAsync(ct);
                if (message != null)
                    await handler(message.Trim());
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                await Task.Delay(500, CancellationToken.None);
            }
        }
    }
}
