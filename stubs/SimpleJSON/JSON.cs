// Stands in for SimpleJSON's JSON.Parse (see JSONNode.cs): parses through System.Text.Json.Nodes.
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public static class JSON
    {
        /// <summary>
        /// Malformed text throws; an object comes back as a JSONObject.
        /// </summary>
        public static JSONNode Parse(string aJSON)
        {
            var n = JsonNode.Parse(aJSON);
            return n is JsonObject o ? new JSONObject(o) : new JSONNode(n);
        }
    }
}
