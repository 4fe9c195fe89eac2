using System.Globalization;
using System.Text;
using TorvoTor.Helpers;

namespace TorvoTor.Diagnostics;

public enum LogEntryLevel { Debug, Info, Warning, Error }

/// <summary>One line of a log: its time when the line has one, its level and its text.</summary>
public sealed record LogEntry(DateTime? Time, LogEntryLevel Level, string Message);

/// <summary>One run's log file.</summary>
public sealed record LogSession(string Path, DateTime Started, bool IsCurrent);

/// <summary>Reads back the log files <see cref="FileLog"/> writes.</summary>
public static class LogReader
{
    /// <summary>The log files in the folder, newest first; the one this run writes is marked current.</summary>
    public static IReadOnlyList<LogSession> Sessions(string directory)
    {
        if (!Directory.Exists(directory)) return Array.Empty<LogSession>();
        return new DirectoryInfo(directory).GetFiles("*.log")
            .Select(f => new LogSession(f.FullName, Started(f),
                string.Equals(f.FullName, FileLog.CurrentPath is null ? null : System.IO.Path.GetFullPath(FileLog.CurrentPath), StringComparison.Ordinal)))
            .OrderByDescending(s => s.IsCurrent).ThenByDescending(s => s.Path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>When the run began: from FileLog's file name (torvotor-yyyyMMdd-HHmmss-fff.log), else the file's time.</summary>
    private static DateTime Started(FileInfo file) =>
        DateTime.TryParseExact(System.IO.Path.GetFileNameWithoutExtension(file.Name).Replace("torvotor-", ""), "yyyyMMdd-HHmmss-fff",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var started) ? started : file.LastWriteTime;

    /// <summary>The file's entries; a line without a time and level continues the entry above it.</summary>
    public static IReadOnlyList<LogEntry> Read(string path)
    {
        var entries = new List<LogEntry>();
        string text;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            text = new StreamReader(stream).ReadToEnd();
        }
        catch (IOException) { return entries; }

        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.TrimEnd('\r');
            if (trimmed.Length == 0) continue;
            if (Parse(trimmed) is { } entry) entries.Add(entry);
            else if (entries.Count > 0) entries[^1] = entries[^1] with { Message = entries[^1].Message + "\n" + trimmed };
            else entries.Add(new LogEntry(null, LogEntryLevel.Info, trimmed));
        }
        return entries;
    }

    /// <summary>"yyyy-MM-dd HH:mm:ss.fff [LEVEL] message", or null when the line is not one.</summary>
    public static LogEntry? Parse(string line)
    {
        if (line.Length < 26 || line[23] != ' ' || line[24] != '[') return null;
        if (!DateTime.TryParseExact(line[..23], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            return null;
        var close = line.IndexOf(']', 25);
        if (close < 0) return null;
        var level = line[25..close] switch
        {
            "ERROR" => LogEntryLevel.Error,
            "WARN" => LogEntryLevel.Warning,
            "DEBUG" => LogEntryLevel.Debug,
            _ => LogEntryLevel.Info
        };
        return new LogEntry(time, level, line[(close + 1)..].TrimStart());
    }

    /// <summary>The entries at or above the level whose text holds the search (case-insensitive).</summary>
    public static IEnumerable<LogEntry> Filter(IEnumerable<LogEntry> entries, LogEntryLevel minimum, string? search) =>
        entries.Where(e => e.Level >= minimum &&
            (string.IsNullOrWhiteSpace(search) || e.Message.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)));

    public static string ToText(IEnumerable<LogEntry> entries)
    {
        var text = new StringBuilder();
        foreach (var e in entries)
            text.Append(e.Time?.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" [")
                .Append(e.Level switch { LogEntryLevel.Warning => "WARN", var l => l.ToString().ToUpperInvariant() })
                .Append("] ").AppendLine(e.Message);
        return text.ToString();
    }
}
