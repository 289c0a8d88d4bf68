using System;
using Microsoft.Win32;
using Xunit;

namespace DalteRen.Launcher.Tests;

public class LauncherSettingsTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test starts from an empty key.
    /// </summary>
    private readonly string path = @"Software\DalteRen\Tests\" + Guid.NewGuid().ToString("N");

    [Fact]
    public void SaveModeStoresModesOneAndTwoOnly()
    {
        Assert.True(LauncherSettings.SaveMode(2, path));
        Assert.Equal(2, LauncherSettings.LoadMode(path));
        Assert.False(LauncherSettings.SaveMode(3, path));
        Assert.Equal(2, LauncherSettings.LoadMode(path));
        Assert.True(LauncherSettings.SaveMode(1, path));
        Assert.Equal(1, LauncherSettings.LoadMode(path));
    }

    [Fact]
    public void LoadModeFallsBackToOne()
    {
        Assert.Equal(1, LauncherSettings.LoadMode(path));
        // Stored as a string rather than a DWord, so LoadMode ignores it and returns 1.
        Registry.CurrentUser.CreateSubKey(path).SetValue("StartupMode", "2", RegistryValueKind.String);
        Assert.Equal(1, LauncherSettings.LoadMode(path));
    }
}
