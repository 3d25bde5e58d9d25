// Stand-in for the host's utility library (Torritix.SupportAssist.Client.Utilities): enum parsing, task, string
// and time-stamp extensions, the SOAP envelope reader, the key code converter and the system state loggers.

namespace Torritix.SupportAssist.Client.Utilities
{
    using System.Xml.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Parses enum values.
    /// </summary>
    public static class EnumUtility<T> where T : struct, Enum
    {
        /// <summary>
        /// Parses a name case-insensitively; an unknown or empty name gives the default value.
        /// </summary>
        public static T Parse(string value)
        {
            return Enum.TryParse(value, true, out T result) && Enum.IsDefined(result) ? result : default;
        }
    }

    /// <summary>
    /// Extensions the host's code shares.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Waits for the task and returns its result.
        /// </summary>
        public static T GetAsyncResult<T>(this Task<T> task, bool continueOnCapturedContext = true)
        {
            return task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits for the task.
        /// </summary>
        public static void GetAsyncResult(this Task task, bool continueOnCapturedContext = true)
        {
            task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();
        }

        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Seconds since the Unix epoch.
        /// </summary>
        public static long ToUnixTimeStamp(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Local time of a count of seconds since the Unix epoch.
        /// </summary>
        public static DateTime ConvertToSystemDateTimeFromUnixTimeStamp(this long unixTimeStamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp).LocalDateTime;
        }

        /// <summary>
        /// Reads the first element of a SOAP envelope's Body into T; element names match whatever their namespace.
        /// </summary>
        /// <returns>False for empty or malformed input</returns>
        public static bool TryParseSoapEnvelope<T>(this string soapEnvelope, out T result)
        {
            result = default;
            try
            {
                XElement body = XElement.Parse(soapEnvelope).Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
                XElement content = body?.Elements().FirstOrDefault();
                if (content == null)
                {
                    return false;
                }

                XElement plain = WithoutNamespaces(content);
                XmlSerializer serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(plain.Name.LocalName));
                using var reader = plain.CreateReader();
                result = (T)serializer.Deserialize(reader);
                return true;
            }
            catch (Exception ex) when (ex is System.Xml.XmlException || ex is InvalidOperationException || ex is ArgumentException)
            {
                return false;
            }
        }

        private static XElement WithoutNamespaces(XElement element)
        {
            return new XElement(element.Name.LocalName,
                element.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                element.HasElements ? element.Elements().Select(WithoutNamespaces) : element.Value);
        }
    }
}

namespace Torritix.SupportAssist.Client.Utilities.KeyCodeConverters
{
    /// <summary>
    /// Converts key codes; the plugin only registers and resolves it.
    /// </summary>
    public interface IKeyCodeConverter
    {
    }

    public class KeyCodeConverter : IKeyCodeConverter
    {
    }
}

namespace Torritix.SupportAssist.Client.Utilities.StateLogger
{
    using Torritix.SupportAssist.Client.Logger;

    public enum LogOwners
    {
        MyAccountEIQS
    }

    public enum SystemStateLogLevel
    {
        Debug
    }

    /// <summary>
    /// Logs the system's registration state.
    /// </summary>
    public interface ISystemStateLogger
    {
        void LogRegistryState(string registryStateJson, LogOwners owner, SystemStateLogLevel logLevel);
    }

    /// <summary>
    /// Writes the registration state through the logger.
    /// </summary>
    public abstract class SystemStateLogger : ISystemStateLogger
    {
        private readonly ILogger _logger;

        protected SystemStateLogger()
        {
            _logger = LogManager.GetLogger(GetType());
        }

        public void LogRegistryState(string registryStateJson, LogOwners owner, SystemStateLogLevel logLevel)
        {
            _logger.Debug($"[{owner}] [{logLevel}] {registryStateJson}");
        }
    }

    /// <summary>
    /// State logger of the consumer client.
    /// </summary>
    public class ConsumerStateLogger : SystemStateLogger
    {
    }

    /// <summary>
    /// State logger of the commercial client.
    /// </summary>
    public class CommercialStateLogger : SystemStateLogger
    {
    }
}
