/*
 * Serialises a JsonNode to indented JSON text, using one shared options instance with the
 * reflection-based default type resolver.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace GarteRio.App.Services;

public static class JsonNodeWriter
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    public static string ToIndentedJson(JsonNode node)
    {
        return node.ToJsonString(Options);
    }
}
