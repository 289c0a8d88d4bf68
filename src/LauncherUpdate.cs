/*
 * Downloads, verifies and installs a replacement launcher executable through a two-process
 * handoff. StageAndStartAsync checks the update metadata and streams the HTTPS download, hashing
 * it, into a fresh GUID-named folder under the per-user update root. It then copies the running
 * executable beside the download as a helper and starts it with the --apply-update argument list.
 * In the helper, App routes that argument to Apply, which validates arguments and folder layout,
 * waits for the original launcher to exit, re-verifies size and SHA-256, swaps the file in and
 * restarts it. CleanupOldRuns removes staging folders older than a day.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalteRen.Launcher;

internal static class LauncherUpdate
{
    private const string ApplyArgument = "--apply-update";
    private const string LauncherFileName = "DalteRen.Launcher.exe";
    /// <summary>
    /// Upper bound on a package size, 512 MiB (536,870,912 bytes), enforced both when staging and
    /// when applying.
    /// </summary>
    private const long MaximumBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Apply requires the helper's folder to be a direct child of this root, and Apply's failure
    /// log is written here.
    /// </summary>
    private static readonly string UpdateRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalteRen",
        "Updates");

    /// <summary>
    /// Only the first argument is checked here; Apply validates the rest.
    /// </summary>
    internal static bool IsApplyInvocation(IReadOnlyList<string> args) =>
        args.Count > 0 && args[0] == ApplyArgument;

    internal static bool IsNewer(string latestVersion)
    {
        if (!Version.TryParse(latestVersion, out var remote)) return false;
        // Falls back to a fixed version when the assembly carries none.
        var local = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 3);
        return remote > local;
    }

    internal static void CleanupOldRuns()
    {
        try
        {
            // Never follow attacker-planted reparse points during update housekeeping.
            if (!Directory.Exists(UpdateRoot) || IsReparsePoint(UpdateRoot)) return;
            foreach (var directory in Directory.EnumerateDirectories(UpdateRoot))
            {
                // Skips folders not named as a 32-digit GUID in the "N" format StageAndStartAsync
                // creates, reparse points, and folders created less than a day ago, so recent
                // staging folders are left alone.
                if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)
                    || IsReparsePoint(directory)
                    || DateTime.UtcNow - Directory.GetCreationTimeUtc(directory) < TimeSpan.FromDays(1))
                    continue;
                try
                {
                    // Only the two files StageAndStartAsync writes are deleted; the non-recursive
                    // Directory.Delete then throws on any other content, and that folder is
                    // silently skipped.
                    foreach (var filename in new[] { LauncherFileName, "DalteRen.Launcher.Update.exe" })
                    {
                        var path = Path.Combine(directory, filename);
                        if (File.Exists(path) && !IsReparsePoint(path)) File.Delete(path);
                    }
                    Directory.Delete(directory);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static async Task<bool> StageAndStartAsync(LauncherUpdateFile file)
    {
        // Metadata must name the launcher file and give a size in 1..MaximumBytes, a 64-character
        // hex SHA-256 and an absolute https URL; otherwise nothing is downloaded.
        if (file.FileName != LauncherFileName
            || file.Size is <= 0 or > MaximumBytes
            || file.Sha256.Length != 64
            || !file.Sha256.All(Uri.IsHexDigit)
            || !Uri.TryCreate(file.Url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Invalid launcher update metadata.");

        var current = Environment.ProcessPath
            ?? throw new InvalidOperationException("Launcher path unavailable.");
        var currentPath = Path.GetFullPath(current);
        // The helper is a copy of this executable, so the current process must itself be the
        // launcher file.
        if (Path.GetFileName(currentPath) != LauncherFileName)
            throw new InvalidOperationException("Launcher path is unexpected.");

        // Fixed root without TEMP discovery; every update gets a fresh GUID directory.
        Directory.CreateDirectory(UpdateRoot);
        var folder = Path.Combine(UpdateRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var downloaded = Path.Combine(folder, LauncherFileName);
        try
        {
            // Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode and only
            // the validated URL is fetched.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Content-Length is compared only when the server sends it; the read loop enforces the
            // size either way.
            if (response.Content.Headers.ContentLength is { } length && length != file.Size)
                throw new InvalidDataException("Launcher update size does not match the server metadata.");
            await using var source = await response.Content.ReadAsStreamAsync();
            // CreateNew throws if the file already exists, so the download always lands in a new
            // file.
            await using (var destination = new FileStream(downloaded, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1024 * 1024];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) != 0)
                {
                    total += read;
                    // Stops as soon as the body passes the expected size: with file.Size 1000, a
                    // 1024-byte body throws after the first read, before anything is hashed or
                    // written.
                    if (total > file.Size) throw new InvalidDataException("Launcher update exceeds the expected size.");
                    hash.AppendData(buffer, 0, read);
                    await destination.WriteAsync(buffer.AsMemory(0, read));
                }
                await destination.FlushAsync();
                // Flush(true) forces the bytes to disk before the helper is started to read them.
                destination.Flush(true);
                // A short body also fails here because total must equal the size exactly; the
                // hashes are compared in fixed time.
                if (total != file.Size || !CryptographicOperations.FixedTimeEquals(
                        hash.GetHashAndReset(), Convert.FromHexString(file.Sha256)))
                    throw new CryptographicException(
                        "Launcher update SHA-256 verification failed.");
            }

            var helperSource = Path.Combine(folder, "DalteRen.Launcher.Update.exe");
            // The helper is a byte copy of the running launcher under the helper name that Apply
            // checks for.
            File.Copy(currentPath, helperSource);
            var startInfo = new ProcessStartInfo(helperSource)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The order matches what Apply reads: flag, package, target, this process id, size,
            // hash. With no seventh --no-restart argument, Apply restarts the launcher.
            string[] arguments =
            [
                ApplyArgument,
                downloaded,
                currentPath,
                Environment.ProcessId.ToString(),
                file.Size.ToString(System.Globalization.CultureInfo.InvariantCulture),
                file.Sha256
            ];
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Could not start the update helper.");
            // Returns once the helper has started; Apply waits for this process to exit before it
            // replaces the file.
            return true;
        }
        catch
        {
            // Staged files and the folder are removed best-effort, then the original exception is
            // rethrown.
            try
            {
                File.Delete(downloaded);
                File.Delete(Path.Combine(folder, "DalteRen.Launcher.Update.exe"));
                Directory.Delete(folder);
            }
            catch (IOException) { }
            throw;
        }
    }

    internal static int Apply(IReadOnlyList<string> args)
    {
        string? target = null;
        try
        {
            // Expected layout: [1] package, [2] target, [3] positive process id, [4] size in
            // 1..MaximumBytes, [5] 64-hex SHA-256, and an optional [6] "--no-restart". Anything
            // else returns 2 without touching files.
            if (args.Count is not 6 and not 7
                || !IsApplyInvocation(args)
                || !int.TryParse(args[3], out var processId) || processId <= 0
                || !long.TryParse(args[4], out var expectedSize)
                || expectedSize is <= 0 or > MaximumBytes
                || args[5].Length != 64
                || !args[5].All(Uri.IsHexDigit)
                || args.Count == 7 && args[6] != "--no-restart")
                return 2;

            var source = Path.GetFullPath(args[1]);
            target = Path.GetFullPath(args[2]);
            var helper = Path.GetFullPath(Environment.ProcessPath ?? "");
            var owningFolder = Path.GetDirectoryName(source)!;
            // Package and helper must share a GUID-named folder directly under UpdateRoot, each
            // path must carry its expected file name, and none of the checked paths may be a
            // reparse point.
            if (!string.Equals(Path.GetFileName(source), LauncherFileName, StringComparison.Ordinal)
                || !string.Equals(Path.GetFileName(target), LauncherFileName, StringComparison.Ordinal)
                || !string.Equals(Path.GetFileName(helper), "DalteRen.Launcher.Update.exe", StringComparison.Ordinal)
                || !PathEquals(Path.GetDirectoryName(helper), owningFolder)
                || !PathEquals(Path.GetDirectoryName(owningFolder), UpdateRoot)
                || !Guid.TryParseExact(Path.GetFileName(owningFolder), "N", out _)
                || IsReparsePoint(owningFolder)
                || IsReparsePoint(source)
                || IsReparsePoint(target)
                || IsReparsePoint(Path.GetDirectoryName(target)!))
                return 2;
            VerifyPackage(source, expectedSize, args[5]);

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which here
                // means the launcher has already exited, so the wait is skipped.
                using var parent = Process.GetProcessById(processId);
                if (!parent.WaitForExit(TimeSpan.FromSeconds(90)))
                    throw new TimeoutException("Launcher did not exit for update.");
            }
            catch (ArgumentException) { }

            // Verified again after the wait, so a change to the package during the wait stops the
            // update.
            VerifyPackage(source, expectedSize, args[5]);
            // Unique temporary copy placed beside the target.
            var replacement = target + ".update." + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(source, replacement);
                // The copy itself is hashed before File.Replace installs it; the old launcher is
                // kept as a .previous file.
                VerifyPackage(replacement, expectedSize, args[5]);
                File.Replace(replacement, target, target + ".previous", ignoreMetadataErrors: true);
            }
            finally
            {
                // Removes the temporary copy if Replace did not consume it; deleting a file that
                // no longer exists does not throw.
                try { File.Delete(replacement); } catch (IOException) { }
            }
            // Exit code 0 means success, and App passes it to Shutdown.
            if (args.Count == 6) StartLauncher(target, updateFailed: false);
            return 0;
        }
        catch (Exception exception)
        {
            try
            {
                Directory.CreateDirectory(UpdateRoot);
                // Only the latest failure is kept, overwriting any earlier log.
                File.WriteAllText(Path.Combine(UpdateRoot, "last-error.txt"), exception.ToString());
            }
            catch { }
            // Restarts with --update-failed unless --no-restart was given or the target path was
            // never resolved.
            if (args.Count != 7 && target != null)
            {
                if (File.Exists(target))
                {
                    try { StartLauncher(target, updateFailed: true); } catch { }
                }
            }
            return 2;
        }
    }

    private static void VerifyPackage(string path, long size, string sha256)
    {
        // Size is checked first, so a file of the wrong length is never hashed.
        if (new FileInfo(path).Length != size) throw new InvalidDataException("Update package size changed.");
        using var stream = File.OpenRead(path);
        if (!CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(stream), Convert.FromHexString(sha256)))
            throw new CryptographicException("Update package hash changed.");
    }

    /// <summary>
    /// Compares full paths case-insensitively.
    /// </summary>
    private static bool PathEquals(string? first, string? second) =>
        string.Equals(Path.GetFullPath(first!), Path.GetFullPath(second!),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GetAttributes throws for a missing path, so a missing target sends Apply into its error
    /// path.
    /// </summary>
    private static bool IsReparsePoint(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static void StartLauncher(string target, bool updateFailed)
    {
        var startInfo = new ProcessStartInfo(target)
        {
            WorkingDirectory = Path.GetDirectoryName(target),
            UseShellExecute = false,
        };
        // App sets its update-failed flag only when this is the sole argument.
        if (updateFailed) startInfo.ArgumentList.Add("--update-failed");
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Could not restart the launcher.");
    }
}
