// Stand-in for the host's RDP session utility: records each query and reports no remote session unless a test sets IsRdp.
namespace Torritix.DordeTor.Client.SystemInformation.RDP
{
    public interface IRdpSessionInfo
    {
        bool IsRdp { get; }
    }

    public interface IRdpSessionUtility
    {
        IRdpSessionInfo GetSessionInfo(bool includeDetails);
    }

    public class RdpSessionInfo : IRdpSessionInfo
    {
        public bool IsRdp { get; set; }
    }

    public class RdpSessionUtility : IRdpSessionUtility
    {
        /// <summary>Arguments of each GetSessionInfo call.</summary>
        public List<bool> Calls { get; } = new();

        /// <summary>Answer given to GetSessionInfo (false: the session is local).</summary>
        public bool IsRdp { get; set; }

        public IRdpSessionInfo GetSessionInfo(bool includeDetails)
        {
            lock (Calls)
            {
                Calls.Add(includeDetails);
            }
            return new RdpSessionInfo { IsRdp = IsRdp };
        }
    }
}
