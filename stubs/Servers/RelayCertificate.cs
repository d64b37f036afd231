// Part of the server stand-ins (not an outside API): the chat relay's TLS certificate, self-signed for localhost
// and 127.0.0.1 and made once a process. On Linux this process trusts it as a root: the certificate is written to
// a folder of its own that is put before the others in SSL_CERT_DIR (in the process's native environment, which
// .NET's OpenSSL store reads when it first loads, so the relay must start before any TLS use). The client's own
// certificate check stays as it is.
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandIn.Servers
{
    internal static class RelayCertificate
    {
        static readonly object s_Lock = new object();
        static X509Certificate2 s_Certificate;

        public static X509Certificate2 Get()
        {
            lock (s_Lock)
            {
                if (s_Certificate != null) return s_Certificate;
                using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
                if (OperatingSystem.IsLinux()) Trust(certificate);
                return s_Certificate = certificate;
            }
        }

        static void Trust(X509Certificate2 certificate)
        {
            string folder = Path.Combine(Path.GetTempPath(), "chat-relay-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "relay.pem"), certificate.ExportCertificatePem());
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(folder, true); } catch (Exception) { } };
            string others = Environment.GetEnvironmentVariable("SSL_CERT_DIR");
            setenv("SSL_CERT_DIR", string.IsNullOrEmpty(others) ? folder : folder + ":" + others, 1);
        }

        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);
    }
}
