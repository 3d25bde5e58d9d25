/*
 * Supplies the current Unix time in milliseconds from a REST time endpoint and keeps it current
 * locally. A successful fetch stores the server time together with Environment.TickCount64. Later
 * reads of EpochTimeStamp add the elapsed milliseconds instead of calling the server again. Reset
 * clears the cache so the next read refetches, while GetEpochTimeStamp always goes to the server.
 * A static lock guards the cache, and 0 stands for failure throughout.
 */
using System.Runtime.Versioning;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Plugin.MyAccount.Configuration;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT;

[SupportedOSPlatform("windows")]
public class NtpEpochTimeService : INtpEpochTimeService
{
    #region Private members

    /// <summary>
    /// Static, so every instance shares one lock even though the cached fields belong to each
    /// instance. Monitor is reentrant, which lets GetCachedEpochTime call GetEpochTimeStamp while
    /// it holds the lock.
    /// </summary>
    private static readonly object syncObject = new object();
    private readonly IMyAccountUrlRegistry _urlRegistry;
    private readonly ICertificateUtility _certificateUtility;
    private readonly IMyAccountKeyProvider _myAccountKeyProvider;
    private readonly IRestClient _restClient;

    /// <summary>
    /// The tick count and epoch time are captured together, and a _lastEpochTime of 0 means nothing
    /// is cached.
    /// </summary>
    private long _lastTickCount;
    private long _lastEpochTime;
    private readonly IPluginResolver _pluginResolver;
    private readonly ILogger _logger = LogManager.GetLogger(typeof(NtpEpochTimeService));

    #endregion

    #region Public Properties

    public long EpochTimeStamp => GetCachedEpochTime();

