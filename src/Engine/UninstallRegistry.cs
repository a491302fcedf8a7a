/*
 * Creates or deletes the machine-wide uninstall entry under HKLM that lists the program among
 * installed programs. Write fills the display, location and uninstall values, and its uninstall
 * command runs the given setup executable with --uninstall. Remove deletes the whole key.
 */
using System;
using Microsoft.Win32;

namespace Lanvonex.Setup.Engine;

/// <summary>
/// Programlar ve Özellikler kaydı.
/// </summary>
public static class UninstallRegistry
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SyvaLor";

    public static void Write(SetupPaths Paths, Version Version, string SetupExe)
    {
        // CreateSubKey opens the key if it already exists, so a reinstall overwrites the values.
        using var Key = Registry.LocalMachine.CreateSubKey(KeyPath, writable: true)!;
        Key.SetValue("DisplayName", "SyvaLor");
        Key.SetValue("DisplayVersion", Version.ToString(3));
        Key.SetValue("Publisher", "Örnek Yazılım A.Ş.");
        Key.SetValue("InstallLocation", Paths.Root);
        Key.SetValue("DisplayIcon", SetupExe);
        // The quotes keep a path that contains spaces as one argument.
        Key.SetValue("UninstallString", $"\"{SetupExe}\" --uninstall");
        Key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        Key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        Key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    /// <summary>
    /// With throwOnMissingSubKey false, a missing key is ignored, so repeated calls are harmless.
    /// </summary>
    public static void Remove() => Registry.LocalMachine.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
}
