// Stands in for SimpleJSON's JSONObject (see JSONNode.cs): an object node over System.Text.Json.Nodes.
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public class JSONObject : JSONNode
    {
        public JSONObject() : base(new JsonObject())
        {
        }

        internal JSONObject(JsonObject o) : base(o)
        {
        }
    }
}
