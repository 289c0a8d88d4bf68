using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalteRen.Launcher;

/// <summary>
/// Talks to the core service over the local pipe DalteRen.Core, one JSON object a line.
/// </summary>
internal static class CoreClient
{
    internal static async Task<CoreReply> StartAsync(int mode, IProgress<StartupProgress> progress)
    {
        await using var pipe = new NamedPipeClientStream(".", "DalteRen.Core", PipeDirection.InOut, PipeOptions.Asynchronous);
        // Throws TimeoutException when no core is listening within five seconds.
        await pipe.ConnectAsync(5000);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { Command = "start", Mode = mode }) + "\n"));
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        // Lines with a Stage are progress; the first other line is the reply.
        while (await reader.ReadLineAsync() is { } line)
        {
            using var document = JsonDocument.Parse(line);
            if (!document.RootElement.TryGetProperty("Stage", out _))
                return document.RootElement.Deserialize<CoreReply>()!;
            progress.Report(document.RootElement.Deserialize<StartupProgress>()!);
        }
        throw new IOException("The core closed the pipe without a reply.");
    }
}
