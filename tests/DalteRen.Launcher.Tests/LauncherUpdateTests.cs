/*
 * Covers the update path: argument checks in Apply, version comparison in IsNewer, removal of old
 * staging folders, and metadata checks in StageAndStartAsync. Tests work under the Updates folder
 * in local app data and delete what they create in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DalteRen.Launcher.Tests;

public class LauncherUpdateTests
{
    private static readonly string UpdateRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalteRen", "Updates");

    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest in hex.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    [Fact]
    public void ApplyRejectsMalformedArgumentsAndAForeignHelper()
    {
        // Each case breaks one rule: no arguments, no hash, wrong verb, zero in either number
        // slot, a non-hex hash, or the unknown trailing flag --restart.
        string[][] malformed =
        [
            [],
            ["--apply-update", "s", "t", "1", "10"],
            ["--other", "s", "t", "1", "10", Hash],
            ["--apply-update", "s", "t", "0", "10", Hash],
            ["--apply-update", "s", "t", "1", "0", Hash],
            ["--apply-update", "s", "t", "1", "10", "xyz"],
            ["--apply-update", "s", "t", "1", "10", Hash, "--restart"],
        ];
        // Exit code 2 marks every rejected call.
        foreach (var args in malformed) Assert.Equal(2, LauncherUpdate.Apply(args));

        // Well formed, but this test host is not the staged helper beside the source.
        var folder = Directory.CreateDirectory(Path.Combine(UpdateRoot, Guid.NewGuid().ToString("N"))).FullName;
        var targetFolder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var source = Path.Combine(folder, "DalteRen.Launcher.exe");
            var target = Path.Combine(targetFolder, "DalteRen.Launcher.exe");
            File.WriteAllText(source, "new");
            File.WriteAllText(target, "old");
            var sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("new")));
            // Arguments are well formed, with this test's own process ID and --no-restart, yet
            // Apply returns 2 and the target keeps its old text.
            Assert.Equal(2, LauncherUpdate.Apply(
                ["--apply-update", source, target, Environment.ProcessId.ToString(), "3", sha256, "--no-restart"]));
            Assert.Equal("old", File.ReadAllText(target));
        }
        finally
        {
            Directory.Delete(folder, true);
            Directory.Delete(targetFolder, true);
        }
    }

    [Fact]
    public void IsNewerComparesWithTheLauncherVersion()
    {
        // Holds only while the launcher's own version sits between 1.0.3 and 1.0.4; text that is
        // no version compares as not newer.
        Assert.True(LauncherUpdate.IsNewer("1.0.4"));
        Assert.False(LauncherUpdate.IsNewer("1.0.3"));
        Assert.False(LauncherUpdate.IsNewer("not a version"));
    }

    [Fact]
    public void CleanupOldRunsRemovesOnlyOldGuidFoldersHoldingTheKnownFiles()
    {
        string Stage(string name, bool old, params string[] files)
        {
            var directory = Directory.CreateDirectory(Path.Combine(UpdateRoot, name)).FullName;
            foreach (var file in files) File.WriteAllText(Path.Combine(directory, file), "x");
            // Backdated two days so the folder counts as old.
            if (old) Directory.SetCreationTimeUtc(directory, DateTime.UtcNow.AddDays(-2));
            return directory;
        }
        var known = new[] { "DalteRen.Launcher.exe", "DalteRen.Launcher.Update.exe" };
        // Only stale is old, GUID-named and holding the known files; each other folder misses one
        // of those three conditions.
        var stale = Stage(Guid.NewGuid().ToString("N"), true, known);
        var fresh = Stage(Guid.NewGuid().ToString("N"), false, known);
        var notGuid = Stage("not-a-guid-" + Guid.NewGuid().ToString("N"), true, known);
        var other = Stage(Guid.NewGuid().ToString("N"), true, "notes.txt");
        try
        {
            LauncherUpdate.CleanupOldRuns();
            Assert.False(Directory.Exists(stale));
            Assert.True(Directory.Exists(fresh));
            Assert.True(Directory.Exists(notGuid));
            Assert.True(Directory.Exists(other));
        }
        finally
        {
            foreach (var directory in new[] { stale, fresh, notGuid, other })
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task StageAndStartChecksMetadataThenTheRunningExecutable()
    {
        // Folders are counted so the invalid cases can be shown to leave no staging folder behind.
        var before = Directory.Exists(UpdateRoot) ? Directory.GetDirectories(UpdateRoot).Length : 0;
        // Each entry differs from the good metadata in one field: file name, zero size, non-hex
        // hash, or a plain http address.
        LauncherUpdateFile[] invalid =
        [
            new("https://example.test/u", "other.exe", 10, Hash),
            new("https://example.test/u", "DalteRen.Launcher.exe", 0, Hash),
            new("https://example.test/u", "DalteRen.Launcher.exe", 10, "xyz"),
            new("http://example.test/u", "DalteRen.Launcher.exe", 10, Hash),
        ];
        foreach (var file in invalid)
            await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdate.StageAndStartAsync(file));
        Assert.Equal(before, Directory.Exists(UpdateRoot) ? Directory.GetDirectories(UpdateRoot).Length : 0);

        // Good metadata, but the running executable is this test host, not the launcher.
        await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherUpdate.StageAndStartAsync(
            new("https://example.test/u", "DalteRen.Launcher.exe", 10, Hash)));
    }
}
