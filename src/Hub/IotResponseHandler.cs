/*
 * Reports the outcome of remote commands back to the IoT hub in two ways: reported twin properties
 * under a key for each kind of command, and device-to-cloud telemetry carrying a CommandResult.
 * Most public methods first build a reported RemoteCommandInfo or DrvCatInfo and then a telemetry
 * message stamped with the creation time of the in-progress command held by the data access layer.
 * The drvCat command takes its own path, which reports only a status under the "drvCat" key.
 * Several methods write the final status back to the stored in-progress command in a finally
 * block, so it is recorded even when sending fails or the method returns early. The command
 * methods log and swallow exceptions; the twin and telemetry helpers and the system restore method
 * let them propagate.
 */
using System;
using System.Collections.Generic;
using Torritix.DordeTor.Client.DiagsHelper;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.DataStore;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Plugin.Iot.Utility;
using System.Threading;
using Torritix.DordeTor.Client.DomainModel.Iot;
using System.Text.Json;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Utilities;
using Microsoft.Azure.Devices.Shared;

namespace Torritix.DordeTor.Client.Plugin.Iot.Hub
{
    public  class IotResponseHandler :IIotResponseHandler
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(IotResponseHandler));
        private readonly IIotHubBroker _iotHubBroker;
        private readonly IIotDataAccess _iotDataAccess;
        /// <summary>
        /// Delay in milliseconds (5 s) for which SendMessageDeviceToCloud blocks the calling thread
        /// before every send, so each telemetry or error path below takes at least this long.
        /// </summary>
        private const int TimeDelayForTelemetry = 5000;

        public IotResponseHandler(IIotHubBroker iotHubBroker, IIotDataAccess iotDataAccess)
        {
            _iotHubBroker = iotHubBroker;
            _iotDataAccess = iotDataAccess;
        }

        /// <summary>
        /// Reports a status change for cmd and then stores remoteCommandStatus as the in-progress
        /// command's status in the finally block, including when the drvCat branch returns early or
        /// the send throws. Without commandInfo the report goes out with Unknown source, an empty
        /// msgId, channel 0 and no user.
        /// </summary>
        public void SendStatusMessage(RemoteScanCommand cmd, RemoteScanStatus remoteCommandStatus, int? progress = null, RemoteCommandInfo commandInfo = null)
        {
            try
            {
                RemoteActionTriggerdSource source = RemoteActionTriggerdSource.Unknown;
                string msgId = "";
                int channel = 0;
                string userId = null;
                if (commandInfo != null)
                {
                    source = commandInfo.src;
                    msgId = commandInfo.msgId;
                    channel = commandInfo.channel;
                    userId = commandInfo.userId;
                }
                // drvCat reports only the status under its own key, and the progress and
                // commandInfo fields gathered above are not sent.
                if (cmd == RemoteScanCommand.drvCat)
                {

                    DrvCatInfo reportedForDrvCat = new DrvCatInfo
                    {
                        Status = remoteCommandStatus,
                    };
                    UpdateReportedPropertyfrDrvCat(reportedForDrvCat);
                    return;
                }
                // Progress is sent as text: a progress of 40 becomes "40", and no progress leaves
                // it null.
                RemoteCommandInfo reported = new()
                {
                    Cmd = cmd,
                    Status = remoteCommandStatus,
                    Progress = progress.HasValue ? Convert.ToString(progress) : null,
                    src = source,
                    msgId=msgId,
                    userId = userId,
                    channel = channel,
                };
                UpdateReportedProperty(reported);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while sending status message" + ex.Message);
            }
            finally
            {
                    _iotDataAccess.UpdateInProgressCommandStatus(remoteCommandStatus);
            }
        }

        /// <summary>
        /// Reports a Failed state with progress "100" and, when a command is in progress, a
        /// telemetry message carrying errorCode. The finally block marks the stored command Failed
        /// even when commandInfo is null or errorCode is empty and nothing is sent.
        /// </summary>
        public void SendErrorResponse(RemoteCommandInfo commandInfo, string errorCode)
        {
            try
            {
                if(commandInfo==null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(errorCode))
                {
                    return;
                }

                // msgId is forwarded only for commands from External_app, and other sources report
                // it as null.
                RemoteCommandInfo reported = new()
                {
                    Cmd = commandInfo.Cmd,
                    Status = RemoteScanStatus.Failed,
                    Progress = "100",
                    src = commandInfo.src,
                    msgId = (commandInfo.src == RemoteActionTriggerdSource.External_app) ? commandInfo.msgId : null,
                    channel = commandInfo.channel,
                    userId = commandInfo.userId,
                };

                UpdateReportedProperty(reported);

                // The telemetry is stamped with the stored command's creation time, so when no
                // command is stored only the reported property goes out.
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                if (inProgressCommand == null)
                {
                    return;
                }
                var commandResult = new CommandResult()
                {
                    Cmd = commandInfo.Cmd,
                    ErrorCode = errorCode,
                    DtVersion = commandInfo.DtVersion.ToString(),
                    FileToken = string.Empty,
                    Details = IotUtility.GetDetailsDataFromRemoteCommandInfo(commandInfo),
                    TimeStamp = inProgressCommand.CreatedDate,
                    src = commandInfo.src,
                    msgId = (commandInfo.src == RemoteActionTriggerdSource.External_app) ? commandInfo.msgId : null,
                    userId = commandInfo.userId,
                    channel = commandInfo.channel,
                };

                SendMessageDeviceToCloud(commandResult);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while sending error response " + ex.Message);
            }
            finally
            {
                    _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
            }
        }

        /// <summary>
        /// Sends a result telemetry message for the stored in-progress command and then marks it
        /// TelemetrySent in the finally block, including when it returns early or the send fails.
        /// </summary>
        public void SendTelemetryMessage(RemoteCommandInfo commandInfo, string fileToken, Dictionary<string, object> cmdDetails, string caseNumber = null, string errorCode = null)
        {
            try
            {
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                if (commandInfo==null || inProgressCommand == null)
                {
                    return;
                }

                // For drvCat the stored command type overrides the caller's Cmd, and the caller's
                // commandInfo object is changed in place.
                if (inProgressCommand.CommandType == EIoTCommand.drvCat)
                {
                    commandInfo.Cmd = RemoteScanCommand.drvCat;
                }
                // A null, empty or whitespace errorCode falls back to the success code; any other
                // value is sent as the error code.
                string code = IotCodeInformation.SuccessCode.Code;
                if (!string.IsNullOrWhiteSpace(errorCode))
                {
                    code = errorCode;
                }
                // msgId is passed through whatever the source is, and channel and userId are left
                // unset.
                var commandResult = new CommandResult()
                {
                    Cmd = commandInfo.Cmd,
                    ErrorCode = code,
                    DtVersion = commandInfo.DtVersion.ToString(),
                    FileToken = (fileToken != null) ? fileToken : string.Empty,
                    Details = cmdDetails,
                    CaseNumber = caseNumber,
                    TimeStamp = inProgressCommand.CreatedDate,
                    src = commandInfo.src,
                    msgId = commandInfo.msgId
                };

                SendMessageDeviceToCloud(commandResult);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while sending telemetry response " + ex.Message);
            }
            finally
            {
                _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.TelemetrySent);
            }
        }
        /// <summary>
        /// Reports a ServiceStop failure from commandInfo alone, without reading or updating the
        /// stored in-progress command. The telemetry timestamp comes from commandInfo.Time, so a
        /// null Time throws after the reported property has already been sent, and the exception is
        /// only logged.
        /// </summary>
        public void SendServiceStopError(RemoteCommandInfo commandInfo)
        {
            try
            {
                Logger.Info("RemoteAction: Sending ServiceStop error response");
                if (commandInfo.Cmd != RemoteScanCommand.drvCat)
                {
                    RemoteCommandInfo remoteCommandInfo = new RemoteCommandInfo()
                    {
                        src = commandInfo.src,
                        Cmd = commandInfo.Cmd,
                        Status = RemoteScanStatus.Failed,
                        Progress = "100",
                        msgId = (commandInfo.src == RemoteActionTriggerdSource.External_app) ? commandInfo.msgId : null,
                    };
                    UpdateReportedProperty(remoteCommandInfo);
                }
                else
                {
                    // For drvCat only the Failed status is reported, under the drvCat key.
                    DrvCatInfo drvCatInfo = new DrvCatInfo
                    {
                        Status = RemoteScanStatus.Failed,
                    };
                    UpdateReportedPropertyfrDrvCat(drvCatInfo);
                    commandInfo.Cmd = RemoteScanCommand.drvCat;
                }

                var commandResult = new CommandResult()
                {
                    src = commandInfo.src,
                    Cmd = commandInfo.Cmd,
                    ErrorCode = IotCodeInformation.ServiceStopCode.Code,
                    DtVersion = commandInfo.DtVersion.ToString(),
                    FileToken = string.Empty,
                    Details = null,
                    TimeStamp = commandInfo.Time.Value,
                    msgId = commandInfo.msgId,
                };

                SendMessageDeviceToCloud(commandResult);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while sending ServiceStop error response " + ex.Message);
            }

        }

        /// <summary>
        /// Reports Failed with progress "100" whatever errorCode holds, then sends telemetry with
        /// fileToken and cmdDetails as given, so a null fileToken is not replaced by an empty
        /// string as it is in SendTelemetryMessage. The finally block marks the stored command
        /// Failed.
        /// </summary>
        public void SendReportedPropertyAndTelemetryMessage(RemoteCommandInfo commandInfo, string fileToken, Dictionary<string, object> cmdDetails, string errorCode)
        {
            try
            {
                InProgressCommand inProgressCommand = _iotDataAccess.GetInProgressCommand();
                if (commandInfo == null || inProgressCommand == null)
                {
                    return;
                }

                RemoteCommandInfo reported = new()
                {
                    Cmd = commandInfo.Cmd,
                    Status = RemoteScanStatus.Failed,
                    Progress = "100",
                    src = commandInfo.src,
                    msgId = (commandInfo.src == RemoteActionTriggerdSource.External_app) ? commandInfo.msgId : null,
                    channel = commandInfo.channel,
                    userId = commandInfo.userId,
                }; 
                UpdateReportedProperty(reported);

                var commandResult = new CommandResult()
                {
                    Cmd = commandInfo.Cmd,
                    ErrorCode = errorCode,
                    DtVersion = commandInfo.DtVersion.ToString(),
                    FileToken = fileToken,
                    Details = cmdDetails,
                    TimeStamp = inProgressCommand.CreatedDate,
                    src = commandInfo.src,
                    msgId=commandInfo.msgId,
                };

                SendMessageDeviceToCloud(commandResult);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while sending telemetry response " + ex.Message);
            }
            finally
            {
                    _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
            }
        }
       
        /// <summary>
        /// Writes reported under the RemoteAction twin key. Time is cleared on the passed object
        /// itself, and callers here pass a freshly built object, so the incoming commandInfo keeps
        /// the Time that SendServiceStopError reads later.
        /// </summary>
        public void UpdateReportedProperty(RemoteCommandInfo reported)
        {
            reported.Time = null;           
            TwinCollection updatedReported = new TwinCollection();
            updatedReported["RemoteAction"] = reported;
            _iotHubBroker.UpdateReportedProperties(updatedReported, IotCommandType.RemoteAction);
        }

        /// <summary>
        /// Blocks the calling thread for TimeDelayForTelemetry, then wraps the result in
        /// TelemetryInfo and hands it to the broker; nothing is caught here, so broker exceptions
        /// reach the caller.
        /// </summary>
        public void SendMessageDeviceToCloud(CommandResult commandResult)
        {
            Thread.Sleep(TimeDelayForTelemetry);
            Logger.Info($"RemoteAction: sending telemetry message - Cmd : {commandResult.Cmd}, ErrorCode : {commandResult.ErrorCode}, DtVersion : {commandResult.DtVersion}");
            TelemetryInfo telemetryInfo = new()
            {
                CommandResult = commandResult
            };

            _iotHubBroker.SendMessageDeviceToCloud(telemetryInfo);
        }

        /// <summary>
        /// Error path for drvCat that does not consult the stored command: the telemetry is stamped
        /// with the current local time converted by ToUnixTimeStamp, it carries no msgId, and the
        /// stored command is marked Failed afterwards.
        /// </summary>
        public void SendErrorResponsefrDrvCat(RemoteCommandInfo commandInfo, string errorCode)
        {
            try
            {
                DrvCatInfo reported = new()
                {
                    Status = RemoteScanStatus.Failed,
                };
                UpdateReportedPropertyfrDrvCat(reported);

                // A null commandInfo throws here, after the Failed status has already been
                // reported, and the exception is only logged.
                var commandResult = new CommandResult()
                {
                    Cmd = RemoteScanCommand.drvCat,
                    ErrorCode = errorCode,
                    DtVersion = commandInfo.DtVersion.ToString(),
                    FileToken = string.Empty,
                    Details = null,
                    TimeStamp = Extension.ToUnixTimeStamp(DateTime.Now),
                    src = commandInfo.src,
                };

                SendMessageDeviceToCloud(commandResult);
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while sending error response " + ex.Message);
            }
            finally
            {
                    _iotDataAccess.UpdateInProgressCommandStatus(RemoteScanStatus.Failed);
            }
        }
        /// <summary>
        /// Writes the drvCat status under its own twin key, separate from RemoteAction, and logs
        /// the value through its ToString.
        /// </summary>
        public void UpdateReportedPropertyfrDrvCat(DrvCatInfo reported)
        {
            TwinCollection drvCatReported = new TwinCollection();
            drvCatReported["drvCat"] = reported;
            Logger.Info($"RemoteAction: Updating Reported property - {drvCatReported["drvCat"]}");
            _iotHubBroker.UpdateReportedProperties(drvCatReported, IotCommandType.drvCat);
        }

        /// <summary>
        /// Reports the system restore state under the sysRestore key; unlike the command methods it
        /// catches no exceptions and leaves the stored in-progress command untouched.
        /// </summary>
        public void SendSystemRestoreStatusToIOT(SystemRestoreReported systemRestoreReported)
        {
            TwinCollection updatedReported = new TwinCollection();
            updatedReported["sysRestore"] = systemRestoreReported;
            Logger.Info("SystemRestore: Updating Reported property - " + JsonSerializer.Serialize(systemRestoreReported));
            _iotHubBroker.UpdateReportedProperties(updatedReported, IotCommandType.sysRestore);
        }
    }
}
