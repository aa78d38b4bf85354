// Stand-in for the IoT Hub device SDK's DeviceClient: a device attached to the in-process hub (Torritix.Stubs.Azure.IotHub).
using Microsoft.Azure.Devices.Shared;
using System.Text;
using Torritix.Stubs.Azure;

namespace Microsoft.Azure.Devices.Client
{
    public delegate void ConnectionStatusChangesHandler(ConnectionStatus status, ConnectionStatusChangeReason reason);

    public delegate Task ReceiveMessageCallback(Message message, object userContext);

    public delegate Task DesiredPropertyUpdateCallback(TwinCollection desiredProperties, object userContext);

    /// <summary>A device client; open while its hub device holds it as the current client.</summary>
    public class DeviceClient : IDisposable
    {
        private readonly HubDevice _device;
        private readonly object _callbackGate = new object();
        private Task _callbacks = Task.CompletedTask;
        private ConnectionStatusChangesHandler _statusHandler;
        private bool _disposed;

        private DeviceClient(HubDevice device)
        {
            _device = device;
        }

        internal ReceiveMessageCallback ReceiveHandler { get; private set; }

        internal object ReceiveContext { get; private set; }

        internal DesiredPropertyUpdateCallback DesiredHandler { get; private set; }

        internal object DesiredContext { get; private set; }

        /// <summary>Parses HostName=…;DeviceId=…;SharedAccessKey=… and attaches to the hub of that host name.</summary>
        public static DeviceClient CreateFromConnectionString(string connectionString, ITransportSettings[] transportSettings, ClientOptions options = null)
        {
            ArgumentNullException.ThrowIfNull(connectionString);
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    throw new FormatException($"Malformed connection string part '{part}'.");
                }
                parts[part[..eq].Trim()] = part[(eq + 1)..].Trim();
            }
            // A SharedAccessKey is required here, though the SDK also accepts
            // SharedAccessSignature and X.509 forms; transportSettings and options are ignored.
            foreach (string key in new[] { "HostName", "DeviceId", "SharedAccessKey" })
            {
                if (!parts.TryGetValue(key, out string value) || value.Length == 0)
                {
                    throw new FormatException($"Connection string lacks {key}.");
                }
            }
            return new DeviceClient(IotHub.Get(parts["HostName"]).GetDevice(parts["DeviceId"]));
        }

        public void SetConnectionStatusChangesHandler(ConnectionStatusChangesHandler statusChangesHandler)
        {
            _statusHandler = statusChangesHandler;
        }

        /// <summary>Attaches to the hub device; raises Connected through the status handler.</summary>
        public Task OpenAsync()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Never fails, where the SDK throws when the hub cannot be reached or refuses the
            // device.
            _device.Open(this);
            return Task.CompletedTask;
        }

        public Task CloseAsync()
        {
            _device.Close(this);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _device.Close(this);
            _disposed = true;
        }

        public Task SetReceiveMessageHandlerAsync(ReceiveMessageCallback messageHandler, object userContext)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ReceiveContext = userContext;
            ReceiveHandler = messageHandler;
            _device.Deliver();
            return Task.CompletedTask;
        }

        public Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback callback, object userContext)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            DesiredContext = userContext;
            DesiredHandler = callback;
            return Task.CompletedTask;
        }

        public Task<Twin> GetTwinAsync() => Task.FromResult(_device.GetTwin(Checked()));

        public Task CompleteAsync(Message message)
        {
            // The message argument is ignored: the SDK acknowledges that message to the hub, while
            // here it already left the hub's queue on delivery.
            Checked();
            _device.EnsureOpen(this);
            return Task.CompletedTask;
        }

        public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
        {
            _device.Report(Checked(), reportedProperties);
            return Task.CompletedTask;
        }

        public Task SendEventAsync(Message message)
        {
            // Only the body is kept, as UTF-8 text; ContentType and ContentEncoding are dropped,
            // unlike the SDK, which sends them with the message.
            _device.AddTelemetry(Checked(), Encoding.UTF8.GetString(message.GetBytes()));
            return Task.CompletedTask;
        }

        internal void RaiseStatus(ConnectionStatus status, ConnectionStatusChangeReason reason) =>
            Post(() =>
            {
                _statusHandler?.Invoke(status, reason);
                return Task.CompletedTask;
            });

        /// <summary>Runs SDK callbacks one after another on worker threads, in the order raised.</summary>
        internal void Post(Func<Task> callback)
        {
            lock (_callbackGate)
            {
                _callbacks = _callbacks.ContinueWith(async _ =>
                {
                    try
                    {
                        await callback();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"DeviceClient callback failed: {ex.Message}");
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        private DeviceClient Checked()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return this;
        }
    }
}
