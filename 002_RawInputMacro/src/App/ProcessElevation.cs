/*
 * Administrator rights for IP control: whether this process has them, whether a start must relaunch
 * itself elevated, the relaunch itself, and the wait for the instance being replaced.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace App;

internal static class ProcessElevation
{
    /// <summary>Blocks until the process with this id has exited; no id, or no such process, returns at once.</summary>
    public static void WaitForProcessExit(int? processId)
    {
        if (processId is not int id) return;
        try
        {
            using var process = Process.GetProcessById(id);
            process.WaitForExit();
        }
        catch (ArgumentException)
        {
            // The process has already exited.
        }
    }

    /// <summary>
    /// A start relaunches itself elevated only when IP control is on, the process is not already
    /// elevated, and the start is not itself a resumed one.
    /// </summary>
    public static bool AllowsLaunch(bool ipControlEnabled, bool isElevated, bool resume) =>
        ipControlEnabled && !isElevated && !resume;

    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Starts this program again as administrator with the given options. Returns null once the new
    /// instance has started, else why it could not (for example, the elevation prompt was refused).
    /// </summary>
    public static string? RestartElevated(LaunchOptions options)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, options.ToCommandLine())
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            return null;
        }
        catch (Win32Exception ex)
        {
            return ex.Message;
        }
    }
}
