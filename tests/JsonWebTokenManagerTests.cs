/*
 * The test class itself stands in for the gateway calls: a fetch counts itself and dequeues
 * _fetchedTokens, and an exchange counts itself and returns _exchangedCertificate as PEM. Each
 * test seeds the store's PublicCertificate and JsonWebToken settings and the queue, calls
 * GetJsonWebToken, then checks the token, what is stored and the (exchanges, fetches) pair.
 */
using System.Security.Cryptography.X509Certificates;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;

namespace MyAccount.Tests
{
    /// <summary>
    /// JsonWebTokenManager's choices between the stored JWT, a certificate exchange and a fresh fetch, with the
    /// gateway's calls replaced by doubles.
    /// </summary>
    public class JsonWebTokenManagerTests : IJwtRestInterface, ICertificateService
    {
        private static readonly X509Certificate2 Certificate = TestCertificates.NewCertificate();
        /// <summary>
        /// A second certificate gives tokens whose thumbprint does not match the stored one.
        /// </summary>
        private static readonly X509Certificate2 OtherCertificate = TestCertificates.NewCertificate();

        private readonly CentralDataStore _store = PluginHost.CommercialStore();
        private readonly JsonWebTokenManager _manager;
        private readonly Queue<string> _fetchedTokens = new Queue<string>();
        private X509Certificate2 _exchangedCertificate = Certificate;
        private int _exchanges;
        private int _fetches;

        public JsonWebTokenManagerTests()
        {
            PluginHost.AgentOnly(_store);
            _manager = new JsonWebTokenManager(new PluginResolver(), new FakeNetworkTime(),
                new JwtValidator(new CertificateUtility(), new CertificateParser()), this, this);
        }

        /// <summary>
        /// Tokens last 60 minutes unless told otherwise; the 1-minute token of
        /// FailedFetchClearsTheStoredJwt is one the validator already reports as TokenExpired, as
        /// JwtValidatorTests checks.
        /// </summary>
        private static string Jwt(X509Certificate2 certificate, int minutes = 60) => TestCertificates.NewJwt(certificate, "ST12345", "reg-001", DateTime.UtcNow.AddMinutes(minutes));

        private void Stored(X509Certificate2 certificate, string token)
        {
            // A null certificate is stored as an empty string.
            _store.SaveAppSettingValueAsync(EAppSetting.PublicCertificate, certificate?.ExportCertificatePem() ?? string.Empty).Wait();
            _store.SaveAppSettingValueAsync(EAppSetting.JsonWebToken, token).Wait();
        }

        private string StoredToken => _store.GetAppSettingsValueAsync(EAppSetting.JsonWebToken).Result;

        [Fact]
        public void ValidStoredJwtIsReturnedWithoutCallingTheGateway()
        {
            string token = Jwt(Certificate);
            Stored(Certificate, token);

            Assert.Equal(token, _manager.GetJsonWebToken());
            Assert.Equal((0, 0), (_exchanges, _fetches));
        }

        [Fact]
        public void MissingCertificateIsExchangedAndTheJwtFetched()
        {
            // Nothing is stored, so the manager must exchange once, fetch once and save the
            // fetched token.
            string token = Jwt(Certificate);
            _fetchedTokens.Enqueue(token);

            Assert.Equal(token, _manager.GetJsonWebToken());
            Assert.Equal((1, 1), (_exchanges, _fetches));
            Assert.Equal(token, StoredToken);
        }

        [Fact]
        public void ThumbprintMismatchExchangesTheCertificate()
        {
            string token = Jwt(OtherCertificate);
            Stored(Certificate, token);
            // The exchange hands back the token's own certificate, so the token passes without a
            // fetch and the stored PEM is replaced.
            _exchangedCertificate = OtherCertificate;

            Assert.Equal(token, _manager.GetJsonWebToken());
            Assert.Equal((1, 0), (_exchanges, _fetches));
            Assert.Equal(OtherCertificate.ExportCertificatePem(), _store.GetAppSettingsValueAsync(EAppSetting.PublicCertificate).Result);
        }

        [Fact]
        public void Jwt3ExchangesTheCertificateAndFetchesAgain()
        {
            string token = Jwt(Certificate);
            Stored(Certificate, string.Empty);
            // With an empty stored token the first fetch gets JWT-3, which leads to one exchange
            // and a second fetch.
            _fetchedTokens.Enqueue("JWT-3");
            _fetchedTokens.Enqueue(token);

            Assert.Equal(token, _manager.GetJsonWebToken());
            Assert.Equal((1, 2), (_exchanges, _fetches));
        }

        [Fact]
        public void FailedFetchClearsTheStoredJwt()
        {
            Stored(Certificate, Jwt(Certificate, minutes: 1));
            // The nearly expired token leads to a fetch that returns empty, and the stored token
            // is then cleared.
            _fetchedTokens.Enqueue(string.Empty);

            Assert.Equal(string.Empty, _manager.GetJsonWebToken());
            Assert.Equal(string.Empty, StoredToken);
        }

        string IJwtRestInterface.FetchJsonWebToken(string serviceTag, string tenantId)
        {
            _fetches++;
            // Dequeue on an empty queue throws, so an unexpected extra fetch fails the test.
            return _fetchedTokens.Dequeue();
        }

        string ICertificateService.FetchPublicCertificate(string serviceTag, string registrationId, string signedAuthToken)
        {
            _exchanges++;
            return _exchangedCertificate.ExportCertificatePem();
        }

        CertificateAttributes ICertificateService.GetCertificateAttributes(byte[] base64EncodedContent)
        {
            // Uses the real parsing with null dependencies, relying on GetCertificateAttributes
            // not needing them.
            return new CertificateService(null, null, null, null, null, null, null).GetCertificateAttributes(base64EncodedContent);
        }

        /// <summary>
        /// Any call to the two path-based methods would fail the test.
        /// </summary>
        CertificateAttributes ICertificateService.ReadCertificateAttributes(string certificatePath) => throw new NotSupportedException();

        X509Certificate2 ICertificateService.ReadCertificate(string certificatePath) => throw new NotSupportedException();
    }
}
