// Stand-in for the host's logger: writes each line with time, level and type name to standard error.
namespace Torritix.DordeTor.Client.Logger
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void LogESupportMessageInfo(string message);
    }

    public static class LogManager
    {
        /// <summary>A logger whose lines carry <paramref name="name"/>, or else the type's name.</summary>
        public static ILogger GetLogger(Type type, string name = null) => new ConsoleLogger(name ?? type.Name);

        private sealed class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name)
            {
                _name = name;
            }

            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);
            public void LogESupportMessageInfo(string message) => Write("ESUPPORT", message);

            private void Write(string level, string message) =>
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {_name}: {message}");
        }
    }
}
