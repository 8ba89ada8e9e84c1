/*
 * Looks up the DayZ_x64 processes and reports whether any is alive, or alive with a main window;
 * every Process fetched is disposed afterwards.
 */
using System.Diagnostics;

namespace StalkerLauncher.Services;

/// <summary>Запущена ли DayZ и показала ли она окно.</summary>
public static class GameProcess
{
    public const string Name = "DayZ_x64";

    public static bool IsRunning() => Any(_ => true);

    public static bool IsWindowUp() => Any(p => p.MainWindowHandle != IntPtr.Zero);

    private static bool Any(Func<Process, bool> test)
    {
        var all = Process.GetProcessesByName(Name);
        try
        {
            return all.Any(p =>
            {
                // A process that exits or refuses access during the check throws here and counts
                // as no match.
                try { return !p.HasExited && test(p); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
            });
        }
        finally
        {
            foreach (var p in all) p.Dispose();
        }
    }
}
