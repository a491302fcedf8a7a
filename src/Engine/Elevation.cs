using System.Diagnostics;
using System.Security.Principal;

namespace Lanvonex.Setup.Engine;

// Helpers for checking administrator rights and re-launching the process elevated through a
// UAC prompt.
public static class Elevation {
    // True when the current process holds the local administrators group.
    public static bool IsElevated() {
        using WindowsIdentity Current = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(Current).IsInRole(WindowsBuiltInRole.Administrator);
    }

    // Re-launches this same executable with the given arguments through ShellExecute's `runas`
    // verb, which is the documented way to get a UAC elevation prompt out of a normal process.
    // Returns false when the user declines or the prompt cannot run. UseShellExecute is required
    // for the verb to apply.
    public static bool TryRelaunchElevated(string[] Args) {
        // ProcessPath can be null; an empty path returns false before any prompt appears.
        string ExePath = Environment.ProcessPath ?? "";
        if (ExePath.Length == 0) { return false; }

        ProcessStartInfo StartInfo = new(ExePath) {
            UseShellExecute = true,
            Verb = "runas",
        };
        // ArgumentList keeps each argument separate, so arguments containing spaces reach the
        // elevated process intact.
        foreach (string Arg in Args) {
            StartInfo.ArgumentList.Add(Arg);
        }

        try {
            // With shell execute, Process.Start can return null without starting a new process;
            // that counts as a failed relaunch.
            return Process.Start(StartInfo) is not null;
        }
        catch (System.ComponentModel.Win32Exception) {
            // ERROR_CANCELLED — the person chose No on the UAC prompt.
            return false;
        }
    }
}
