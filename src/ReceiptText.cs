using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// The text a person reads before saying yes. Per the contract: spell out
/// the source, title, what the recipe does, the hostnames it will act on,
/// its steps, and where the result goes before asking to run or install.
/// Deliberately noun-heavy and literal.
/// </summary>
public static class ReceiptText
{
    /// <summary>
    /// The browser path. Takes the whole <c>ProfileChoice</c> so the
    /// decisions the tray made (create, widen, reuse) are named with their
    /// host names attached, and the delivery section is added when there is
    /// a target.
    /// </summary>
    public static string Body(FetchedRecipe fetched, ProfileChoice choice, bool replaces, DeliveryTarget? deliverTo = null)
    {
        return Body(fetched, choice.Profile, choice.Reason, replaces, choice.NewHosts, deliverTo, choice.WidenHosts);
    }

    public static string Body(FetchedRecipe fetched,
                              string? profile,
                              string? profileReason,
                              bool replaces,
                              IReadOnlyList<string>? newHosts = null,
                              DeliveryTarget? deliverTo = null,
                              IReadOnlyList<string>? widenHosts = null)
    {
        var doc = fetched.Recipe.Document;
        var hosts = RecipeFolder.Hosts(doc).Concat(fetched.Recipe.DeclaredHosts).Distinct(StringComparer.Ordinal).ToList();
        var verbs = Guards.VerbsIn(doc).ToList();
        var writes = verbs.Where(v => !Guards.ReadVerbs.Contains(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var sb = new StringBuilder();
        sb.AppendLine($"Kilde      : {fetched.Request.Owner}/{fetched.Request.Repo}");
        sb.AppendLine($"Commit     : {fetched.Request.Sha}");
        sb.AppendLine($"Opskrift   : {fetched.Request.Slug}.json");
        sb.AppendLine($"Hedder     : {OneLine(fetched.Recipe.Title)}");
        if (OneLine(fetched.Recipe.Description) is { } d)
        {
            sb.AppendLine($"Gør        : {d}");
        }
        sb.AppendLine();

        if (newHosts is not null && profile is not null)
        {
            sb.AppendLine("Profil     : " + profile + " — NY, oprettes ved ja med adgang til " + string.Join(", ", newHosts));
        }
        else
        {
            sb.AppendLine("Profil     : " + (profile ?? "kan ikke vælges"));
        }
        // Say the *direction* of every decision, not just the outcome. An
        // existing profile the recipe widens is a different thing from a
        // new one and from a plain reuse; the receipt says so rather than
        // leave the user to infer it from the host list.
        if (newHosts is null && profile is not null && widenHosts is not null && widenHosts.Count > 0)
        {
            sb.AppendLine("             UDVIDES ved ja: profilen findes og kan have logins, men må");
            sb.AppendLine("             ikke nå disse værter. Siger du ja, må den nå dem fremover:");
            foreach (var h in widenHosts)
            {
                sb.AppendLine($"               - {h}");
            }
        }
        if (profile is null && profileReason is not null)
        {
            sb.AppendLine($"             {profileReason.Replace("\n", " ")}");
        }
        sb.AppendLine($"Værter     : {(hosts.Count == 0 ? "(ingen adresser i opskriften)" : string.Join(", ", hosts))}");
        sb.AppendLine($"Trin       : {string.Join(" → ", verbs)}");
        sb.AppendLine(writes.Count == 0
            ? "Karakter   : kun læsning — den kan køre uden nogen tilstede"
            : "Karakter   : handler (" + string.Join(", ", writes) + ") — venter på et menneske undervejs");

        foreach (var line in VaultRefs.ReceiptLines(doc))
        {
            sb.AppendLine(OneLine(line));
        }

        if (profile is not null)
        {
            sb.AppendLine($"Aftryk     : {fetched.Fingerprint(profile)[..16]}");
        }

        if (fetched.Request.Params.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Fra siden  :");
            foreach (var (key, value) in fetched.Request.Params)
            {
                sb.AppendLine($"  {key} = {value}");
            }
        }

        if (deliverTo is not null)
        {
            sb.AppendLine();
            sb.AppendLine($"Sendes til : {deliverTo.Describe}");
            // Word it from the one distinction the target carries: a line
            // gets a card, anything else means the results leave the machine.
            sb.AppendLine(deliverTo.IsLine
                ? "             der oprettes et kort på samlebåndet, når kørslen er færdig"
                : "             filerne og resultatet forlader maskinen, når kørslen er færdig");
        }
        sb.AppendLine();
        sb.AppendLine(replaces ? "Erstatter den " + fetched.Request.Slug + ".json du allerede har i mappen." : "Lægges i " + TrayPaths.RecipesDir + " og kan derefter køres fra menuen.");
        sb.AppendLine();
        sb.AppendLine("Du bliver spurgt hver gang en side beder om dette — et ja her");
        sb.AppendLine("giver ikke platformen lov til at køre opskriften af sig selv.");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The inbox path. An inbox order is a <i>separate</i> code path from the
    /// paste one: it names the bridge when there is one, what approving does
    /// to the profile, a <c>From</c> line, the parameters the sender supplied,
    /// where answers go, and the fingerprint. Sender-supplied text is kept to
    /// one line each.
    /// </summary>
    public static string Inbox(InboxOrder order, ProfileChoice choice, string fingerprint)
    {
        var local = order.Recipe;
        var doc = local.Document;
        // The host list is the recipe's own addresses unioned with the
        // declared hosts, so the lines below show what the profile will be
        // asked to reach before the person agrees.
        var hosts = RecipeFolder.Hosts(doc).Concat(local.DeclaredHosts).Distinct(StringComparer.Ordinal).ToList();
        var verbs = Guards.VerbsIn(doc).ToList();
        var writes = verbs.Where(v => !Guards.ReadVerbs.Contains(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("En opskrift er kommet i trayens Agent Share-indbakke og vil køre på denne maskine.");
        sb.AppendLine();

        // A cross-host order names where the bridge was found, in the lines
        // the bridge request itself supplies.
        if (order.Bridge is { } remote)
        {
            foreach (var line in remote.ReceiptLines())
            {
                sb.AppendLine(line);
            }
            sb.AppendLine();
        }

        // Name what approving actually does to the profile this time — a new
        // profile or the allowlist of an existing one — as a consent change,
        // never as a done decision.
        if (choice.NewHosts is { } created && choice.Profile is { } newName)
        {
            sb.AppendLine($"NY PROFIL  : siger du ja, oprettes profilen '{newName}'.");
            sb.AppendLine("             Den er ny og tom — ingen logins, ingen cookies — og må");
            sb.AppendLine("             kun nå disse værter, nu og fremover:");
            foreach (var h in created)
            {
                sb.AppendLine($"               - {h}");
            }
            sb.AppendLine("             Siger du nej, oprettes intet.");
            sb.AppendLine();
        }
        else if (choice.WidenHosts is { Count: > 0 } widened && choice.Profile is { } existingName)
        {
            sb.AppendLine($"UDVIDES    : siger du ja, må profilen '{existingName}' fremover også nå");
            sb.AppendLine("             disse værter. Profilen findes og kan have logins:");
            foreach (var h in widened)
            {
                sb.AppendLine($"               - {h}");
            }
            sb.AppendLine("             Siger du nej, røres profilen ikke, og opskriften køres ikke.");
            sb.AppendLine();
        }

        sb.AppendLine($"Fra        : {OneLine(order.Share.From) ?? "ukendt afsender"} (share {OneLine(order.Share.Id)})");
        sb.AppendLine($"Hedder     : {OneLine(local.Title)}");
        if (OneLine(local.Description) is { } d)
        {
            sb.AppendLine($"Gør        : {d}");
        }
        sb.AppendLine("Profil     : " + choice.Profile + (choice.NewHosts is not null ? " (NY — se øverst)" : choice.WidenHosts is { Count: > 0 } ? " (UDVIDES — se øverst)" : null));
        sb.AppendLine($"Værter     : {(hosts.Count == 0 ? "(ingen adresser i opskriften)" : string.Join(", ", hosts))}");
        sb.AppendLine($"Trin       : {string.Join(" → ", verbs)}");
        sb.AppendLine(writes.Count == 0
            ? "Karakter   : kun læsning"
            : "Karakter   : handler (" + string.Join(", ", writes) + ") — venter på et menneske undervejs");

        foreach (var line in VaultRefs.ReceiptLines(doc))
        {
            sb.AppendLine(OneLine(line));
        }

        // The tail: what the sender supplied and what answers go to.
        if (order.Params.Count > 0)
        {
            sb.AppendLine("Fra afsender (holdes mod profilens værter, spørges ikke om igen):");
            foreach (var (key, value) in order.Params)
            {
                sb.AppendLine($"  {OneLine(key)} = {OneLine(value)}");
            }
        }
        sb.AppendLine($"Svar til   : {order.ReplyTo ?? "afsenderens egen indbakke, hvis den kan findes"}");
        sb.AppendLine($"Aftryk     : {fingerprint[..16]}");

        sb.AppendLine();
        sb.AppendLine("Godkend den kun hvis du selv har bedt om den. Et ja huskes for netop");
        sb.AppendLine("denne opskrift på denne profil; ændres opskriften, spørges du igen.");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// One display line from sender-supplied text — control characters and
    /// line/paragraph separators become spaces, so content cannot
    /// impersonate receipt lines above it.
    /// <c>OneLine(null)</c> is null, so a display helper can drop a line
    /// outright.
    /// </summary>
    internal static string? OneLine(string? value) =>
        value is null ? null : new string(value.Select(c => char.IsControl(c) || c is '\u2028' or '\u2029' ? ' ' : c).ToArray());
}
