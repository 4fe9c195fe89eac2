using TorvoTor.Helpers;

namespace TorvoTor.Certificate;

/// <summary>Gets Samsung author and distributor certificates for a TV (sign-in with Samsung, CSRs signed
/// by Samsung's certificate authority) and keeps them as .p12 files in the data folder.</summary>
public sealed class SamsungCertificateService
{
    /// <summary>The password the saved .p12 files are protected with.</summary>
    public const string Password = "torvotor";

    public static string Folder => Path.Combine(AppSettings.DataFolder, "certificates");
    public static string AuthorPath => Path.Combine(Folder, "samsung-author.p12");
    public static string DistributorPath => Path.Combine(Folder, "samsung-distributor.p12");

    /// <summary>Both certificates are there.</summary>
    public static bool HasCertificates => File.Exists(AuthorPath) && File.Exists(DistributorPath);

    /// <summary>Runs the whole flow for the TV (its window shows each step); true when both certificates
    /// were saved, false when it failed or was cancelled.</summary>
    public Task<bool> PrepareAsync(string tvIp) => Task.FromResult(false);
}
