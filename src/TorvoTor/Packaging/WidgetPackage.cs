/*
 * Holds a .wgt package's files in memory, keyed by entry path in ordinal order, and reads
 * config.xml on demand. Read loads every non-folder entry of the zip into Files. AppId, Version
 * and IconPath each parse config.xml from Files again, so edited bytes show at the next read.
 * ToZip writes the files back as a new archive in key order.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace TorvoTor.Packaging;

/// <summary>A .wgt package's files in memory (paths inside the zip, in order) and what its config.xml says.</summary>
public sealed class WidgetPackage
{
    public static readonly XNamespace Widgets = "http://www.w3.org/ns/widgets", Tizen = "http://tizen.org/ns/widgets";

    /// <summary>
    /// Ordinal keys give ToZip the same entry order for the same files, however they were added.
    /// </summary>
    public SortedDictionary<string, byte[]> Files { get; } = new(StringComparer.Ordinal);

    public static WidgetPackage Read(byte[] zip)
    {
        var package = new WidgetPackage();
        using var archive = new ZipArchive(new MemoryStream(zip));
        // Entries ending in '/' are folders and are skipped. A repeated path keeps the last
        // entry's bytes.
        foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith('/')))
        {
            using var stream = entry.Open();
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            package.Files[entry.FullName] = bytes.ToArray();
        }
        return package;
    }

    /// <summary>
    /// Throws InvalidDataException when the package has no config.xml at its root.
    /// </summary>
    private XElement Config => Files.TryGetValue("config.xml", out var config)
        ? XDocument.Load(new MemoryStream(config)).Root!
        : throw new InvalidDataException("config.xml missing");

    /// <summary>config.xml's &lt;tizen:application id="..."&gt;.</summary>
    public string AppId => (string?)Config.Element(Tizen + "application")?.Attribute("id")
        ?? throw new InvalidDataException("config.xml names no tizen:application id");

    /// <summary>
    /// Returns an empty string when the root element has no version attribute.
    /// </summary>
    public string Version => (string?)Config.Attribute("version") ?? "";

    /// <summary>The icon config.xml's &lt;icon src&gt; names, if any.</summary>
    public string? IconPath => (string?)Config.Element(Widgets + "icon")?.Attribute("src");

    public byte[] ToZip()
    {
        var output = new MemoryStream();
        // leaveOpen keeps output usable after the archive is disposed. Disposing the archive first
        // writes its closing records, so ToArray gets a complete zip.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in Files)
            {
                using var stream = archive.CreateEntry(name).Open();
                stream.Write(bytes);
            }
        return output.ToArray();
    }
}
