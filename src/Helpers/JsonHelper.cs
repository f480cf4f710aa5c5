/*
 * Parses text into a JsonObject, and reports invalid JSON or a non-object value by returning false
 * instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Agent.Plugins.Tail.Helpers;

public static class JsonHelper
{
    public static bool TryParseObject(string json, out JsonObject? jsonObject)
    {
        try
        {
            // The literal null parses to no node, so it returns true with a null object.
            jsonObject = JsonNode.Parse(json)?.AsObject();
            return true;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            jsonObject = null;
            return false;
        }
    }
}
