/*
 * Gathers a proposed catalog app from the form's controls, checks it and opens a GitHub
 * pull-request or issue link for it in the default browser. The localizing constructor fills the
 * label properties, binds the window to itself, fills the category and source pickers and sets
 * example placeholders. Each button reads the controls afresh into an AppContribution. Checked
 * runs its validation and marks the errors before Send builds a link from it. The window closes
 * only after a link was handed to the browser, so a failed launch leaves the form filled in.
 */
using System;
using System.Diagnostics;
using System.Linq;
using TorvoTor.Catalog;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TorvoTor.Views;

/// <summary>
/// Form for proposing an app to the community catalog: the <see cref="AppContribution"/>
/// it collects is handed to the browser as a pull request or an issue link.
/// </summary>
public partial class ContributeAppWindow : Window
{
    /// <summary>
    /// The identity default applies when the parameterless constructor is used, so error texts in
    /// Checked would then show their raw keys.
    /// </summary>
    private readonly Func<string, string> _localize = key => key;

    // Labels, composed once from the localizer.
    public string TitleText { get; } = "";
    public string HintText { get; } = "";
    public string NameLabel { get; } = "";
    public string DescriptionLabel { get; } = "";
    public string CategoryLabel { get; } = "";
    public string RepoLabel { get; } = "";
    public string RepoHint { get; } = "";
    public string SourceLabel { get; } = "";
    public string BranchLabel { get; } = "";
    public string UrlLabel { get; } = "";
    public string ProjectPathLabel { get; } = "";
    public string OutputNameLabel { get; } = "";
    public string LicenseLabel { get; } = "";
    public string AdultLabel { get; } = "";
    public string NotesLabel { get; } = "";
    public string PullRequestText { get; } = "";
    public string IssueText { get; } = "";
    public string WriteYourselfText { get; } = "";
    public string CancelText { get; } = "";

    /// <summary>
    /// Only loads the markup: the labels stay empty and the pickers get no items, so Read falls
    /// back to "other" and "release".
    /// </summary>
    public ContributeAppWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the named controls below already exist
    /// when they are filled.
    /// </summary>
    public ContributeAppWindow(Func<string, string> localize) : this()
    {
        _localize = localize;

        // Built once and appended to the two optional labels; if lblOptional yields "optional",
        // NotesLabel becomes the notes label plus " (optional)".
        var optional = " (" + localize("lblOptional") + ")";
        TitleText = localize("lblContributeAppTitle");
        HintText = localize("hintContributeAppForm");
        NameLabel = localize("lblContributeName");
        DescriptionLabel = localize("lblContributeDescription");
        CategoryLabel = localize("lblContributeCategory");
        RepoLabel = localize("lblContributeRepo");
        RepoHint = localize("hintContributeRepo");
        SourceLabel = localize("lblContributeSource");
        BranchLabel = localize("lblContributeBranch");
        UrlLabel = localize("lblContributeUrl");
        ProjectPathLabel = localize("lblContributeProjectPath") + optional;
        OutputNameLabel = localize("lblContributeOutputName");
        LicenseLabel = localize("lblContributeLicense");
        AdultLabel = localize("lblContributeAdult");
        NotesLabel = localize("lblContributeNotes") + optional;
        PullRequestText = localize("btnContributePullRequest");
        IssueText = localize("btnContributeIssue");
        WriteYourselfText = localize("lblContributeWriteYourself") + " ↗";
        CancelText = localize("lblCancel");
        // Set only after every label is assigned: the get-only properties raise no change notice,
        // so bindings read them just once.
        DataContext = this;

        CategoryBox.ItemsSource = AppCategories.Ordered
            .Select(id => new Choice(id, AppCategories.DisplayName(id, localize))).ToList();
        // Preselects the last entry of the ordered category list.
        CategoryBox.SelectedIndex = AppCategories.Ordered.Count - 1;
        SourceBox.ItemsSource = AppContribution.Sources
            .Select(id => new Choice(id, localize(SourceKey(id)))).ToList();
        // Changing the source shows or hides rows through OnSourceChanged.
        SourceBox.SelectedIndex = 0;

        // Example values shown in the empty boxes.
        RepoBox.Watermark = "yourname/your-app";
        BranchBox.Watermark = "main";
        UrlBox.Watermark = "https://example.com/MyApp.wgt";
        ProjectPathBox.Watermark = ".";
        OutputNameBox.Watermark = "MyApp.wgt";
        LicenseBox.Watermark = "MIT";

        Opened += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// Any id other than build or direct gets the release label, matching Read's "release"
    /// fallback.
    /// </summary>
    private static string SourceKey(string source) => source switch
    {
        "build" => "lblContributeSourceBuild",
        "direct" => "lblContributeSourceDirect",
        _ => "lblContributeSourceRelease"
    };

    // ---- The round trip ----

    private AppContribution Read() => new()
    {
        Name = NameBox.Text ?? "",
        Description = DescriptionBox.Text ?? "",
        Category = (CategoryBox.SelectedItem as Choice)?.Id ?? "other",
        Repo = RepoBox.Text ?? "",
        Source = (SourceBox.SelectedItem as Choice)?.Id ?? "release",
        Branch = BranchBox.Text ?? "",
        Url = UrlBox.Text ?? "",
        ProjectPath = ProjectPathBox.Text ?? "",
        OutputName = OutputNameBox.Text ?? "",
        License = LicenseBox.Text ?? "",
        Adult = AdultBox.IsChecked == true,
        Notes = NotesBox.Text ?? ""
    };

    /// <summary>Shows only the optional fields the chosen source uses.</summary>
    private void OnSourceChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The whole form is read only to get the Uses flags, which depend on the chosen source.
        var app = Read();
        BranchRow.IsVisible = app.UsesBranch;
        UrlRow.IsVisible = app.UsesUrl;
        ProjectPathRow.IsVisible = app.UsesProjectPath;
    }

