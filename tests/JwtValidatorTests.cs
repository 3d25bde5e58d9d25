/*
 * Checks the JwtValidationStatusCode that JwtValidator gives for tokens from TestCertificates,
 * read against the attributes of one of two certificates; InvalidJwt is expected for unreadable
 * text, a swapped payload, and a subject or tenant that differ from the DTO's.
 */
using System.Security.Cryptography.X509Certificates;
using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;
using Torritix.SupportAssist.Client.SecurityHelper;

namespace MyAccount.Tests
{
    public class JwtValidatorTests
    {
        private static readonly X509Certificate2 Certificate = TestCertificates.NewCertificate();
        private static readonly X509Certificate2 OtherCertificate = TestCertificates.NewCertificate();
        private readonly JwtValidator _validator = new JwtValidator(new CertificateUtility(), new CertificateParser());

        /// <summary>
        /// Defaults match GoodToken's subject and tenant, and Time is the current UTC time.
        /// </summary>
        private static JwtValidationDto Dto(string token, X509Certificate2 certificate = null, string subject = "ST12345", string tenant = "reg-001")
        {
            return new JwtValidationDto
            {
                JsonWebToken = token,
                Subject = subject,
                TenantId = tenant,
                Time = DateTime.UtcNow,
                CertificateAttributes = TestCertificates.Attributes(certificate ?? Certificate)
            };
        }

        /// <summary>
        /// A new token is made on each read, expiring an hour ahead.
        /// </summary>
        private static string GoodToken => TestCertificates.NewJwt(Certificate, "ST12345", "reg-001", DateTime.UtcNow.AddHours(1));

        [Fact]
        public void ValidTokenIsSuccess()
        {
            Assert.True(_validator.IsValid(Dto(GoodToken), out JwtValidationStatusCode status));
            Assert.Equal(JwtValidationStatusCode.Success, status);
        }

        [Fact]
        public void MissingCertificateIsCertificateNotFound()
        {
            JwtValidationDto dto = Dto(GoodToken);
            // The attributes are removed after building the DTO, so only the certificate is
            // missing.
            dto.CertificateAttributes = null;
            Assert.Equal(JwtValidationStatusCode.CertificateNotFound, _validator.GetStatus(dto));
        }

        [Fact]
        public void TokenOfAnotherCertificateIsThumbprintMismatch()
        {
            Assert.Equal(JwtValidationStatusCode.ThumbprintMismatch, _validator.GetStatus(Dto(GoodToken, OtherCertificate)));
        }

        [Fact]
        public void TokenPastItsExpiryIsTokenExpired()
        {
            // The token still has a minute to run, yet the test expects TokenExpired, so the
            // validator must treat a token that close to expiry as expired.
            string token = TestCertificates.NewJwt(Certificate, "ST12345", "reg-001", DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(JwtValidationStatusCode.TokenExpired, _validator.GetStatus(Dto(token)));
        }

        [Theory]
        [InlineData("not a token", "ST12345", "reg-001")]
        [InlineData("tampered", "ST12345", "reg-001")]
        [InlineData("good", "OTHER-TAG", "reg-001")]
        [InlineData("good", "ST12345", "other-tenant")]
        public void UnreadableForgedOrForeignTokenIsInvalidJwt(string kind, string subject, string tenant)
        {
            string token = GoodToken;
            if (kind == "not a token")
            {
                token = kind;
            }
            else if (kind == "tampered")
            {
                // Keeps the good header and signature but swaps in a payload with another subject,
                // so the signature no longer matches.
                string[] parts = token.Split('.');
                string otherPayload = TestCertificates.NewJwt(Certificate, "ST99999", "reg-001", DateTime.UtcNow.AddHours(1)).Split('.')[1];
                token = $"{parts[0]}.{otherPayload}.{parts[2]}";
            }

            // The "good" rows keep a well-formed token but give the DTO another subject or tenant.
            Assert.Equal(JwtValidationStatusCode.InvalidJwt, _validator.GetStatus(Dto(token, subject: subject, tenant: tenant)));
        }
    }
}
