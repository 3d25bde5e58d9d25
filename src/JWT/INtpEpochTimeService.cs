namespace Torritix.SupportAssist.Client.Plugin.MyAccount.JWT
{
    /// <summary>
    /// Provides APIs to get the Current NTP EpochTimeStamp
    /// </summary>
    public interface INtpEpochTimeService
    {
        /// <summary>
        /// Gets current timestamp from NTP server if the time is within 24 hours time from previous time stamp
        /// </summary>
        /// <returns>EpochTimeStamp</returns>
        long GetEpochTimeStamp();

        /// <summary>
        /// EpochTimeStamp pulled from ntp server
        /// </summary>
        long EpochTimeStamp { get; }

        /// <summary>
        /// Clear the EpochTimeStamp content
        /// </summary>
        void Reset();
    }
}
