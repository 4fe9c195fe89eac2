using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TorvoTor.Catalog;

/// <summary>One app of the community catalog, in the catalog's grammar (snake_case JSON keys). The
/// contribute form fills one and hands it to GitHub as a pull request (a new file) or an issue.</summary>
public class AppContribution
{
    public const string CatalogRepo = "TorvoTor/tizen-community-packages";

    /// <summary>How the package is had: a release's asset, a build from the source, or a direct URL.</summary>
    public static IReadOnlyList<string> Sources { get; } = new[] { "release", "build", "direct" };

    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("category")] public string Category { get; set; } = "other";
    [JsonPropertyName("repo")] public string Repo { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "release";
    [JsonPropertyName("branch")] public string Branch { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("project_path")] public string ProjectPath { get; set; } = "";
    [JsonPropertyName("output_name")] public string OutputName { get; set; } = "";
    [JsonPropertyName("license")] public string License { get; set; } = "";
    [JsonPropertyName("adult")] public bool Adult { get; set; }
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";

    [JsonIgnore] public bool UsesBranch => Source == "build";
    [JsonIgnore] public bool UsesUrl => Source == "direct";
    [JsonIgnore] public bool UsesProjectPath => Source == "build";

    /// <summary>Field key -> the localization key of what is wrong with it; empty when all is well.</summary>
    public Dictionary<string, string> Validate()
    {
        var errors = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(Name)) errors["name"] = "errContributeRequired";
        if (string.IsNullOrWhiteSpace(Description)) errors["description"] = "errContributeRequired";
        if (string.IsNullOrWhiteSpace(Repo)) errors["repo"] = "errContributeRequired";
        else if (!Regex.IsMatch(Repo.Trim(), @"^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+$")) errors["repo"] = "errContributeRepo";
        if (UsesBranch && string.IsNullOrWhiteSpace(Branch)) errors["branch"] = "errContributeRequired";
        if (UsesUrl)
        {
            if (string.IsNullOrWhiteSpace(Url)) errors["url"] = "errContributeRequired";
            else if (!Uri.TryCreate(Url.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
                errors["url"] = "errContributeUrl";
        }
        if (string.IsNullOrWhiteSpace(OutputName)) errors["output_name"] = "errContributeRequired";
        else if (!OutputName.Trim().EndsWith(".wgt", StringComparison.OrdinalIgnoreCase)) errors["output_name"] = "errContributeOutputName";
        if (string.IsNullOrWhiteSpace(License)) errors["license"] = "errContributeRequired";
        return errors;
    }

    /// <summary>The entry as the catalog holds it: only the fields its source uses.</summary>
    public string ToJson()
    {
        var entry = new Dictionary<string, object>
        {
            ["name"] = Name.Trim(), ["description"] = Description.Trim(), ["category"] = Category,
            ["repo"] = Repo.Trim(), ["source"] = Source
        };
        if (UsesBranch) entry["branch"] = Branch.Trim();
        if (UsesUrl) entry["url"] = Url.Trim();
        if (UsesProjectPath && !string.IsNullOrWhiteSpace(ProjectPath)) entry["project_path"] = ProjectPath.Trim();
        entry["output_name"] = OutputName.Trim();
        entry["license"] = License.Trim();
        entry["adult"] = Adult;
        if (!string.IsNullOrWhiteSpace(Notes)) entry["notes"] = Notes.Trim();
        // Relaxed escaping: the entry is read by people on GitHub ("Für", "&" stay as typed); URL-escaping follows.
        return JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    private string FileName => Slug(Name) is { Length: > 0 } slug ? slug + ".json" : Slug(Repo.Split('/')[^1]) + ".json";

    /// <summary>"Für Dich" -> "fur-dich": accents dropped, other signs to dashes.</summary>
    private static string Slug(string text) => Regex.Replace(
        string.Concat(text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD).Where(c => char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)),
        "[^a-z0-9]+", "-").Trim('-');

    /// <summary>GitHub's "new file" page in the catalog repository with the entry filled in.</summary>
    public string PullRequestUrl =>
        $"https://github.com/{CatalogRepo}/new/main/packages?filename={Uri.EscapeDataString(FileName)}&value={Uri.EscapeDataString(ToJson())}";

    /// <summary>A new issue in the catalog repository with the entry filled in.</summary>
    public string IssueUrl =>
        $"https://github.com/{CatalogRepo}/issues/new?title={Uri.EscapeDataString("Add " + Name.Trim())}&body={Uri.EscapeDataString("```json\n" + ToJson() + "\n```")}";
}
