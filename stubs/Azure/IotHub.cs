// Stand-in for the cloud IoT hub: an in-process hub per host name that tests and the example host drive and read.
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace Torritix.Stubs.Azure
{
    /// <summary>The in-process hub of one host name, holding its devices.</summary>
    public class IotHub
    {
        private static readonly ConcurrentDictionary<string, IotHub> s_hubs = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, HubDevice> _devices = new(StringComparer.OrdinalIgnoreCase);

        private IotHub(string hostName)
        {
            HostName = hostName;
        }

        public string HostName { get; }

        public static IotHub Get(string hostName) => s_hubs.GetOrAdd(hostName, h => new IotHub(h));

        /// <summary>
        /// Any device id gets a device on first use, with no registration and no key check; the
        /// real hub refuses devices not registered in it.
        /// </summary>
        public HubDevice GetDevice(string deviceId) => _devices.GetOrAdd(deviceId, id => new HubDevice(id));
    }

    /// <summary>A device's twin, received telemetry and cloud-to-device queue; open while a client holds it.</summary>
    public class HubDevice
    {
        private readonly object _gate = new object();
        private readonly List<string> _telemetry = new();
        private readonly Queue<string> _cloudToDevice = new();
        private JsonObject _desired;
        private JsonObject _reported = new JsonObject();
        private long _version = 1;
        private DeviceClient _client;
        private bool _failNextSend;

        internal HubDevice(string deviceId)
        {
            DeviceId = deviceId;
            _desired = new JsonObject { ["$version"] = _version };
        }

        public string DeviceId { get; }

        public bool IsConnected
        {
            get { lock (_gate) { return _client != null; } }
        }

        public long DesiredVersion
        {
            get { lock (_gate) { return _version; } }
        }

        /// <summary>The reported properties as JSON (all patches merged).</summary>
        public string ReportedProperties
        {
            get { lock (_gate) { return _reported.ToJsonString(); } }
        }

        /// <summary>Telemetry message bodies received, in order.</summary>
        public IReadOnlyList<string> Telemetry
        {
            get { lock (_gate) { return _telemetry.ToList(); } }
        }

        /// <summary>Merges a desired-properties patch; bumps $version unless the patch gives one; calls the device's callback.</summary>
        public void SetDesiredProperties(string patchJson)
        {
            var patch = JsonNode.Parse(patchJson).AsObject();
            DeviceClient client;
            lock (_gate)
            {
                // The real hub assigns the desired $version itself on every update; here a patch's
                // own $version is taken as given, even a lower one.
                _version = patch.TryGetPropertyValue("$version", out JsonNode v) && v != null ? v.GetValue<long>() : _version + 1;
                patch["$version"] = _version;
                Merge(_desired, patch);
                client = _client;
            }
            DesiredPropertyUpdateCallback callback = client?.DesiredHandler;
            if (callback != null)
            {
                object context = client.DesiredContext;
                string json = patch.ToJsonString();
                client.Post(() => callback(new TwinCollection(json), context));
            }
        }

        /// <summary>Queues a cloud-to-device message; delivered to the receive handler while connected.</summary>
        public void SendCloudToDeviceMessage(string text)
        {
            lock (_gate)
            {
                _cloudToDevice.Enqueue(text);
            }
            Deliver();
        }

        /// <summary>Clears desired and reported properties, telemetry and queued messages; the version keeps counting.</summary>
        public void Clear()
        {
            lock (_gate)
            {
                _desired = new JsonObject { ["$version"] = _version };
                _reported = new JsonObject();
                _telemetry.Clear();
                _cloudToDevice.Clear();
            }
        }

        /// <summary>Test hook: the next telemetry or reported patch fails as on a dropped link; the connection stays.</summary>
        public void FailNextSend()
        {
            lock (_gate)
            {
                _failNextSend = true;
            }
        }

        /// <summary>Raises the given status on the connected client; any status but Connected detaches it.</summary>
        public void DropConnection(ConnectionStatus status, ConnectionStatusChangeReason reason)
        {
            DeviceClient client;
            lock (_gate)
            {
                client = _client;
                if (status != ConnectionStatus.Connected)
                {
                    _client = null;
                }
            }
            client?.RaiseStatus(status, reason);
        }

        internal void Open(DeviceClient client)
        {
            lock (_gate)
            {
                if (_client == client)
                {
                    return;
                }
                _client = client;
            }
            client.RaiseStatus(ConnectionStatus.Connected, ConnectionStatusChangeReason.Connection_Ok);
            Deliver();
        }

        internal void Close(DeviceClient client)
        {
            lock (_gate)
            {
                if (_client == client)
                {
                    _client = null;
                }
            }
        }

        internal void EnsureOpen(DeviceClient client)
        {
            lock (_gate)
            {
                if (_client != client)
                {
                    throw new IotHubCommunicationException($"Device '{DeviceId}' is not connected.");
                }
            }
        }

        private void EnsureSent(DeviceClient client)
        {
            EnsureOpen(client);
            if (_failNextSend)
            {
                _failNextSend = false;
                throw new IotHubCommunicationException($"Device '{DeviceId}' lost its link while sending.");
            }
        }

        internal Twin GetTwin(DeviceClient client)
        {
            lock (_gate)
            {
                EnsureOpen(client);
                var properties = new TwinProperties { Desired = new TwinCollection(_desired.ToJsonString()), Reported = new TwinCollection(_reported.ToJsonString()) };
                return new Twin { Properties = properties };
            }
        }

        internal void Report(DeviceClient client, TwinCollection patch)
        {
            lock (_gate)
            {
                EnsureSent(client);
                // No $version is kept for reported properties, so a twin read back reports version
                // 0, where the real hub increments one on each reported patch.
                Merge(_reported, patch.Root);
            }
        }

        internal void AddTelemetry(DeviceClient client, string body)
        {
            lock (_gate)
            {
                EnsureSent(client);
                _telemetry.Add(body);
            }
        }

        internal void Deliver()
        {
            var messages = new List<string>();
            DeviceClient client;
            lock (_gate)
            {
                client = _client;
                if (client?.ReceiveHandler == null)
                {
                    return;
                }
                while (_cloudToDevice.Count > 0)
                {
                    // Messages leave the queue once handed to the client, whether or not it
                    // completes them; the real hub redelivers an uncompleted message after its
                    // lock times out.
                    messages.Add(_cloudToDevice.Dequeue());
                }
            }
            ReceiveMessageCallback handler = client.ReceiveHandler;
            object context = client.ReceiveContext;
            foreach (string text in messages)
            {
                client.Post(() => handler(new Message(Encoding.UTF8.GetBytes(text)), context));
            }
        }

        // JSON merge: objects merge recursively, null removes, anything else replaces.
        private static void Merge(JsonObject target, JsonObject patch)
        {
            foreach (var (key, value) in patch.ToList())
            {
                if (value == null)
                {
                    target.Remove(key);
                }
                else if (value is JsonObject child)
                {
                    if (target[key] is not JsonObject existing)
                    {
                        target[key] = existing = new JsonObject();
                    }
                    Merge(existing, child);
                }
                else
                {
                    target[key] = value.DeepClone();
                }
            }
        }
    }
}
