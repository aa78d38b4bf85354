using FluentNHibernate.Mapping;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.Iot.DataStore
{
    /// <summary>
    /// Command received from azure
    /// </summary>
    [Serializable]
    public class IotCommand
    {
        /// <summary>
        /// Entity ID which serves as primary key
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Recieved command object in string format
        /// </summary>
        public virtual string RecievedCommand { get; set; }
        /// <summary>
        /// The dtversion.
        /// </summary>
        public virtual long? DtVersion { get; set; }
        /// <summary>
        /// Command type
        /// </summary>
        public virtual EIoTCommand CommandType { get; set; }
        /// <summary>
        /// Priority of the command. Defines the order of execution.
        /// Lower the number higher the priority
        /// </summary>
        public virtual int Priority { get; set; }
        /// <summary>
        /// Flag to check is command is waiting for an event message from plugin
        /// </summary>
        public virtual bool IsWaitingForEvent { get; set; }
        /// <summary>
        /// Number of times plugin retried to process this command
        /// </summary>
        public virtual int RetryCount { get; set; }
        /// <summary>
        /// The command created date.
        /// </summary>
        public virtual long CreatedDate { get; set; }
        /// <summary>
        /// Flag to check is command arrived notification is shown to user
        /// </summary>
        public virtual bool IsNotificationShown { get; set; }
        /// <summary>
        /// Indicates the origin or source of a command.
        /// </summary>
        public virtual string Origin { get; set; }
    }

    /// <summary>
    /// Command which is in progress at any level
    /// </summary>
    [Serializable]
    public class InProgressCommand
    {
        /// <summary>
        /// Entity ID which serves as primary key
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Command in string format if command processed from queue else can be null
        /// </summary>
        public virtual string Command { get; set; }
        /// <summary>
        /// The dtversion.
        /// </summary>
        public virtual long? DtVersion { get; set; }
        /// <summary>
        /// Status of the command in progress
        /// </summary>
        public virtual string Status { get; set; }
        /// <summary>
        /// Command Type if command processed from queue else can be null
        /// </summary>
        public virtual EIoTCommand CommandType { get; set; }
        /// <summary>
        /// Priority of the command. Defines the order of execution
        /// </summary>
        public virtual int Priority { get; set; }
        /// <summary>
        /// Unique id to identify specific command. If not found uses command type and not validation is done with request id
        /// </summary>
        public virtual string RequestId { get; set; }
        /// <summary>
        /// Number of times plugin retried to process this command
        /// </summary>
        public virtual int RetryCount { get; set; }
        /// <summary>
        /// Last modified date/time of progress. This will decide when the command processing has to be timed out
        /// </summary>
        public virtual long ModifiedDate { get; set; }
        /// <summary>
        /// The command created date.
        /// </summary>
        public virtual long CreatedDate { get; set; }
        /// <summary>
        /// Flag to check is command arrived notification is shown to user
        /// </summary>
        public virtual bool IsNotificationShown { get; set; }
        /// <summary>
        /// Flag to check is command execution started
        /// </summary>
        public virtual bool IsCommandExecutionStarted { get; set; }
        /// <summary>
        /// Indicates the origin or source of a command.
        /// </summary>
        public virtual string Origin { get; set; }
    }

    /// <summary>
    /// Command which is recieved from azure
    /// </summary>
    [Serializable]
    public class IotCommandState
    {
        /// <summary>
        /// Primary key of the state row.
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Null until a command of this type has run with a dtversion.
        /// </summary>
        public virtual long? LastExecutedDtVersion { get; set; }
        public virtual EIoTCommand CommandType { get; set; }
        /// <summary>
        /// Tells apart rows that share a CommandType; its contents are set by whoever stores the
        /// command.
        /// </summary>
        public virtual string UniqueField { get; set; }
        /// <summary>
        /// The command created date.
        /// </summary>
        public virtual long CreatedDate { get; set; }
        /// <summary>
        /// Flag to check is command arrived notification is shown to user
        /// </summary>
        public virtual bool IsNotificationShown { get; set; }
    }

    /// <summary>
    /// Delta command which is recieved from azure
    /// </summary>
    [Serializable]
    public class IotDeltaCommand
    {
        /// <summary>
        /// Entity ID which serves as primary key
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Recieved command object in string format
        /// </summary>
        public virtual string RecievedCommand { get; set; }
        /// <summary>
        /// The dtversion.
        /// </summary>
        public virtual long? DtVersion { get; set; }
        /// <summary>
        /// Command type
        /// </summary>
        public virtual EIoTCommand CommandType { get; set; }
        /// <summary>
        /// The command created date.
        /// </summary>
        public virtual long CreatedDate { get; set; }
    }

    /// <summary>
    /// Maps IotCommand to its table, one column per property, with Id as the primary key. A
    /// property added to the entity is not stored until it is also mapped here.
    /// </summary>
    public class IoTCommandMap : ClassMap<IotCommand>
    {
        public IoTCommandMap()
        {
            Id(x => x.Id);
            Map(x => x.RecievedCommand);
            Map(x => x.DtVersion);
            // CommandType is an enum property, so its column holds the EIoTCommand value rather
            // than free text.
            Map(x => x.CommandType);
            // Lower Priority values run first, as the entity's own comment states, so queries that
            // pick the next command must sort ascending on this column.
            Map(x => x.Priority);
            Map(x => x.IsWaitingForEvent);
            Map(x => x.RetryCount);
            Map(x => x.CreatedDate);
            Map(x => x.IsNotificationShown);
            Map(x => x.Origin);
        }
    }

    /// <summary>
    /// Maps InProgressCommand. Command, CommandType and RequestId may be empty when the command did
    /// not come from the queue, so these columns must accept null.
    /// </summary>
    public class InProgressCommandMap : ClassMap<InProgressCommand>
    {
        public InProgressCommandMap()
        {
            Id(x => x.Id);
            Map(x => x.Command);
            Map(x => x.DtVersion);
            Map(x => x.Status);
            Map(x => x.CommandType);
            Map(x => x.Priority);
            Map(x => x.RequestId);
            Map(x => x.RetryCount);
            // ModifiedDate decides when processing times out, so any code that reports progress
            // has to update it.
            Map(x => x.ModifiedDate);
            Map(x => x.CreatedDate);
            Map(x => x.IsNotificationShown);
            Map(x => x.IsCommandExecutionStarted);
            Map(x => x.Origin);
        }
    }

    /// <summary>
    /// Maps IotCommandState, one row per command type plus UniqueField. LastExecutedDtVersion
    /// records the last dtversion that was executed.
    /// </summary>
    public class IotCommandStateMap : ClassMap<IotCommandState>
    {
        public IotCommandStateMap()
        {
            Id(x => x.Id);
            Map(x => x.LastExecutedDtVersion);
            Map(x => x.CommandType);
            Map(x => x.UniqueField);
            Map(x => x.CreatedDate);
            Map(x => x.IsNotificationShown);
        }

        /// <summary>
        /// This map is declared inside IotCommandStateMap, so its full type name includes the outer
        /// class. Code that locates maps by type has to allow for that.
        /// </summary>
        public class IotDeltaCommandMap : ClassMap<IotDeltaCommand>
        {
            public IotDeltaCommandMap()
            {
                Id(x => x.Id);
                Map(x => x.RecievedCommand);
                Map(x => x.CommandType);
                // DtVersion is nullable here because a delta command can arrive without a version.
                Map(x => x.DtVersion);
                Map(x => x.CreatedDate);
            }
        }
    }

    /// <summary>
    /// Entity class for maintaining recieved azure commands 
    /// </summary>
    [Serializable]
    public class ReceivedIotCommand
    {
        /// <summary>
        /// Entity ID which serves as primary key
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Nullable, because a received command may carry no dtversion.
        /// </summary>
        public virtual long? DtVersion { get; set; }

        public virtual string RecievedCommand { get; set; }

        /// <summary>
        /// Nullable receive time of the command.
        /// </summary>
        public virtual long? Time { get; set; }
    }

    /// <summary>
    /// Hibernate entity class for recieved Iot command 
    /// </summary>
    public class ReceivedIotCommandMap : ClassMap<ReceivedIotCommand>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ReceivedIotCommandMap()
        {
            Id(x => x.Id);
            Map(x => x.DtVersion);
            Map(x => x.RecievedCommand);
            Map(x => x.Time);
        }
    }

    /// <summary>
    /// Message queued to be sent from device to cloud
    /// </summary>
    [Serializable]
    public class DeviceToCloudMessage
    {
        /// <summary>
        /// Entity ID which serves as primary key
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// The iot message type (ex:REQ)
        /// </summary>
        public virtual IotMessageType IotMessageType { get; set; }
        /// <summary>
        /// Message object in string format
        /// </summary>
        public virtual string Message { get; set; }
        /// <summary>
        /// The command type
        /// </summary>
        public virtual IotCommandType D2CCommandType { get; set; }
        /// <summary>
        /// Enqueue time
        /// </summary>
        public virtual DateTime EnqueueTime { get; set; }
    }

    /// <summary>
    /// Hibernate entity class for device to cloud message queue
    /// </summary>
    public class DeviceToCloudMessageMap : ClassMap<DeviceToCloudMessage>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceToCloudMessageMap()
        {
            Id(x => x.Id);
            Map(x => x.IotMessageType);
            Map(x => x.Message);
            // Stores the command type of the outgoing message, which is separate from
            // IotMessageType.
            Map(x => x.D2CCommandType);
            // EnqueueTime is a DateTime, while the other entities keep their times as long values,
            // so comparisons across tables need a conversion.
            Map(x => x.EnqueueTime);
        }
    }

    /// <summary>
    /// Entity class for maintaining iot settings
    /// </summary>
    [Serializable]
    public class IotSettings
    {
        /// <summary>
        /// Entity ID which serves as primary key
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Setting key
        /// </summary>
        public virtual string Key { get; set; }
        /// <summary>
        /// Setting value
        /// </summary>
        public virtual string Value { get; set; }

        /// <summary>
        /// Modified time
        /// </summary>
        public virtual long ModifiedTime { get; set; }
    }

    /// <summary>
    /// Hibernate entity class for iot settings
    /// </summary>
    public class IotSettingsMap : ClassMap<IotSettings>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public IotSettingsMap()
        {
            Id(x => x.Id);
            // Settings are looked up by Key; the mapping does not enforce that each key is unique.
            Map(x => x.Key);
            Map(x => x.Value);
            Map(x => x.ModifiedTime);
        }
    }
}