    /// <summary>Validates, shows each error under its field and focuses the first
    /// bad one; returns null when anything fails.</summary>
    private AppContribution? Checked()
    {
        var app = Read();
        // Maps a field key to a message key, which is localized below.
        var errors = app.Validate();
        (string Key, TextBox Box, TextBlock Error)[] fields =
        [
            ("name", NameBox, NameError),
            ("description", DescriptionBox, DescriptionError),
            ("repo", RepoBox, RepoError),
            ("branch", BranchBox, BranchError),
            ("url", UrlBox, UrlError),
            ("output_name", OutputNameBox, OutputNameError),
            ("license", LicenseBox, LicenseError)
        ];
        TextBox? first = null;
        // Every listed field is rewritten on each attempt, so an error fixed since the last click
        // disappears. Only these seven keys get a visible message.
        foreach (var (key, box, error) in fields)
        {
            var found = errors.TryGetValue(key, out var messageKey);
            error.Text = found ? _localize(messageKey!) : "";
            error.IsVisible = found;
            // Fields are checked in list order, so focus goes to the topmost bad field; if name
            // and repo both fail, NameBox gets focus.
            if (found && first is null) first = box;
        }
        first?.Focus();
        // Null tells Send to stop without building a link.
        return first is null ? app : null;
    }

    private void OnPullRequestClick(object? sender, RoutedEventArgs e) =>
        Send(app => app.PullRequestUrl);

    private void OnIssueClick(object? sender, RoutedEventArgs e) =>
        Send(app => app.IssueUrl);

    private void Send(Func<AppContribution, string> link)
    {
        // Close needs both a valid form and a successful browser launch; otherwise the window
        // stays open with its input.
        if (Checked() is { } app && Open(link(app)))
            Close();
    }

    private void OnWriteYourselfClick(object? sender, RoutedEventArgs e)
    {
        // Opens the guide for writing the entry by hand; like Send, it closes only if the browser
        // started.
        if (Open("https://github.com/TorvoTor/tizen-community-packages/blob/main/packages/README.md")) Close();
    }

    /// <summary>Hands the GitHub URL to the default browser.</summary>
    private static bool Open(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler
            // instead of treating it as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            // The error is only traced; returning false keeps the caller from closing the window.
            Trace.WriteLine($"[Contribute] Couldn't open GitHub: {ex.Message}");
            return false;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>One source/category option: the grammar's id, the shown name.</summary>
    public sealed record Choice(string Id, string Name);
}
