namespace TorvoTor.Catalog;

/// <summary>The catalog's categories in the order they are shown.</summary>
public static class AppCategories
{
    public static IReadOnlyList<string> Ordered { get; } = new[] { "media", "games", "tools", "other" };

    public static string DisplayName(string id, Func<string, string> localize) =>
        Ordered.Contains(id) ? localize("category_" + id) : localize("category_other");
}
