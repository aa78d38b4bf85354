/*
 * Keeps a local database of IoT commands and moves each one through three tables. SaveCommand adds
 * a row to IotCommand. ProcessCommand moves the highest-priority ready row into InProgressCommand,
 * but only when no other command there is still active. UpdateInProgressCommandStatus marks that
 * row Completed or Failed and raises OnCompletionOfCommand, and the next ProcessCommand call
 * clears it; StopInProgressCommand instead puts it back in the queue, and IotCommandState keeps
 * the history that IsDtVersionDifferent and the IsCommandAlreadyProcessed overloads check. The
 * same store also holds a device-to-cloud message queue, site-config delta commands,
 * received-command records, key/value settings and the schema updates, all going through one
 * static UnitOfWork where most methods open and commit their own transaction and, on an exception,
 * log it, roll back and return a default.
 */
using System;
using System.Collections.Generic;
using Torritix.DordeTor.Client.DataStore;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Torritix.DordeTor.Client.Utilities;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Runtime.Versioning;
using Microsoft.Azure.Devices.Shared;

namespace Torritix.DordeTor.Client.Plugin.Iot.DataStore
{
    /// <summary>
    /// Every public method brackets its work with BeginTransaction and CommitTransaction on the
    /// shared UnitOfWork, so callers never manage transactions. Methods that need
    /// GetInProgressCommand call it before opening their own transaction, because that method opens
    /// and commits one of its own.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class IotDataAccess : IIotDataAccess
    {
        /// <summary>
        /// Per-instance logger tagged with this type. Every catch block writes the exception
        /// message through it before rolling back, and success paths log at Info or Debug.
        /// </summary>
        private readonly ILogger Logger = LogManager.GetLogger(typeof(IotDataAccess), null);
        /// <summary>
        /// Static, so every IotDataAccess instance shares one unit of work. Each constructor call
        /// replaces it, and from then on all methods, on any instance, go through the newest one.
        /// </summary>
        private static IUnitOfWork<IotDataAccess> UnitOfWork { get; set; }
        /// <summary>
        /// Passed as-is to the UnitOfWork constructor. No directory is added here, so where the
        /// file lands depends on how that class treats a bare file name.
        /// </summary>
        private readonly String dbFilePath = "IoTDataAccessDb.db";
		
        /// <summary>
        /// IotDataAccess Constructor
        /// </summary>
        public IotDataAccess()
        {
            // Creating any instance rebinds the static UnitOfWork used by all instances to a new
            // unit of work over the same file name.
            UnitOfWork = new UnitOfWork<IotDataAccess>(dbFilePath, false);
        }

        /// <summary>
        /// Save the incoming command in local database
        /// </summary>
        /// <param name="recievedCommand"></param>
        /// <param name="dtVersion"></param>
        /// <param name="commandType"></param>
        public void SaveCommand(String recievedCommand, Int64 dtVersion, EIoTCommand commandType, int priority, bool isNotificationShown = false, string origin = "")
        {
            // New commands enter the queue ready to run: IsWaitingForEvent is false and RetryCount
            // is not set here. ProcessCommand can pick them up on its next call, and
            // DeleteRunLaterCommands, which filters on RetryCount > 0, passes over them unless
            // RetryCount defaults to a positive value.
            try
            {
                UnitOfWork.BeginTransaction();
                var command = new IotCommand()
                {
                    RecievedCommand = recievedCommand,
                    DtVersion = dtVersion,
                    CommandType = commandType,
                    Priority = priority,
                    IsWaitingForEvent = false,
                    CreatedDate = DateTime.Now.ToUnixTimeStamp(),
                    IsNotificationShown = isNotificationShown,
                    Origin = origin
                };
                // CreatedDate is stored as a Unix timestamp. DeleteExpiredCommand converts it back
                // and drops the row once it is more than 60 minutes old and not waiting for an
                // event.
                UnitOfWork.Repository<IotCommand>().Create(command);
                UnitOfWork.CommitTransaction();
                // Logged only after the commit, so a failed save produces just the error line in
                // the catch below.
                Logger.Info($"Saving IotCommand - Type: {command.CommandType}, Cmd: {command.RecievedCommand}, Dt: {dtVersion}");
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed. The method returns void, so the caller gets
                // no sign that the command was not queued.
                Logger.Error("Error occured while Saving Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// This method will process the teh command.
        /// </summary>
        /// <returns>The command which will be processed in this iteration</returns>
        public BaseCommand ProcessCommand()
        {
            // Runs in one transaction: it picks a candidate, checks the single active slot, clears
            // one finished row and then moves the candidate from the queue into InProgressCommand.
            // It returns null when a command is still active, when nothing is ready, or on any
            // error, so callers can poll it over and over.
            try
            {
                UnitOfWork.BeginTransaction();
                var commmands = UnitOfWork.Repository<IotCommand>().Read();
                // The lowest Priority value is taken first. Rows with equal priority come out in
                // whatever order Read returns them. Rows parked for an event wait for it.
                var command = commmands?.Where(x => !x.IsWaitingForEvent).OrderBy(x => x.Priority).FirstOrDefault();

                //Check any inprogress command is available. Do not pick up the new job if cmd is not completed/failed
                var inProgressCommands = UnitOfWork.Repository<InProgressCommand>().Read();
                // Only one command runs at a time: any row whose Status is neither Completed nor
                // Failed blocks the queue. The candidate chosen above stays in IotCommand
                // untouched, and the commit just closes a transaction that changed nothing.
                if (inProgressCommands != null)
                {
                    if (inProgressCommands.FirstOrDefault(x => x.Status != RemoteScanStatus.Completed.ToString() && x.Status != RemoteScanStatus.Failed.ToString()) != null)
                    {
                        UnitOfWork.CommitTransaction();
                        return null;
                    }
                    else //Otherwise remove the finished command
                    {
                        // Only the first finished row is deleted per call, so if several Completed
                        // or Failed rows exist, each later call removes one more. This deletion is
                        // committed even when no queued command turns out to be ready.
                        var cmdInfo = inProgressCommands.FirstOrDefault(x => x.Status == RemoteScanStatus.Completed.ToString() 
                        || x.Status == RemoteScanStatus.Failed.ToString());

                        if (cmdInfo != null)
                        {
                            UnitOfWork.Repository<InProgressCommand>().Delete(cmdInfo);
                        }
                    }
                }

                // Example: the queue holds only rows with IsWaitingForEvent true, so command is
                // null. The method commits any deletion made above and returns null.
                if (command == null)
                {
                    UnitOfWork.CommitTransaction();
                    return null;
                }

                // MessageId carries the command type's enum name, so EIoTCommand.SystemRestore
                // becomes the string SystemRestore. Command is the raw received text as saved by
                // SaveCommand.
                var jobInfo = new BaseCommand();
                jobInfo.Command = command.RecievedCommand;
                jobInfo.MessageId = command.CommandType.ToString();

                // The active row copies the queued row's fields, starts at Processing, and has
                // both timestamps set to now. This is the row that GetInProgressCommand and the
                // UpdateInProgressCommand* methods later find by its not-finished status.
                var progCommand = new InProgressCommand()
                {
                    Command = command.RecievedCommand,
                    DtVersion = command.DtVersion,
                    Status = RemoteScanStatus.Processing.ToString(),
                    CommandType = command.CommandType,
                    Priority = command.Priority,
                    RetryCount = command.RetryCount,
                    ModifiedDate = DateTime.Now.ToUnixTimeStamp(),
                    CreatedDate = DateTime.Now.ToUnixTimeStamp(),
                    IsNotificationShown = command.IsNotificationShown,
                    Origin = command.Origin
                };
                // Creating the active row and deleting the queued one are committed together. If
                // either step throws, the rollback in the catch leaves the command in the queue
                // for a later call.
                UnitOfWork.Repository<InProgressCommand>().Create(progCommand);
                UnitOfWork.Repository<IotCommand>().Delete(command);
                UnitOfWork.CommitTransaction();
                return jobInfo;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Processing Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
                return null;
            }
        }

        /// <summary>
        /// Stop the inprogress commands withtout refreshing the execution timeout. If isWaitingForEvent is true, add the command to iotcommand
        /// </summary>
        public void StopInProgressCommand(bool isWaitingForEvent)
        {
            // Puts the active command back in the queue as a new IotCommand with RetryCount one
            // higher and CreatedDate reset to now, which restarts the 60-minute expiry. With
            // isWaitingForEvent true, ProcessCommand and IsPendingCommandAvailable pass over it
            // until ResetWaitingCommand clears the flag for its type.
            try
            {
                // Called before BeginTransaction because GetInProgressCommand opens and commits a
                // transaction of its own.
                var inProgress = GetInProgressCommand();
                UnitOfWork.BeginTransaction();
                // When no command is active, nothing is written and the transaction just commits
                // empty.
                if (inProgress != null)
                {
                    var command = new IotCommand()
                    {
                        RecievedCommand = inProgress.Command,
                        DtVersion = inProgress.DtVersion,
                        CommandType = inProgress.CommandType,
                        Priority = inProgress.Priority,
                        IsWaitingForEvent = isWaitingForEvent,
                        RetryCount = inProgress.RetryCount + 1,
                        CreatedDate = DateTime.Now.ToUnixTimeStamp(),
                    };
                    // Example: an active row with RetryCount 2 becomes a queued row with
                    // RetryCount 3. Because that is above 0, DeleteRunLaterCommands would now
                    // record it as processed and remove it.
                    UnitOfWork.Repository<IotCommand>().Create(command);
                    UnitOfWork.Repository<InProgressCommand>().Delete(inProgress);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while stopping non scan inprogress Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Check whether any pending command is available
        /// </summary>
        public bool IsPendingCommandAvailable()
        {
            // Returns true when at least one queued row is not waiting for an event, which is when
            // ProcessCommand could hand out a command if nothing were active. Any exception,
            // including FirstOrDefault being given a null from Read, ends in the catch and yields
            // false.
            bool status = false;
            try
            {
                UnitOfWork.BeginTransaction();
                var pendingCommand = UnitOfWork.Repository<IotCommand>().Read();
                var readyCommand = pendingCommand.FirstOrDefault(x => x.IsWaitingForEvent == false);
                if (readyCommand != null) { status = true; }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while stopping non scan inprogress Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return status;
        }

        /// <summary>
        /// Method will return the inprogress command
        /// </summary>
        /// <returns></returns>
        public InProgressCommand GetInProgressCommand()
        {
            // Active means Status is neither Completed nor Failed. ProcessCommand creates a row
            // only when none is active, so FirstOrDefault normally finds that single row. Returns
            // null when no command is active or on error.
            try
            {
                UnitOfWork.BeginTransaction();
                var commmand = UnitOfWork.Repository<InProgressCommand>().Read().FirstOrDefault(x => x.Status != RemoteScanStatus.Completed.ToString() && x.Status != RemoteScanStatus.Failed.ToString());
                UnitOfWork.CommitTransaction();
                return commmand;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting InProgress Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
                return null;
            }
        }

        /// <summary>
        /// Check whether the dtversion is already processed. If yes, ignore the command
        /// </summary>
        /// <param name="dtVersion"></param>
        /// <returns></returns>
        public bool IsDtVersionDifferent(Int64? dtVersion)
        {
            // Starts true, so a null dtVersion, empty tables or an error all report the version as
            // new. The three checks run in order (active command, queue, processed history), and
            // each later one runs only while result is still true.
            bool result = true;
            try
            {
                //Check in inprogress command - same dt version request - ignore it
                var progCommand = GetInProgressCommand();
                // GetInProgressCommand has already run and committed its own transaction before
                // this one opens.
                UnitOfWork.BeginTransaction();
                var commmandInQueue = UnitOfWork.Repository<IotCommand>().Read();
                if (progCommand != null && dtVersion != null)
                {
                    // Example: dtVersion 42 with an active command at DtVersion 42 gives false,
                    // and the queue and history checks are skipped.
                    if (progCommand.DtVersion == dtVersion)
                    {
                        result = false;
                    }
                }

                //Check in waiting command - same dt version request (which is in waiting mode / not consumed yet) - ignore it
                if (result && commmandInQueue != null && commmandInQueue.Count() > 0 && dtVersion != null)
                {
                    // result becomes whatever None returns for queued rows whose DtVersion equals
                    // this one. Queued rows count here whether or not they are waiting for an
                    // event.
                    result = commmandInQueue.None(x => x.DtVersion == dtVersion);
                }

                //Check in iotcommand state - if already processed - ignore it 
                var processedCommand = UnitOfWork.Repository<IotCommandState>().Read();
                if (result && processedCommand != null && processedCommand.Count() > 0 && dtVersion != null)
                {
                    // Only LastExecutedDtVersion is compared, so a history row for any command
                    // type or UniqueField with this version makes the version count as processed.
                    result = processedCommand.None(x => x.LastExecutedDtVersion == dtVersion);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while Checking dtversion." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return result;
        }

        /// <summary>
        /// Update inprogress command status. Update the new status in the database
        /// </summary>
        /// <param name="remoteScanStatus"></param>
        public void UpdateInProgressCommandStatus(RemoteScanStatus remoteScanStatus)
        {
            // Writes the new status to the active row. Once that is Completed or Failed, the row
            // stops counting as active: ProcessCommand is no longer blocked, and
            // GetInProgressCommand and the other UpdateInProgressCommand* methods skip it.
            try
            {
                UnitOfWork.BeginTransaction();
                var command = UnitOfWork.Repository<InProgressCommand>().Read().FirstOrDefault(x => x.Status != RemoteScanStatus.Completed.ToString() && x.Status != RemoteScanStatus.Failed.ToString());
                if (command != null)
                {
                    command.Status = remoteScanStatus.ToString();
                    UnitOfWork.Repository<InProgressCommand>().Update(command);
                }
                UnitOfWork.CommitTransaction();

                // The event fires after the commit, outside the transaction. command is whatever
                // the lookup returned, so handlers receive null when no active row existed when
                // this ran.
                if (remoteScanStatus == RemoteScanStatus.Completed || remoteScanStatus == RemoteScanStatus.Failed)
                {
                    //Call Job completion event
                    if (OnCompletionOfCommand != null)
                    {
                        // Handlers get the same row object that was just updated, with its Status
                        // already set to Completed or Failed.
                        OnCompletionOfCommand.Invoke(this, command);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Updating inProgress Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Update request id
        /// </summary>
        public void UpdateInProgressCommandRequestId(string requestId)
        {
            // Sets RequestId only on the active row. Finished rows keep whatever value they had.
            try
            {
                UnitOfWork.BeginTransaction();
                var command = UnitOfWork.Repository<InProgressCommand>().Read().FirstOrDefault(x => x.Status != RemoteScanStatus.Completed.ToString() && x.Status != RemoteScanStatus.Failed.ToString());
                if (command != null)
                {
                    command.RequestId = requestId;
                    UnitOfWork.Repository<InProgressCommand>().Update(command);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Updating inProgress Command request id." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Update inprogress command retry count
        /// </summary>
        /// <param name="isResetRetryCount"></param>
        public void UpdateInProgressCommandRetryCount(bool isResetRetryCount = false)
        {
            // true sets RetryCount to 0; false adds one. Example: RetryCount 1 becomes 2, and if
            // StopInProgressCommand then re-queues the command, the queued row carries 3.
            try
            {
                UnitOfWork.BeginTransaction();
                var command = UnitOfWork.Repository<InProgressCommand>().Read().FirstOrDefault(x => x.Status != RemoteScanStatus.Completed.ToString() && x.Status != RemoteScanStatus.Failed.ToString());
                if (command != null)
                {
                    if (isResetRetryCount)
                    {
                        command.RetryCount = 0;
                    }
                    else
                    {
                        command.RetryCount++;
                    }

                    UnitOfWork.Repository<InProgressCommand>().Update(command);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Updating inProgress Command request id." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Update inprogress command IsCommandExecutionStarted
        /// </summary>
        /// <param name="isCommandExecutionStarted"></param>
        public void UpdateInProgressCommandExecutionStatus(bool isCommandExecutionStarted = false)
        {
            // The parameter defaults to false, so calling this with no argument clears the flag on
            // the active row instead of setting it.
            try
            {
                UnitOfWork.BeginTransaction();
                var command = UnitOfWork.Repository<InProgressCommand>().Read().FirstOrDefault(x => x.Status != RemoteScanStatus.Completed.ToString() && x.Status != RemoteScanStatus.Failed.ToString());
                if (command != null)
                {
                    command.IsCommandExecutionStarted = isCommandExecutionStarted;
                    UnitOfWork.Repository<InProgressCommand>().Update(command);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Updating inProgress Command Execution Status." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Delete the commands which are expired (Created before 60 mins) and not in waiting for event mode.
        /// </summary>
        public void DeleteExpiredCommand()
        {
            // Example: a row created 61 minutes ago and not waiting is deleted. A row created 59
            // minutes ago stays, and so does a waiting row of any age. The comparison is strict,
            // so a row exactly 60 minutes old also stays.
            try
            {
                UnitOfWork.BeginTransaction();
                var commands = UnitOfWork.Repository<IotCommand>().Read();
                foreach (var command in commands)
                {
                    if ((DateTime.Now - command.CreatedDate.ConvertToSystemDateTimeFromUnixTimeStamp()) > new TimeSpan(0, 60, 0) && command.IsWaitingForEvent != true)
                    {
                        UnitOfWork.Repository<IotCommand>().Delete(command);
                    }
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while deleting expired Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Deleted incomplete inprogress commands.
        /// </summary>
        public void DeleteIncompleteInProgressCommand()
        {
            try
            {
                // Deletes every InProgressCommand row whatever its Status, including Completed or
                // Failed rows that ProcessCommand has not cleared yet. Afterwards ProcessCommand
                // sees no active command and can start the next queued one.
                UnitOfWork.BeginTransaction();
                var inCompleteCommands = UnitOfWork.Repository<InProgressCommand>().Read();
                if (inCompleteCommands != null)
                {
                    UnitOfWork.Repository<InProgressCommand>().Delete(inCompleteCommands);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while deleting incomplete inprogress Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Reset the waiting for event flag, so that we can start the reexecution of the job
        /// </summary>
        /// <param name="commandType"></param>
        /// <returns></returns>
        public bool ResetWaitingCommand(EIoTCommand commandType)
        {
            // status only reports that the transaction committed. It is true even when no waiting
            // command of this type existed. Only the first matching row is released; others of the
            // same type keep waiting.
            bool status = false;
            try
            {
                UnitOfWork.BeginTransaction();
                var pendingCommand = UnitOfWork.Repository<IotCommand>().Read().FirstOrDefault(x => x.IsWaitingForEvent == true && x.CommandType == commandType);
                if (pendingCommand != null)
                {
                    pendingCommand.IsWaitingForEvent = false;
                    UnitOfWork.Repository<IotCommand>().Update(pendingCommand);
                }
                UnitOfWork.CommitTransaction();
                status = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting waiting Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return status;
        }

        /// <summary>
        /// Update the last executed dt version
        /// </summary>
        /// <param name="commandType"></param>
        /// <param name="lastExecutedDtVersion"></param>
        /// <param name="uniqueField"></param>
        public void UpdateIotCommandState(EIoTCommand commandType, Int64? lastExecutedDtVersion, string uniqueField, bool isNotificationShown = false)
        {
            try
            {
                // Always inserts a new history row and never updates an existing one, so several
                // rows can share a type and UniqueField. GetProcessedCommand and
                // GetIotCommandState pick the newest by CreatedDate, while the
                // IsCommandAlreadyProcessed overloads only need one match to exist.
                UnitOfWork.BeginTransaction();
                var lastExcutedDtVersion = new IotCommandState()
                {
                    LastExecutedDtVersion = lastExecutedDtVersion,
                    CommandType = commandType,
                    UniqueField = uniqueField,
                    CreatedDate = DateTime.Now.ToUnixTimeStamp(),
                    IsNotificationShown = isNotificationShown
                };
                UnitOfWork.Repository<IotCommandState>().Create(lastExcutedDtVersion);
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Updating Iot Command State." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Returns dt version from local database
        /// </summary>
        public IotCommandState GetProcessedCommand(EIoTCommand commandType, string uniqueField)
        {
            // Starts as an empty object. On error that empty instance is returned, while a lookup
            // that succeeds but finds no match returns null, so callers see different results for
            // those two cases.
            IotCommandState lastExcuteddtVersion = new IotCommandState();
            try
            {
                UnitOfWork.BeginTransaction();
                // Filters by type, sorts newest first by CreatedDate, then takes the first row
                // with the given UniqueField, which gives the latest state recorded for that type
                // and field.
                lastExcuteddtVersion = UnitOfWork.Repository<IotCommandState>().Read()
                .Where(x => x.CommandType == commandType)
               .OrderByDescending(x => x.CreatedDate)
               .FirstOrDefault(x => x.UniqueField == uniqueField);
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting Last Excuted DtVersion Details." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return lastExcuteddtVersion;
        }

        /// <summary>
        /// Checks whether the command is already processed
        /// </summary>
        public bool IsCommandAlreadyProcessed(EIoTCommand commandType, string uniqueField)
        {
            // Matches on type and UniqueField only and ignores the dt version, so any earlier
            // record, however old, gives true. Errors give false.
            bool result = false;
            try
            {
                UnitOfWork.BeginTransaction();
                var lastExcuteddtVersion = UnitOfWork.Repository<IotCommandState>().Read().Where(x => x.CommandType == commandType).FirstOrDefault(x => x.UniqueField == uniqueField);
                UnitOfWork.CommitTransaction();
                if (lastExcuteddtVersion != null)
                {
                    Logger.Info($"{lastExcuteddtVersion.CommandType} with uniqueField {lastExcuteddtVersion.UniqueField} already processed");
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting Last Excuted DtVersion Details." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return result;
        }

        /// <summary>
        /// Checks whether the command is already processed for the dt version
        /// </summary>
        public bool IsCommandAlreadyProcessed(EIoTCommand commandType, string uniqueField, Int64? dtVersion)
        {
            // Like the overload above, but LastExecutedDtVersion must also equal dtVersion.
            // Example: with history (type, field, 10), asking for version 11 gives false and
            // asking for 10 gives true.
            bool result = false;
            try
            {
                UnitOfWork.BeginTransaction();
                var lastExcuteddtVersion = UnitOfWork.Repository<IotCommandState>().Read().Where(x => x.CommandType == commandType && x.LastExecutedDtVersion == dtVersion).FirstOrDefault(x => x.UniqueField == uniqueField);
                UnitOfWork.CommitTransaction();
                if (lastExcuteddtVersion != null)
                {
                    Logger.Info($"{lastExcuteddtVersion.CommandType} with uniqueField {lastExcuteddtVersion.UniqueField} already processed");
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting Last Excuted DtVersion Details." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return result;
        }

        /// <summary>
        /// Checks whether the notification was already shown for the dt version
        /// </summary>
        public bool IsNotificationAlreadyShown(long? dtVersion)
        {
            // Ignores command type and UniqueField: any history row with this dt version and
            // IsNotificationShown set gives true.
            bool result = false;
            try
            {
                UnitOfWork.BeginTransaction();
                var lastExcutedRunNow = UnitOfWork.Repository<IotCommandState>().Read()
                    .FirstOrDefault(x => x.LastExecutedDtVersion == dtVersion && x.IsNotificationShown);
                UnitOfWork.CommitTransaction();
                if (lastExcutedRunNow != null)
                {
                    Logger.Info($"Notification already shown to the user");
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting Last Excuted DtVersion Details." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return result;
        }

        /// <summary>
        /// Delete last executed dt version
        /// </summary>
        /// <param name="commandType"></param>
        /// <param name="uniqueField"></param>
        /// <param name="dtVersion"></param>
        public void DeleteCommandState(EIoTCommand commandType, string uniqueField, Int64? dtVersion)
        {
            try
            {
                // Removes only the first row that matches type, version and field. Further rows
                // with the same values, left by repeated UpdateIotCommandState calls, stay.
                UnitOfWork.BeginTransaction();
                var processedCommand = UnitOfWork.Repository<IotCommandState>().Read().Where(x => x.CommandType == commandType
                && x.LastExecutedDtVersion == dtVersion).FirstOrDefault(x => x.UniqueField == uniqueField);
                if (processedCommand != null)
                {
                    UnitOfWork.Repository<IotCommandState>().Delete(processedCommand);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting Last Excuted DtVersion Details." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Method to delete commands of the given type
        /// </summary>
        public void DeleteCommand(EIoTCommand command)
        {
            try
            {
                // Removes every queued row of the given type, including rows waiting for an event.
                // Active and history rows are not touched.
                UnitOfWork.BeginTransaction();
                var commands = UnitOfWork.Repository<IotCommand>().Read();
                foreach (var cmd in commands)
                {
                    if (cmd.CommandType == command)
                    {
                        UnitOfWork.Repository<IotCommand>().Delete(cmd);
                    }
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while deleting expired Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// This method will clear out all the IOT queued commands as well as the inprogress commands.
        /// D2C messages will also get removed
        /// Command history also get deleted
        /// All other Iot pertaining table data will be removed
        /// </summary>
        public void DeleteAllIotCommands()
        {
            try
            {
                Logger.Info("Attempting to delete all IOT Commands.");
                // All seven tables are cleared in one transaction, so an exception on any of them
                // rolls back the deletions made before it. Each Any check skips the Delete call
                // for a table that is already empty.
                UnitOfWork.BeginTransaction();

                // Deleting pending iot commands
                IEnumerable<IotCommand> pendingCommands = UnitOfWork.Repository<IotCommand>().Read();
                if (pendingCommands.Any()) { UnitOfWork.Repository<IotCommand>().Delete(pendingCommands); }

                // Deleting inprogress command
                IEnumerable<InProgressCommand> inProgressCommand = UnitOfWork.Repository<InProgressCommand>().Read();
                if (inProgressCommand.Any()) { UnitOfWork.Repository<InProgressCommand>().Delete(inProgressCommand); }

                // Deleting d2c commands
                IEnumerable<DeviceToCloudMessage> d2cCommands = UnitOfWork.Repository<DeviceToCloudMessage>().Read();
                if (d2cCommands.Any()) { UnitOfWork.Repository<DeviceToCloudMessage>().Delete(d2cCommands); }

                // Deleting command history
                IEnumerable<IotCommandState> iotCommandStates = UnitOfWork.Repository<IotCommandState>().Read();
                if (iotCommandStates.Any()) { UnitOfWork.Repository<IotCommandState>().Delete(iotCommandStates); }

                // Deleting remote actions
                IEnumerable<IotDeltaCommand> iotDeltaCommands = UnitOfWork.Repository<IotDeltaCommand>().Read();
                if (iotDeltaCommands.Any()) { UnitOfWork.Repository<IotDeltaCommand>().Delete(iotDeltaCommands); }

                // Deleting Iot S2A settings
                IEnumerable<IotSettings> iotSettings = UnitOfWork.Repository<IotSettings>().Read();
                if (iotSettings.Any()) { UnitOfWork.Repository<IotSettings>().Delete(iotSettings); }

                // Deleting received iot commands
                IEnumerable<ReceivedIotCommand> receivedIotCommands = UnitOfWork.Repository<ReceivedIotCommand>().Read();
                if (receivedIotCommands.Any()) { UnitOfWork.Repository<ReceivedIotCommand>().Delete(receivedIotCommands); }

                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while deleting all Commands." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// Gets the pending iot command count
        /// </summary>
        /// <returns>Iot command count</returns>
        public int GetIotCommandCount()
        {
            int commandCount = 0;
            try
            {
                UnitOfWork.BeginTransaction();
                // Counts every queued row, ready or waiting. ToList reads the rows while the
                // transaction is still open.
                commandCount = UnitOfWork.Repository<IotCommand>().Read().ToList().Count;
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting IotCommand Count." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return commandCount;
        }

        /// <summary>
        /// Check wether Remote Action Already Processed
        /// </summary>
        public bool IsRemoteActionAlreadyProcessed(EIoTCommand commandType, Int64? dtVersion, string commandName)
        {
            bool result = false;
            try
            {
                UnitOfWork.BeginTransaction();
                // Same test as the three-argument IsCommandAlreadyProcessed, done in a single
                // FirstOrDefault, with commandName compared against UniqueField.
                var lastExcuteddtVersion = UnitOfWork.Repository<IotCommandState>().Read().FirstOrDefault(x => x.CommandType == commandType
                 && x.LastExecutedDtVersion == dtVersion && x.UniqueField == commandName);
                UnitOfWork.CommitTransaction();
                if (lastExcuteddtVersion != null)
                {
                    Logger.Info($"{lastExcuteddtVersion.CommandType} with dt version {lastExcuteddtVersion.LastExecutedDtVersion} already processed");
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting Last Excuted DtVersion Details." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return result;
        }

        /// <summary>
        /// Get IotCommandState
        /// </summary>
        public IotCommandState GetIotCommandState(string uniqueField, EIoTCommand commandType)
        {
            // Unlike the other methods, this one has no catch, so errors from the repository reach
            // the caller. Otherwise it returns the newest history row for the type and field, or
            // null.
            UnitOfWork.BeginTransaction();
            var lastExcuteddtVersion = UnitOfWork.Repository<IotCommandState>()
           .Read().Where(x => x.CommandType == commandType && x.UniqueField == uniqueField).OrderByDescending(x => x.CreatedDate).FirstOrDefault();
            UnitOfWork.CommitTransaction();
            return lastExcuteddtVersion;
        }

        /// <summary>
        /// This method will clear out all Run Later jobs that has a RetryCount greater than 0. If these and not deleted, 
        /// they will get re-executed.
        /// </summary>
        public void DeleteRunLaterCommands()
        {
            try
            {
                Logger.Info("Attempting to delete pending run later commands.");
                // Rows with RetryCount above 0 are rows that StopInProgressCommand has handed
                // back. Each is recorded in IotCommandState with its DtVersion and type, so
                // IsDtVersionDifferent treats that version as processed, and is then removed from
                // the queue.
                UnitOfWork.BeginTransaction();

                //Delete pending Run Later Commands
                var commands = UnitOfWork.Repository<IotCommand>().Filter(x => x.RetryCount > 0);
                foreach (var cmd in commands)
                {
                    // UniqueField comes from the Cmd property after RecievedCommand is parsed as
                    // RemoteCommandInfo JSON. If any row fails to parse, the catch rolls back
                    // every insert and delete this call has made.
                    var decodeJob = JsonSerializer.Deserialize<RemoteCommandInfo>(cmd.RecievedCommand);
                    var processedCommand = new IotCommandState()
                    {
                        LastExecutedDtVersion = cmd.DtVersion,
                        CommandType = cmd.CommandType,
                        UniqueField = decodeJob.Cmd.ToString(),
                        CreatedDate = DateTime.Now.ToUnixTimeStamp()
                    };
                    UnitOfWork.Repository<IotCommandState>().Create(processedCommand);
                    UnitOfWork.Repository<IotCommand>().Delete(cmd);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while deleting run later jobs." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// This method will clear out run later commands only for System Restore that has a RetryCount greater than 0. 
        /// If it is not deleted, it will get re-executed.
        /// </summary>
        public void DeleteRunLaterSystemRestoreCommands()
        {
            try
            {
                Logger.Info("Attempting to delete pending run later system restore commands.");
                UnitOfWork.BeginTransaction();
                // Same flow limited to SystemRestore rows. UniqueField is the fixed value
                // sysRestore instead of a value parsed from JSON.
                var commands = UnitOfWork.Repository<IotCommand>().Filter(x => x.RetryCount > 0 && x.CommandType == EIoTCommand.SystemRestore);
                foreach (var cmd in commands)
                {
                    var processedCommand = new IotCommandState()
                    {
                        LastExecutedDtVersion = cmd.DtVersion,
                        CommandType = cmd.CommandType,
                        UniqueField = "sysRestore",
                        CreatedDate = DateTime.Now.ToUnixTimeStamp()
                    };
                    UnitOfWork.Repository<IotCommandState>().Create(processedCommand);
                    UnitOfWork.Repository<IotCommand>().Delete(cmd);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while deleting run later system restore jobs." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
        }

        /// <summary>
        /// This method will get all commands by Dt Version
        /// </summary>
        /// <param name="dtVersion">DT Version may be null or empty</param>
        /// <returns>IEnumerable of all iot commands with duplicate Dt Version</returns>
        public IEnumerable<IotCommand> GetAllCommandsByDtVersion(long? dtVersion)
        {
            Logger.Info("Attempting to get all commands by DT Version : " + dtVersion);
            // The list starts empty and is filled inside the transaction, so the caller gets a
            // list and never null, and it is empty when nothing matches.
            List<IotCommand> commands = new List<IotCommand>();
            try
            {
                UnitOfWork.BeginTransaction();
                IEnumerable<IotCommand> queuedCommands = UnitOfWork.Repository<IotCommand>().Filter(x => x.DtVersion == dtVersion);
                commands.AddRange(queuedCommands);
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while fetching commands by DT version. " + ex.Message);
                UnitOfWork.RollbackTransaction();
            }

            Logger.Info("Total Commands : " + commands.Count);
            return commands;
        }

        /// <summary>
        /// Gets the IotDeltaCommand from local DB
        /// </summary>
        /// <returns>IotDeltaCommand if stored in local DB</returns>
        public IotDeltaCommand GetDeltaCommand(EIoTCommand commandType)
        {
            IotDeltaCommand deltaCommand = null;
            try
            {
                UnitOfWork.BeginTransaction();
                // Returns the first stored delta of this type, or null when none exists or on
                // error. SaveSiteConfigDeltaCommand replaces the stored row for its type on each
                // call.
                deltaCommand = UnitOfWork.Repository<IotDeltaCommand>().Read().FirstOrDefault(x => x.CommandType == commandType);
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Getting DeltaCommand Details." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return deltaCommand;
        }

        /// <summary>
        /// Saves the latest site config delta to IotDeltaCommand table in the local database
        /// </summary>
        /// <param name="recievedCommand">Received delta command in string format,
        /// which will be deserialized and saved in DeltaCommand table</param>
        /// <param name="dtVersion">Dt version of the siteconfig delta command</param>
        /// <param name="commandType">Command type of the siteconfig delta command i.e., siteconfig</param>
        public bool SaveSiteConfigDeltaCommand(String recievedCommand, Int64? dtVersion, EIoTCommand commandType)
        {
            bool result = false;
            try
            {
                UnitOfWork.BeginTransaction();
                // Replace semantics: the first existing row of this type is deleted and the new
                // one inserted in the same transaction. Repeated calls through this method
                // therefore keep one row per type, holding the latest delta and its dt version.
                var deltaCmd = UnitOfWork.Repository<IotDeltaCommand>().Read().FirstOrDefault(x => x.CommandType == commandType);
                if (deltaCmd != null)
                {
                    UnitOfWork.Repository<IotDeltaCommand>().Delete(deltaCmd);
                }
                var deltaItem = new IotDeltaCommand()
                {
                    RecievedCommand = recievedCommand,
                    DtVersion = dtVersion,
                    CommandType = commandType,
                    CreatedDate = DateTime.Now.ToUnixTimeStamp()
                };
                UnitOfWork.Repository<IotDeltaCommand>().Create(deltaItem);
                UnitOfWork.CommitTransaction();
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occured while Saving SiteConfigDelta Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            Logger.Debug($"IotDeltaCommand saving status : {result}");
            return result;
        }

        /// <summary>
        /// Update received command into LocalDB.
        /// </summary>
        public bool SaveReceivedIotCommand(long? dtVersion, string receivedCommand, long? time)
        {
            // Returns true only when a new row was inserted. It returns false when a row with the
            // same command text, Time and DtVersion already exists, or on error. Example: saving
            // (5, "x", 100) twice gives true, then false.
            bool result = true;
            try
            {
                UnitOfWork.BeginTransaction();
                //check whether same object exists.
                var existingCommand = UnitOfWork.Repository<ReceivedIotCommand>().Read()?.Where(x => x.RecievedCommand == receivedCommand && x.Time == time && x.DtVersion == dtVersion);
                if (existingCommand != null && existingCommand.Any())
                {
                    //Already the dt version exists. Skip the logic
                    UnitOfWork.CommitTransaction();
                    return false;
                }
                //add command
                var receivedCmd = new ReceivedIotCommand()
                {
                    DtVersion = dtVersion,
                    RecievedCommand = receivedCommand,
                    Time = time
                };
                UnitOfWork.Repository<ReceivedIotCommand>().Create(receivedCmd);
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                UnitOfWork.RollbackTransaction();
                Logger.Error("Failed to save Received Iot command: " + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Check whether the received command exists in LocalDB.
        /// </summary>
        public bool IsReceivedIotCommandExist(string receivedCommand, long? time = 0, long? dtVersion = 0)
        {
            // The command text must always match. Time and DtVersion are filtered only when the
            // argument is above 0, and a null argument is not above 0, so the default 0 or null
            // skips that filter. Example: time 0 and dtVersion 7 match any row with that text and
            // version 7.
            bool result = true;
            try
            {
                UnitOfWork.BeginTransaction();
                //check whether same object exists.
                var existingCommand = UnitOfWork.Repository<ReceivedIotCommand>().Read()?.Where(x => x.RecievedCommand == receivedCommand);
                if (time > 0)
                {
                    existingCommand = existingCommand.Where(x => x.Time == time);
                }
                if (dtVersion > 0)
                {
                    existingCommand = existingCommand.Where(x => x.DtVersion == dtVersion);
                }
                UnitOfWork.CommitTransaction();
                // The Where filters run lazily when Any enumerates them, after the commit. A null
                // from Read gives false.
                if (existingCommand == null || !existingCommand.Any())
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                UnitOfWork.RollbackTransaction();
                Logger.Error("Failed to save Received Iot command: " + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// This api will EncodeD2C message response and enqueue the messages
        /// </summary>
        /// <param name="d2cMessage">Model of D2C message needed to be queued</param>
        /// <returns>true - if enqueuing message is success, false - message is not queued</returns>
        public bool EnqueueD2CMessage(DeviceToCloudMessage d2cMessage)
        {
            bool isSuccess = false;
            try
            {
                // A null message returns false before any transaction is opened.
                if (d2cMessage == null) { return isSuccess; }
                UnitOfWork.BeginTransaction();
                UnitOfWork.Repository<DeviceToCloudMessage>().Create(d2cMessage);
                UnitOfWork.CommitTransaction();
                Logger.Debug($"D2C message enqueued, type: {d2cMessage.IotMessageType}");
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while queuing D2C Command." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }

            return isSuccess;
        }

        /// <summary>
        /// Gets the first message in the D2C message queue
        /// </summary>
        /// <returns>D2CMessage or NULL if the queue empty</returns>
        public DeviceToCloudMessage DequeueD2CMessage()
        {
            DeviceToCloudMessage d2cMessage = null;
            try
            {
                UnitOfWork.BeginTransaction();
                IEnumerable<DeviceToCloudMessage> d2cMessageqQueue = UnitOfWork.Repository<DeviceToCloudMessage>().Read();
                // Takes the lowest Id first. Id is an autoincrement primary key in the CREATE
                // TABLE below, so messages leave in the order they were added. The read and the
                // delete share one transaction, so the returned message is removed from the queue.
                d2cMessage = d2cMessageqQueue?.OrderBy(x => x.Id).FirstOrDefault();
                if (d2cMessage != null)
                {
                    UnitOfWork.Repository<DeviceToCloudMessage>().Delete(d2cMessage);
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while DE-queuing D2C message " + ex.Message);
                UnitOfWork.RollbackTransaction();
            }
            return d2cMessage;
        }

        /// <summary>
        /// Checks if any device to cloud message available in the local database
        /// </summary>
        /// <returns>true - if message available in queue, false - empty queue</returns>
        public bool IsDeviceToCloudMessageAvailable()
        {
            bool isMessageAvailable = false;
            try
            {
                UnitOfWork.BeginTransaction();
                // True as soon as any queued message exists. A null result from Read or an error
                // gives false.
                IEnumerable<DeviceToCloudMessage> d2cMessageqQueue = UnitOfWork.Repository<DeviceToCloudMessage>().Read()?.OrderBy(x => x.Id).ToList();
                if (d2cMessageqQueue != null && d2cMessageqQueue.Any())
                {
                    isMessageAvailable = true;
                }
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while checking c2d message in the queue." + ex.Message);
                UnitOfWork.RollbackTransaction();
            }

            return isMessageAvailable;
        }

        /// <summary>
        /// Fetches all the Iot Commands
        /// </summary>
        /// <returns>The Iot commands</returns>
        public IEnumerable<IotCommand> GetAllIotCommands()
        {
            Logger.Info("Attempting to get all iot commands");
            List<IotCommand> commands = new List<IotCommand>();
            try
            {
                UnitOfWork.BeginTransaction();
                // Rows are copied into the list inside the transaction, so the caller gets a list
                // that is empty, not null, when the table has no rows.
                IEnumerable<IotCommand> queuedCommands = UnitOfWork.Repository<IotCommand>().Read();
                commands.AddRange(queuedCommands);
                UnitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while fetching iot commands. " + ex.Message);
                UnitOfWork.RollbackTransaction();
            }

            return commands;
        }

        /// <summary>
        /// Used to execute SQL queries when adding tables or columns for new IoT version updates.
        /// </summary>
        public void SqlQueryToUpdateTable()
        {
            // Each CREATE TABLE uses IF NOT EXISTS, so running this on every start leaves existing
            // tables and their data unchanged.
            List<string> query = new List<string>
            {
                "CREATE TABLE IF NOT EXISTS IotDeltaCommand (Id  integer primary key autoincrement, RecievedCommand TEXT, CommandType TEXT, DtVersion INTEGER, CreatedDate INTEGER)",
                "CREATE TABLE IF NOT EXISTS IotSettings (Id  integer primary key autoincrement, Key TEXT, Value TEXT, ModifiedTime INTEGER)",
                "CREATE TABLE IF NOT EXISTS DeviceToCloudMessage (Id  integer primary key autoincrement, IotMessageType TEXT, Message TEXT, D2CCommandType TEXT, EnqueueTime TEXT)",
                "CREATE TABLE IF NOT EXISTS ReceivedIotCommand (Id  integer primary key autoincrement, DtVersion INTEGER, RecievedCommand TEXT, Time INTEGER)"
            };

            // Each entry pairs a table and a column with its ALTER script. The script is queued
            // only when CheckIfColumnExists reports the column missing, so repeated runs add each
            // column once.
            List<(string tableName, string columnName, string script)> alterSqlCommands = new List<(string tableName, string columnName, string script)>
            {
                ("IotCommandState", "IsNotificationShown", CommonUtility.GenerateAlterSqlQuery("IotCommandState", "IsNotificationShown", AlterSqlCommandType.Add, AlterSqlDataType.Boolean)),
                ("InProgressCommand", "IsNotificationShown", CommonUtility.GenerateAlterSqlQuery(nameof(InProgressCommand), nameof(InProgressCommand.IsNotificationShown), 
                AlterSqlCommandType.Add, AlterSqlDataType.Boolean)),
                ("InProgressCommand", "IsCommandExecutionStarted", CommonUtility.GenerateAlterSqlQuery(nameof(InProgressCommand), nameof(InProgressCommand.IsCommandExecutionStarted),
                AlterSqlCommandType.Add, AlterSqlDataType.Boolean)),
                ("InProgressCommand", "Origin", CommonUtility.GenerateAlterSqlQuery(nameof(InProgressCommand), nameof(IotCommand.Origin),
                AlterSqlCommandType.Add, AlterSqlDataType.Text)),
                ("IotCommand", "IsNotificationShown", CommonUtility.GenerateAlterSqlQuery(nameof(IotCommand), nameof(IotCommand.IsNotificationShown), 
                AlterSqlCommandType.Add, AlterSqlDataType.Boolean)),
                ("IotCommand", "Origin", CommonUtility.GenerateAlterSqlQuery(nameof(IotCommand), nameof(IotCommand.Origin),
                AlterSqlCommandType.Add, AlterSqlDataType.Text))
            };

            // All column checks run before any statement executes. The altered tables are not
            // among the four created above, so those creations do not affect the checks.
            foreach (var sqlCommand in alterSqlCommands)
            {
                if (!UnitOfWork.CheckIfColumnExists(sqlCommand.tableName, sqlCommand.columnName))
                {
                    query.Add(sqlCommand.script);
                }
            }

            // Each statement commits in its own transaction and there is no catch. A failing
            // statement throws out of the method, earlier statements stay committed, and the rest
            // are skipped.
            foreach (var item in query)
            {
                UnitOfWork.BeginTransaction();
                UnitOfWork.RunSqlQuery(item);
                UnitOfWork.CommitTransaction();
            }

            Logger.Debug("Ending Iot Database Update query execution.");
        }

        /// <summary>
        /// Save the IotSetting to the database.
        /// </summary>
        /// <param name="iotSettingsKey">Key for the value to be saved</param>
        /// <param name="value">Value for the key</param>
        public bool SaveAppSettingValue(string iotSettingsKey, string value)
        {
            bool result = false;
            try
            {
                UnitOfWork.BeginTransaction();
                var repository = UnitOfWork.Repository<IotSettings>();
                // The key is matched ignoring case, so a key that differs only in letter case
                // reaches the same row. An existing row gets its value and time changed in place;
                // otherwise a new row is created.
                var iotSetting = repository.Read()?.FirstOrDefault(x => x.Key.Equals(iotSettingsKey, StringComparison.InvariantCultureIgnoreCase));
                if (iotSetting != null)
                {
                    iotSetting.Value = value;
                    iotSetting.ModifiedTime = DateTime.Now.ToUnixTimeStamp();
                }
                else
                {
                    repository.Create(new IotSettings() { Key = iotSettingsKey, Value = value, ModifiedTime = DateTime.Now.ToUnixTimeStamp() });
                }
                UnitOfWork.CommitTransaction();
                Logger.Debug("IotSetting updated successfully for " + iotSettingsKey + ".");
                result = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error occurred while updating Iot setting. " + ex.Message);
                UnitOfWork.RollbackTransaction();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Get the IotSetting value from the database.
        /// </summary>
        /// <param name="settingsKey">Key for fetching the value</param>
        /// <returns>Value as string for a specific key</returns>
        public string GetIotSettingValue(IotSettingKey settingsKey)
        {
            string value = string.Empty;
            try
            {
                UnitOfWork.BeginTransaction();
                // The key is matched exactly, with case, against the enum member's name. A missing
                // key or an error returns an empty string, so callers cannot tell an absent
                // setting from one saved as empty.
                var iotSettings = UnitOfWork.Repository<IotSettings>().Read()?.FirstOrDefault(x => x.Key == settingsKey.ToString());
                UnitOfWork.CommitTransaction();
                if (iotSettings != null)
                {
                    value = iotSettings.Value;
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error($"Error occurred while fetching Iot setting value for key: {settingsKey}. {ex.Message}");
                UnitOfWork.RollbackTransaction();
            }
            return value;
        }

        #region Events

        /// <summary>
        /// Event which will be raised when the command execution is completed
        /// </summary>
        public event EventHandler<InProgressCommand> OnCompletionOfCommand;

        #endregion Events
    }
}
