// Stand-in for Microsoft.Win32.Registry in the test build only: the real registry exists on
// Windows alone. Keys and values are kept in memory, each key under its full path.
using System;
using System.Collections.Generic;

namespace Microsoft.Win32;

internal enum RegistryValueKind { String, DWord }

internal static class Registry
{
    internal static readonly RegistryKey CurrentUser = new();
}

internal sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

    internal RegistryKey? OpenSubKey(string path) => subKeys.GetValueOrDefault(path);

    internal RegistryKey CreateSubKey(string path)
    {
        if (!subKeys.TryGetValue(path, out var key)) subKeys[path] = key = new();
        return key;
    }

    internal object? GetValue(string name) => values.GetValueOrDefault(name);

    internal void SetValue(string name, object value, RegistryValueKind kind) => values[name] = value;

    public void Dispose() { }
}
