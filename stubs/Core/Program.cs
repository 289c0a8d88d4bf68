// Stand-in for the core service, which signs in to a server and loads a driver; neither exists
// here. It serves the pipe DalteRen.Core as the launcher's CoreClient expects, reports no sign-in
// and no products, and, with --latest VERSION --update FILE --url HTTPS-URL, announces FILE as a
// newer launcher.
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using DalteRen.Launcher;

string? Option(string name) =>
    Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;

LauncherUpdateFile? updateFile = null;
if (Option("--update") is { } path && Option("--url") is { } url)
{
    using var file = File.OpenRead(path);
    updateFile = new(url, "DalteRen.Launcher.exe", file.Length, Convert.ToHexString(SHA256.HashData(file)));
}
var snapshot = new CoreSnapshot(true, false, false, "", "",
    Assembly.GetExecutingAssembly().GetName().Version!.ToString(3), Option("--latest") ?? "", [], updateFile);
var cache = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalteRen", "Core", "Cache");
var started = false;

var next = new NamedPipeServerStream(
    "DalteRen.Core", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
while (true)
{
    next.WaitForConnection();
    using var pipe = next;
    // The next instance listens before this one closes, so a client that connects again at once
    // is not refused.
    next = new NamedPipeServerStream(
        "DalteRen.Core", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
    try
    {
        using var reader = new StreamReader(pipe, leaveOpen: true);
        var request = JsonSerializer.Deserialize<Request>(reader.ReadLine() ?? "null");
        if (request?.Command != "start")
        {
            Send(pipe, new CoreReply(false, "unknown-command", snapshot));
            continue;
        }
        Send(pipe, new StartupProgress("Starting the core", 50));
        var cacheDeleted = false;
        if (request.Mode == 2 && Directory.Exists(cache))
        {
            Send(pipe, new StartupProgress("Clearing the cache", 75));
            Directory.Delete(cache, true);
            cacheDeleted = true;
        }
        Send(pipe, new CoreReply(true, "ok", snapshot, Startup: new StartupOutcome(started, cacheDeleted,
            started ? "The running core was reused." : "The core has started.")));
        started = true;
    }
    catch (Exception exception) when (exception is IOException or JsonException)
    {
        Console.Error.WriteLine(exception.Message);
    }
}

static void Send(Stream pipe, object line)
{
    pipe.Write(JsonSerializer.SerializeToUtf8Bytes(line));
    pipe.WriteByte((byte)'\n');
}

internal sealed record Request(string? Command, int Mode);
