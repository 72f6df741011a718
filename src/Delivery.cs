/*
 * Turns a raw "kind:id" address into a Delivery, accepting either the share kind with a dated
 * inbox id or the line kind with a four-part path. Parse splits at the first colon, passes line
 * values to LineRef.TryParse, which checks each part with Delivery.IsSegment, and matches share
 * values against the inbox id pattern. A failure comes back as a null value with a reason string
 * instead of an exception.
 */
using System.Text.RegularExpressions;

namespace Jalranor.BrowserTray;

/// <summary>
/// Hvor en kørsels resultat skal hen.
/// </summary>
public sealed partial record Delivery(string Kind, string Ref)
{
    /// <summary>Agent Share-indbakkens daterede id: <c>&lt;stempel-tid&gt;-&lt;otte hex&gt;</c>.</summary>
    public const string ShareKind = "share";
    /// <summary>Samlebåndets TIL-i-en-adresse: <c>line:owner/projekt/linje/kolonne</c>.</summary>
    public const string LineKind = "line";

    /// <summary>
    /// Eight digits, T, six digits, Z, a dash, then exactly eight lowercase hex digits, so an id
    /// with uppercase hex fails.
    /// </summary>
        private static Regex InboxId() => new("^[0-9]{8}T[0-9]{6}Z-[0-9a-f]{8}$");

    /// <summary>Ét led i en linjeadresse.</summary>
        private static Regex Segment() => new("^[A-Za-z0-9_-]{1,64}$");

    public static (Delivery? Value, string? Error) Parse(string raw)
    {
        int colon = raw.IndexOf(':');
        // Catches both a missing colon (-1) and an empty kind (0); splitting at the first colon
        // lets the value itself contain colons.
        if (colon <= 0)
            return (null, $"'to' skal have formen <slags>:<id>, ikke '{raw}'");

        string kind = raw[..colon];
        string value = raw[(colon + 1)..];

        if (kind == LineKind)
        {
            string? reason;
            // The parsed LineRef is only a check and is discarded, so Ref keeps the raw value
            // string.
            return LineRef.TryParse(value, out reason) is null
                ? (null, reason)
                : (new(kind, value), null);
        }

        if (kind != ShareKind)
            return (null, $"trayen kender ikke modtageren '{kind}' — kun Agent Share ('{ShareKind}:') og et samlebånd ('{LineKind}:') kan bruges");

        return InboxId().IsMatch(value)
            ? (new(kind, value), null)
            : (null, "'to' peger ikke på en Agent Share-indbakke");
    }

    internal static bool IsSegment(string s) => Segment().IsMatch(s);

    public override string ToString() => $"{Kind}:{Ref}";
}

/// <summary>Et samlebånds adresse: vejnavnene der vælger ét stykke værk på ét bånd.</summary>
public sealed record LineRef(string Owner, string Project, string LineId, string ColumnId)
{
    public static LineRef? TryParse(string raw, out string? reason)
    {
        // StringSplitOptions.None keeps empty parts, so "a//b/c" gives four parts and then fails
        // the segment check, which needs 1 to 64 characters.
        var parts = raw.Split(['/'], StringSplitOptions.None);
        if (parts.Length != 4)
        {
            reason = "'to' skal have formen line:<owner>/<projekt>/<linje>/<kolonne>";
            return null;
        }
        if (!parts.All(Delivery.IsSegment))
        {
            reason = "et led i linjeadressen indeholder tegn der ikke hører i en adresse";
            return null;
        }
        reason = null;
        return new LineRef(parts[0], parts[1], parts[2], parts[3]);
    }

    public override string ToString() => $"{Owner}/{Project}/{LineId}/{ColumnId}";
}

public sealed record DeliveryTarget(Delivery Delivery, string Id, string Name)
{
    public bool IsLine => Delivery.Kind == Delivery.LineKind;

    /// <summary>
    /// Any kind other than line is labelled as Agent Share.
    /// </summary>
    public string Describe => IsLine ? $"samlebånd · {Name}" : $"Agent Share · {Name}";
}
public sealed record ShareInbox(string Id, string Name, string Kind);
