using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using TorvoTor.Helpers;
using TorvoTor.Interfaces;
using TorvoTor.Services;
using TorvoTor.Views;

namespace TorvoTor.Certificate;

/// <summary>Gets Samsung author and distributor certificates for a TV (sign-in with Samsung, CSRs signed
/// by Samsung's certificate authority) and keeps them as .p12 files in the data folder.</summary>
public sealed class SamsungCertificateService
{
    /// <summary>The password the saved .p12 files are protected with.</summary>
    public const string Password = "torvotor";

    private const CertificatePrivilegeLevel Level = CertificatePrivilegeLevel.Public;
    private static readonly HttpClient Http = new();

    private readonly SdbClient _sdb;
    private readonly TvContext _tv;
    private readonly Func<string, string> _text;

    public SamsungCertificateService(SdbClient sdb, TvContext tv, ILocalizationService localization)
    {
        _sdb = sdb;
        _tv = tv;
        _text = localization.GetString;
    }

    public static string Folder => Path.Combine(AppSettings.DataFolder, "certificates");
    public static string AuthorPath => Path.Combine(Folder, "samsung-author.p12");
    public static string DistributorPath => Path.Combine(Folder, "samsung-distributor.p12");

    /// <summary>Both certificates are there.</summary>
    public static bool HasCertificates => File.Exists(AuthorPath) && File.Exists(DistributorPath);

    /// <summary>Opens the sign-in page; the system browser unless replaced.</summary>
    public static Action<string> OpenBrowser { get; set; } =
        url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>The last run was ended by the user (Cancel in the certificate or the wait window).</summary>
    public bool Cancelled { get; private set; }

    /// <summary>The certificate window while the flow shows it.</summary>
    public CertificateWindow? Window { get; private set; }

    /// <summary>Runs the whole flow for the TV (its window shows each step); true when both certificates
    /// were saved, false when it failed or was cancelled.</summary>
    public Task<bool> PrepareAsync(string tvIp) => RunAsync(tvIp, false);

    /// <summary>For an install: true at once when the saved certificates will do for this TV (and
    /// "always sign in with Samsung" is off), otherwise the whole flow.</summary>
    public Task<bool> EnsureAsync(string tvIp) => RunAsync(tvIp, true);

    /// <summary>The saved certificates are valid now and the distributor names this DUID.</summary>
    public static bool WillDo(string duid)
    {
        if (!HasCertificates) return false;
        var author = X509CertificateLoader.LoadPkcs12CollectionFromFile(AuthorPath, Password);
        var distributor = X509CertificateLoader.LoadPkcs12CollectionFromFile(DistributorPath, Password);
        var own = new[] { author.First(c => c.HasPrivateKey), distributor.First(c => c.HasPrivateKey) };
        return own.All(c => c.NotAfter > DateTime.Now) && CertificateValidity.WaitUntil(DateTime.Now, own) is null
            && distributor.Any(c => c.Extensions["2.5.29.17"] is { } san
                && Encoding.ASCII.GetString(san.RawData).Contains("URN:tizen:deviceid=" + duid));
    }

    /// <summary>The DUIDs the distributor certificate is for: the TV's, then the extra ones (one a line).</summary>
    public static string[] DistributorDuids(string tvDuid, string extra) =>
        extra.Split('\n').Prepend(tvDuid).Select(d => d.Trim()).Where(d => d.Length > 0).Distinct().ToArray();

