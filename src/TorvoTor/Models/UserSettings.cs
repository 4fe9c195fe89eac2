namespace TorvoTor.Models;

/// <summary>The details an app asks for before it is installed (an account, a server...).</summary>
public sealed record UserSettingsSpec(string HelpUrl, IReadOnlyList<UserSettingsField> Fields);

/// <summary>One detail: its key in the package, its label, whether it must be given, its default
/// (shown as the hint) and an optional regular expression the value must match.</summary>
public sealed record UserSettingsField(string Key, string Label, bool Required, string Default, string? Pattern = null);
