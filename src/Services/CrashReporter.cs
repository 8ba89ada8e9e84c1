using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace StalkerLauncher.Services;

/// <summary>
/// Makes launcher crashes visible.
/// </summary>
/// <remarks>
/// With no console attached, a crash would otherwise end the process without a trace.
/// Every failure is therefore appended to
/// <c>%LocalAppData%\StalkerDayZLauncher\logs\crash.log</c>. The entry records the OS,
/// the .NET runtime and the process architecture. The user is then shown a message box.
///
/// Only the first failure shows a dialog. Later ones go to the log only, so that one
/// fault cannot stack many message boxes.
/// </remarks>
public static class CrashReporter
{
    private const int MaxLogBytes = 512 * 1024;
    private const int MaxMessageChars = 700;

    private static readonly object Gate = new();
    private static bool _shown;

    public static string LogDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "StalkerDayZLauncher", "logs");

    public static string LogPath => Path.Combine(LogDirectory, "crash.log");

    /// <summary>
    /// Writes the failure to the log and, unless a dialog has already been shown,
    /// tells the user what happened. <paramref name="always"/> shows the dialog even
    /// if one was shown before.
    /// </summary>
    public static void Report(Exception ex, string where, bool always = false)
    {
        string? logPath = null;
        // A logging failure must not stop the user from being told.
        try { logPath = WriteLog(ex, where); } catch { }

        bool show;
        // Crashes on several threads can arrive together. The lock lets only one of them see
        // _shown as false.
        lock (Gate)
        {
            show = always || !_shown;
            // The flag is set on forced reports too, so later ordinary reports stay quiet.
            _shown = true;
        }
        if (!show) return;
        try { Show(ex, logPath); } catch { }
    }

    /// <summary>
    /// Appends an entry to crash.log (cleared when it grows too large) and writes it to
    /// <c>startup_error.log</c> next to the executable. Returns the crash.log path, or
    /// null if it could not be written.
    /// </summary>
    public static string? WriteLog(Exception ex, string where)
    {
        string entry = BuildEntry(ex, where);
        string? path = null;
        try
        {
            Directory.CreateDirectory(LogDirectory);
            string log = LogPath;
            // A log over 512 KB is deleted, and this entry then starts a new file.
            if (File.Exists(log) && new FileInfo(log).Length > MaxLogBytes)
                File.Delete(log);       // start over once the log is too large
            File.AppendAllText(log, entry, Encoding.UTF8);
            path = log;
        }
        catch { }

        try
        {
            // This file is overwritten on every report, so it holds only the latest entry. It sits
            // beside the executable, so it can be found even when the log folder cannot be
            // written.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "startup_error.log"), entry, Encoding.UTF8);
        }
        catch { }

        return path;
    }

    private static string BuildEntry(Exception ex, string where)
    {
        var sb = new StringBuilder();
        sb.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
        sb.AppendLine("Launcher " + AppConfig.LauncherVersion + " | " + where);
        sb.AppendLine(Environment.OSVersion + " | " + RuntimeInformation.FrameworkDescription + " | " + RuntimeInformation.ProcessArchitecture);
        sb.AppendLine("Exe: " + (Environment.ProcessPath ?? "?"));
        // A null exception still produces an entry.
        sb.AppendLine(ex?.ToString() ?? "unknown error");
        sb.AppendLine();
        return sb.ToString();
    }

    private static void Show(Exception ex, string? logPath)
    {
        string kind = ex == null ? "неизвестная ошибка" : ex.GetType().Name + ": " + ex.Message;
        // A long message is cut to 700 characters so the dialog stays readable.
        if (kind.Length > MaxMessageChars) kind = kind[..MaxMessageChars] + "…";

        string text =
            "S.T.A.L.K.E.R. RP: лаунчер столкнулся с ошибкой.\n\n" +
            kind + "\n\n" +
            (logPath == null
                ? "Записать подробности в файл не удалось."
                : "Подробности записаны в файл:\n" + logPath + "\n\nПришлите его администратору.") +
            "\n\nВерсия лаунчера: " + AppConfig.LauncherVersion;

        // No owner window is given, so the box appears even when no launcher window exists.
        MessageBoxW(IntPtr.Zero, text, "S.T.A.L.K.E.R. RP", 0x0000_0010 | 0x0001_0000 | 0x0004_0000);  // MB_ICONERROR | MB_SETFOREGROUND | MB_TOPMOST
    }

    // A direct p/invoke, so reporting does not depend on the UI framework that may be
    // what failed.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
