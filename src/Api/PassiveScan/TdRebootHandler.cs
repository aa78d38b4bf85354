/*
 * Reports to SATD that the system has restarted after a driver operation, and can also reboot the
 * machine. SendRebootMessageToTd stores the agent and dependent-plugin object, registers a
 * 30-minute interval schedule under a fixed event id, and subscribes RebootMessageEventJobHandler
 * to it. Those stored references are state shared by the handler and GetSystemLastRebootDateTime,
 * so registration must happen first. On each tick the handler compares the last driver operation
 * time with the last boot time. Once the boot is newer, it sends the notification, unregisters the
 * event and schedule, and clears the restart-required setting.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan
{
    /// <summary>
    /// Handles posting of reboot completion message to SATD
    /// </summary>
    public class TdRebootHandler : ITdRebootHandler
    {
        #region Private Members

        /// <summary>
        /// TD restart job instance GUID
        /// </summary>
        private const string RebootMessageSchedulerEventId = "5E0D6296-E2F4-4982-8654-B5B065A6EA58";

        /// <summary>
        /// Dependent plugin object
        /// </summary>
        private IDependentPluginObject _dependentObject;

        /// <summary>
        /// Stays null until SendRebootMessageToTd gets past its null check; the event handler
        /// dereferences it together with _dependentObject.
        /// </summary>
        private IAgent _agent;
        private readonly ITdRestInterface _tdRestInterface;
        private readonly IIotUtility _iotUtility;
        private readonly ILogger Logger = LogManager.GetLogger(typeof(TdRebootHandler));
        private readonly IServiceWindowLauncher _serviceWindowLauncher;
        #endregion

        #region Constructor

        public TdRebootHandler(ITdRestInterface tdRestInterface, IServiceWindowLauncher serviceWindowLauncher, IIotUtility iotUtility)
        {
            _tdRestInterface = tdRestInterface;
            _serviceWindowLauncher = serviceWindowLauncher;
            _iotUtility = iotUtility;
        }

        #endregion Constructor

        #region Interface implementation

        /// <summary>
        /// Monitors for system reboot time post driver install and sends reboot message
        /// to SATD post registered job handler is invoked
        /// </summary>
        /// <param name="agent">instance of agent plugin</param>
        /// <returns>true on successful event registration</returns>
        public bool SendRebootMessageToTd(IAgent agent, IDependentPluginObject dependentObject)
        {
            this.Logger.Info("Attempting to configure agent and scheduler subscriptions.");
            bool isEventRegistered = false;
            try
            {
                // When either dependency is missing, the method returns false without storing
                // anything, so no schedule or event is set up.
                if (agent == null || dependentObject is null)
                {
                    this.Logger.Info("Configuration failed. Dependencies could not be resolved.");
                    return isEventRegistered;
                }

                _agent = agent;
                _dependentObject = dependentObject;
                // The job fires on a time interval, so the handler runs every 30 minutes until it
                // unregisters itself.
                var schedularConfig = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.TimeInterval,
                    TimeIntervalInMinutes = 30
                };
                // This call blocks until registration finishes; if it throws, the event
                // subscription below is skipped and the method returns false.
                _dependentObject.Schedular.RegisterOrUpdateAsync(schedularConfig, RebootMessageSchedulerEventId, (decimal)0.0,false).GetAsyncResult(false);

                // Register for reboot message job handler
                _agent.RegisterForEvent(RebootMessageSchedulerEventId, RebootMessageEventJobHandler);

                isEventRegistered = true;
                this.Logger.Info("Scheduled system reboot registration done.");
            }
            catch (Exception ex)
            {
                // All failures, including those from the scheduler or the agent, end up as false
                // rather than propagating.
                isEventRegistered = false;
                this.Logger.Error($"Error occurred while updating System reboot notification | Error: {ex.Message}.");
            }

            return isEventRegistered;
        }

        /// <summary>
        /// To reboot system
        /// </summary>
        public void RebootSystem()
        {
            Logger.Info("Rebooting system after driver installation");
            // Runs the ShutDown executable from the system directory with -r; the remaining
            // arguments pass straight to the launcher.
            _serviceWindowLauncher.StartProcess(Path.Combine(Environment.SystemDirectory, "ShutDown"), "-r", true, null, null);
        }

        #endregion Interface implementation

        #region Event Handler

        /// <summary>
        /// Is triggered on every time reboot scheduler is kicked
        /// </summary>
        /// <param name="sender">instance of class which triggered the event</param>
        /// <param name="e">contains details about job Id</param>
        private void RebootMessageEventJobHandler(object sender, EventManagerArgs e)
        {
            try
            {
                // Item1 says whether a restart is required and Item2 holds the time of the last
                // driver operation.
                Tuple <bool, DateTime> driverOperationDetails = _dependentObject.CentralDataStore.GetSystemRebootInfoAsync().GetAsyncResult(false);
                if (!driverOperationDetails.Item1)
                {
                    Logger.Debug($"System Restart is not required.");
                    return;
                }

                DateTime lastDriverOperationDateTime = driverOperationDetails.Item2;
                DateTime systemLastRebootDateTime = _iotUtility.GetSystemLastRebootDateTime();

                Logger.Info($"DrvTime : {lastDriverOperationDateTime} | LastRebootTime : {systemLastRebootDateTime}.");
                // Example: a driver operation at 10:00 and a last boot at 09:00 means no reboot
                // since then, so nothing is sent until a later tick. A boot at 10:30, or an equal
                // time, falls through to the notification.
                if (systemLastRebootDateTime < lastDriverOperationDateTime)
                {
                    Logger.Info($"System Restart is pending.");
                    return;
                }

                Logger.Info($"Attempting to send System Restarted notification to SATD.");
                // On failure nothing is unregistered, so the next 30-minute tick tries again.
                if (_tdRestInterface.SendSystemRestartedNotification())
                {
                    _agent.UnregisterForEvent(RebootMessageSchedulerEventId, RebootMessageEventJobHandler);
                    // The unregistration task is not waited on, so the log line below can run
                    // before it completes.
                    _dependentObject.Schedular.UnRegisterAsync(RebootMessageSchedulerEventId);
                    Logger.Info($"Reboot message scheduler : {RebootMessageSchedulerEventId} unregistration successful.");

                    Logger.Info("Deleting IsSystemRestartRequired flag as system restart is already done and notification is sent.");
                    // The setting is cleared only after a successful notification, so a failed
                    // send leaves the restart-required state in place.
                    _dependentObject.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsSystemRestartRequired, string.Empty, false).GetAsyncResult(false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. Cleanup happens only in the success branch,
                // so a failure before it leaves the schedule running for another attempt.
                Logger.Error($"Some error occurred while executing RebootMessageEventJobHandler| Error : {ex.Message}.");
            }
        }
        #endregion Event Handler

        /// <summary>
        /// Reads LastBootUpTime from the stored device details. On any exception, including
        /// _dependentObject still being null before registration, it returns DateTime.MinValue. The
        /// event handler takes its boot time from _iotUtility instead.
        /// </summary>
        public DateTime GetSystemLastRebootDateTime()
        {
            DateTime dateTimeOfLastReboot = DateTime.MinValue;
            try
            {
                return _dependentObject.CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult(false).LastBootUpTime;
            }
            catch (Exception ex)
            {
                Logger.Error($"An Exception occured while getting system last reboot dateTime, {ex.Message}");
            }
            return dateTimeOfLastReboot;
        }
    }
}
