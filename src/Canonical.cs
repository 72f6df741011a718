/*
 * Writes a JSON tree as compact UTF-8 text with object keys sorted ordinally at every level, so
 * equal trees give the same string. Serialize owns the buffer and the writer. Write recurses
 * through objects and arrays and leaves scalar values to the node's own writer.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// Kanonisk JSON som sende- og bytte-formatet.
///
/// .NET kan skrive kompakt, men ikke med sorterede nøgler (<c>JsonSerializer</c> har
/// ingen hook til objektrækkefølge); derfor håndskrev vi det her:
/// kompakt, UTF-8, objektnøgler i ordinal (kode-enheds) rækkefølge, arrays i orden.
/// </summary>
public static class Canonical
{
    public static string Serialize(JsonNode? node)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
        {
            Write(writer, node);
            // The writer must be flushed before the span is read; otherwise buffered bytes would
            // be missing from the result.
            writer.Flush();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static void Write(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            // A null node, whether at the root or as a property or array value, is written as JSON
            // null.
            case null:
                writer.WriteNullValue();
                break;
            case JsonObject obj:
                writer.WriteStartObject();
                // Ordinal order compares code units, so the keys b, B and a come out as B, a, b.
                foreach (var pair in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(pair.Key);
                    Write(writer, pair.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonArray arr:
                writer.WriteStartArray();
                // Array items keep their order; only object keys are sorted.
                foreach (var item in arr)
                    Write(writer, item);
                writer.WriteEndArray();
                break;
            default: // JsonValue: tal, streng, bool
                node.WriteTo(writer);
                break;
        }
    }
}
