// Stands in for the game's server: the content bundle. data/bundle.json is the readable bundle; this packs it
// into the text game_bundle reads (the host ships it as game_bundle.LocalBundle, the server serves it).
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Server
{
    public static class Bundle
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// {"version": N, "row key": packdata(row JSON), ...} packed whole. The "testing" object is not a row: with
        /// testing set, its rows (and version) are laid over the others, giving the admin testing bundle.
        /// </summary>
        public static string Pack(string jsonPath, bool testing = false)
        {
            var src = JsonNode.Parse(File.ReadAllText(jsonPath)).AsObject();
            var packed = new JsonObject();
            foreach (var kv in src)
                if (kv.Key != "testing") packed[kv.Key] = Row(kv.Key, kv.Value);
            if (testing && src["testing"] is JsonObject over)
                foreach (var kv in over) packed[kv.Key] = Row(kv.Key, kv.Value);
            return helper.packdata(packed.ToJsonString(Json));
        }

        static JsonNode Row(string key, JsonNode row) => key == "version" ? row.DeepClone() : JsonValue.Create(helper.packdata(row.ToJsonString(Json)));
    }
}
