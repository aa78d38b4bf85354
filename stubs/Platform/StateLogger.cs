// Stand-in for the host's system state loggers (consumer and commercial): record each state logged and write it to standard error.
using Torritix.DordeTor.Client.DomainModel.AddLogger;

namespace Torritix.DordeTor.Client.DomainModel.AddLogger
{
    public enum LogOwners
    {
        IOT,
        iDRAC_SecureConnect
    }

    public enum SystemStateLogLevel
    {
        Debug,
        Information,
        Error
    }

    /// <summary>State of a remote command, logged as JSON.</summary>
    public class RemoteCommandStateInfo
    {
        public string DtVersion { get; set; }
        public string CommandName { get; set; }
        public string CommandSource { get; set; }
        public string StatusCode { get; set; }
        public string FileToken { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
}

namespace Torritix.DordeTor.Client.Utilities.StateLogger
{
    public record StateLogEntry(string State, LogOwners Owner, SystemStateLogLevel Level);

    public interface ISystemStateLogger
    {
        void LogRemoteCommandState(string state, LogOwners owner, SystemStateLogLevel level);
    }

    public abstract class SystemStateLoggerBase : ISystemStateLogger
    {
        /// <summary>States logged so far, in order.</summary>
        public List<StateLogEntry> Entries { get; } = new();

        public void LogRemoteCommandState(string state, LogOwners owner, SystemStateLogLevel level)
        {
            lock (Entries)
            {
                Entries.Add(new StateLogEntry(state, owner, level));
            }
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {GetType().Name}: {owner} {state}");
        }
    }

    public class ConsumerStateLogger : SystemStateLoggerBase
    {
    }

    public class CommercialStateLogger : SystemStateLoggerBase
    {
    }
}
