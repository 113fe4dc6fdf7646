// Stands in for the SimpleJSON one-file library (008 SimpleJSON.cs holds only its enums): the node as
// EULA.cs reads and writes it, handing on to System.Text.Json.Nodes.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public class JSONNode
    {
        internal readonly JsonNode node;

        internal JSONNode(JsonNode node)
        {
            this.node = node;
        }

        /// <summary>
        /// A missing key reads as a node that is no boolean; setting needs an object node.
        /// </summary>
        public JSONNode this[string aKey]
        {
            get { return new JSONNode(node is JsonObject o && o.TryGetPropertyValue(aKey, out var v) ? v : null); }
            set { ((JsonObject)node)[aKey] = value?.node; }
        }

        public bool IsBoolean
        {
            get { return node is JsonValue v && (v.GetValueKind() == JsonValueKind.True || v.GetValueKind() == JsonValueKind.False); }
        }

        public bool AsBool
        {
            get { return IsBoolean && node.GetValue<bool>(); }
        }

        public static implicit operator JSONNode(bool b)
        {
            return new JSONNode(JsonValue.Create(b));
        }

        public override string ToString()
        {
            return node?.ToJsonString() ?? "null";
        }
    }
}
