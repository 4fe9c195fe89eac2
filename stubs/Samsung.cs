// Stands in for the Samsung account sign-in and the Tizen certificate authority (sign-in service) under /samsung.
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.WebUtilities;

namespace TorvoTor.Stubs;

internal static class Samsung {
    private record CsrRequest(string? Csr, string? Access_token, string? Privilege, string[]? Duids);

    public static void Map(WebApplication app, StandInOptions options) {
        var tokens = new ConcurrentDictionary<string, bool>();
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=TorvoTor Stand-in CA, O=Stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));

        // The account page (AccountEmailWindow opens it): the stand-in account and its e-mail address.
        app.MapGet("/samsung", () => Results.Content("<!DOCTYPE html><meta charset=\"utf-8\"><title>Samsung account (stand-in)</title>"
            + "<h1>Samsung account</h1><p>Account: standin-user-1</p><p>E-mail address: "
            + (options.NoEmail ? "none (start the stand-ins without --no-email to give it one)" : "tester@example.com") + "</p>", "text/html"));

        // The sign-in page sends the browser straight back to the program's callback.
        app.MapGet("/samsung/signin", (string? redirect_uri, string? state) => {
            if (redirect_uri == null) {
                return Results.BadRequest("redirect_uri missing");
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            tokens[token] = true;
            var query = new Dictionary<string, string?> { ["state"] = state ?? "", ["access_token"] = token, ["user_id"] = "standin-user-1" };
            if (!options.NoEmail) {
                query["email"] = "tester@example.com";
            }
            Console.WriteLine($"[Samsung] signed in, token {token}");
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, query));
        });

        IResult Sign(HttpContext ctx, CsrRequest r, bool distributor) {
            var token = r.Access_token ?? ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (!tokens.ContainsKey(token)) {
                return Results.Json(new { error = "not signed in" }, statusCode: 401);
            }
            try {
                var csr = CertificateRequest.LoadSigningRequestPem(r.Csr ?? "", HashAlgorithmName.SHA256,
                    CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
                csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                csr.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
                if (distributor) {
                    var san = new AsnWriter(AsnEncodingRules.DER);
                    using (san.PushSequence()) {
                        foreach (var duid in r.Duids ?? []) {
                            san.WriteCharacterString(UniversalTagNumber.IA5String, "URN:tizen:deviceid=" + duid, new Asn1Tag(TagClass.ContextSpecific, 6));
                        }
                    }
                    csr.CertificateExtensions.Add(new X509Extension("2.5.29.17", san.Encode(), false));
                }
                var from = DateTimeOffset.UtcNow.AddMinutes(options.AheadMinutes > 0 ? options.AheadMinutes : -1);
                using var cert = csr.Create(ca, from, DateTimeOffset.UtcNow.AddYears(2), RandomNumberGenerator.GetBytes(16));
                Console.WriteLine($"[Samsung] signed {(distributor ? "distributor" : "author")} certificate {cert.Subject} ({r.Privilege ?? "public"})");
                return Results.Json(new { certificate = cert.ExportCertificatePem(), ca = ca.ExportCertificatePem() });
            } catch (Exception e) {
                return Results.Json(new { error = "bad CSR: " + e.Message }, statusCode: 400);
            }
        }

        app.MapPost("/samsung/ca/author", (HttpContext ctx, CsrRequest r) => Sign(ctx, r, false));
        app.MapPost("/samsung/ca/distributor", (HttpContext ctx, CsrRequest r) => Sign(ctx, r, true));
    }
}