    public ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(MyAccount.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

    #endregion

    #region Constructors
    public NtpEpochTimeService(IPluginResolver pluginResolver, IMyAccountUrlRegistry urlRegistry, IRestClient restClient, IMyAccountKeyProvider myAccountKeyProvider, ICertificateUtility certificateUtility)
    {
        _pluginResolver = pluginResolver;
        _urlRegistry = urlRegistry;
        _certificateUtility = certificateUtility;
        _myAccountKeyProvider = myAccountKeyProvider;
        _restClient = restClient;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// To Get EpochTime Stamp
    /// </summary>
    /// <returns> returns EpochTimeStamp</returns>
    public long GetEpochTimeStamp()
    {
        _logger.Info("Fetching Epoch Time Stamp.");

        // The domain check runs before the lock is taken, so a rejected URL returns 0 without
        // touching the cache.
        if (!_certificateUtility.ValidateDomain(_urlRegistry.NtpServerUrl))
        {
            _logger.Error("Tech Direct Registration | NTP Server URL Validation. Invalid Domain.");
            return 0;
        }

        lock (syncObject)
        {
            long epochTimeStamp = GetEpochTimeStampFromNtpServer();

            // A failed fetch leaves the previous cache in place, so an earlier good time keeps
            // being extrapolated.
            if (epochTimeStamp > 0)
            {
                _lastTickCount = Environment.TickCount64;
                _lastEpochTime = epochTimeStamp;
            }

            _logger.Info($"Tech Direct Registration | Get Epoch TimeStamp Completed : {epochTimeStamp}");

            return epochTimeStamp;
        }
    }

    public void Reset()
    {
        _logger.Info("Reset.");

        lock (syncObject)
        {
            _lastEpochTime = 0;
            _lastTickCount = 0;
        }
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// To Get Cached EpochTime
    /// </summary>
    /// <returns>returns Cached EpochTimeStamp</returns>
    private long GetCachedEpochTime()
    {
        _logger.Debug("Fetching Cached Epoch Time");

        lock (syncObject)
        {
            // With nothing cached this fetches from the server. If the fetch fails, the field
            // stays 0 and 0 is returned, so each later read tries the server again.
            if (_lastEpochTime == 0)
            {
                _logger.Debug($"Previous Epoch Time : {_lastEpochTime}");

                GetEpochTimeStamp();

                _logger.Debug($"Latest Epoch Time : {_lastEpochTime}");

                return _lastEpochTime;
            }


            return CalculateTimeFromCache();
        }

    }

    /// <summary>
    /// Advances the cached time by the tick milliseconds since the last read and moves the baseline
    /// forward, so successive reads accumulate. For example, a cache of 1,000,000 at tick 5,000
    /// read at tick 7,500 gives elapsed 2,500, a result of 1,002,500 and a new baseline of 7,500.
    /// </summary>
    private long CalculateTimeFromCache()
    {
        _logger.Debug("Calculating Time from Cache.");

        long currentTickCount = Environment.TickCount64;

        long elapsedTime = currentTickCount - _lastTickCount;

        // When the current tick is negative and the last was positive, elapsed is the distance
        // from the last tick up to long.MaxValue plus the magnitude of the current tick.
        if (currentTickCount < 0 && _lastTickCount > 0)
        {
            _logger.Info("Negative Current Time Count.");

            elapsedTime = long.MaxValue - _lastTickCount + Math.Abs(currentTickCount);
        }

        _lastEpochTime += elapsedTime;
        _lastTickCount = currentTickCount;

        _logger.Debug($"Calculated Time from Cache : {_lastEpochTime}");

        return _lastEpochTime;
    }

    /// <summary>
    /// To Form NtpHeaders
    /// </summary>
    /// <returns>returns NtpHeaders</returns>
    private Dictionary<string, string> GetNtpHeaders()
    {
        var ntpHeaders = new Dictionary<string, string>();

        // The install Build selects the API key. The caller stops before any request when that key
        // is null or empty.
        var install = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();

        string buildVersion = install.Build;

        string apiKey = _myAccountKeyProvider.GetSatdGatewayApiKey(buildVersion);

        ntpHeaders.Add("apikey", apiKey);

        return ntpHeaders;
    }

    /// <summary>
    /// To Get EpochTime Stamp From NtpServer
    /// </summary>
    /// <returns> returns EpochTimeStamp</returns>
    private long GetEpochTimeStampFromNtpServer()
    {
        _logger.Info("Fetching Epoch Timestamp from NTP Server.");

        Dictionary<string, string> ntpHeaders = GetNtpHeaders();

        if (ntpHeaders.Count == 0 || string.IsNullOrEmpty(ntpHeaders["apikey"]))
        {
            _logger.Error("Failed to initiate NTP call | Invalid header or API key.");
            return 0;
        }

        var install = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();

        // DeviceID comes from the device details and is null when none are returned.
        string serviceTag = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ServiceTag;
        var subClientType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();
        var CommonReqHeaders = new Dictionary<string, string>
        {
            { "ClientVersion", install.Version },
            { "SubClientType", subClientType.ToString() },
            { "DeviceID", serviceTag }
        };

        _logger.Info(">> Get NTP Server Time | REST.");

        // A null response and a non-empty error code are both failures; each is logged with the
        // code and gives 0.
        NtpEpochResponseDto? ntpEpochResponseDto = _restClient.GetResponse<NtpEpochResponseDto>(_urlRegistry.NtpServerUrl, ntpHeaders, CommonReqHeaders, out string errorCode);

        _logger.Info("<< Get NTP Server Time | REST.");

        if (ntpEpochResponseDto == null || !string.IsNullOrEmpty(errorCode))
        {
            _logger.Error("Tech Direct Registration | Failed to fetch Epoch TimeStamp. Error Code : " + errorCode + ".");
            return 0;
        }

        // Non-positive times map to 0, so callers need only one failure test. The value is in
        // milliseconds, matching the TickCount64 arithmetic in CalculateTimeFromCache.
        return ntpEpochResponseDto.EpochMiliSeconds.Value > 0 ? ntpEpochResponseDto.EpochMiliSeconds.Value : 0;

    }
    #endregion
}
