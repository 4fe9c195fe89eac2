using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using TorvoTor.Diagnostics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorvoTor.ViewModels;

/// <summary>One row of the viewer: coloured depending on whether it is a warning, an error,
/// or only routine output.</summary>
public sealed record LogViewerRow(string Time, string Level, string Message, IBrush Ink, IBrush Back);

/// <summary>A log that can be picked in the list — the current one or an older one.</summary>
public sealed record LogSessionOption(LogSession Session, string Name)
{
    public override string ToString() => Name;
}

/// <summary>The window over the logs this tool keeps, so that "go back and read what
/// happened" is a matter of reading rather than knowing the folder is there.
///
/// It does not keep a log. Each time it is given a moment — the file being opened, the
/// current file having grown — it reads the selected file again.</summary>
public partial class LogViewerViewModel : ObservableObject
{
    private readonly string _directory;
    private readonly Func<string, string> _localize;
    private readonly Func<string, IBrush> _brush;
    private IReadOnlyList<LogEntry> _entries = Array.Empty<LogEntry>();
    private long _readLength;

    /// <summary>Every log this tool knows about.</summary>
    public ObservableCollection<LogSessionOption> Sessions { get; } = new();

    public ObservableCollection<LogViewerRow> Rows { get; } = new();

    // ----- text -----

    public string TitleText { get; }
    public string AllText { get; }
    public string WarningsText { get; }
    public string ErrorsText { get; }
    public string SearchText { get; }
    public string TimeHeader { get; }
    public string LevelHeader { get; }
    public string MessageHeader { get; }
    public string OpenFolderText { get; }
    public string SaveAsText { get; }
    public string EmptyText { get; }

    /// <summary>The folder the logs are kept in.</summary>
    public string Directory => _directory;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedPath))] private LogSessionOption? selectedSession;
    [ObservableProperty] private string? search;

    // The levels are a ladder rather than three independent switches: one minimum level,
    // with a switch for each of its values.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWarnings), nameof(ShowErrors), nameof(ShowAll))]
    private LogEntryLevel minimum;

    [ObservableProperty] private string footText = string.Empty;
    [ObservableProperty] private string copyText;
    [ObservableProperty] private bool isEmpty;

    public bool ShowAll
    {
        get => Minimum == LogEntryLevel.Debug;
        // A false value is ignored, so when a radio button unchecks itself, only the newly checked
        // one changes Minimum.
        set { if (value) Minimum = LogEntryLevel.Debug; }
    }

    public bool ShowWarnings
    {
        get => Minimum == LogEntryLevel.Warning;
        set { if (value) Minimum = LogEntryLevel.Warning; }
    }

    public bool ShowErrors
    {
        get => Minimum == LogEntryLevel.Error;
        set { if (value) Minimum = LogEntryLevel.Error; }
    }

    /// <summary>What is shown, as one text — the answer for "copy it", which is used
    /// precisely when what is shown should leave.</summary>
    public string ShownText => LogReader.ToText(LogReader.Filter(_entries, Minimum, Search));

    public string? SelectedPath => SelectedSession?.Session.Path;

    public LogViewerViewModel(
        string directory,
        Func<string, string> localize,
        Func<string, IBrush> brush)
    {
        _directory = directory;
        _localize = localize;
        _brush = brush;

        TitleText = localize("lblDebugLog");
        AllText = localize("lblLogAll");
        WarningsText = localize("lblLogWarnings");
        ErrorsText = localize("lblLogErrors");
        SearchText = localize("lblSearchLog");
        TimeHeader = localize("lblLogTime");
        LevelHeader = localize("lblLogLevel");
        MessageHeader = localize("lblLogMessage");
        OpenFolderText = localize("lblOpenLogsFolder");
        SaveAsText = localize("lblSaveAs");
        EmptyText = localize("lblLogNothingMatches");
        copyText = localize("lblCopy");

        foreach (var session in LogReader.Sessions(directory))
            Sessions.Add(new LogSessionOption(session, session.IsCurrent
                ? localize("lblLogThisSession")
                : string.Format(localize("lblLogSessionOf"),
                    session.Started.ToString("g", CultureInfo.CurrentCulture))));

        // The field is set rather than the property, so OnSelectedSessionChanged does not fire
        // here; Load is called once, explicitly. With no logs in the folder this is null and the
        // viewer shows the no-file footer.
        selectedSession = Sessions.FirstOrDefault();
        Load();
    }

    /// <summary>Called when the session changes: reads it again from the top.</summary>
    partial void OnSelectedSessionChanged(LogSessionOption? value) => Load();

    partial void OnSearchChanged(string? value) => Render();

    partial void OnMinimumChanged(LogEntryLevel value) => Render();

    /// <summary>Reads the current log again when it has grown since it was last read.
    /// Nothing is done when the file has not changed in length.</summary>
    public void Follow()
    {
        var session = SelectedSession;
        // Only the current log is followed; older ones are read once, when selected.
        if (session is null || !session.Session.IsCurrent) return;

        long length;
        // A missing file throws FileNotFoundException, an IOException, so Follow does nothing
        // until the file is back.
        try { length = new FileInfo(session.Session.Path).Length; }
        catch (IOException) { return; }

        // This compares with != rather than >, so a file that got shorter is read again too.
        if (length != _readLength)
            Load();
    }

    /// <summary>For when it has just been put into the clipboard.</summary>
    public void MarkCopied() => CopyText = _localize("lblCopied");

    private void Load()
    {
        var session = SelectedSession?.Session;
        // The length is taken before the file is read, so lines written during the read make the
        // next Follow see a different length and read again rather than be missed.
        try { _readLength = session is null ? 0 : new FileInfo(session.Path).Length; }
        catch (IOException) { _readLength = 0; }

        _entries = session is null ? Array.Empty<LogEntry>() : LogReader.Read(session.Path);

        Render();
    }

    private void Render()
    {
        Rows.Clear();
        foreach (var entry in LogReader.Filter(_entries, Minimum, Search))
            Rows.Add(ToRow(entry));

        IsEmpty = Rows.Count == 0;
        // Any change to what is shown puts back the "Copy" label, so "Copied" never stays on rows
        // that were not copied.
        CopyText = _localize("lblCopy");

        var session = SelectedSession?.Session;
        FootText = session is null
            ? _localize("statusNoLogFile")
            : session.Path + " · " + string.Format(_localize("lblLogLineCount"), _entries.Count);
    }

    private LogViewerRow ToRow(LogEntry entry)
    {
        // An entry without a time gets an empty time cell. The format is 24-hour in the invariant
        // culture, so 14:05:09 looks the same in every language.
        var time = entry.Time?.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;

        return entry.Level switch
        {
            LogEntryLevel.Error => new LogViewerRow(time, _localize("lblLogLevelError"),
                entry.Message, _brush("Bad"), _brush("BadSoft")),
            LogEntryLevel.Warning => new LogViewerRow(time, _localize("lblLogLevelWarning"),
                entry.Message, _brush("Warn"), _brush("WarnSoft")),
            _ => new LogViewerRow(time, _localize("lblLogLevelInfo"), entry.Message,
                _brush("Ink"), Brushes.Transparent),
        };
    }
}
