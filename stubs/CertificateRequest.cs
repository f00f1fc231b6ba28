// Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, which Mono's class
// library lacks. Built in only off Windows (see src/VelviVel.csproj); it holds just the members
// PdfSign.MakeCert calls and hands the certificate work to BouncyCastle.
using System.Collections.ObjectModel;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography.X509Certificates;

internal sealed class CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
{
    public Collection<X509Extension> CertificateExtensions { get; } = new();

    /// <summary>
    /// A self-signed certificate that carries the request's private key.
    /// </summary>
    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        if (padding != RSASignaturePadding.Pkcs1) throw new NotSupportedException(padding.ToString());
        var pair = DotNetUtilities.GetRsaKeyPair(key.ExportParameters(true));
        var random = new SecureRandom();
        var name = new X509Name(subjectName);
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ProbablePrime(64, random));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(notBefore.UtcDateTime);
        generator.SetNotAfter(notAfter.UtcDateTime);
        generator.SetPublicKey(pair.Public);
        foreach (var extension in CertificateExtensions)
            generator.AddExtension(extension.Oid.Value, extension.Critical, Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(extension.RawData));
        var certificate = generator.Generate(new Asn1SignatureFactory(hashAlgorithm.Name + "WITHRSA", pair.Private, random));
        // The certificate and its key travel through a PKCS#12 blob, which X509Certificate2 reads.
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), [new X509CertificateEntry(certificate)]);
        byte[] Pfx(string password)
        {
            using var blob = new IO.MemoryStream();
            store.Save(blob, (password ?? "").ToCharArray(), random);
            return blob.ToArray();
        }
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
        return new Exported(Pfx(secret), secret, Pfx);
    }

    /// <summary>
    /// Mono's own PFX export can write a key part with a leading zero byte, which its import then
    /// refuses, so the certificate exports its PFX through BouncyCastle.
    /// </summary>
    private sealed class Exported(byte[] pfx, string secret, Func<string, byte[]> export) : X509Certificate2(pfx, secret, X509KeyStorageFlags.Exportable)
    {
        public override byte[] Export(X509ContentType contentType, string password) =>
            contentType == X509ContentType.Pfx ? export(password) : base.Export(contentType, password);
    }
}
