/*
 * Declares immutable positional records that hold launcher state: a CoreReply wraps an ok flag, a
 * code and a CoreSnapshot, plus optional unbind, message, startup and driver parts that stay null
 * unless supplied.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalteRen.Launcher;

internal sealed record CoreSnapshot(bool Configured,bool Connected,bool Authenticated,string Account,string Announcement,string Version,string LatestVersion,Product[] Products,LauncherUpdateFile? UpdateFile=null);
internal sealed record Product(string Name);
internal sealed record LauncherUpdateFile(string Url,string FileName,long Size,string Sha256);
/// <summary>
/// CostSeconds and CooldownSeconds are unsigned, so negative durations cannot be represented.
/// </summary>
internal sealed record UnbindPreview(bool CanUnbind,ulong CostSeconds,ulong CooldownSeconds);
internal sealed record StartupProgress(string Stage,int Percent);
internal sealed record StartupOutcome(bool ReusedCore,bool CacheDeleted,string Message);
internal sealed record DriverState(bool Loaded);
internal sealed record CoreReply(bool Ok,string Code,CoreSnapshot Snapshot,UnbindPreview? Unbind=null,string? Message=null,StartupOutcome? Startup=null,DriverState? Driver=null);
