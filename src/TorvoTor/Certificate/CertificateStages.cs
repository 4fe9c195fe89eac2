using System.Security.Cryptography.X509Certificates;
using TorvoTor.Interfaces;

namespace TorvoTor.Certificate;

/// <summary>Where the Samsung certificate flow is.</summary>
public enum CertificateStage { ReadingDuid, SigningIn, CreatingAuthor, CreatingDistributor, Saving, Done }

/// <summary>The flow's steps in order, with the text each shows.</summary>
public static class CertificateStages
{
    /// <summary>
    /// Done has no step here. The order of the entries is the order the flow runs in, and TextKey
    /// is the key of the text each step shows.
    /// </summary>
    public static readonly (CertificateStage Stage, string TextKey)[] Steps =
    {
        (CertificateStage.ReadingDuid, "certStageReadingDuid"),
        (CertificateStage.SigningIn, "certStageSigningIn"),
        (CertificateStage.CreatingAuthor, "certStageAuthor"),
        (CertificateStage.CreatingDistributor, "certStageDistributor"),
        (CertificateStage.Saving, "certStageSaving"),
    };

    public static string LevelKey(CertificatePrivilegeLevel level) =>
        level == CertificatePrivilegeLevel.Partner ? "certLevelPartner" : "certLevelPublic";
}

/// <summary>When a certificate can be used.</summary>
public static class CertificateValidity
{
    /// <summary>"m:ss" under an hour, "h:mm:ss" above; never negative.</summary>
    public static string FormatCountdown(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        // Rounded up, so 0:00 shows only when no time is left. For example, 59.2 s shows 1:00 and
        // 3600 s shows 1:00:00.
        var seconds = (long)Math.Ceiling(remaining.TotalSeconds);
        return seconds >= 3600
            ? $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}"
            : $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>When all the certificates become valid (local time), or null when they already are.</summary>
    public static DateTime? WaitUntil(DateTime now, params X509Certificate2[] certificates)
    {
        // The latest NotBefore decides. Max throws on an empty array, so at least one certificate
        // must be given.
        var from = certificates.Max(c => c.NotBefore);
        return from > now ? from : null;
    }
}
