using System.Diagnostics;
using System.Globalization;
using TorvoTor.Helpers;

namespace TorvoTor.Diagnostics;

/// <summary>Sends everything reported through <see cref="Trace"/> to one log file per run in the
/// data folder's logs/: "yyyy-MM-dd HH:mm:ss.fff [LEVEL] message" a line.</summary>
public sealed class FileLog : TraceListener
{
    private readonly StreamWriter _writer;

    /// <summary>The file this run writes, null before <see cref="Start"/>.</summary>
    public static string? CurrentPath { get; private set; }

    private FileLog(string path)
    {
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
    }

    public static void Start()
    {
        if (CurrentPath is not null) return;
        Directory.CreateDirectory(AppSettings.LogsFolder);
        CurrentPath = Path.Combine(AppSettings.LogsFolder,
            "torvotor-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".log");
        Trace.Listeners.Add(new FileLog(CurrentPath));
        Trace.AutoFlush = true;
        Trace.WriteLine("[App] TorvoTor " + AppSettings.Default.AppVersion + " started");
    }

    private void Line(string level, string? message)
    {
        lock (_writer)
            _writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + " [" + level + "] " + message);
    }

    public override void Write(string? message) => Line("INFO", message);

    public override void WriteLine(string? message) => Line("INFO", message);

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message) =>
        Line(eventType switch
        {
            TraceEventType.Critical or TraceEventType.Error => "ERROR",
            TraceEventType.Warning => "WARN",
            TraceEventType.Verbose => "DEBUG",
            _ => "INFO"
        }, message);

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args) =>
        TraceEvent(eventCache, source, eventType, id, args is null ? format : string.Format(CultureInfo.InvariantCulture, format ?? "", args));
}

/// <summary>Sends Avalonia's warnings and errors to <see cref="Trace"/>. A binding whose chain meets a
/// null on its way (a view built before its data context arrives, a page not open) is an empty state,
/// not a fault: compiled bindings have checked every path at build time, so those notes are left out.</summary>
public sealed class AvaloniaTraceSink : Avalonia.Logging.ILogSink
{
    public bool IsEnabled(Avalonia.Logging.LogEventLevel level, string area) => level >= Avalonia.Logging.LogEventLevel.Warning;

    public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, Array.Empty<object?>());

    public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (!IsEnabled(level, area) || propertyValues.Any(v => v is string s && s == "Value is null.")) return;
        var text = messageTemplate;
        foreach (var value in propertyValues)
        {
            var start = text.IndexOf('{');
            var end = start < 0 ? -1 : text.IndexOf('}', start);
            if (end < 0) break;
            text = text[..start] + value + text[(end + 1)..];
        }
        var line = $"[{area}] {text} ({source?.GetType().Name})";
        if (level >= Avalonia.Logging.LogEventLevel.Error) Trace.TraceError(line);
        else Trace.TraceWarning(line);
    }
}
