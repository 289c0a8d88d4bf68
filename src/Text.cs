using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DalteRen.Launcher;

/// <summary>
/// The launcher's UI strings, read from the embedded Text.json: one flat object of English
/// strings, key to text.
/// </summary>
internal sealed class Text
{
    internal static Text Current { get; } = new();

    private Dictionary<string, string> strings = new();

    internal string this[string key] => strings[key];

    internal void Load()
    {
        using var stream = typeof(Text).Assembly.GetManifestResourceStream("DalteRen.Launcher.Text.json")
            ?? throw new InvalidOperationException("Text.json is not embedded.");
        strings = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? throw new InvalidOperationException("Text.json is empty.");
    }
}
