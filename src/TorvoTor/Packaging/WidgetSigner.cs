/*
 * Builds the two XML-DSig files a widget package carries and puts them into the package in place
 * of any earlier signatures. Sign first removes every top-level signature entry, then has Create
 * sign all remaining files with the author chain. It then signs again with the distributor chain,
 * and by then the package also holds author-signature.xml. Create gives each package file its own
 * reference and adds a reference to the #prop properties object. It then places the whole
 * certificate chain in KeyInfo and returns the finished UTF-8 XML. The static constructor
 * registers the two algorithm URIs that SignedXml must resolve when it computes a signature.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace TorvoTor.Packaging;

/// <summary>Signs a package as Tizen's signing does: author-signature.xml and signature1.xml (distributor), XML-DSig
/// with a SHA-256 reference per file, the #prop object with the widget signature properties and the X509 chain.</summary>
public static partial class WidgetSigner
{
    /// <summary>
    /// Both names match the SignatureName pattern, so a later Sign removes them before signing
    /// again.
    /// </summary>
    public const string AuthorFile = "author-signature.xml", DistributorFile = "signature1.xml";
    public const string C14N11 = "http://www.w3.org/2006/12/xml-c14n11";
    /// <summary>
    /// Written as SignatureMethod whenever the key is not RSA; the static constructor maps it to
    /// EcdsaSha256Description.
    /// </summary>
    private const string EcdsaSha256Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
    private const string Digsig = "http://www.w3.org/ns/widgets-digsig#";

    /// <summary>
    /// Runs before any member of the class is used, so the URIs are registered before Create calls
    /// ComputeSignature. Without the ECDSA mapping, SignedXml could not resolve a description for
    /// an EC key.
    /// </summary>
    static WidgetSigner()
    {
        // Inclusive C14N 1.1 gives the same bytes as 1.0 for the properties object; .NET only knows 1.0.
        CryptoConfig.AddAlgorithm(typeof(XmlDsigC14NTransform), C14N11);
        CryptoConfig.AddAlgorithm(typeof(EcdsaSha256Description), EcdsaSha256Url);
    }

    /// <summary>
    /// Anchored on both ends, so it matches "author-signature.xml" and names such as
    /// "signature1.xml" or "signature12.xml". It does not match "signature.xml" or any name inside
    /// a folder.
    /// </summary>
    [GeneratedRegex(@"^(author-signature|signature\d+)\.xml$")]
    private static partial Regex SignatureName();

    /// <summary>The .p12's certificates, the one with the private key first.</summary>
    public static X509Certificate2Collection Load(string path, string password)
    {
        var all = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password);
        // A certificate with a key sorts first (true before false), and the sort keeps the others
        // in file order. Create signs with element 0 and throws if that one has no RSA or EC key.
        return new X509Certificate2Collection(all.OrderByDescending(c => c.HasPrivateKey).ToArray());
    }

    /// <summary>Replaces any signatures in the package with the author's and the distributor's.</summary>
    public static void Sign(WidgetPackage package, X509Certificate2Collection author, X509Certificate2Collection distributor)
    {
        // The matching names are copied into a list first, so the removals do not run over the key
        // collection being read.
        foreach (var name in package.Files.Keys.Where(n => SignatureName().IsMatch(n)).ToList())
            package.Files.Remove(name);
        package.Files[AuthorFile] = Create(package.Files, author, "AuthorSignature", "role-author");
        package.Files[DistributorFile] = Create(package.Files, distributor, "DistributorSignature", "role-distributor");
    }

    /// <summary>A reference's URI: the path inside the zip, URL-escaped.</summary>
    public static string Escape(string path) => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    private static byte[] Create(IEnumerable<KeyValuePair<string, byte[]>> files, X509Certificate2Collection chain, string id, string role)
    {
        var certificate = chain[0];
        // RSA is tried first, then ECDSA. The cast makes both sides of ?? the same type.
        AsymmetricAlgorithm key = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey()
            ?? throw new CryptographicException("The certificate has no RSA or EC private key.");
        var signed = new SignedXml { SigningKey = key };
        signed.Signature.Id = id;
        signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        // The signature method follows the key type, and the ECDSA URI relies on the registration
        // in the static constructor.
        signed.SignedInfo.SignatureMethod = key is RSA ? SignedXml.XmlDsigRSASHA256Url : EcdsaSha256Url;
        foreach (var (name, bytes) in files)
            signed.AddReference(new Reference(new MemoryStream(bytes)) { Uri = Escape(name) });

        var properties = new XmlDocument();
        // Each property targets the Signature element through its Id, which is "AuthorSignature"
        // or "DistributorSignature".
        string Property(string name, string element) =>
            $"<SignatureProperty Id=\"{name}\" Target=\"#{id}\">{element}</SignatureProperty>";
        properties.LoadXml($"<SignatureProperties xmlns=\"{SignedXml.XmlDsigNamespaceUrl}\" xmlns:dsp=\"http://www.w3.org/2009/xmldsig-properties\">"
            + Property("profile", $"<dsp:Profile URI=\"{Digsig}profile\"></dsp:Profile>")
            + Property("role", $"<dsp:Role URI=\"{Digsig}{role}\"></dsp:Role>")
            + Property("identifier", "<dsp:Identifier></dsp:Identifier>") + "</SignatureProperties>");
        // The document's only child is the SignatureProperties root, so the object holds exactly
        // that element and "#prop" resolves to it.
        signed.AddObject(new DataObject { Id = "prop", Data = properties.ChildNodes });
        var prop = new Reference("#prop");
        prop.AddTransform(new XmlDsigC14NTransform { Algorithm = C14N11 });
        signed.AddReference(prop);

        var x509 = new KeyInfoX509Data();
        // The chain goes in in the order Load gave it, with the signing certificate first.
        foreach (var c in chain) x509.AddCertificate(c);
        signed.KeyInfo.AddClause(x509);
        signed.ComputeSignature();
        // GetXml returns only the Signature element, so the XML declaration is prepended by hand.
        return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + signed.GetXml().OuterXml);
    }

    /// <summary>ECDSA with SHA-256 for SignedXml, which only knows RSA and DSA (signature value r||s).</summary>
    public sealed class EcdsaSha256Description : SignatureDescription
    {
        public override HashAlgorithm CreateDigest() => SHA256.Create();

        /// <summary>
        /// Create only chooses this description's URI when the key is not RSA, so the key here is
        /// the ECDsa key.
        /// </summary>
        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key) => new Formatter((ECDsa)key);

        private sealed class Formatter(ECDsa key) : AsymmetricSignatureFormatter
        {
            /// <summary>
            /// Both setters do nothing, because the key comes from the constructor and the hash is
            /// always SHA-256.
            /// </summary>
            public override void SetKey(AsymmetricAlgorithm key) { }

            public override void SetHashAlgorithm(string strName) { }

            public override byte[] CreateSignature(byte[] rgbHash) => key.SignHash(rgbHash);
        }
    }
}
