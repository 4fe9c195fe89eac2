using System.Text;

namespace TorvoTor.Packaging;

public static partial class CameraPipConfigInjector
{
    public const string FileName = "camerapip-config.json";

    /// <summary>Writes the Camera PiP settings into the package's files, at its root.</summary>
    public static void Inject(IDictionary<string, byte[]> files, string? json) =>
        files[FileName] = Encoding.UTF8.GetBytes(ToJson(ParseSettingsJson(json)));
}
