// Skeleton of the types the plug-in names in this area; filled in place or moved to their own files.
namespace Microsoft.Azure.Devices.Client
{
    public enum ConnectionStatus { }
    public enum ConnectionStatusChangeReason { }
    public class DeviceClient { }
    public interface ITransportSettings { }
    public enum TransportType { }
    public class Message { }
}
namespace Microsoft.Azure.Devices.Client.Exceptions
{
    internal static class NamespaceMarker { }
}
namespace Microsoft.Azure.Devices.Client.Transport.Mqtt
{
    public class MqttTransportSettings { }
}
namespace Microsoft.Azure.Devices.Shared
{
    public class TwinCollection { }
}
