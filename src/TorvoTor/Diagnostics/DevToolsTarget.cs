namespace TorvoTor.Diagnostics;

/// <summary>A DevTools target the TV lists at http://TV:PORT/json.</summary>
public sealed record DevToolsTarget(string Id, string Title, string Type, string Url, string WebSocketDebuggerUrl)
{
    public string PickerLabel => string.IsNullOrEmpty(Title) ? Url : Title + " · " + Url;
}
