using System;
using System.Collections.Generic;
using TorvoTor.Models;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TorvoTor.Packaging;

namespace TorvoTor.Views;

/// <summary>
/// Code-behind for the per-app account dialog. Builds one row per field from the declared
/// spec, validates every row on Install and closes with the trimmed values.
/// </summary>
public partial class UserSettingsWindow : Window
{
	private readonly List<Row> _rows = new();
	private readonly Func<string, string> _localize = key => key;
	private readonly string _helpUrl;

	private sealed record Row(UserSettingsField Field, TextBox Box, TextBlock Error);

	/// <summary>
	/// Whether there's a help link — the help-link <see cref="Button"/>'s
	/// <c>IsVisible</c> binds here, so an app without a help page gets no dangling link.
	/// </summary>
	public bool HasHelp => !string.IsNullOrWhiteSpace(_helpUrl);

	/// <summary>Designer / parameterless sites only.</summary>
	public UserSettingsWindow() => InitializeComponent();

	/// <summary>Localized texts, bound into the layout.</summary>
	public string TitleText { get; } = "";
	public string HintText { get; } = "";
	public string HelpText { get; } = "";
	public string InstallText { get; } = "";
	public string CancelText { get; } = "";

	public UserSettingsWindow(string appName, UserSettingsSpec spec,
		IReadOnlyDictionary<string, string> current, Func<string, string> localize) : this()
	{
		_localize = localize;
		_helpUrl = spec.HelpUrl;

		TitleText = string.Format(localize("lblAppNeedsDetails"), appName);
		HintText = localize("hintAppUserSettings");
		HelpText = localize("lblWhereToGetThese") + " ↗";
		InstallText = localize("lblInstall");
		CancelText = localize("lblCancel");
		// Assigned after the texts: these properties raise no change notification, so bindings
		// read them once when DataContext is set.
		DataContext = this;

		foreach (UserSettingsField f in spec.Fields)
		{
			TextBlock label = new()
			{
				Classes = { "fieldlabel" },
				Text = f.Required ? f.Label : f.Label + " (" + localize("lblOptional") + ")"
			};
			TextBox box = new()
			{
				Classes = { "field" },
				Text = current.TryGetValue(f.Key, out string? prev) ? prev : "",
				Watermark = f.Default   // the default, shown as the hint
			};
			TextBlock error = new() { Classes = { "fielderror" }, IsVisible = false };

			Row row = new(f, box, error);
			// Messages appear only after an Install click; from then on each edit re-checks the
			// row.
			box.TextChanged += (_, _) => { if (error.IsVisible) Validate(row); };   // clear as they fix it
			_rows.Add(row);

			Fields.Children.Add(new StackPanel { Spacing = 5, Children = { label, box, error } });
		}

		Opened += (_, _) => { if (_rows.Count > 0) _rows[0].Box.Focus(); };
	}

	/// <summary>Checks one row, showing (and clearing) its message. True when the value's fine.</summary>
	private bool Validate(Row row)
	{
		string? problem = UserSettingsStore.Validate(row.Field, row.Box.Text);
		row.Error.Text = problem == null ? "" : UserSettingsStore.Message(row.Field, problem, _localize);
		row.Error.IsVisible = problem != null;
		return problem == null;
	}

	private void OnInstallClick(object? sender, RoutedEventArgs e)
	{
		bool ok = true;
		Row? firstBad = null;
		foreach (Row row in _rows)
			if (!Validate(row)) { ok = false; firstBad ??= row; }

		if (!ok)
		{
			firstBad!.Box.Focus();
			return;
		}

		// Empty boxes stay empty.
		Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
		foreach (Row row in _rows)
			values[row.Field.Key] = (row.Box.Text ?? "").Trim();

		Close(values);
	}

	/// <summary>
	/// Null tells callers it was a cancel, since Install always returns a dictionary, even when
	/// every box is empty.
	/// </summary>
	private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);

	private void OnHelpClick(object? sender, RoutedEventArgs e)
	{
		if (string.IsNullOrWhiteSpace(_helpUrl)) return;
		// UseShellExecute lets the OS open the URL in the default browser; a failure is only
		// traced.
		try { Process.Start(new ProcessStartInfo { FileName = _helpUrl, UseShellExecute = true }); }
		catch (Exception ex) { Trace.WriteLine("[UserSettings] Couldn't open the help page: " + ex.Message); }
	}
}
