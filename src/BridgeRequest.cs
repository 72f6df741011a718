/*
 * Turns a job's bridge field into a request to watch, or also click in, a window for a limited
 * number of minutes. From that request it builds the lines shown to the person and an extra wait
 * step appended to the recipe. Parse returns a request, an error, or neither. ReceiptLines,
 * HoldStep and WithHoldStep only read Control and Minutes, so they can be called in any order.
 */
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// <c>bridge</c> — et job beder om, at agenten ser med i vinduet, med eller uden klik-tilladelse,
/// og i højst så mange minutter. Loftet er 60 min.
/// </summary>
public sealed record BridgeRequest(bool Control, int Minutes)
{
    /// <summary>
    /// Parse checks minutes against this upper bound, and it is also the default when minutes is
    /// omitted or bridge is plain true.
    /// </summary>
    public const int MaxMinutes = 60;

    /// Læser <c>bridge</c> fra jobbets patch: <c>true</c> alene, eller et objekt med
    /// <c>control</c> (valgfri, standard nej) og <c>minutes</c> (1–60, standard 60).
    /// Intet felt eller <c>false</c> giver ingen anmodning; et ugyldigt felt giver en fejl fremfor et halvt ønske.
    public static (BridgeRequest? Request, string? Error) Parse(JsonNode? node)
    {
        // A missing field gives neither a request nor an error, the same result as false.
        if (node is null) return (null, null);
        // Plain true means read-only access for the full 60 minutes.
        if (node is JsonValue { } v && v.GetValueKind() == System.Text.Json.JsonValueKind.True) return (new BridgeRequest(false, MaxMinutes), null);
        if (node is JsonValue { } f && f.GetValueKind() == System.Text.Json.JsonValueKind.False) return (null, null);
        // Numbers, strings and arrays all end here with an error.
        if (node is not JsonObject o) return (null, "'bridge' skal være true eller et objekt");

        var control = false;
        // A JSON null for control makes the indexer yield null, so it counts as absent and keeps
        // the default false.
        if (o["control"] is JsonValue c)
        {
            // Only real booleans pass, so the string "true" or the number 1 is an error.
            if (c.GetValueKind() != System.Text.Json.JsonValueKind.True && c.GetValueKind() != System.Text.Json.JsonValueKind.False)
                return (null, "'bridge.control' skal være true eller false");
            control = c.GetValue<bool>();
        }
        else if (o["control"] is not null) return (null, "'bridge.control' skal være true eller false");

        var minutes = MaxMinutes;
        if (o["minutes"] is JsonValue m)
        {
            // The number kind is checked first, so the string "15" is rejected. TryGetValue then
            // rejects fractions such as 2.5, and the range check rejects 0 or 61. For example,
            // minutes 15 passes and gives 15.
            if (m.GetValueKind() != System.Text.Json.JsonValueKind.Number || !m.TryGetValue<int>(out minutes) || minutes is < 1 or > MaxMinutes)
                return (null, $"'bridge.minutes' skal være et helt tal fra 1 til {MaxMinutes}");
        }
        else if (o["minutes"] is not null) return (null, $"'bridge.minutes' skal være et helt tal fra 1 til {MaxMinutes}");

        return (new BridgeRequest(control, minutes), null);
    }

    /// Linjerne til mennesket: hvad agenten kan i vinduet, hvor længe, og hvornår broen lukker.
    public IEnumerable<string> ReceiptLines()
    {
        yield return "SER MED    : siger du ja, kan agenten " + (Control ? "LÆSE OG KLIKKE I" : "læse (ikke klikke i)") + " vinduet";
        yield return $"             i op til {Minutes} min, efter opskriftens egne trin. Feltværdier";
        yield return "             og adgangskoder kommer ikke over broen, og den lukker når";
        yield return "             vinduet lukkes eller tiden er gået.";
    }

    /// Ventetrinnet opskriften får med: et valgfrit menneske-trin der venter til vinduet lukkes,
    /// med broens tid som timeout.
    public JsonObject HoldStep() => new()
    {
        ["id"] = "agent-ser-med",
        ["do"] = "human",
        ["prompt"] = $"Agenten ser med i vinduet ({(Control ? "læser og klikker" : "læser")}) i op til {Minutes} min. Luk vinduet når I er færdige.",
        ["until"] = new JsonObject { ["text"] = "\u2063jalranor-bridge-ends\u2063" },
        ["timeoutMs"] = Minutes * 60_000,
        ["optional"] = true,
    };

    /// En kopi af opskriftsdokumentet med holdtrinnet tilføjet til <c>steps</c>, hvis listen findes.
    public JsonNode WithHoldStep(JsonNode document)
    {
        // Cloning leaves the caller's document untouched. Without a steps array the clone comes
        // back unchanged and no hold step is added.
        var doc = document.DeepClone();
        // Each call builds a fresh step whose timeoutMs is Minutes times 60,000, so 15 minutes
        // gives 900,000 and 60 gives 3,600,000.
        if (doc["steps"] is JsonArray steps) steps.Add(HoldStep());
        return doc;
    }
}
