/*
 * Checks CertificateParser on base64url text and on SHA-256 thumbprints, comparing the thumbprint
 * it computes for a certificate with the one TestCertificates puts in a token header.
 */
using System.Security.Cryptography;
using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;

namespace MyAccount.Tests
{
    public class CertificateParserTests
    {
        private readonly CertificateParser _parser = new CertificateParser();

        [Fact]
        public void Base64UrlTextIsPaddedAndDecoded()
        {
            byte[] data = { 0xfb, 0xff, 0xfe, 0x01 };
            // Four bytes encode to eight characters ending in two '=' signs, which are trimmed, so
            // decoding must restore the padding.
            string base64Url = Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            Assert.Equal(data, _parser.GetByteArrayFromBase64String(base64Url));
            Assert.Empty(_parser.GetByteArrayFromBase64String("*not base64*"));
        }

        [Fact]
        public void ThumbprintsOfCertificateAndTokenHeaderAgree()
        {
            var certificate = TestCertificates.NewCertificate();
            string token = TestCertificates.NewJwt(certificate, "ST12345", "reg-001", DateTime.UtcNow.AddHours(1));

            string thumbprint = _parser.GetCertificateSha256Thumbprint(certificate.RawData);

            // 43 is the unpadded base64url length of a 32-byte SHA-256 hash.
            Assert.Equal(43, thumbprint.Length);
            Assert.Equal(_parser.GetByteArrayFromBase64String(thumbprint), SHA256.HashData(certificate.RawData));
            Assert.Equal(thumbprint, _parser.GetJwtThumbprint(token, "x5t#S256"));
            // For x5t the test expects an empty string rather than an exception.
            Assert.Equal(string.Empty, _parser.GetJwtThumbprint(token, "x5t"));
        }
    }
}
