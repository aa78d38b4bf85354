// Stand-in for the host's system utilities (process, restore, registry, service window, network, timer, native calls): records each call, never touches this machine.
namespace Torritix.DordeTor.Client.Utilities.Contracts
{
    public interface IServiceWindowLauncher
    {
        bool StartProcess(string fileName, string arguments, bool hidden, string workingDirectory, string userName);
        bool CheckAdminPrivilegesForCurrentUser();
    }

    public interface IProcessUtility
    {
        void RestartSystem(string delayInSeconds);
    }

    public interface ISystemRestore
    {
        bool IsValidRestorePoint(string description, long sequenceNumber);
        int RestoreSystem(long sequenceNumber);
    }

    public interface IRegistryUtility
    {
        bool IsFirstServiceStart();
    }

    public interface ITimerUtility { }

    public interface IDllImports { }
}

namespace Torritix.DordeTor.Client.Utilities
{
    using Torritix.DordeTor.Client.DomainModel.Iot;
    using Torritix.DordeTor.Client.Utilities.Contracts;

    /// <summary>Process starts are recorded in <see cref="Calls"/>, never run. Static: src registers it transient.</summary>
    public class ServiceWindowLauncher : IServiceWindowLauncher
    {
        public static List<string> Calls { get; } = new List<string>();
        public static bool IsAdmin { get; set; } = true;

        public bool StartProcess(string fileName, string arguments, bool hidden, string workingDirectory, string userName)
        {
            lock (Calls) Calls.Add($"StartProcess {fileName} {arguments}");
            return true;
        }

        public bool CheckAdminPrivilegesForCurrentUser()
        {
            return IsAdmin;
        }
    }

    /// <summary>Restart requests are recorded (the delay given), never run.</summary>
    public class ProcessUtility : IProcessUtility
    {
        public static List<string> RestartRequests { get; } = new List<string>();

        public void RestartSystem(string delayInSeconds)
        {
            lock (RestartRequests) RestartRequests.Add(delayInSeconds);
        }
    }

    /// <summary>A restore point is valid when its sequence is in <see cref="RestorePoints"/>; restores are recorded, answer <see cref="RestoreResult"/>.</summary>
    public class SystemRestore : ISystemRestore
    {
        public static List<long> RestorePoints { get; } = new List<long>();
        public static int RestoreResult { get; set; }
        public static List<string> Calls { get; } = new List<string>();

        public bool IsValidRestorePoint(string description, long sequenceNumber)
        {
            lock (Calls) Calls.Add($"IsValidRestorePoint {description} {sequenceNumber}");
            lock (RestorePoints) return RestorePoints.Contains(sequenceNumber);
        }

        public int RestoreSystem(long sequenceNumber)
        {
            lock (Calls) Calls.Add($"RestoreSystem {sequenceNumber}");
            return RestoreResult;
        }
    }

    /// <summary>In-memory registry; "FirstServiceStart" absent means true.</summary>
    public class RegistryUtility : IRegistryUtility
    {
        public static Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public bool IsFirstServiceStart()
        {
            lock (Values) return !Values.TryGetValue("FirstServiceStart", out string value) || value.GetBoolValueFromString();
        }
    }

    public class TimerUtility : ITimerUtility { }

    public class DllImports : IDllImports { }

    public interface INetworkConnectionChecker
    {
        NetworkStatus IsNetworkAvailable();
    }

    /// <summary>Answers <see cref="Status"/> (Connected unless set).</summary>
    public class NetworkConnectionChecker : INetworkConnectionChecker
    {
        public static NetworkStatus Status { get; set; } = NetworkStatus.Connected;

        public NetworkStatus IsNetworkAvailable()
        {
            return Status;
        }
    }
}
