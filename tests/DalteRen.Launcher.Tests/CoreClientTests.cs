using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace DalteRen.Launcher.Tests;

public class CoreClientTests
{
    [Fact]
    public async Task StartReportsProgressClearsTheCacheAndReusesTheCore()
    {
        // A file is seeded so the cache folder exists; mode 2 deletes it only when present.
        var cache = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalteRen", "Core", "Cache"));
        File.WriteAllText(Path.Combine(cache.FullName, "entry"), "x");
        using var core = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "DalteRen.Core.dll")]);
        try
        {
            var stages = new List<StartupProgress>();
            // No wait after Process.Start: ConnectAsync waits up to five seconds for the pipe to
            // appear.
            var reply = await CoreClient.StartAsync(2, new SynchronousProgress(stages.Add));
            Assert.NotEmpty(stages);
            Assert.True(reply.Ok);
            Assert.False(reply.Startup!.ReusedCore);
            Assert.True(reply.Startup.CacheDeleted);
            Assert.False(Directory.Exists(cache.FullName));
            Assert.False(reply.Snapshot.Authenticated);
            Assert.Empty(reply.Snapshot.Products);

            var second = await CoreClient.StartAsync(1, new SynchronousProgress(stages.Add));
            // The core sets its started flag after the first reply, so the second run reports
            // reuse; mode 1 leaves the cache alone.
            Assert.True(second.Startup!.ReusedCore);
            Assert.False(second.Startup.CacheDeleted);
        }
        finally
        {
            core.Kill();
            core.WaitForExit();
        }
    }

    [Fact]
    public async Task StartWithNoCoreListeningTimesOut()
    {
        await Assert.ThrowsAsync<TimeoutException>(() =>
            CoreClient.StartAsync(1, new SynchronousProgress(_ => { })));
    }

    // Progress<T> posts to the thread pool; this one reports in order, before the reply returns.
    private sealed class SynchronousProgress(Action<StartupProgress> report) : IProgress<StartupProgress>
    {
        public void Report(StartupProgress value) => report(value);
    }
}
