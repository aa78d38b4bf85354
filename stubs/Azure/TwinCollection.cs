// Stand-in for the IoT Hub device SDK's twin types: a twin's property sets as JSON objects on System.Text.Json.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Azure.Devices.Shared
{
    /// <summary>A JSON object of twin properties; <c>$version</c> carries the version.</summary>
    public class TwinCollection
    {
        private readonly JsonObject _root;

        public TwinCollection()
        {
            _root = new JsonObject();
        }

        public TwinCollection(string json)
        {
            _root = JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("Twin JSON must be an object.", nameof(json));
        }

        /// <summary>Set serializes the value (a TwinNode keeps its JSON); get returns a TwinNode, KeyNotFoundException when absent.</summary>
        public object this[string propertyName]
        {
            get => _root.TryGetPropertyValue(propertyName, out JsonNode node) ? new TwinNode(node) : throw new KeyNotFoundException(propertyName);
            set => _root[propertyName] = ToNode(value);
        }

        public long Version => _root.TryGetPropertyValue("$version", out JsonNode v) && v is JsonValue jv && jv.TryGetValue(out long l) ? l : 0;

        public bool Contains(string propertyName) => _root.ContainsKey(propertyName);

        public string ToJson() => _root.ToJsonString();

        public override string ToString() => ToJson();

        internal JsonObject Root => _root;

        private static JsonNode ToNode(object value) => value switch
        {
            null => null,
            TwinNode n => n.Node?.DeepClone(),
            JsonNode j => j.DeepClone(),
            _ => JsonSerializer.SerializeToNode(value, value.GetType()),
        };
    }

    /// <summary>One property of a <see cref="TwinCollection"/>; ToString() is its JSON.</summary>
    public sealed class TwinNode
    {
        internal TwinNode(JsonNode node)
        {
            Node = node;
        }

        internal JsonNode Node { get; }

        public override string ToString() => Node?.ToJsonString() ?? "null";
    }

    public class TwinProperties
    {
        public TwinCollection Desired { get; set; } = new TwinCollection();

        public TwinCollection Reported { get; set; } = new TwinCollection();
    }

    public class Twin
    {
        public TwinProperties Properties { get; set; } = new TwinProperties();
    }
}
