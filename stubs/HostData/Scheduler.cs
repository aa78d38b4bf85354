// Stand-in for the host's scheduler plug-in: keeps jobs; Timer/time-interval jobs raise the agent event named by the job id.
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.DomainModel
{
    public class SchedulerConfiguration
    {
        public PrimaryTriggerCondition PrimaryTriggerCondition { get; set; }
        public List<SecondaryTriggerCondition> SecondaryTriggerConditions { get; set; }
        public int TimeIntervalInMinutes { get; set; }
        public string EventSource { get; set; }
    }
}

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface IScheduler
    {
        Task<bool> RegisterOrUpdateAsync(SchedulerConfiguration configuration, string jobId, decimal delay = 0, bool persist = true);
        Task<bool> UnRegisterAsync(string jobId);
        Task<bool> IsScheduledCriteriaAvailableAsync(string jobId);
    }

    /// <summary>Keeps the jobs; a Timer/Time/TimeInterval job raises agent event <c>jobId</c> every interval. Other triggers are only kept (see <see cref="Fire"/>).</summary>
    public class Scheduler : IScheduler
    {
        private readonly IAgent _agent;
        private readonly Dictionary<string, (SchedulerConfiguration Config, Timer Timer)> _jobs = new();

        public Scheduler(IAgent agent)
        {
            _agent = agent;
        }

        /// <summary>The registered jobs by id.</summary>
        public IReadOnlyDictionary<string, SchedulerConfiguration> Jobs
        {
            get
            {
                lock (_jobs)
                {
                    return _jobs.ToDictionary(j => j.Key, j => j.Value.Config);
                }
            }
        }

        public Task<bool> RegisterOrUpdateAsync(SchedulerConfiguration configuration, string jobId, decimal delay = 0, bool persist = true)
        {
            lock (_jobs)
            {
                Stop(jobId);
                Timer timer = null;
                var interval = TimeSpan.FromMinutes(configuration.TimeIntervalInMinutes);
                if (configuration.PrimaryTriggerCondition.ToString().StartsWith("Time", StringComparison.OrdinalIgnoreCase) && interval > TimeSpan.Zero)
                {
                    timer = new Timer(_ => Fire(jobId), null, interval, interval);
                }
                _jobs[jobId] = (configuration, timer);
            }
            return Task.FromResult(true);
        }

        public Task<bool> UnRegisterAsync(string jobId)
        {
            lock (_jobs)
            {
                return Task.FromResult(Stop(jobId));
            }
        }

        public Task<bool> IsScheduledCriteriaAvailableAsync(string jobId)
        {
            lock (_jobs)
            {
                return Task.FromResult(_jobs.ContainsKey(jobId));
            }
        }

        /// <summary>Raises the agent event of a registered job now, as its trigger would (event log, network change, idle, or a due interval).</summary>
        public bool Fire(string jobId)
        {
            if (!IsScheduledCriteriaAvailableAsync(jobId).Result)
            {
                return false;
            }
            try
            {
                _agent.RaiseEvent(jobId, this, new EventManagerArgs(null));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"ERROR Scheduler: job {jobId} handler failed: {ex.Message}");
            }
            return true;
        }

        private bool Stop(string jobId)
        {
            if (!_jobs.Remove(jobId, out var job))
            {
                return false;
            }
            job.Timer?.Dispose();
            return true;
        }
    }
}
