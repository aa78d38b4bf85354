/*
 * Connects the device to an IoT hub as an agent plugin and turns notification clicks, UI events
 * and agent events about the single in-progress remote command into message-router requests and
 * responses sent back to the cloud. OnStartPlugin resolves services from the static
 * IotServiceContainer, then a background task either connects at once or waits for the
 * site-configuration-saved event. Once connected, ResumeCommandOnIotConnection settles any command
 * left behind by a service stop and starts processing of queued commands. Most public methods
 * re-read the in-progress command from the data store, derive a page name, status or error code
 * from it, and forward the result through _messageRouterManager or _iotResponseHandler. The TnC
 * timer handle, the isUserOnTNC flag and the lock-guarded plugin state are shared by the UI calls
 * and the timer callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.AgentContracts.DtoModel;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.DataStore;
using Torritix.DordeTor.Client.DomainModel.DriverUpdate;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.DomainModel.Iot.ReportMessage;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.Iot.Api.MessageFilter;
using Torritix.DordeTor.Client.Plugin.Iot.Api.PassiveScan;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Hub;
using Torritix.DordeTor.Client.Plugin.Iot.Processor;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Torritix.DordeTor.Client.Plugin.Iot {
    /// <summary>
    /// The host reads these attributes to identify and describe the plugin using the constants
    /// below. The plugin publishes IIotPlugin and declares three other plugins it needs.
    /// SupportedOSPlatform marks every member Windows-only for the platform analyzer.
    /// </summary>
    [PluginAttribute(PluginId, PluginName, Version = PluginVersion)]
    [Descriptor(Description = PluginDescription)]
    [Publisher(Name = PublisherCompany, Website = PublisherWebsite, Support = PublisherSupport)]
    [PublishedInterface(typeof(IIotPlugin))]
    [PluginRequires(Id = "{7c9e6679-7425-40de-944b-e07fc1f90ae7}", Version = "1.0")]
    [PluginRequires(Id = "{90fc112c-d4d6-48f7-8388-17bd13e16a38}", Version = "1.0")]
    [PluginRequires(Id = "{403AE8A6-016E-47CE-BEF7-CDD2FE571A5D}", Version = "1.0")]
    [SupportedOSPlatform("windows")]
    public class IotPlugin : IIotPlugin {
        #region Private Members

        /// <summary>
        /// These constants feed both the attributes above and GetAgentPluginInfo. PluginId must
        /// remain a well-formed GUID string, because GetAgentPluginInfo parses it with new Guid,
        /// which throws on malformed text.
        /// </summary>
        private const string PluginName = "Iot plugin";

        private const string PluginVersion = "1.0";

        private const string PluginId = "{E7BB762A-6D6E-49BD-BBB8-14A8151288E9}";

        private const string PluginDescription = "IotRemoteAction Plugin for DordeTor";

        private const string PublisherCompany = "Torritix Inc.";

        private const string PublisherWebsite = "https://torritix.com";

        private const string PublisherSupport = "DordeTor Client";

        /// <summary>
        /// Static, so every instance of the plugin shares this one lock. It guards the PluginState
        /// property and the lazy creation of ScanningData.
        /// </summary>
        private static readonly object _syncObj = new object();

        private readonly ILogger Logger = LogManager.GetLogger(typeof(IotPlugin));

        /// <summary>
        /// Set once in the constructor. Every agent event registration and unregistration in this
        /// class goes through it.
        /// </summary>
        private readonly IAgent _iotAgent;

        /// <summary>
        /// These service fields stay null until ResolveDependencies fills them. GetService returns
        /// null for a service that is not registered, so a missing registration only shows up later
        /// as a NullReferenceException at first use.
        /// </summary>
        private IDependentPluginObject _dependentPluginObject;

        private IIotResponseHandler _iotResponseHandler;

        private IIotDataAccess _iotDataAccess;

        private IIotFileUploadManager _iotFileUploadManager;

        private IIotManager _iotManager;

        /// <summary>
        /// Starts as Inactive. HandleRequiredPluginStart moves it to Starting and then Initialized,
        /// and OnStopPlugin sets it back to Inactive.
        /// </summary>
        private EPluginExecutionState _pluginState = EPluginExecutionState.Inactive;

        /// <summary>
        /// Non-null only while the TnC timeout wait is registered. DisposeTnCAcceptanceTimer
        /// unregisters it and resets it to null.
        /// </summary>
        private RegisteredWaitHandle handleTncTimer;

        /// <summary>
        /// Set to true when the TnC page is shown. HandleRequiredUIClose checks it to tell a close
        /// on the TnC page from a close during a scan. It is cleared when the user answers and when
        /// the UI closes.
        /// </summary>
        private bool isUserOnTNC = false;

        private IMessageRouterManager _messageRouterManager;

        private IIoTEventHandlers _ioTEventHandlers;

        private IIotSoftwareDiagsInvokeProcessor _ioTSoftwareDiags;

        /// <summary>
        /// Resolved on demand by SendSystemRebootNotificationToTd and HandleSystemReboot, not by
        /// ResolveDependencies.
        /// </summary>
        private ITdRebootHandler _tdRebootHandler;

        /// <summary>
        /// Read only through the ScanningData property, which creates it lazily.
        /// </summary>
        IIotScanningData _scanningData;

        private IIotUtility _iotUtility;

        private IIotProcessor _iotProcessor;

        /// <summary>
        /// Resolved in OnStartPlugin rather than in ResolveDependencies. It is only used for the
        /// first-start check there.
        /// </summary>
        private IRegistryUtility _registryUtility { get; set; }
        #endregion

        /// <summary>
        /// Raised synchronously by NotifyAsync, on the caller's thread.
        /// </summary>
        public event EventHandler<MessageResponse> ResponseEvent;

        /// <summary>
        /// Also stores the agent on the static IotServiceContainer, so the most recently
        /// constructed plugin's agent is the one held there.
        /// </summary>
        public IotPlugin(IAgent agent) {
            this._iotAgent = agent;
            IotServiceContainer.Agent = agent;
        }

        /// <summary>
        /// Reads _pluginState directly, not through the locked property. PluginState holds the enum
        /// name, for example "Initialized".
        /// </summary>
        public AgentPluginInfo GetAgentPluginInfo() {
            return new AgentPluginInfo {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDescription,
                PluginApiVersion = PluginVersion,
                PluginState = _pluginState.ToString()
            };
        }

        /// <summary>
        /// Both accessors take the shared static lock, so a read never overlaps a write from the
        /// start-up task or from OnStopPlugin.
        /// </summary>
        public EPluginExecutionState PluginState {
            get {
                lock (_syncObj) {
                    return _pluginState;
                }
            }

            set {
                lock (_syncObj) {
                    _pluginState = value;
                }
            }
        }

        /// <summary>
        /// ResolveDependencies must run first, because the lines below use _iotDataAccess and
        /// _messageRouterManager with no null check.
        /// </summary>
        public void OnStartPlugin() {
            ResolveDependencies();

            _registryUtility = IotServiceContainer.ServiceProvider.GetService<IRegistryUtility>();
            // The table update runs only on the first service start, and before the start-up
            // work, which reads the store.
            if (_registryUtility.IsFirstServiceStart()) {
                _iotDataAccess.SqlQueryToUpdateTable();
            }

            // The start-up work runs on the thread pool and is not awaited, so OnStartPlugin
            // returns before any hub connection exists. Exceptions are caught inside
            // HandleRequiredPluginStart.
            Task.Run(() => HandleRequiredPluginStart());

            // This registration can happen while the start-up task is still running, so internal
            // events may arrive before the plugin reaches Initialized.
            _messageRouterManager.RegisterForInternalEvent(this);
        }

        /// <summary>
        /// Resolves the dependency objects for the module
        /// </summary>
        private void ResolveDependencies() {
            // Each check keeps an instance that is already set, so calling this method again
            // resolves only the fields that are still null. Every service comes from the static
            // provider, not from the constructor.
            if (this._iotFileUploadManager == null) {
                this._iotFileUploadManager = IotServiceContainer.ServiceProvider.GetService<IIotFileUploadManager>();
            }

            if (this._iotManager == null) {
                this._iotManager = IotServiceContainer.ServiceProvider.GetService<IIotManager>();
            }

            if (this._iotResponseHandler == null) {
                this._iotResponseHandler = IotServiceContainer.ServiceProvider.GetService<IIotResponseHandler>();
            }

            if (this._dependentPluginObject == null) {
                this._dependentPluginObject = IotServiceContainer.ServiceProvider.GetService<IDependentPluginObject>();
            }

            if (this._iotDataAccess == null) {
                this._iotDataAccess = IotServiceContainer.ServiceProvider.GetService<IIotDataAccess>();
            }

            if (this._messageRouterManager == null) {
                this._messageRouterManager = IotServiceContainer.ServiceProvider.GetService<IMessageRouterManager>();
            }

            if (this._ioTEventHandlers == null) {
                this._ioTEventHandlers = IotServiceContainer.ServiceProvider.GetService<IIoTEventHandlers>();
            }

            if (this._ioTSoftwareDiags == null) {
                this._ioTSoftwareDiags = IotServiceContainer.ServiceProvider.GetService<IIotSoftwareDiagsInvokeProcessor>();
            }

            if (this._iotUtility == null) {
                this._iotUtility = IotServiceContainer.ServiceProvider.GetService<IIotUtility>();
            }

            if (this._iotProcessor == null) {
                this._iotProcessor = IotServiceContainer.ServiceProvider.GetService<IIotProcessor>();
            }
        }

        public void OnStopPlugin() {
            // The same id names both the agent event and the scheduler job, so both are released
            // here.
            this._iotAgent.UnregisterForEvent("08A9D39C-0543-43F9-9484-CCAC9066D624");


            //Unregister event for IOT Pulse
            _dependentPluginObject.Schedular.UnRegisterAsync("08A9D39C-0543-43F9-9484-CCAC9066D624");

            //Remove the current state for legacy passive scan if the app crash happens
            _dependentPluginObject.CentralDataStore.RemoveCurrentStateOnAppCloseAsync(false, EScanSource.Legacy_Passive).ConfigureAwait(false).GetAwaiter().GetResult();
            // The data-store cleanup above blocks until it completes. The state changes to
            // Inactive only after the event and scheduler unregistration.
            this.Logger.Info($"Plugin stopped: {EServiceType.IOT_ActiveEngagement}");

            PluginState = EPluginExecutionState.Inactive;
        }

        public Task<EServiceType> GetServiceTypeAsync() {
            // Returns a constant value, but wraps it in a thread-pool task.
            return Task.Run(() => EServiceType.IOT_ActiveEngagement);
        }

        public Task NotifyAsync(MessageResponse eventMessage) {
            // Handlers run synchronously before the completed task is returned, so an exception
            // thrown by a handler reaches the caller directly.
            this.ResponseEvent?.Invoke(this, eventMessage);
            return Task.CompletedTask;
        }

        #region TnC methods
        private void StartTermsAndConditionTimer() {
            // The flag is set before the timer starts. If the UI closes while the TnC page is up,
            // HandleRequiredUIClose sees it and reports NotApproved.
            isUserOnTNC = true;
            this.Logger.Info("7 min Timer Starting for checking status of TnC page. ");
            // One-shot wait: no one signals the AutoResetEvent, so the callback runs only on
            // timeout, after 420000 ms (420 / 60 = 7 minutes). Passing true for executeOnlyOnce
            // keeps it from firing again. DisposeTnCAcceptanceTimer unregisters it once the user
            // answers or the UI closes, and first here, so a second click restarts it.
            DisposeTnCAcceptanceTimer();
            handleTncTimer = ThreadPool.RegisterWaitForSingleObject(new AutoResetEvent(false), OnTnCAcceptanceTimerElapsedEvent, null, IotConstants.TNCTimeOutInInMilliSeconds, true);
        }
        #endregion

        /// <summary>
        /// Runs synchronously despite the async signature, because nothing is awaited. A
        /// SystemReboot cancel is only logged, and nothing happens when there is no in-progress
        /// RemoteAction or drvCat command. The shared Arguments list always carries a "Cancel"
        /// entry. Exceptions are logged but no error response is sent.
        /// </summary>
        public async Task HandleCancelBtnClickAsync(ENotificationName notificationName) {
            // Arguments for passive scan is declared here because of switch-case property declation restriction.
            List<KeyValuePair<string, object>> Arguments = new List<KeyValuePair<string, object>>() { new KeyValuePair<string, object>("Cancel", "Cancel") };
            try {
                if (notificationName == ENotificationName.SystemReboot) {
                    this.Logger.Info("System reboot notification canceled");
                    return;
                }
                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand == null) {
                    return;
                }
                switch (notificationName) {
                    case ENotificationName.AcPowerRequiredAvailable:
                    case ENotificationName.AcPowerRequiredCancelled:
                    //Run the command with desirable source
                    if (notificationName == ENotificationName.AcPowerRequiredCancelled) {
                        // Only the Cancelled variant clears the execution-started flag on the
                        // stored command. Both AC-power cases then pass the command to the
                        // run-later flow.
                        _iotDataAccess.UpdateInProgressCommandExecutionStatus(false);
                    }
                    HandleRunLaterAction(remoteCommand, notificationName, _messageRouterManager);
                    break;

                    case ENotificationName.IotRemoteActionInformation:
                    // An information notification that is dismissed needs no response or routing.
                    break;

                    case ENotificationName.DrvCatEndSessionInitiated:
                    // Handle Driver Cat End Session notification cancelled after Work completed
                    _messageRouterManager.ProcessInternalRequest(new BaseCommand() {
                        MessageId = HandlerMessageApi.CommercialDtcCancel.MessageId,
                        Parameters = Arguments
                    });
                    break;

                    default:
                    // Only a CTK-sourced command dismissed from a CtkSprinklrAction notification
                    // gets SprinklrActionDenied. It also adds DtVersion, and userId joined to
                    // channel as one string, to the arguments. Every other notification gets
                    // NotApproved.
                    if (remoteCommand.src == RemoteActionTriggerdSource.CTK && notificationName == ENotificationName.CtkSprinklrAction) {
                        Arguments.Add(new KeyValuePair<string, object>("DtVersion", remoteCommand.DtVersion));
                        Arguments.Add(new KeyValuePair<string, object>("userId_channel", remoteCommand.userId + remoteCommand.channel));
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.SprinklrActionDenied.Code);
                    } else {
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.NotApprovedCode.Code);
                    }
                    // Whichever error code was sent, the RemoteAction handler then receives the
                    // cancel request with the arguments built above.
                    _messageRouterManager.ProcessInternalRequest(new BaseCommand() {
                        MessageId = EIoTCommand.RemoteAction.ToString(),
                        Parameters = Arguments
                    });
                    break;
                }
            } catch (Exception ex) {
                this.Logger.Error($"Error occurred while Handle Cancel Button Click, {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when nothing is in progress, and also after an exception. Otherwise it
        /// first sends a cancel request to the handler for the stored command type. It then picks
        /// between the command's own page, when a DTC session is still fresh, and a TnC page plus
        /// the timeout timer.
        /// </summary>
        public Task<string> GetPageNameOnNotificationClickAsync() {
            string navigatePage = null;
            List<KeyValuePair<string, object>> Arguments = new List<KeyValuePair<string, object>>() { new KeyValuePair<string, object>("Cancel", "Cancel") };
            try {
                if (_iotDataAccess.GetInProgressCommand() == null) {
                    return Task.FromResult(navigatePage);
                }
                _messageRouterManager.ProcessInternalRequest(new BaseCommand() {
                    MessageId = _iotDataAccess.GetInProgressCommand().CommandType.ToString(),
                    Parameters = Arguments
                });
                this.Logger.Debug("Getting page name on IotRemoteAction Notification click");
                // The setting holds a Unix timestamp as text. An empty value maps to
                // DateTime.MinValue, which makes the session check below fail, so the TnC page is
                // shown. Text that is not numeric makes Convert.ToInt64 throw, and the catch then
                // sends the page-name error code.
                string dtcCommandExecTime = _dependentPluginObject.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.DtcCommandExecutionTime).ConfigureAwait(false).GetAwaiter().GetResult();
                DateTime dtcCommandTime = String.IsNullOrEmpty(dtcCommandExecTime) ? DateTime.MinValue : Extension.ConvertToSystemDateTimeFromUnixTimeStamp(Convert.ToInt64(dtcCommandExecTime));
                // The session counts as open for IotConstants.IotSessionTimeInHour hours after the
                // stored execution time. For example, with a value of 1, a command executed at
                // 10:00 skips TnC until 11:00 local time.
                if (dtcCommandTime.AddHours(IotConstants.IotSessionTimeInHour) >= DateTime.Now) {
                    // Calling with true treats TnC as already accepted. That also sends
                    // AcceptedPendingUserInput and stops any TnC timer.
                    navigatePage = GetIotCmdNameOnTncSelectionAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
                } else {
                    RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                    // CTK-sourced commands get their own TnC page. Every other source uses the
                    // generic one.
                    navigatePage = "iottermsandcondition";
                    if (remoteCommand.src == RemoteActionTriggerdSource.CTK) {
                        navigatePage = "ctktermsandcondition";
                    }
                    StartTermsAndConditionTimer();
                }
            } catch (Exception ex) {
                this.Logger.Error($"Error occurred while getting page name for IotRemoteAction Notification, {ex.Message}");
                SendErrorMessageOnException(IotExceptions.PageNameOnNotificationClick);
            }
            return Task.FromResult(navigatePage);
        }

        /// <summary>
        /// Returns the command enum name, for example "Hwscan", or an empty string when there is no
        /// in-progress RemoteAction or drvCat command or when reading it fails.
        /// </summary>
        public Task<string> GetIotScanNameAsync() {
            string scanName = string.Empty;
            try {
                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand != null) {
                    scanName = remoteCommand.Cmd.ToString();
                }
            } catch (Exception ex) {
                this.Logger.Error($"Error occurred while getting scanName for IotRemoteAction Notification, {ex.Message}");
            }
            return Task.FromResult(scanName);
        }

        /// <summary>
        /// Maps the in-progress command to a page name, defaulting to "WacHome". It reports
        /// acceptance or refusal to the cloud, then clears the TnC flag and timer. Several event
        /// handlers call it with true to start a command without showing TnC.
        /// </summary>
        public Task<string> GetIotCmdNameOnTncSelectionAsync(bool isTncAccepted) {
            string navigatePage = "WacHome";
            try {
                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand == null) {
                    return Task.FromResult(navigatePage);
                }
                //Case: 1. user clicks run now, 2. no terms and condition acceptance

                if (isTncAccepted) {
                    switch (remoteCommand.Cmd) {
                        case RemoteScanCommand.driverCheck:
                        navigatePage = "DriverDownloadScan";
                        break;

                        case RemoteScanCommand.driverDetails:
                        navigatePage = "driverdetails";
                        break;

                        case RemoteScanCommand.Hwscan:
                        // Prms is a list, so Contains matches whole elements only. For example,
                        // ["Full"] yields "FULLHWSCAN", while ["FullScan"] or a null list yields
                        // "HardwareScan".
                        if (remoteCommand.Prms != null && remoteCommand.Prms.Contains("Full"))
                            navigatePage = "FULLHWSCAN";
                        else
                            navigatePage = "HardwareScan";
                        break;

                        case RemoteScanCommand.hwRemediation:
                        navigatePage = "hwremediation";
                        break;

                        case RemoteScanCommand.DiskCleanup:
                        navigatePage = "CleanFilesScan";
                        break;

                        case RemoteScanCommand.HighPerformace:
                        navigatePage = "TunePerformanceScan";
                        break;

                        case RemoteScanCommand.NetworkOptimizer:
                        navigatePage = "OptimizeNetworkScan";
                        break;

                        case RemoteScanCommand.AvScan:
                        navigatePage = "AVScan";
                        break;

                        case RemoteScanCommand.PupRemoval:
                        navigatePage = "RemoveMalware";
                        break;

                        case RemoteScanCommand.Undefined:
                        navigatePage = "WacHome";
                        break;

                        case RemoteScanCommand.DrvCat:
                        // The DrvCat page depends on the stored DrvCat stage, and reading it may
                        // also update that stage.
                        navigatePage = GetPageNameForDrvCatCommand();
                        break;

                        case RemoteScanCommand.bScan:
                        navigatePage = "BoostPerformanceScan";
                        break;
                    }
                    // In case driver flow , commercial system start the DCF connection only after driver installation completed (For DRC)
                    if (remoteCommand.Cmd != RemoteScanCommand.DrvCat) {
                        _iotResponseHandler.SendStatusMessage(remoteCommand.Cmd, RemoteScanStatus.AcceptedPendingUserInput, null, remoteCommand);
                    }
                } else {//Case: If local user declines to accept the TnC
                    // Declining sends NotApproved. The method still returns "WacHome" in this
                    // case.
                    _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.NotApprovedCode.Code);
                }

                // These two steps are reached only when no exception occurs. The catch path
                // returns "WacHome" without clearing either one.
                isUserOnTNC = false;
                DisposeTnCAcceptanceTimer();
            } catch (Exception ex) {
                this.Logger.Error($"Error occurred while invoking GetIotCmdNameOnTncSelection method, {ex.Message}");
                navigatePage = "WacHome";
                SendErrorMessageOnException(IotExceptions.IotCmdNameOnTncSelection);
            }

            return Task.FromResult(navigatePage);
        }

        public Task HandleUICloseAsync() {
            // The UI-close handling runs on the thread pool. The returned task completes when that
            // handling finishes, and it never faults because HandleRequiredUIClose catches its own
            // exceptions.
            return Task.Run(() => HandleRequiredUIClose());
        }

        /// <summary>
        /// Stores the request id on the in-progress command and makes sure the shared progress
        /// handler is attached to the event source that matches the command type. Then it starts
        /// the message timeout. Commands outside the three groups, such as hwRemediation, only get
        /// the timeout.
        /// </summary>
        public Task IotScanReadinessAsync(string requestId) {
            try {
                RemoteCommandInfo commandInfo = GetInProgressRemoteActionInfo();
                if (commandInfo == null) {
                    return Task.CompletedTask;
                }

                switch (commandInfo.Cmd) {
                    case RemoteScanCommand.Hwscan:
                    Task.Run(() => {
                        _iotDataAccess.UpdateInProgressCommandRequestId(requestId);
                        // Removing the handler before adding it keeps exactly one subscription,
                        // even when readiness is signalled more than once for the same scan.
                        _dependentPluginObject.HardwareDiagnostics.OnProgressChanged -= _ioTEventHandlers.OnScanProgressChangeEvent;
                        _dependentPluginObject.HardwareDiagnostics.OnProgressChanged += _ioTEventHandlers.OnScanProgressChangeEvent;
                    });
                    break;

                    case RemoteScanCommand.driverCheck:
                    case RemoteScanCommand.driverDetails:
                    case RemoteScanCommand.DrvCat:
                    // These tasks are not awaited, so the request id update and the subscription
                    // may finish after HandleMessageTimeOut and after this method returns.
                    // Exceptions inside them are not caught here.
                    Task.Run(() => {
                        _iotDataAccess.UpdateInProgressCommandRequestId(requestId);
                        _dependentPluginObject.DriverManager.DriverProgressChangedEvent -= _ioTEventHandlers.OnScanProgressChangeEvent;
                        _dependentPluginObject.DriverManager.DriverProgressChangedEvent += _ioTEventHandlers.OnScanProgressChangeEvent;
                    });
                    break;

                    case RemoteScanCommand.DiskCleanup:
                    case RemoteScanCommand.HighPerformace:
                    case RemoteScanCommand.NetworkOptimizer:
                    case RemoteScanCommand.AvScan:
                    case RemoteScanCommand.PupRemoval:
                    case RemoteScanCommand.bScan:
                    Task.Run(() => {
                        _iotDataAccess.UpdateInProgressCommandRequestId(requestId);
                        _dependentPluginObject.SreDiagnostics.ProgressEvent -= _ioTEventHandlers.OnScanProgressChangeEvent;
                        _dependentPluginObject.SreDiagnostics.ProgressEvent += _ioTEventHandlers.OnScanProgressChangeEvent;
                    });
                    break;
                }
                _ioTEventHandlers.HandleMessageTimeOut();
                // The returned task only writes a log line. It does not wait for the subscription
                // tasks started above.
                return Task.Run(() => {
                    this.Logger.Info($"IOT ScanReadiness for :{commandInfo.Cmd} run successfully");
                });
            } catch (Exception ex) {
                // Sends the readiness error code, but only when there is an in-progress remote
                // action. The returned task then logs the exception text.
                SendErrorMessageOnException(IotExceptions.IOTscanReadiness);
                return Task.Run(() => {
                    this.Logger.Error($"Exception occurred while doing IOT scan Readiness command execution :{ex.Message}");
                });
            }
        }
        /// <summary>
        /// Returns the command's own Prms list when present, otherwise a new empty list. It never
        /// returns null.
        /// </summary>
        public Task<List<string>> GetParmsDetailsAsync() {
            List<string> Prms = new List<string>();
            try {
                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand != null && remoteCommand.Prms != null) {
                    Prms = remoteCommand.Prms;
                }
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while getting Parms :{ex.Message}");
            }
            return Task.FromResult(Prms);
        }

        public Task SendIotHWRemediationStatusAsync(IotCaseCreationStatus iotCaseCreationStatus, string caseNumber = "") {
            try {
                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand != null) {
                    // The case number defaults to an empty string. The hwRemediation handler
                    // receives the case-creation status enum name as Command.
                    List<KeyValuePair<string, object>> Arguments = new List<KeyValuePair<string, object>>() { new KeyValuePair<string, object>("CaseNumber", caseNumber) };

                    _messageRouterManager.ProcessInternalRequest(new BaseCommand() {
                        MessageId = RemoteScanCommand.hwRemediation.ToString(),
                        Command = iotCaseCreationStatus.ToString(),
                        Parameters = Arguments
                    });
                }
                return Task.CompletedTask;
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while sending IOT HWRemediation status :{ex.Message}");
                SendErrorMessageOnException(IotExceptions.IOTHWRemediationStatus);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Does nothing when there is no in-progress remote action. Otherwise it detaches the
        /// progress messages, reports ScanCancel and resets the scan flags, in that order. A
        /// failure sends the cancel-specific error code instead.
        /// </summary>
        public Task CancelSoftwareScanAsync() {
            try {
                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand == null) {
                    return Task.CompletedTask;
                }

                //Unregister software scan progress Message 
                _ioTEventHandlers.DeregisterSoftwareScanProgressMessage();

                // The progress messages are detached before the cancel code is sent, so a final
                // arriving meanwhile does not also report the scan completed.
                _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ScanCancelCode.Code);

                //Reset IsSoftwareScanStarted, IsSoftwareScanInitiated flag  to default 
                _ioTSoftwareDiags.ResetSoftwareScanFlags();

                return Task.CompletedTask;
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while canceling the software scan :{ex.Message}");
                SendErrorMessageOnException(IotExceptions.CancelingSoftwareScan);
                return Task.CompletedTask;
            }
        }

        public Task SendDriverErrorDetailstoDTCAsync() {
            try {
                // Reads the stored row directly, without the type and DtVersion checks that
                // GetInProgressRemoteActionInfo applies. When no row exists the dereference
                // throws, and the exception is only logged.
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                RemoteCommandInfo commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                // Enum.TryParse accepts names and numeric strings. For example, "Progressing" maps
                // to that member, "7" becomes the value 7, and other text falls back to Undefined.
                if (Enum.TryParse(inProgressCommand.Status, out RemoteScanStatus status)) {
                    commandInfo.Status = status;
                } else {
                    commandInfo.Status = RemoteScanStatus.Undefined;
                }
                commandInfo.DtVersion = inProgressCommand.DtVersion;
                _iotResponseHandler.SendErrorResponse(commandInfo, IotCodeInformation.InvalidDriversCode.Code);
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while sending invalid driver error details To DTC :{ex.Message}");
            }
            return Task.CompletedTask;
        }

        public Task SendErrorResponseforUnavailablePupAsync() {
            try {
                this.Logger.Info("Sending error message for unavailable PUP");

                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand == null) {
                    return Task.CompletedTask;
                }
                // The file-upload id is null when no FusDetails come back, and the telemetry
                // message is then sent with a null activity id.
                _iotFileUploadManager.TryUploadCollections(remoteCommand, out FusDetails fusDetails);
                String activityId = fusDetails?.FusId;
                string error = IotCodeInformation.InvalidPupRemoval.Code;
                Dictionary<string, dynamic> result = new Dictionary<string, dynamic>();
                result.Add("TestResult", TestResult.RemediationFailed);
                // GetParmsDetailsAsync returns an already-completed task, so Result does not
                // block. The entry holds the command's parameter list.
                result.Add("UnAvailablePup", GetParmsDetailsAsync().Result);

                // The report carries RemediationFailed together with the list of PUPs that were
                // not available, under the InvalidPupRemoval error code.
                _iotResponseHandler.SendReportedPropertyAndTelemetryMessage(remoteCommand, activityId, result, error);

                // Unregister pup scan progress Message 
                _ioTEventHandlers.DeregisterSoftwareScanProgressMessage();

                // Reset IsSoftwareScanStarted, IsSoftwareScanInitiated flag default
                _ioTSoftwareDiags.ResetSoftwareScanFlags();

                return Task.CompletedTask;
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while Sending Error Response for UnavailablePupAsync :{ex.Message}");
                SendErrorMessageOnException(IotExceptions.ErrorResponseUnavailablePupAsync);
                return Task.CompletedTask;
            }
        }

        public Task SendFinalSystemRestoreStatusAsync() {
            try {
                // Blocks until the last restore status is read. The enum is then sent as its
                // integer value, with the source fixed to Other.
                ERestorePoint restorePointCreationStatus = _dependentPluginObject.DriverManager.GetLastRestoreStatusAsync().GetAsyncResult(false);
                this.Logger.Info($"Sending final system restore status to the D2C : {restorePointCreationStatus}");
                SystemRestoreReported systemRestoreReported = new SystemRestoreReported {
                    src = (long)RemoteActionTriggerdSource.Other,
                    Status = Convert.ToInt32(restorePointCreationStatus)
                };
                _iotResponseHandler.SendSystemRestoreStatusToIOT(systemRestoreReported);
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while sending final system restore status to the D2C :{ex.Message}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// A SystemReboot click reboots through the reboot handler and returns null. Any other
        /// click first sends a cancel request for the stored command type. Only the four listed
        /// notifications then pick a page and start the scan, and every other value returns null
        /// after the cancel request.
        /// </summary>
        public Task<string> RunPassiveScanOnRunNowButtonClickAsync(ENotificationName passiveNotificationType) {
            string navigatePage = null;
            List<KeyValuePair<string, object>> Arguments = new List<KeyValuePair<string, object>>() { new KeyValuePair<string, object>("Cancel", "Cancel") };
            try {
                this.Logger.Info($"Attempting to run passive scan on RunNow Button click : {passiveNotificationType}");
                if (passiveNotificationType == ENotificationName.SystemReboot) {
                    HandleSystemReboot();
                    return Task.FromResult(navigatePage);
                }
                if (_iotDataAccess.GetInProgressCommand() == null) {
                    this.Logger.Info("No Command In Progress.");
                    return Task.FromResult(navigatePage);
                }
                _messageRouterManager.ProcessInternalRequest(new BaseCommand() {
                    MessageId = _iotDataAccess.GetInProgressCommand().CommandType.ToString(),
                    Parameters = Arguments
                });
                switch (passiveNotificationType) {
                    case ENotificationName.AcPowerRequiredAvailable:
                    case ENotificationName.AcPowerRequiredCancelled:
                    case ENotificationName.IotRemoteAction:
                    case ENotificationName.DrvCatEndSessionInitiated:
                    this.Logger.Info("Getting page name on Passive notification click");
                    // Treats the click as TnC acceptance. The page name it returns also chooses
                    // the scan that SetIotScanReadinessAndTriggerTdScan starts.
                    navigatePage = GetIotCmdNameOnTncSelectionAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
                    SetIotScanReadinessAndTriggerTdScan(navigatePage);
                    break;
                }
            } catch (Exception ex) {
                this.Logger.Error($"Error occurred in RunPassiveScanOnRunNowButtonClickAsync, {ex.Message}");
                SendErrorMessageOnException(IotExceptions.ErrorinRunPassiveRunNowButtonClickAsync);
            }
            return Task.FromResult(navigatePage);
        }

        public Task<bool> GetIotConnectionStatusAsync() {
            bool isConnected;
            try {
                // Any exception while reading the connection flag is reported as not connected.
                isConnected = _iotManager.IsDeviceConnected;
            } catch (Exception ex) {
                this.Logger.Error($"Error while getting Iot connection status: {ex.Message}");
                isConnected = false;
            }
            return Task.FromResult(isConnected);
        }

        public Task SendSystemRestoreD2CAsync(CommandResult commandResult) {
            // Forwards the result to the device-to-cloud sender without checking for an
            // in-progress command.
            _iotResponseHandler.SendMessageDeviceToCloud(commandResult);
            return Task.CompletedTask;
        }

        public Task DeleteAllCommandsAsync() {
            // Clears every stored IoT command through the data-access layer.
            _iotDataAccess.DeleteAllIotCommands();
            return Task.CompletedTask;
        }

        public void SendErrorMessageBackToIot() {
            // Sends UnknownErrorCode only when a RemoteAction or drvCat command is in progress.
            RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
            if (remoteCommand != null) {
                _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.UnknownErrorCode.Code);
            }
        }

        /// <summary>
        /// Sends TimeOut for the stored command unless the notification is SystemReboot. It always
        /// returns the commercial DRC timeout command name, even when reading the command fails.
        /// </summary>
        public Task<string> HandleSacbDtcNotificationTimeOutAsync(ENotificationName sacbDtcRemoteAction) {
            try {
                if (sacbDtcRemoteAction != ENotificationName.SystemReboot) {
                    this.Logger.Info($"Handling timeout for : {sacbDtcRemoteAction}");
                    // Sends the command exactly as deserialized. Unlike
                    // GetInProgressRemoteActionInfo, it does not apply the stored status or
                    // DtVersion, and it does not check the command type.
                    RemoteCommandInfo remoteCommand = JsonSerializer.Deserialize<RemoteCommandInfo>(_iotDataAccess.GetInProgressCommand().Command);
                    _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.TimeOutCode.Code);
                }
            } catch (Exception ex) {
                this.Logger.Error($"Error occurred in RunPassiveScanOnRunNowButtonClickAsync, {ex.Message}");
            }
            return Task.FromResult(HandlerMessageApi.CommercialDrcTimeout.Cmd);
        }

        /// <summary>
        /// Starts a scan for the given page. pageName comes from GetIotCmdNameOnTncSelectionAsync,
        /// GetPageNameForDrvCatCommand or a literal, none of which is null, so the Equals call
        /// below does not throw.
        /// </summary>
        private void SetIotScanReadinessAndTriggerTdScan(string pageName) {
            RemoteCommandInfo remoteCommandInfo = GetInProgressRemoteActionInfo();

            //In case driverDetails page(DCF install page), before invoking IotScanReadinessAsync register ScanCompleted event to invoke IotScanReadinessAsync after RRs are completed
            if (pageName.Equals("driverdetails", StringComparison.InvariantCultureIgnoreCase)) {
                // When the prerequisite driver scan has to run first, execution waits for
                // OnPreRequisiteDriverScanCompleted. That handler later does the readiness and
                // Execute steps with the page fixed to "driverdetails".
                if (_ioTEventHandlers.HandleDriverScanBeforeDriverInstallation(remoteCommandInfo)) {
                    _ioTEventHandlers.OnPreRequisiteDriverScanCompleted -= OnPreRequisiteDriverScanCompleted;
                    _ioTEventHandlers.OnPreRequisiteDriverScanCompleted += OnPreRequisiteDriverScanCompleted;
                    return;
                }
            }
            // A fresh GUID links the readiness registration to the Execute request. It is also
            // stored in ScanningData for code that reads the current scan id.
            string requestId = Guid.NewGuid().ToString();
            ScanningData.ScanRequestId = requestId;
            // Not awaited. The Execute request below is sent while the readiness subscriptions may
            // still be starting.
            IotScanReadinessAsync(requestId);

            BaseCommand passiveTdScanExecuteCommand = IotUtility.GetPassiveTdScanExecuteCommand("PassiveTdScan", EPassiveScanRemoteCommand.Execute.ToString(), pageName, requestId, remoteCommandInfo);
            _messageRouterManager.ProcessInternalRequest(passiveTdScanExecuteCommand);
        }

        /// <summary>
        /// Resuming a scheduled install reuses the completion path of the prerequisite driver scan.
        /// The empty MessageResponse is never read by that handler.
        /// </summary>
        private void ResumeScheduleInstallationOnPluginStartEvent(object sender, EventManagerArgs e) {
            this.Logger.Info("Executing ResumeScheduleInstallationOnPluginStartEvent");
            OnPreRequisiteDriverScanCompleted(this, new MessageResponse());
        }

        #region Private methods

        /// <summary>
        /// Runs on a thread-pool thread when the TnC wait times out. It reports TimeOut if a remote
        /// action is still in progress. The finally block unregisters the wait in every case, but
        /// isUserOnTNC keeps its value.
        /// </summary>
        private void OnTnCAcceptanceTimerElapsedEvent(object state, bool timedOut) {
            try {
                this.Logger.Info($"No action taken on TnC page within 7 minutes, " +
                    $"sending error details to IotClient with Error code : {IotCodeInformation.TimeOutCode.Code} ");
                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand != null) {
                    _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.TimeOutCode.Code);
                }

            } catch (Exception ex) {
                this.Logger.Error($"Error in OnTnCAcceptanceTimerElapsedEvent method : {ex.Message}");
            } finally {
                DisposeTnCAcceptanceTimer();
            }
        }


        /// <summary>
        /// Disposes the Timer object created for TnC acceptance, if any
        /// </summary>
        private void DisposeTnCAcceptanceTimer() {
            // Passing null to Unregister means no wait handle is signalled when a running callback
            // finishes. Setting the field to null makes later calls do nothing.
            if (handleTncTimer != null) {
                handleTncTimer.Unregister(null);
                handleTncTimer = null;
                this.Logger.Info("TnC Acceptance Timer Stopped.");
            }
        }

        /// <summary>
        /// On plugin start, performs required actions.
        /// </summary>
        private void HandleRequiredPluginStart() {
            // Whatever happens, the finally block moves the state to Initialized. That includes
            // failures and the case where the connection waits for site configuration.
            try {
                this.Logger.Info($"Plugin started : {EServiceType.IOT_ActiveEngagement}");
                PluginState = EPluginExecutionState.Starting;
                // Runs before any connection attempt, so a reboot notification that has gone stale
                // since the last start is removed first.
                RemoveStaleRebootNotificationIfExists();

                if (CanConnectToIot()) {
                    this.Logger.Info($"Attempting to register events and connect to IOT Hub.");
                    RegisterForEventsAndStartConnection();
                } else {
                    //Wait for AELoad event to read saved site-config
                    _iotAgent.RegisterForEvent(SiteConfigurationEvents.IOT_ConfigurationSaved.ToString(), OnSiteConfigurationSaved);
                }
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while initializing Iot Plugin :{ex}");
            } finally {
                PluginState = EPluginExecutionState.Initialized;
            }
        }

        private void RemoveStaleRebootNotificationIfExists() {
            // Item1 records whether a reboot notification was shown, and Item2 holds the time
            // stored with it. A null result skips the check.
            Tuple<bool, DateTime> rebootNotificationInfo = _dependentPluginObject.CentralDataStore.GetSystemRebootInfoAsync().GetAsyncResult(false);
            if (rebootNotificationInfo != null) {
                bool isAnyRebootNotificationShown = rebootNotificationInfo.Item1;
                DateTime drvTime = rebootNotificationInfo.Item2;
                DateTime systemLastRebootDateTime = _iotUtility.GetSystemLastRebootDateTime();
                this.Logger.Info($"DrvTime : {drvTime} | LastRebootTime : {systemLastRebootDateTime}.");
                if (isAnyRebootNotificationShown) {
                    // A reboot after the stored time means the reboot has already happened, so the
                    // notification is deleted. For example, stored 09:00 and last boot 10:30
                    // deletes it, while a last boot at 08:00 keeps it.
                    if (systemLastRebootDateTime > drvTime) {
                        DeleteInvalidNotification(ENotificationName.SystemReboot, string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Registers for events and starts connection with IOT hub.
        /// </summary>
        private void RegisterForEventsAndStartConnection() {
            // This can run twice, from start-up and again after site configuration is saved. Each
            // handler is removed before it is added, so repeated calls leave one subscription per
            // event.
            RegisterForConnectionStatusCheckEvents();
            // The run-later, initiate, DrvCat install, scheduled-install resume, queued-command,
            // system-restore, silent-execution and FixPupScn handlers are registered only for a
            // commercial project.
            if (_iotProcessor.IsCommercialProject()) {
                this._iotAgent.UnregisterForEvent("PassiveNotificationAgentEvent", StartSupressRemoteActionNotificationScan);
                this._iotAgent.RegisterForEvent("PassiveNotificationAgentEvent", StartSupressRemoteActionNotificationScan);

                this._iotAgent.UnregisterForEvent("StartPassiveScanRunLaterEvent", StartPassiveScanRunLaterAction);
                this._iotAgent.RegisterForEvent("StartPassiveScanRunLaterEvent", StartPassiveScanRunLaterAction);

                this._iotAgent.UnregisterForEvent("StartPassiveScanInitiateEvent", StartPassiveScanInitiateAction);
                this._iotAgent.RegisterForEvent("StartPassiveScanInitiateEvent", StartPassiveScanInitiateAction);

                this._iotAgent.UnregisterForEvent("C19CF0D9-83BE-4CA4-954D-91F715677362", CustCatDrvInstall);
                this._iotAgent.RegisterForEvent("C19CF0D9-83BE-4CA4-954D-91F715677362", CustCatDrvInstall);

                this._iotAgent.UnregisterForEvent("ACF07E4A-BA37-42EE-A960-0AA7588689D4", ResumeScheduleInstallationOnPluginStartEvent);
                this._iotAgent.RegisterForEvent("ACF07E4A-BA37-42EE-A960-0AA7588689D4", ResumeScheduleInstallationOnPluginStartEvent);

                SchedulerConfiguration driverInstallSchedulerConfiguration = new SchedulerConfiguration {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.EventLog,
                    EventSource = "Application"
                };
                // Registers a scheduler job triggered from the Application event log. The same id
                // is used for the agent event registration just below.
                _dependentPluginObject.Schedular.RegisterOrUpdateAsync(driverInstallSchedulerConfiguration, "05952199-267D-4E99-8AA7-861DC7C1B2AD").GetAsyncResult(false);
                this._iotAgent.UnregisterForEvent("05952199-267D-4E99-8AA7-861DC7C1B2AD", PassiveScanQueuedCommandProcessEvent);
                this._iotAgent.RegisterForEvent("05952199-267D-4E99-8AA7-861DC7C1B2AD", PassiveScanQueuedCommandProcessEvent);

                this.Logger.Info("Registering SystemRestoreInitiateEvent");
                this._iotAgent.UnregisterForEvent("SystemRestoreInitiateEvent", InitiateSystemRestoreProcess);
                this._iotAgent.RegisterForEvent("SystemRestoreInitiateEvent", InitiateSystemRestoreProcess);

                this.Logger.Info("Registering BadRestorePointSequenceNumberEvent");
                this._iotAgent.UnregisterForEvent("BadRestorePointSequenceNumberEvent", HandleBadRestorePointSequenceNumberEvent);
                this._iotAgent.RegisterForEvent("BadRestorePointSequenceNumberEvent", HandleBadRestorePointSequenceNumberEvent);

                // Register Event for dtc command initiate when SATD notification is hidden
                this.Logger.Info("Registering ExecuteCommandSilentlyWhenSatdNotificationTurnedOff");
                this._iotAgent.UnregisterForEvent(PassiveNotificationAgentEventType.ExecuteCommandSilentlyWhenSatdNotificationTurnedOff.ToString(), HandleDtcCommandWhenSatdNotificationTurnedOff);
                this._iotAgent.RegisterForEvent(PassiveNotificationAgentEventType.ExecuteCommandSilentlyWhenSatdNotificationTurnedOff.ToString(), HandleDtcCommandWhenSatdNotificationTurnedOff);

                //Event registration for the FixPupScn received + Triggering to TD 
                this._iotAgent.UnregisterForEvent("035E68FF-FAF0-47E7-861C-A55A664FAB5E", FixPupScnHandler);
                this._iotAgent.RegisterForEvent("035E68FF-FAF0-47E7-861C-A55A664FAB5E", FixPupScnHandler);

                this._iotProcessor.UpdateCommandTimeoutPeriod();
            }

            // Expired commands are removed before connecting. The OnConnected handler is attached
            // once, by removing it before adding it, before StartConnection so a fast connection
            // is not missed.
            _iotProcessor.DeleteExpiredCommand();
            _iotManager.OnConnected -= OnIotConnected;
            _iotManager.OnConnected += OnIotConnected;
            _iotManager.StartConnection();
        }

        private void ResumeCommandOnIotConnection() {
            // The remote-action check runs first because it can requeue or re-initiate the
            // in-progress row. The system-restore check then re-reads the store and only clears a
            // row that is still there.
            InProgressCommand inProgressCommand = HandleServiceStopForRemoteAction();
            HandleServiceStopForSystemRestoreAction();

            // Run-later commands, for both scans and system restore, are dropped on every
            // connection.
            _iotDataAccess.DeleteRunLaterCommands();
            _iotDataAccess.DeleteRunLaterSystemRestoreCommands();

            if (inProgressCommand != null) {
                if (!string.IsNullOrEmpty(inProgressCommand.Command) && !string.IsNullOrEmpty(inProgressCommand.Status)) {
                    // Only a RemoteAction row returned by the service-stop check is reported. A
                    // system-restore row that comes back is ignored here.
                    if (inProgressCommand.DtVersion.HasValue && inProgressCommand.CommandType == EIoTCommand.RemoteAction) {
                        RemoteCommandInfo commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                        if (Enum.TryParse(inProgressCommand.Status, out RemoteScanStatus status)) {
                            commandInfo.Status = status;
                        } else {
                            commandInfo.Status = RemoteScanStatus.Undefined;
                        }
                        commandInfo.DtVersion = inProgressCommand.DtVersion;
                        // The processed-state row is written only when none exists yet for this
                        // command and DtVersion, so reconnecting does not add a duplicate.
                        if (!_iotDataAccess.IsCommandAlreadyProcessed(EIoTCommand.RemoteAction, commandInfo.Cmd.ToString(), commandInfo.DtVersion)) {
                            _iotDataAccess.UpdateIotCommandState(EIoTCommand.RemoteAction, commandInfo.DtVersion, commandInfo.Cmd.ToString());
                        }
                        _iotDataAccess.DeleteIncompleteInProgressCommand();
                        // The in-progress row is deleted before the service-stop error is sent and
                        // before pending commands are scheduled. That lets
                        // ScheduleJobForProcessIotPendingCommands see no command in progress.
                        _iotResponseHandler.SendServiceStopError(commandInfo);
                    }
                }
            }
            SendSystemRebootNotificationToTd();
            ScheduleJobForProcessIotPendingCommands();
        }

        private void RegisterForConnectionStatusCheckEvents() {
            // Subscribes to data-store change events for the connection string, warranty and
            // service tag, and to an hourly status check.
            this._iotAgent.UnregisterForEvent(ECentralDataStoreEvents.ConnectionString.ToString(), _ioTEventHandlers.OnConnectionStringChangeEvent);
            this._iotAgent.RegisterForEvent(ECentralDataStoreEvents.ConnectionString.ToString(), _ioTEventHandlers.OnConnectionStringChangeEvent);

            // A 60-minute timer job with a calendar-interval secondary trigger. The job id is also
            // the agent event name registered below.
            SchedulerConfiguration schedulerConfiguration = new SchedulerConfiguration {
                PrimaryTriggerCondition = PrimaryTriggerCondition.Timer,
                SecondaryTriggerConditions = new List<SecondaryTriggerCondition> { SecondaryTriggerCondition.CalendarInterval },
                TimeIntervalInMinutes = 60
            };
            _dependentPluginObject.Schedular.RegisterOrUpdateAsync(schedulerConfiguration, "CheckIotServiceStatusEveryHour").ConfigureAwait(false).GetAwaiter().GetResult();
            this._iotAgent.UnregisterForEvent("CheckIotServiceStatusEveryHour", _ioTEventHandlers.CheckIotServiceStatusEveryHour);
            this._iotAgent.RegisterForEvent("CheckIotServiceStatusEveryHour", _ioTEventHandlers.CheckIotServiceStatusEveryHour);

            this._iotAgent.UnregisterForEvent(ECentralDataStoreEvents.WarrantyInfo.ToString(), _ioTEventHandlers.WarrantyChangeEvent);
            this._iotAgent.RegisterForEvent(ECentralDataStoreEvents.WarrantyInfo.ToString(), _ioTEventHandlers.WarrantyChangeEvent);

            this._iotAgent.UnregisterForEvent(ECentralDataStoreEvents.ServiceTag.ToString(), _ioTEventHandlers.ServiceTagChangedEvent);
            this._iotAgent.RegisterForEvent(ECentralDataStoreEvents.ServiceTag.ToString(), _ioTEventHandlers.ServiceTagChangedEvent);
        }

        /// <summary>
        /// Acts only on a driverDetails or DrvCat command whose status is InstallScheduled while
        /// queued commands are waiting. If the current time is outside the configured schedule
        /// window, the install goes back into the queue so the waiting commands can run. Exceptions
        /// are logged at Info level.
        /// </summary>
        private void PassiveScanQueuedCommandProcessEvent(object sender, EventManagerArgs e) {
            try {
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                if (inProgressCommand == null) {
                    return;
                }

                RemoteCommandInfo remoteCommandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                // Processing Pending Command in case of other than Driver scan schedule
                if (remoteCommandInfo.Cmd != RemoteScanCommand.driverDetails && remoteCommandInfo.Cmd != RemoteScanCommand.DrvCat) {
                    return;
                }

                if (inProgressCommand.Status == RemoteScanStatus.InstallScheduled.ToString() && _iotDataAccess.IsPendingCommandAvailable()) {
                    string scheduleStartTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.ScheduleStartTime).ConfigureAwait(false).GetAwaiter().GetResult();
                    string scheduleEndTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.ScheduleEndTime).ConfigureAwait(false).GetAwaiter().GetResult();
                    if (!IotUtility.IsCurrentTimeBetweenTimeRange(scheduleStartTime, scheduleEndTime)) {
                        this.Logger.Info($"Processing pending commands while installtion scheduled in idle state");


                        // Inprogress command is placed in Command Table
                        SwapInprogressCommandToCommand(inProgressCommand);

                        // Queued commands are processed at once only when the event comes from
                        // DriverInstallApi. In every other case they wait for the next processing
                        // trigger.
                        if (sender is DriverInstallApi) {
                            Task.Run(() => _iotManager.ProcessCommand());
                        }
                    }
                }

            } catch (Exception ex) {
                this.Logger.Info($"Error occurred while executing PassiveScanQueuedCommandProcessEvent | {ex.Message}");
            }
        }

        private void SwapInprogressCommandToCommand(InProgressCommand progressCommand) {
            // The scheduled driver-install event and its scheduler job are released first, so the
            // install does not start again on its own once it is back in the queue.
            _iotAgent.UnregisterForEvent("ScheduleDownloadedDriverInstallEvent");
            _dependentPluginObject.Schedular.UnRegisterAsync("ScheduleDownloadedDriverInstallEvent");

            RemoteCommandInfo command = JsonSerializer.Deserialize<RemoteCommandInfo>(progressCommand.Command);
            // Saved with its original DtVersion, type and priority before the in-progress row and
            // its command state are deleted, so the command is never missing from both tables. A
            // null DtVersion makes .Value throw.
            _iotDataAccess.SaveCommand(progressCommand.Command, progressCommand.DtVersion.Value, progressCommand.CommandType, progressCommand.Priority);
            _iotDataAccess.DeleteIncompleteInProgressCommand();
            _iotDataAccess.DeleteCommandState(progressCommand.CommandType, command.Cmd.ToString(), progressCommand.DtVersion);
        }

        private void OnIotConnected(object sender, bool args) {
            this.Logger.Info($"Connected to IOT. Unsubscribe to {SiteConfigurationEvents.IOT_ConfigurationSaved} event.");

            // The handler detaches itself, so later reconnections do not run the resume logic
            // again. The site-configuration wait is no longer needed either.
            _iotManager.OnConnected -= OnIotConnected;
            this._iotAgent.UnregisterForEvent(SiteConfigurationEvents.IOT_ConfigurationSaved.ToString(), OnSiteConfigurationSaved);

            ResumeCommandOnIotConnection();
        }

        private bool CanConnectToIot() {
            // Cannot connect if policy not enabled and site-config unavailable
            if (!_dependentPluginObject.PolicyManager.GetFeatureStateAsync(EFeatureName.IotHubConnectivity).GetAsyncResult(false)) {
                this.Logger.Debug($"{EFeatureName.IotHubConnectivity} feature is not enabled. Returning TRUE.");
                return true;
            }
            // If SiteConfigurationManager is null, the comparison with true is false, so the
            // result is no connection.
            bool isSavedConfigurationAvailable = _dependentPluginObject.SiteConfigurationManager?.IsSavedConfigurationAvailableAsync().GetAsyncResult(false) == true;
            this.Logger.Info($"Is Site Configuration Available : {isSavedConfigurationAvailable}");
            return isSavedConfigurationAvailable;
        }

        /// <summary>
        /// Handles AE eventModel triggered after saving site-config to store
        /// </summary>
        private void OnSiteConfigurationSaved(object sender, EventManagerArgs e) {
            this.Logger.Info($"Event Triggered : {SiteConfigurationEvents.IOT_ConfigurationSaved}");
            // The event can fire more than once before a connection exists. The registration step
            // removes each handler before adding it, so repeated calls are harmless.
            try {
                RegisterForEventsAndStartConnection();
            } catch (Exception ex) {
                this.Logger.Error("Error occurred while connecting to IOT after site-configuration | " + ex.Message);
            }
        }

        /// <summary>
        /// Schedule job for Process IOT Pending Commands 
        /// </summary>
        private void ScheduleJobForProcessIotPendingCommands() {
            // Queued commands start only when some exist and nothing is in progress. Processing
            // runs on the thread pool and is not awaited.
            bool pendingCommandAvailable = _iotDataAccess.IsPendingCommandAvailable();
            InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
            if (pendingCommandAvailable && inProgressCommand == null) {
                this.Logger.Info($"Processing pending commands");
                Task.Run(() => _iotManager.ProcessCommand());
            }
        }

        private void StartPassiveScanInitiateAction(object sender, EventManagerArgs e) {
            try {
                this.Logger.Info("StartPassiveScanInitiateAction event started");
                // Sends the Initiate request for the in-progress remote action. Nothing is sent
                // when there is none, and exceptions are only logged.
                RemoteCommandInfo remoteCommandInfo = GetInProgressRemoteActionInfo();
                if (remoteCommandInfo == null) {
                    return;
                }

                IArguments arguments = new PassiveTdScanInitiateArguments {
                    RemoteCommand = remoteCommandInfo,
                };

                this._messageRouterManager.ProcessInternalRequest(new BaseCommand() {
                    MessageId = "PassiveTdScan",
                    Command = EPassiveScanRemoteCommand.Inititate.ToString(),
                    Arguments = arguments,
                });
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while initializing PassiveScan :{ex}");
            }
        }

        /// <summary>
        /// Handles the pending IOT command on plugin start.
        /// Assumption : Service will stop only if any Remote Scan triggered.
        /// </summary>
        private InProgressCommand HandleServiceStopForRemoteAction() {
            // Settles a RemoteAction left in progress by a service stop. A driver install with a
            // schedule window configured goes back into the queue, and null is returned. An
            // Other-sourced command that never started is initiated again, and null is returned.
            // Any other valid row is returned so the caller can report a service-stop error.
            try {
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                if (inProgressCommand != null) {
                    if (!string.IsNullOrEmpty(inProgressCommand.Command) && !string.IsNullOrEmpty(inProgressCommand.Status)) {
                        if (inProgressCommand.DtVersion.HasValue && inProgressCommand.CommandType == EIoTCommand.RemoteAction) {
                            RemoteCommandInfo commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                            _dependentPluginObject.NotificationManager?.DeleteNotificationAsync(ENotificationName.IotTDScanReboot, commandInfo.Cmd.ToString());
                            DeleteInvalidNotification(ENotificationName.IotTDScanReboot, commandInfo.Cmd.ToString());

                            bool dtcCommandStartEndTimesAvailable = true;
                            string dtcCmdStartTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.ScheduleStartTime).ConfigureAwait(false).GetAwaiter().GetResult();
                            string dtcCmdEndTime = _dependentPluginObject.CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.ScheduleEndTime).ConfigureAwait(false).GetAwaiter().GetResult();
                            // The install is requeued only when both the schedule start and end
                            // settings are present. Otherwise it falls through to the other
                            // branches.
                            if (String.IsNullOrEmpty(dtcCmdStartTime) || String.IsNullOrEmpty(dtcCmdEndTime)) {
                                dtcCommandStartEndTimesAvailable = false;
                            }

                            if ((commandInfo.Cmd == RemoteScanCommand.driverDetails || commandInfo.Cmd == RemoteScanCommand.DrvCat) && dtcCommandStartEndTimesAvailable) {
                                this.Logger.Info($"Executing Schedular Installtion Command in service restart");
                                _iotDataAccess.SaveCommand(inProgressCommand.Command, inProgressCommand.DtVersion.Value, inProgressCommand.CommandType, inProgressCommand.Priority);
                                // The flag marks the requeued command as a scheduled driver
                                // install for the code that processes it later.
                                ScanningData.IsScheduledDriverInstallCommand = true;
                                _iotDataAccess.DeleteIncompleteInProgressCommand();
                                //Setting inprogressCommand to NULL is required while invoking schedular command
                                inProgressCommand = null;
                            } else if (commandInfo.src == RemoteActionTriggerdSource.Other && !inProgressCommand.IsCommandExecutionStarted) {
                                this.Logger.Info($"Processing pending inprogress command in service start");
                                // The recorded state for this command and DtVersion is removed
                                // before the scan is initiated again. The in-progress row itself
                                // stays, because initiation reads it back.
                                _iotDataAccess.DeleteCommandState(inProgressCommand.CommandType, commandInfo.Cmd.ToString(), inProgressCommand.DtVersion);

                                //Triggers this Method where TnC acceptance is not required
                                InvokePassiveScanInitiateAction();
                                //Don't send back the inProgressCommand in SS and CC service stop 
                                inProgressCommand = null;
                            }
                        }
                        // Any row with a command and status is returned here, including
                        // non-RemoteAction rows. Rows that fail those checks produce null.
                        return inProgressCommand;
                    }
                }
                return null;
            } catch (Exception ex) {
                this.Logger.Error($"Error occurred while handling service stop : {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Executes Passive Scan Initiate immediately , after IOT Plugin start
        /// </summary>
        private void InvokePassiveScanInitiateAction() {
            // Has the same effect as StartPassiveScanInitiateAction but without its try/catch, so
            // exceptions go to the caller, HandleServiceStopForRemoteAction.
            RemoteCommandInfo remoteCommandInfo = GetInProgressRemoteActionInfo();
            if (remoteCommandInfo == null) {
                return;
            }

            IArguments arguments = new PassiveTdScanInitiateArguments {
                RemoteCommand = remoteCommandInfo,
            };

            this._messageRouterManager.ProcessInternalRequest(new BaseCommand() {
                MessageId = "PassiveTdScan",
                Command = EPassiveScanRemoteCommand.Inititate.ToString(),
                Arguments = arguments,
            });
        }

        /// <summary>
        /// Handles the pending IOT System Restore on plugin start.
        /// </summary>
        private void HandleServiceStopForSystemRestoreAction() {
            // Clears a SystemRestore command left in progress by a service stop. Its four consent
            // and information notifications are deleted first, then the in-progress row.
            // Exceptions are only logged.
            try {
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                if (inProgressCommand != null) {
                    if (!string.IsNullOrEmpty(inProgressCommand.Command) && !string.IsNullOrEmpty(inProgressCommand.Status)) {
                        if (inProgressCommand.DtVersion.HasValue && inProgressCommand.CommandType == EIoTCommand.SystemRestore) {
                            List<ENotificationName> notificationNames = new List<ENotificationName>();

                            notificationNames.Add(ENotificationName.SystemRestoreConsentAfterTwoHours);
                            notificationNames.Add(ENotificationName.SystemRestoreFirstConsentAfterTwoHours);
                            notificationNames.Add(ENotificationName.SystemRestoreInformation);
                            notificationNames.Add(ENotificationName.AcDisconnectForSystemRestore);

                            this.Logger.Info($"Deleting all system restore notifications.");
                            foreach (ENotificationName notificationName in notificationNames) {
                                // Each deletion blocks until it completes. A null
                                // NotificationManager skips every deletion, but the row is still
                                // removed.
                                _dependentPluginObject.NotificationManager?.DeleteNotificationAsync(notificationName).GetAsyncResult(false);
                            }

                            _iotDataAccess.DeleteIncompleteInProgressCommand();
                        }
                    }
                }
            } catch (Exception ex) {
                this.Logger.Error("Error occurred in HandleServiceStopForSystemRestoreAction : " + ex.Message);
            }
        }

        /// <summary>
        /// Delete Invalid Notification
        /// </summary>
        /// <param name="iotRemoteActionNotification"></param>
        /// <param name="remoteScan"></param>
        private void DeleteInvalidNotification(ENotificationName iotRemoteActionNotification, string remoteScan) {
            // The deletion task is neither awaited nor observed, so the call returns before the
            // notification is gone. A null NotificationManager skips it.
            _dependentPluginObject.NotificationManager?.DeleteNotificationAsync(iotRemoteActionNotification, remoteScan);
        }

        /// <summary>
        /// Gets Iot Scanning Object.
        /// </summary>
        private IIotScanningData ScanningData {
            // Created lazily under the shared lock. If the service is not registered, GetService
            // returns null and every access tries to resolve it again.
            get {
                lock (_syncObj) {
                    if (_scanningData == null)
                        _scanningData = IotServiceContainer.ServiceProvider.GetService<IIotScanningData>();
                    return _scanningData;
                }
            }
        }

        /// <summary>
        /// Closing UI while scan in progress Or TnC Page is displayed
        /// </summary>
        private void HandleRequiredUIClose() {
            // An Other-sourced command is left alone. An Initiated command with the TnC page open
            // is reported as NotApproved. For an active status, the matching progress messages are
            // detached and ScanCancel is sent. The finally block clears the TnC flag and timer on
            // every path, including the early return.
            try {
                RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
                if (remoteCommand != null) {
                    if (remoteCommand.src == RemoteActionTriggerdSource.Other) {
                        return;
                    } else if (remoteCommand.Status == RemoteScanStatus.Initiated && isUserOnTNC) {//Handle terms and condition close
                        this.Logger.Info("SA is closed by user while Terms and condition was opened");
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.NotApprovedCode.Code);
                    } else if (remoteCommand.Status == RemoteScanStatus.AcceptedPendingUserInput || remoteCommand.Status == RemoteScanStatus.Progressing || remoteCommand.Status == RemoteScanStatus.ScanCompleted || //handle UI close while driver check / hardware scan / Tune scan in progress
                                    remoteCommand.Status == RemoteScanStatus.ScanCompletedWithError || remoteCommand.Status == RemoteScanStatus.Scheduled || remoteCommand.Status == RemoteScanStatus.hwRemediationCompleted ||
                                     remoteCommand.Status == RemoteScanStatus.hwRemediationPending || remoteCommand.Status == RemoteScanStatus.PupRemovalProgressing) {
                        this.Logger.Info("SA is closed by user while IotRemoteAction was in progress");
                        switch (remoteCommand.Cmd) {
                            case RemoteScanCommand.driverCheck:
                            case RemoteScanCommand.driverDetails:
                            // driverCheck and driverDetails only detach the driver progress
                            // messages. DrvCat and hwRemediation fall through the switch and get
                            // just the ScanCancel response.
                            _ioTEventHandlers.DeregisterDriverScanProgressMessage();

                            break;

                            case RemoteScanCommand.Hwscan:
                            _ioTEventHandlers.DeregisterHardwareScanProgressMessage();

                            //Reset IsHardwareScanStarted, IsRemediationStarted flag default
                            ResetHardWareScanFlags();
                            break;

                            case RemoteScanCommand.DiskCleanup:
                            case RemoteScanCommand.HighPerformace:
                            case RemoteScanCommand.NetworkOptimizer:
                            case RemoteScanCommand.AvScan:
                            case RemoteScanCommand.PupRemoval:
                            case RemoteScanCommand.bScan:
                            _ioTEventHandlers.DeregisterSoftwareScanProgressMessage();
                            //Reset IsSoftwareScanStarted, IsSoftwareScanInitiated flag  to default 
                            _ioTSoftwareDiags.ResetSoftwareScanFlags();
                            break;
                        }
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ScanCancelCode.Code);
                    }
                }
            } catch (Exception ex) {
                this.Logger.Error($"Exception occurred while handling UI close for IOT :{ex.Message}");
            } finally {
                isUserOnTNC = false;
                DisposeTnCAcceptanceTimer();
            }
        }

        /// <summary>
        /// Reset Hardware scanned flags
        /// </summary>
        private void ResetHardWareScanFlags() {
            // The hardware scan flags are reset indirectly, by sending the ClosingUI message with
            // a "Close" argument.
            List<KeyValuePair<string, object>> Arguments = new List<KeyValuePair<string, object>>() { new KeyValuePair<string, object>("Close", "Close") };
            _messageRouterManager.ProcessInternalRequest(new BaseCommand() {
                MessageId = EApiMessageId.ClosingUI.ToString(),
                Parameters = Arguments
            });
        }

        /// <summary>
        /// Send Error Message on Exception
        /// </summary>
        /// <param name="exception"></param>
        private void SendErrorMessageOnException(IotExceptions exception) {

            // Maps each exception kind to its error code. Kinds not listed, such as the page-name
            // and UI-close cases, use UnknownErrorCode. Nothing is sent when no RemoteAction or
            // drvCat command is in progress.
            RemoteCommandInfo remoteCommand = GetInProgressRemoteActionInfo();
            if (remoteCommand != null) {

                switch (exception) {
                    case IotExceptions.PageNameOnNotificationClick:
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ErrorInPageNameRemoteActionNotification.Code);
                        break;

                    case IotExceptions.IotCmdNameOnTncSelection:
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ErrorInGetIotCmdNameOnTncSelection.Code);
                        break;

                    case IotExceptions.IOTscanReadiness:
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ErrorInIOTscanReadiness.Code);
                        break;

                    case IotExceptions.IOTHWRemediationStatus:
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ErrorInIOTHWRemediationStatus.Code);
                        break;

                    case IotExceptions.CancelingSoftwareScan:
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ErrorInCancelingSoftwareScan.Code);
                        break;

                    case IotExceptions.ErrorResponseUnavailablePupAsync:
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ErrorResponseUnavailablePupAsync.Code);
                        break;

                    case IotExceptions.ErrorinRunPassiveRunNowButtonClickAsync:
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.ErrorinRunPassiveRunNowButtonClickAsync.Code);
                        break;

                    default:
                        _iotResponseHandler.SendErrorResponse(remoteCommand, IotCodeInformation.UnknownErrorCode.Code);
                        break;
                }
            }
        }

        /// <summary>
        /// Gets the InProgress Commands from DB.
        /// </summary>
        /// <returns>Remote Command object</returns>
        private RemoteCommandInfo GetInProgressRemoteActionInfo() {
            // Returns null unless the row has a command, a status, a DtVersion and a type of
            // RemoteAction or drvCat. Each call re-reads the store, so two calls in one method can
            // see different rows.
            RemoteCommandInfo commandInfo = null;

            InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
            if (inProgressCommand != null) {
                if (!string.IsNullOrEmpty(inProgressCommand.Command) && !string.IsNullOrEmpty(inProgressCommand.Status)) {
                    if (inProgressCommand.DtVersion.HasValue) {
                        if (inProgressCommand.CommandType == EIoTCommand.RemoteAction || inProgressCommand.CommandType == EIoTCommand.drvCat) {
                            commandInfo = JsonSerializer.Deserialize<RemoteCommandInfo>(inProgressCommand.Command);
                            // For example, status "Initiated" becomes RemoteScanStatus.Initiated,
                            // while text that is neither a member name nor a number becomes
                            // Undefined.
                            if (Enum.TryParse(inProgressCommand.Status, out RemoteScanStatus status)) {
                                commandInfo.Status = status;
                            } else {
                                commandInfo.Status = RemoteScanStatus.Undefined;
                            }
                            commandInfo.DtVersion = inProgressCommand.DtVersion;
                        }
                    }
                }
            }
            return commandInfo;
        }

        private void StartSupressRemoteActionNotificationScan(object sender, EventManagerArgs e) {
            // The work runs on the thread pool so the agent's event dispatch returns at once. The
            // event info is only logged, and the page again comes from the in-progress command.
            Task.Run(() => {
                PassiveNotificationAgentEventInfo eventInfo = (e.Tag as PassiveNotificationAgentEventInfo);
                this.Logger.Info($"RaisePassiveNotificationAgentEvent received for: {eventInfo.EventType}");
                string pageName = GetIotCmdNameOnTncSelectionAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
                SetIotScanReadinessAndTriggerTdScan(pageName);
            });
        }

        private void StartPassiveScanRunLaterAction(object sender, EventManagerArgs e) {
            // Does the same as the suppressed-notification handler above, under the run-later
            // event name.
            Task.Run(() => {
                PassiveNotificationAgentEventInfo eventInfo = (e.Tag as PassiveNotificationAgentEventInfo);
                this.Logger.Info($"StartPassiveScanRunLaterEvent received for: {eventInfo.EventType}");
                string pageName = GetIotCmdNameOnTncSelectionAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
                SetIotScanReadinessAndTriggerTdScan(pageName);
            });
        }

        /// <summary>
        /// Before the run-later request, an AC-power cancel removes the IoT passive-scan state, and
        /// also the driver-install state for DrvCat. Both removals are discarded tasks and are not
        /// awaited.
        /// </summary>
        private void HandleRunLaterAction(RemoteCommandInfo commandInfo, ENotificationName notificationName, IMessageRouterManager messageRouter) {
            IArguments arguments = new PassiveScanRunLaterArguments {
                ScanCommandName = notificationName,
                RemoteCommand = commandInfo
            };

            // In case of AcPowerRequired ,Notification is raised from TD exe , legacy source is  cleaned as Run later action.
            if (notificationName == ENotificationName.AcPowerRequiredCancelled) {
                this.Logger.Info($"Cleanup TechDirect current state info in ACPowerRequired Notification Cancel");
                _ = _dependentPluginObject.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.PassiveScan, EScanSource.Iot);
                if (commandInfo.Cmd == RemoteScanCommand.DrvCat) {
                    _ = _dependentPluginObject.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DriverInstall, EScanSource.Iot);
                }
            }
            // The run-later handler receives both the notification name and the command, so it can
            // decide how to reschedule.
            messageRouter.ProcessInternalRequest(new BaseCommand() {
                MessageId = "PassiveTdScan",
                Command = EPassiveScanRemoteCommand.RunLater.ToString(),
                Arguments = arguments
            });
        }

        private void CustCatDrvInstall(object sender, EventManagerArgs e) {
            Task.Run(() => {
                //Setting this flag to install section, so driver case schedular not invoked in case of user accepting TnC within schedule time.
                _dependentPluginObject.ScanningData.DrvCatStageInfo = DrvCatStage.DriverInstall;
                PassiveNotificationAgentEventInfo eventInfo = (e.Tag as PassiveNotificationAgentEventInfo);
                this.Logger.Info($"StartCustCatDrvInstall received for: {eventInfo.EventType}");
                string pageName = GetIotCmdNameOnTncSelectionAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
                SetIotScanReadinessAndTriggerTdScan(pageName);
            });
        }

        /// <summary>
        /// Sends the system reboot notification to TD
        /// </summary>
        private void SendSystemRebootNotificationToTd() {
            // Blocks on the feature check. When the feature is on, the handler is resolved again
            // on every call, which replaces any cached instance.
            if (!_dependentPluginObject.PolicyManager.GetFeatureStateAsync(EFeatureName.Reboot_Notification).ConfigureAwait(false).GetAwaiter().GetResult()) {
                this.Logger.Warning("Reboot notification feature is not enabled");
                return;
            }
            this._tdRebootHandler = IotServiceContainer.ServiceProvider.GetService<ITdRebootHandler>();
            _tdRebootHandler?.SendRebootMessageToTd(_iotAgent, _dependentPluginObject);
        }

        /// <summary>
        /// Handles restart system now case 
        /// </summary>
        private void HandleSystemReboot() {
            this.Logger.Info($"Attempting to handle System Reboot.");
            // Reuses a handler that was already resolved, and resolves it only when the field is
            // still null.
            if (_tdRebootHandler == null) {
                _tdRebootHandler = IotServiceContainer.ServiceProvider.GetService<ITdRebootHandler>();
            }
            _tdRebootHandler?.RebootSystem();
        }

        private void FixPupScnHandler(object sender, EventManagerArgs e) {
            //Adding actual processing in delayed Manner , to get the registration iOTEventHandler is completed before getting the dataset from CC via FixPupScn command
            Task.Run(async () => {
                // The 3000 ms delay comes before the page is set to "RemoveMalware" and the scan
                // is started.
                await Task.Delay(3000);

                this.Logger.Info($"Event received for FixPupScan");
                SetIotScanReadinessAndTriggerTdScan("RemoveMalware");
            });
        }

        private string GetPageNameForDrvCatCommand() {
            // Undefined and DriverScan both map to the download page and record DriverScan.
            // DriverInstall maps to "driverdetails". Any other stage keeps the download page and
            // leaves the stage unchanged.
            string navigatePage = "DriverDownloadScan";
            DrvCatStage drvCatStage = _dependentPluginObject.ScanningData.DrvCatStageInfo;
            switch (drvCatStage) {
                case DrvCatStage.Undefined:
                case DrvCatStage.DriverScan:
                navigatePage = "DriverDownloadScan";
                _dependentPluginObject.ScanningData.DrvCatStageInfo = DrvCatStage.DriverScan;
                break;

                case DrvCatStage.DriverInstall:
                navigatePage = "driverdetails";
                _dependentPluginObject.ScanningData.DrvCatStageInfo = DrvCatStage.DriverInstall;
                break;
            }
            return navigatePage;
        }

        /// <summary>
        /// method to handle PreRequisiteDriverScanCompleted event, This method basically calls the IotScanReadinessAsync()
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnPreRequisiteDriverScanCompleted(object sender, MessageResponse e) {
            //Deregister the event
            this._ioTEventHandlers.OnPreRequisiteDriverScanCompleted -= OnPreRequisiteDriverScanCompleted;

            // The handler has already detached itself, so it runs once per registration. The page
            // is fixed to "driverdetails" and the prerequisite check is skipped, so it cannot
            // defer again. With no in-progress remote action, the Execute request carries a null
            // command.
            RemoteCommandInfo remoteCommandInfo = GetInProgressRemoteActionInfo();

            string requestId = Guid.NewGuid().ToString();
            ScanningData.ScanRequestId = requestId;
            IotScanReadinessAsync(requestId);

            BaseCommand passiveTdScanExecuteCommand = IotUtility.GetPassiveTdScanExecuteCommand("PassiveTdScan", EPassiveScanRemoteCommand.Execute.ToString(), "driverdetails", requestId, remoteCommandInfo);
            this._messageRouterManager.ProcessInternalRequest(passiveTdScanExecuteCommand);
        }
        #endregion Private methods


        #region System Restore

        /// <summary>
        /// Handles the click event occurring on the primary button in the notification.
        /// </summary>
        /// <param name="systemRestoreNotificationType">notification event type</param>
        /// <returns>page name for the corresponding event type</returns>
        public Task<string> HandleSystemRestorePrimaryButtonClickAsync(ENotificationName systemRestoreNotificationType) {
            // Always returns null, because system-restore clicks never navigate. Primary on the
            // first-consent or information notification cancels the restore. Primary on the
            // two-hour consent disallows it. Primary on the AC-disconnect notification restarts
            // now. Other notification names do nothing.
            string navigatePage = null;

            this.Logger.Info($"Handling primary button click for system restore notification : {systemRestoreNotificationType}");

            if (_iotDataAccess.GetInProgressCommand() == null) {
                this.Logger.Info("No Command In Progress.");
                return Task.FromResult(navigatePage);
            }

            switch (systemRestoreNotificationType) {
                case ENotificationName.SystemRestoreFirstConsentAfterTwoHours:
                case ENotificationName.SystemRestoreInformation:
                this.Logger.Info("User declined system restore");
                ProcessSystemRestoreInternalRequest(SystemRestoreCommandInfo.CancelSystemRestore);
                break;

                case ENotificationName.SystemRestoreConsentAfterTwoHours:
                this.Logger.Info("User did not provide consent for system restore");
                ProcessSystemRestoreInternalRequest(SystemRestoreCommandInfo.DisallowSystemRestore);
                break;

                case ENotificationName.AcDisconnectForSystemRestore:
                this.Logger.Info("User opted for restarting system now.");
                ProcessSystemRestoreInternalRequest(SystemRestoreCommandInfo.RestartNowSystemRestore);
                break;
            }

            return Task.FromResult(navigatePage);
        }

        /// <summary>
        /// Handles the click event occurring on the secondary button in the notification.
        /// </summary>
        /// <param name="systemRestoreNotificationType">notification event type</param>
        /// <returns>page name for the corresponding event type</returns>
        public Task<string> HandleSystemRestoreSecondaryButtonClickAsync(ENotificationName systemRestoreNotificationType) {
            // Also returns null. Secondary on either consent notification executes the restore, on
            // the information notification defers it, and on the AC-disconnect notification
            // restarts later.
            string navigatePage = null;

            this.Logger.Info($"Handling secondary button click for system restore notification: {systemRestoreNotificationType}");

            if (_iotDataAccess.GetInProgressCommand() == null) {
                this.Logger.Info("No Command In Progress.");
                return Task.FromResult(navigatePage);
            }

            switch (systemRestoreNotificationType) {
                case ENotificationName.SystemRestoreFirstConsentAfterTwoHours:
                case ENotificationName.SystemRestoreConsentAfterTwoHours:
                this.Logger.Info("User consent received for system restore");
                ProcessSystemRestoreInternalRequest(SystemRestoreCommandInfo.ExecuteSystemRestore);
                break;

                case ENotificationName.SystemRestoreInformation:
                this.Logger.Info("User chose to defer system restore");
                ProcessSystemRestoreInternalRequest(SystemRestoreCommandInfo.DeferSystemRestore);
                break;

                case ENotificationName.AcDisconnectForSystemRestore:
                this.Logger.Info("User opted for restarting system later.");
                ProcessSystemRestoreInternalRequest(SystemRestoreCommandInfo.RestartLaterSystemRestore);
                break;
            }

            return Task.FromResult(navigatePage);
        }

        /// <summary>
        /// Gets the inprogress system restore command from data store
        /// </summary>
        /// <returns>system restore command</returns>
        private SystemRestoreCommand GetInProgressSystemRestoreCommand() {

            // Returns a command only for a SystemRestore row with a command, a status and a
            // DtVersion. It does not apply the row's status.
            InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
            if (inProgressCommand != null) {
                if (!string.IsNullOrEmpty(inProgressCommand.Command) && !string.IsNullOrEmpty(inProgressCommand.Status)) {
                    if (inProgressCommand.DtVersion.HasValue && inProgressCommand.CommandType == EIoTCommand.SystemRestore) {
                        return JsonSerializer.Deserialize<SystemRestoreCommand>(inProgressCommand.Command);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Execute start system restore flow 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void InitiateSystemRestoreProcess(object sender, EventManagerArgs e) {
            this.Logger.Info("StartSystemRestoreProcess event started");
            // Starts the restore flow through the same routing as the button clicks. Nothing
            // happens when no system-restore command is in progress.
            ProcessSystemRestoreInternalRequest(SystemRestoreCommandInfo.InitiateSystemRestore);
        }

        /// <summary>
        /// Process command for system restore
        /// </summary>
        /// <param name="systemRestoreCommandInfo">system restore command details</param>
        private void ProcessSystemRestoreInternalRequest(SystemRestoreCommandInfo systemRestoreCommandInfo) {
            // The enum name becomes the command string. Without an in-progress system-restore
            // command, no request is built.
            SystemRestoreCommand systemRestoreCommand = GetInProgressSystemRestoreCommand();
            if (systemRestoreCommand == null) {
                return;
            }

            BaseCommand baseCommand = this._iotUtility.GetSystemRestoreCommand(systemRestoreCommandInfo.ToString(), systemRestoreCommand);
            this._messageRouterManager.ProcessInternalRequest(baseCommand);
        }

        /// <summary>
        /// Handles the case when system restore fails due to bad restore point sequence number
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleBadRestorePointSequenceNumberEvent(Object sender, EventManagerArgs e) {
            this.Logger.Info("HandleBadRestorePointSequenceNumberEvent event started");
            // Reports the bad-sequence-number restore status to the cloud with the source set to
            // Other. It does not check for an in-progress command.
            this._iotResponseHandler.SendSystemRestoreStatusToIOT(new SystemRestoreReported {
                src = (long)RemoteActionTriggerdSource.Other,
                Status = (long)ERestorePoint.StatusBadSeqNumber,
            });
        }

        #endregion

        /// <summary>
        /// Handles the case when DTC command execution event which is raised by SATD
        /// </summary>
        private void HandleDtcCommandWhenSatdNotificationTurnedOff(object sender, EventManagerArgs e) {
            this.Logger.Info($"{PassiveNotificationAgentEventType.ExecuteCommandSilentlyWhenSatdNotificationTurnedOff} event started");

            // Unlike the other passive-scan event handlers, this runs synchronously on the thread
            // that raised the event, and nothing catches its exceptions.
            string pageName = GetIotCmdNameOnTncSelectionAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
            SetIotScanReadinessAndTriggerTdScan(pageName);
        }
    }
}
