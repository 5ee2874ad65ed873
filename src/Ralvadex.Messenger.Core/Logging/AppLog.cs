/*
 * Writes timestamped lines to a per-day file in a "logs" folder under the application data
 * directory. All state is guarded by one lock. The first call to any writing method or path
 * property sets up the folder. Setup deletes files older than 14 days and opens the day's file in
 * append mode. Each write may rotate a file that has reached 8 MiB. Logging methods swallow their
 * own failures.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Ralvadex.Messenger.Core.Logging;

/// <summary>Файловый лог в каталоге данных приложения (<see cref="AppIdentity"/>)/logs/. Дополняет EventLog/crash.log.</summary>
public static class AppLog
{
    private static readonly object Gate = new();
    private static string? _dir;
    private static string? _file;
    private static StreamWriter? _writer;
    /// <summary>
    /// Shutdown resets this flag, so a later write initializes again and reopens the file.
    /// </summary>
    private static bool _inited;

    private const int MaxFileBytes = 8 * 1024 * 1024;
    private const int KeepDays = 14;

    public static string LogsDirectory
    {
        get
        {
            EnsureInit();
            return _dir!;
        }
    }

    public static string? CurrentLogFile
    {
        get
        {
            EnsureInit();
            return _file;
        }
    }

    public static void Init(string? appVersion = null)
    {
        lock (Gate)
        {
            // Only the first initialization writes the start line. An init triggered by a write
            // skips it.
            if (_inited) return;
            _dir = AppIdentity.Combine(new[] { "logs" });
            Directory.CreateDirectory(_dir);
            PruneOldFilesUnlocked(_dir);
            OpenWriterUnlocked();
            _inited = true;
            WriteUnlocked("INFO", "app", $"=== start pid={Environment.ProcessId} ver={appVersion ?? "?"} " +
                                         $"os={Environment.OSVersion} x64={Environment.Is64BitProcess} " +
                                         $"base={AppContext.BaseDirectory}");
        }
    }

    public static void Info(string area, string message) => Write("INFO", area, message);
    public static void Warn(string area, string message, Exception? ex = null) => Write("WARN", area, Format(message, ex));
    public static void Error(string area, string message, Exception? ex = null) => Write("ERROR", area, Format(message, ex));
    public static void Debug(string area, string message) => Write("DEBUG", area, message);

    public static void Shutdown()
    {
        lock (Gate)
        {
            if (!_inited) return;
            WriteUnlocked("INFO", "app", "=== shutdown");
            try { _writer?.Flush(); } catch { /* ignore */ }
            try { _writer?.Dispose(); } catch { /* ignore */ }
            _writer = null;
            _inited = false;
        }
    }

    /// <summary>Открыть папку логов в Проводнике (поддержка).</summary>
    public static void OpenLogsFolder()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = LogsDirectory, UseShellExecute = true });
        }
        catch { /* ignored */ }
    }

    /// <summary>
    /// The flag is read outside the lock. Init rechecks it under the lock, so concurrent first
    /// calls initialize once.
    /// </summary>
    private static void EnsureInit(string? version = null)
    {
        if (_inited) return;
        Init(version);
    }

    private static void Write(string level, string area, string message)
    {
        try
        {
            lock (Gate)
            {
                EnsureInitUnlocked();
                WriteUnlocked(level, area, message);
            }
        }
        catch { /* лог не должен ронять приложение */ }
    }

    private static void EnsureInitUnlocked()
    {
        if (_inited) return;
        _dir = AppIdentity.Combine(new[] { "logs" });
        Directory.CreateDirectory(_dir);
        PruneOldFilesUnlocked(_dir);
        OpenWriterUnlocked();
        _inited = true;
    }

    private static void WriteUnlocked(string level, string area, string message)
    {
        // After a failed reopen the writer stays null and lines are silently dropped.
        if (_writer == null) return;
        MaybeRotateUnlocked();
        _writer.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{area}] {Sanitize(message)}");
        _writer.Flush();
    }

    private static void OpenWriterUnlocked()
    {
        try { _writer?.Dispose(); } catch { /* ignore */ }
        _file = Path.Combine(_dir!, $"messenger-{DateTime.Now:yyyyMMdd}.log");
        // Append mode continues the same day's file across restarts. FileShare.ReadWrite lets
        // other readers open it while it is held.
        _writer = new StreamWriter(new FileStream(_file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8)
        {
            AutoFlush = true
        };
    }

    private static void MaybeRotateUnlocked()
    {
        try
        {
            if (_file == null || !File.Exists(_file)) return;
            var fi = new FileInfo(_file);
            // Size is checked before each line, so a file can exceed 8 MiB by at most one line
            // before it is moved.
            if (fi.Length < MaxFileBytes) return;
            _writer?.Dispose();
            _writer = null;
            // The archived name adds a time, so it differs from the day-named active file. A new
            // file with the day name is then opened.
            var archived = Path.Combine(_dir!, $"messenger-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            File.Move(_file, archived);
            OpenWriterUnlocked();
            // This recursive write checks the size again, but the fresh file is small, so rotation
            // does not repeat.
            WriteUnlocked("INFO", "app", "log rotated → " + Path.GetFileName(archived));
        }
        catch
        {
            // On any failure, such as the move being blocked, writing continues by reopening the
            // day file.
            try { OpenWriterUnlocked(); } catch { /* ignore */ }
        }
    }

    private static void PruneOldFilesUnlocked(string dir)
    {
        try
        {
            // Age is judged by last write time. Pruning runs only at initialization.
            var cutoff = DateTime.Now.AddDays(-KeepDays);
            foreach (var f in Directory.EnumerateFiles(dir, "messenger-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
                }
                catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }
    }

    private static string Format(string message, Exception? ex)
    {
        if (ex == null) return message;
        // Keeps the short type and message first, then the full exception text including the stack
        // trace.
        return $"{message} | {ex.GetType().Name}: {ex.Message}\n{ex}";
    }

    private static string Sanitize(string message)
    {
        if (string.IsNullOrEmpty(message)) return message!;
        // На всякий случай не отдавать секреты в лог, если кто-то передал JSON.
        if (message.Contains("Bearer ", StringComparison.OrdinalIgnoreCase)
            || message.Contains("session_token", StringComparison.OrdinalIgnoreCase)
            || message.Contains("refresh_token", StringComparison.OrdinalIgnoreCase)
            || message.Contains("password", StringComparison.OrdinalIgnoreCase))
            return "[redacted sensitive]";
        // The marker check runs before truncation, so a marker anywhere in a long message still
        // replaces the whole message.
        if (message.Length > 4000) message = message[..4000] + "…";
        return message;
    }
}
