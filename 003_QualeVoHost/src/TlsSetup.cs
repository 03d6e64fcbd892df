using QualeVo.Core;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QualeVo.Host;

/// <summary>
/// Серверный сертификат: из конфига, из поставки, из репозитория или самоподписанный.
/// </summary>
public static class TlsSetup
{
    /// <summary>
    /// Сертификат и происхождение: "конфиг", "поставка", "репозиторий" или "сгенерирован".
    /// Ключ может быть зашифрован (COS1) — тогда нужен расшифровщик <see cref="Artifacts.Materialize"/>.
    /// </summary>
    public static (X509Certificate2 Cert, string Source) EnsureCert(string cfgCert, string cfgKey)
    {
        // Config wins only when both paths are set. A single set path is ignored, and missing
        // files throw instead of falling through to the next source.
        if (!string.IsNullOrWhiteSpace(cfgCert) && !string.IsNullOrWhiteSpace(cfgKey))
        {
            if (!File.Exists(cfgCert))
                throw new FileNotFoundException("TLS cert не найден: " + cfgCert);
            if (!File.Exists(cfgKey))
                throw new FileNotFoundException("TLS key не найден: " + cfgKey);
            return (LoadPem(cfgCert, Materialize(cfgKey)), "конфиг");
        }

        // Поставка инсталлятора: tls/server.crt + server.key рядом с исполняемым файлом.
        var dir = Path.Combine(AppContext.BaseDirectory, "tls");
        var crtPath = Path.Combine(dir, "server.crt");
        var keyPath = Path.Combine(dir, "server.key");
        // Both files must exist, otherwise the search moves on to the repository.
        if (File.Exists(crtPath) && File.Exists(keyPath))
            return (LoadPem(crtPath, Materialize(keyPath)), "поставка");

        // Рядом с репозиторием (при запуске из исходников).
        var repoCert = Artifacts.FindRepoFile(Path.Combine("deploy", "tls", "server.crt"));
        // Only the certificate's existence is checked here. A missing server.key next to it fails
        // in IsCos1 or loading rather than falling back to a self-signed certificate.
        if (File.Exists(repoCert))
        {
            var repoKey = Path.Combine(Path.GetDirectoryName(repoCert)!, "server.key");
            return (LoadPem(repoCert, Materialize(repoKey)), "репозиторий");
        }

        return (SelfSigned(), "сгенерирован");
    }

    /// <summary>
    /// Путь к пригодному для загрузки ключу; зашифрованный (COS1) ключ без расшифровщика — ошибка.
    /// </summary>
    private static string Materialize(string keyPath)
    {
        // The magic check runs only when no decryptor is set, so the file is opened just to
        // produce a clear error.
        if (Artifacts.Materialize == null && IsCos1(keyPath))
            throw new InvalidOperationException(
                $"TLS-ключ {keyPath} зашифрован (COS1), а расшифровщика нет: задайте TlsCert/TlsKey в stt.json " +
                "или запускайте сервер из объединённого приложения ZalriNor.exe");
        return Artifacts.Resolve(keyPath);
    }

    private static bool IsCos1(string path)
    {
        using var fs = File.OpenRead(path);
        Span<byte> magic = stackalloc byte[4];
        // Files shorter than 4 bytes count as not encrypted.
        return fs.Read(magic) == 4 && magic[0] == 'C' && magic[1] == 'O' && magic[2] == 'S' && magic[3] == '1';
    }

    /// <summary>
    /// Самоподписанный сертификат для localhost в каталоге настроек: переживает перезапуск.
    /// </summary>
    private static X509Certificate2 SelfSigned()
    {
        var dir = Path.Combine(SttConfig.DefaultDir, "tls");
        var certPath = Path.Combine(dir, "localhost.pem");
        var keyPath = Path.Combine(dir, "localhost.key");

        // Regenerates when either file is missing or the certificate has expired, overwriting both
        // so that the key and certificate stay a matching pair.
        if (!File.Exists(certPath) || !File.Exists(keyPath) || IsExpired(certPath))
        {
            Directory.CreateDirectory(dir);
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            // The SAN lists the IPv4 loopback only, so clients connecting by ::1 get no matching
            // name.
            san.AddIpAddress(System.Net.IPAddress.Loopback);
            req.CertificateExtensions.Add(san.Build(critical: false));

            // Только серверная аутентификация.
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new("1.3.6.1.5.5.7.3.1") }, critical: false));

            // The start date is backdated a day to tolerate client clock skew. The certificate is
            // valid for two years from generation.
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            File.WriteAllText(certPath, cert.ExportCertificatePem());
            File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
        }

        return LoadPem(certPath, keyPath);
    }

    private static bool IsExpired(string certPath)
    {
        using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(certPath));
        return cert.NotAfter <= DateTime.Now;
    }

    private static X509Certificate2 LoadPem(string certPath, string keyPath)
    {
        // PFX round-trip: обходит переносимость приватного ключа PEM под Windows.
        using var ephemeral = X509Certificate2.CreateFromPemFile(certPath, keyPath);
        // The copy imported from PFX bytes is the one returned, and the ephemeral PEM instance is
        // disposed.
        return new X509Certificate2(ephemeral.Export(X509ContentType.Pfx));
    }
}
