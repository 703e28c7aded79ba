// Stand-in for the JSONObject library: only the members AdsManager calls; System.Text.Json parses.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

public class JSONObject
{
    readonly JsonElement element;

    public JSONObject(string json) : this(JsonSerializer.Deserialize<JsonElement>(json))
    {
    }

    JSONObject(JsonElement element)
    {
        this.element = element;
    }

    // Null when the object has no such key.
    public JSONObject this[string key] => element.TryGetProperty(key, out var value) ? new JSONObject(value) : null;

    public List<JSONObject> list => element.EnumerateArray().Select(item => new JSONObject(item)).ToList();

    public string str => element.GetString();
}
