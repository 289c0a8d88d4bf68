/*
 * Stores a startup mode of 1 or 2 as a DWORD under HKCU, and reads back 1 when the value is
 * missing, unreadable or anything else.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DalteRen.Launcher;

internal static class LauncherSettings
{
    internal static int LoadMode(string path = @"Software\DalteRen\Launcher")
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            // A DWORD reads back as a boxed int, so only exactly 2 yields 2; strings or other
            // numbers give 1.
            return key?.GetValue("StartupMode") is 2
                ? 2
                : 1;
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        return 1;
    }

    internal static bool SaveMode(int mode, string path = @"Software\DalteRen\Launcher")
    {
        if (mode is not 1 and not 2)
            return false;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(path);
            key.SetValue("StartupMode", mode, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Access or I/O failures are reported as false rather than thrown.
            return false;
        }
    }
}
