/*
 * Handles a re-provisioning request read from the stored in-progress command. It clears the stored
 * connection string, stops the IoT connection, then schedules a one-shot thread-pool callback that
 * runs after a five-minute wait. The callback re-reads the registration details and, when a
 * registration id exists but the connection string is still empty, calls the registration
 * manager's version update. It then marks the command ReprovisioningTriggered. Invoke marks the
 * command Completed as soon as the wait is scheduled, so on success the status moves from
 * Completed to ReprovisioningTriggered. The handle field carries the wait registration from Invoke
 * to the callback, which unregisters it.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Services;
using System;
using System.Text.Json;
using System.Threading;
using ILogger = Torritix.DordeTor.Client.Logger.ILogger;
using LogManager = Torritix.DordeTor.Client.Logger.LogManager;

namespace Torritix.DordeTor.Client.Plugin.Iot.Api.RemoteMessageProcessor
{
    public class ReProvisioningApi : BaseHandler
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ReProvisioningApi));
        private readonly IIotDataAccess _iotDataAccess;
        private readonly IIotManager _iotManager;
        private readonly IDependentPluginObject _dependentPluginObject;
        /// <summary>
        /// Set in Invoke and read by the callback to release the wait; a second Invoke before the
        /// callback runs overwrites it.
        /// </summary>
        private RegisteredWaitHandle handle;
        public ReProvisioningApi(IMessageRouterManager messageRouterManager,
                                 IIotDataAccess iotDataAccess,
                                 IIotManager iotManager,
                                 IDependentPluginObject dependentPluginObject) : base(messageRouterManager)
        {
            _iotDataAccess = iotDataAccess;
            _dependentPluginObject = dependentPluginObject;
            _iotManager = iotManager;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                InProgressCommand inprogresscommand = _iotDataAccess.GetInProgressCommand();
                // With no stored command there is nothing to process, and no status is written.
                if (inprogresscommand == null)
                {
                    return;
                }
                CloudToDeviceMessage reProvisioningCommand = JsonSerializer.Deserialize<CloudToDeviceMessage>(inprogresscommand.Command);
                //Add delay
                Logger.Debug($"Processing Re-provisioning command : {reProvisioningCommand}");
                // Clearing the connection string here is what lets the callback's
                // empty-connection-string check succeed later.
                _dependentPluginObject.CentralDataStore.UpdateConnectionStringAsync(string.Empty).ConfigureAwait(false).GetAwaiter().GetResult();
                _iotManager.StopConnectionAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // The AutoResetEvent is never signalled, so the callback runs only on the 300000
                // ms (5 × 60 × 1000) timeout, and the final true limits it to a single run.
                handle = ThreadPool.RegisterWaitForSingleObject(new AutoResetEvent(false),
                                         UpdateConnectionString,
                                         reProvisioningCommand,
                                         Convert.ToInt32(TimeSpan.FromMinutes(5).TotalMilliseconds),
                                         true);
                // The command is done once the wait is armed, so the queue moves on.
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Completed);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while processing re-provisioning request." + ex.Message);
            }
        }
        private void UpdateConnectionString(object state, bool timedOut)
        {
            try
            {
                RegisterResponse registrationDetails = _dependentPluginObject.CentralDataStore.GetRegistrationDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // The version update runs only for a registered device (non-empty id) that still
                // has no connection string after the wait.
                if (registrationDetails != null && !string.IsNullOrEmpty(registrationDetails.RegistrationId) && (string.IsNullOrEmpty(registrationDetails.ConnectionString)))
                {
                    _dependentPluginObject.RegistrationManager.UpdateVersionAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.ReprovisioningTriggered);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while updating connection string during re-provisioning request." + ex.Message);
            }
            finally
            {
                // Releases the thread-pool registration in the finally block, whether or not the
                // update succeeded.
                if (handle != null)
                    handle.Unregister(null);
            }
        }
    }
}
