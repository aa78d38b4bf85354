// Stand-in for the IoT Hub device SDK's message, status, options, transport-settings and exception types.
using System.Net;

namespace Microsoft.Azure.Devices.Client
{
    public enum ConnectionStatus { Disconnected, Connected, Disconnected_Retrying, Disabled }

    public enum ConnectionStatusChangeReason { Connection_Ok, Retry_Expired }

    public enum TransportType { Mqtt_Tcp_Only, Mqtt_WebSocket_Only }

    public interface ITransportSettings { }

    public class ClientOptions
    {
        public TimeSpan SasTokenTimeToLive { get; set; }
    }

    /// <summary>A device-to-cloud or cloud-to-device message: a body of bytes.</summary>
    public class Message
    {
        private readonly byte[] _body;

        public Message(byte[] body)
        {
            _body = body ?? Array.Empty<byte>();
        }

        public string ContentEncoding { get; set; }

        public string ContentType { get; set; }

        public byte[] GetBytes() => (byte[])_body.Clone();
    }
}

namespace Microsoft.Azure.Devices.Client.Transport.Mqtt
{
    public class MqttTransportSettings : ITransportSettings
    {
        public MqttTransportSettings(TransportType transportType) { }

        public TimeSpan ConnectArrivalTimeout { get; set; }

        public IWebProxy Proxy { get; set; }
    }
}

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    /// <summary>Thrown when the device cannot talk to its hub (e.g. the client is not open).</summary>
    public class IotHubCommunicationException : Exception
    {
        public IotHubCommunicationException(string message) : base(message) { }
    }
}