    private async Task<bool> RunAsync(string tvIp, bool whenNeeded)
    {
        Cancelled = false;
        var read = await _sdb.RunAsync(tvIp, "shell", "0", "getduid");
        var duid = read.Ok ? read.Output.Trim() : string.Empty;
        if (whenNeeded && duid.Length > 0 && !AppSettings.Default.ForceSamsungLogin && WillDo(duid)) return true;

        var name = _tv.Device is { } d && d.IpAddress == tvIp ? d.DeviceName ?? tvIp : tvIp;
        var cancelled = new TaskCompletionSource();
        var sheet = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Window = new CertificateWindow(name, Level, _text);
            if (DialogService.Owner is { } owner) _ = Window.ShowDialog(owner);
            else Window.Show();
            var created = new CertificateSheet(Window);
            created.CancelRequested += (_, _) => cancelled.TrySetResult();
            return created;
        });
        try
        {
            if (duid.Length == 0)
            {
                sheet.SetStage(CertificateStage.ReadingDuid);
                sheet.Fail(read.Output);
                return false;
            }
            if (!await sheet.SignInChosen) return UserCancelled();
            var account = await SignInAsync(cancelled.Task);
            if (account is null) return UserCancelled();
            if (string.IsNullOrEmpty(account["email"]))
            {
                Trace.TraceWarning("[Cert] The Samsung account has no e-mail address");
                await sheet.CloseAsync();
                await Dispatcher.UIThread.InvokeAsync(() => ShowAsync(new AccountEmailWindow(_text), DialogService.Owner));
                return false;
            }
            var token = account["access_token"] ?? string.Empty;

            sheet.SetStage(CertificateStage.CreatingAuthor);
            using var authorKey = RSA.Create(2048);
            var (author, ca) = await SignAsync("author", "CN=" + account["email"], authorKey, token, []);
            sheet.SetStage(CertificateStage.CreatingDistributor);
            using var distributorKey = RSA.Create(2048);
            var duids = DistributorDuids(duid, AppSettings.Default.TvDuids);
            var (distributor, _) = await SignAsync("distributor", "CN=TizenSDK", distributorKey, token, duids);

            if (CertificateValidity.WaitUntil(DateTime.Now, author, distributor) is { } from)
            {
                Trace.WriteLine($"[Cert] The certificates are valid from {from}; waiting");
                var waited = await Dispatcher.UIThread.InvokeAsync(() =>
                    new CertificateWaitWindow(from, _text).ShowDialog<bool>(Window));
                if (!waited)
                {
                    await sheet.CloseAsync();
                    return UserCancelled();
                }
            }

            sheet.SetStage(CertificateStage.Saving);
            Save(AuthorPath, author, authorKey, ca);
            Save(DistributorPath, distributor, distributorKey, ca);
            Trace.WriteLine($"[Cert] Saved the author and distributor certificates for {string.Join(", ", duids)}");
            await sheet.FinishAsync();
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceError("[Cert] " + ex.Message);
            sheet.Fail(ex.Message);
            return false;
        }
        finally
        {
            Window = null;
        }
    }

    private bool UserCancelled()
    {
        Cancelled = true;
        return false;
    }

    /// <summary>Opens the sign-in page with a local callback and waits for it; the callback's query
    /// (access_token, user_id, email), or null when the window was closed meanwhile.</summary>
    private async Task<NameValueCollection?> SignInAsync(Task cancelled)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var callback = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/callback/";
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(callback);
        listener.Start();
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        OpenBrowser($"{AppSettings.Default.SamsungAccountUrl}/signin?redirect_uri={Uri.EscapeDataString(callback)}&state={state}");
        while (true)
        {
            var next = listener.GetContextAsync();
            if (await Task.WhenAny(next, cancelled) != next)
            {
                Trace.WriteLine("[Cert] Sign-in cancelled");
                return null;
            }
            var context = await next;
            var page = Encoding.UTF8.GetBytes($"<!DOCTYPE html><meta charset=\"utf-8\"><title>TorvoTor</title><p>{WebUtility.HtmlEncode(_text("certSignedInPage"))}</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page);
            context.Response.Close();
            var query = context.Request.QueryString;
            if (query["state"] == state) return query;
        }
    }

    /// <summary>Sends a CSR for the key to the certificate authority; its certificate and the CA's.</summary>
    private static async Task<(X509Certificate2, X509Certificate2)> SignAsync(string kind, string subject, RSA key,
        string token, string[] duids)
    {
        var csr = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
        using var response = await Http.PostAsJsonAsync($"{AppSettings.Default.CertificateAuthorityUrl}/{kind}",
            new { csr, access_token = token, privilege = Level.ToString().ToLowerInvariant(), duids });
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            try { text = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString(); }
            catch (Exception) { }
            throw new InvalidOperationException($"{kind}: {(int)response.StatusCode} {text}");
        }
        var answer = JsonDocument.Parse(text).RootElement;
        return (X509Certificate2.CreateFromPem(answer.GetProperty("certificate").GetString()),
            X509Certificate2.CreateFromPem(answer.GetProperty("ca").GetString()));
    }

    private static void Save(string path, X509Certificate2 certificate, RSA key, X509Certificate2 ca)
    {
        using var withKey = certificate.CopyWithPrivateKey(key);
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(path, new X509Certificate2Collection { withKey, ca }.Export(X509ContentType.Pkcs12, Password)!);
    }

    private static Task ShowAsync(Window window, Window? owner)
    {
        if (owner is not null) return window.ShowDialog(owner);
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        return closed.Task;
    }
}
