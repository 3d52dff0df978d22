    /*
     * Accepts a TLS server certificate for the API host only when a fresh platform chain build
     * succeeds and a SHA-256 public-key fingerprint is in a fixed set of three. ShouldPinHost
     * limits this check to the host of api_ssl3, with a fixed fallback host when that value is not
     * an absolute URI. Validate rejects a missing certificate, a name mismatch or a failed chain
     * build. It then hashes the leaf's key and each other chain element's key, accepting on the
     * first pinned match. PublicKeyHash rebuilds the DER SubjectPublicKeyInfo for 256 and 384 bit
     * EC keys and otherwise hashes the exported SubjectPublicKeyInfo.
     */
    using System;
    using System.Collections.Generic;
    using System.Net.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    namespace DalroTia.Resources.Helper
    {
        public static class SpkiPinning
        {
            // 【硬编码 SPKI SHA256 指纹】—— 换证书/跨 CA 需要同步改这 3 行
            private static readonly HashSet<string> PinnedPublicKeyHashes = new(StringComparer.Ordinal)
            {
                "u/GwyZ1GegwYIfufrBKo82WPen3JOlpGii1GjX2E7Fs=",
                "kIdp6NNEd8wsugYyyIYFsi1ylMCED3hZbSR8ZFsa/A4=",
                "mEflZT5enoR1FuXLgYYGqnVEoZvmf9c2bVBpiOjYQ0c=",
            };

            /// <summary>
            /// Read again on each call, so a change to api_ssl3 changes the pinned host. A relative
            /// or malformed value falls back to the built-in host name.
            /// </summary>
            public static string GetApiSslHost()
            {
                if (Uri.TryCreate(App.GlobalVariable.ServerVariable.api_ssl3, UriKind.Absolute, out var uri))
                    return uri.Host;
                return "apissl.streaming.example";
            }

            public static bool ShouldPinHost(string host)
            {
                // An empty host is never pinned. The comparison ignores case, so "API.Host"
                // matches "api.host".
                if (string.IsNullOrEmpty(host)) return false;
                return string.Equals(host, GetApiSslHost(), StringComparison.OrdinalIgnoreCase);
            }

            // ---- ASN.1 DER 头（secp256r1 / secp384r1 公钥结构固定）----
            private static readonly byte[] EcSpkiHeaderP256 = [
                0x30, 0x59, 0x30, 0x13,
                0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
                0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07,
                0x03, 0x42, 0x00,
            ];

            /// <summary>
            /// Prepended to the uncompressed point built from X and Y when KeySize is 384. The P256
            /// header is used the same way for 256.
            /// </summary>
            private static readonly byte[] EcSpkiHeaderP384 = [
                0x30, 0x76, 0x30, 0x10,
                0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
                0x06, 0x05, 0x2B, 0x81, 0x04, 0x00, 0x22, 0x03, 0x62, 0x00,
            ];

            /// <summary>TLS 固定 + 证书链校验。3 级指纹任一在链中命中且原生校验成功即可。</summary>
            public static bool Validate(
                string host,
                X509Certificate2? serverCertificate,
                X509Chain? chain,
                SslPolicyErrors sslPolicyErrors)
            {
                // With no certificate there is nothing to hash, so the connection is refused.
                if (serverCertificate is null) return false;

                // Trust is checked before pins, so a pinned key in an untrusted chain is still
                // rejected.
                if (!IsDefaultTrustValid(serverCertificate, host, sslPolicyErrors))
                {
                    AppLogger.Warning($"[Pinning] default trust evaluation failed for {host}: {sslPolicyErrors}", nameof(SpkiPinning));
                    return false;
                }

                // The leaf comes first, then the other chain elements. The first pinned hash
                // accepts, so a pin on an intermediate or root is enough.
                foreach (var cert in CollectCertificates(serverCertificate, chain))
                {
                    var hash = PublicKeyHash(cert);
                    if (hash is not null && PinnedPublicKeyHashes.Contains(hash))
                        return true;
                }
                AppLogger.Warning($"[Pinning] reject {host}: server public key not pinned", nameof(SpkiPinning));
                return false;
            }

            private static bool IsDefaultTrustValid(
                X509Certificate2 certificate,
                string host,
                SslPolicyErrors sslPolicyErrors)
            {
                if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
                    return false;

                // Chain trust comes from this fresh build from the leaf alone, with revocation
                // checks off. Beyond the two flags tested here, sslPolicyErrors is not read.
                using var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                if (!chain.Build(certificate)) return false;
                if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                    return false;
                return true;
            }

            private static IEnumerable<X509Certificate2> CollectCertificates(
                X509Certificate2 serverCertificate,
                X509Chain? chain)
            {
                // The leaf is always yielded, even when no chain is supplied.
                yield return serverCertificate;
                if (chain is null) yield break;

                foreach (var element in chain.ChainElements)
                {
                    // Elements with the leaf's thumbprint are skipped so the leaf is not hashed
                    // twice.
                    if (element.Certificate.Thumbprint != serverCertificate.Thumbprint)
                        yield return element.Certificate;
                }
            }

            // ---- SPKI 指纹 ----
            // 1) EC：导出 Q 公钥点，按密钥长度匹配 P-256 / P-384 头
            // 2) 其它：直接对 SubjectPublicKeyInfo 取哈希
            internal static string? PublicKeyHash(X509Certificate2 certificate)
            {
                // The EC path returns null for non-EC keys and unsupported sizes, which then use
                // the generic hash.
                var raw = PublicKeyHashFromEcRaw(certificate);
                if (raw is not null) return raw;

                try
                {
                    // Any failure yields null, which Validate treats as no match.
                    return Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
                }
                catch
                {
                    return null;
                }
            }

            private static string? PublicKeyHashFromEcRaw(X509Certificate2 certificate)
            {
                try
                {
                    // Returns null for certificates whose key is not ECDsa.
                    using var ecdsa = ECDsaCertificateExtensions.GetECDsaPublicKey(certificate);
                    if (ecdsa is null) return null;

                    var keySizeBits = ecdsa.KeySize;
                    // Exporting with false yields only the public point Q.
                    var point = ecdsa.ExportParameters(false).Q;
                    var uncompressed = point.X is not null && point.Y is not null
                        ? ConcatUncompressedEcPoint(point.X!, point.Y!)
                        : Array.Empty<byte>();
                    if (uncompressed.Length == 0) return null;

                    // Only 256 and 384 bit keys have a header here. Other sizes return null and
                    // fall back to the exported SubjectPublicKeyInfo.
                    byte[] spkiHeader = keySizeBits switch
                    {
                        256 => EcSpkiHeaderP256,
                        384 => EcSpkiHeaderP384,
                        _ => Array.Empty<byte>(),
                    };
                    if (spkiHeader.Length == 0) return null;

                    // For a 256 bit key, 32-byte X and Y make a 65-byte point. That point is
                    // appended after the header, and the whole buffer is hashed.
                    var spki = new byte[spkiHeader.Length + uncompressed.Length];
                    Buffer.BlockCopy(spkiHeader, 0, spki, 0, spkiHeader.Length);
                    Buffer.BlockCopy(uncompressed, 0, spki, spkiHeader.Length, uncompressed.Length);
                    return Convert.ToBase64String(SHA256.HashData(spki));
                }
                catch
                {
                    return null;
                }
            }

            private static byte[] ConcatUncompressedEcPoint(byte[] x, byte[] y)
            {
                var point = new byte[1 + x.Length + y.Length];
                // 0x04 is the SEC 1 marker for an uncompressed point, followed by X and then Y as
                // exported.
                point[0] = 0x04;
                Buffer.BlockCopy(x, 0, point, 1, x.Length);
                Buffer.BlockCopy(y, 0, point, 1 + x.Length, y.Length);
                return point;
            }
        }
    }
