// Stand-in for the host's logging library (Torritix.SupportAssist.Client.Logger): writes the time, level, type and
// message of each entry to standard error.

namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>
    /// Writes log entries for one type.
    /// </summary>
    public interface ILogger
    {
        void Info(string message);

        void Debug(string message);

        void Warning(string message);

        void Error(string message);
    }

    /// <summary>
    /// Hands out loggers.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Gets the logger for a type.
        /// </summary>
        /// <param name="type">Type whose entries the logger writes</param>
        public static ILogger GetLogger(Type type)
        {
            return new StandardErrorLogger(type);
        }

        private class StandardErrorLogger : ILogger
        {
            private readonly string _typeName;

            public StandardErrorLogger(Type type)
            {
                _typeName = type.Name;
            }

            public void Info(string message) => Write("INFO", message);

            public void Debug(string message) => Write("DEBUG", message);

            public void Warning(string message) => Write("WARN", message);

            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message)
            {
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_typeName} {message}");
            }
        }
    }
}
