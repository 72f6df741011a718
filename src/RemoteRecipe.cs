/*
 * Downloads a single recipe over HTTPS from the one allowed host, caps its size, and runs it
 * through RecipeFolder.Parse before anything is written. FetchAsync returns either a FetchedRecipe
 * holding the raw text or an error message. Install then writes that exact text to the recipe's
 * target path, the same path Parse was given. CheckParams is separate: it validates parameters
 * supplied with a request against the recipe's declared params.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>Henter en opskrift fra raw.githubusercontent.com, med et loft over størrelsen.</summary>
public static class RemoteRecipe
{
    /// <summary>
    /// The cap applies twice: to an announced Content-Length and to the bytes actually read.
    /// </summary>
    public const int MaxBytes = 262144;

    public const string AllowedHost = "raw.githubusercontent.com";

    /// <summary>Parametre fra en adresse skal findes i opskriften og må ikke være hemmeligheder.</summary>
    public static string? CheckParams(LocalRecipe recipe, IReadOnlyDictionary<string, string> given)
    {
        var declared = recipe.Document["params"] as JsonObject;
        // Every supplied name must match an object under params; when no names are supplied the
        // method returns null, meaning accepted.
        foreach (var name in given.Keys)
        {
            if (declared?[name] is not JsonObject param)
                return "opskriften har ingen parameter der hedder '" + name + "'";
            // Only a JSON true marks a secret; the string "true" does not.
            if (param["secret"] is JsonValue secret && secret.GetValueKind() == JsonValueKind.True)
                return "'" + name + "' er en hemmelighed og kan ikke komme fra en adresse";
        }

        return null;
    }

    public static async Task<(FetchedRecipe? Fetched, string? Error)> FetchAsync(
        HttpClient http, ProtocolRequest request, CancellationToken ct, string? recipeBase = null)
    {
        // Rejects anything but an absolute https URL on AllowedHost before any request is made;
        // the host comparison ignores case.
        if (!Uri.TryCreate(request.BytesUrl, UriKind.Absolute, out var url) || url.Scheme != "https" ||
            !string.Equals(url.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
            return (null, "trayen henter kun opskrifter fra raw.githubusercontent.com");
        // A configured base serves the same path from another server, e.g. one on this machine.
        if (!string.IsNullOrEmpty(recipeBase)) url = new Uri(recipeBase!.TrimEnd('/') + url.AbsolutePath);

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the size checks below run
            // before the body is read.
            response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation that ct did not request is reported as a timeout, while a
            // cancellation through ct still propagates.
            return (null, "raw.githubusercontent.com svarede ikke i tid");
        }
        catch (HttpRequestException ex)
        {
            return (null, "kunne ikke nå raw.githubusercontent.com: " + ex.Message);
        }

        using (response)
        {
            // 404 is checked before the general status test so that a missing file gets a message
            // naming the slug, repo and commit.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return (null, $"der ligger ingen 'recipes/{request.Slug}.json' i {request.Owner}/{request.Repo} på commit {request.ShortSha}.\n\n" +
                              "Er repoet offentligt, og er linket fra den commit der står på siden?");
            if (!response.IsSuccessStatusCode)
                return (null, $"{AllowedHost} svarede {(int)response.StatusCode} {response.ReasonPhrase}");

            // Content-Length can be absent, so this only catches an oversized announcement; the
            // read loop enforces the cap either way.
            if (response.Content.Headers.ContentLength is long announced && announced > MaxBytes)
                return (null, $"opskriften opgiver {announced} byte; loftet er {MaxBytes} byte");

            string text;
            try
            {
                using var stream = await response.Content.ReadAsStreamAsync(ct);
                // One spare byte detects overflow: a body of exactly 262144 bytes fits, while
                // filling all 262145 bytes means the body exceeds MaxBytes.
                var buffer = new byte[MaxBytes + 1];
                var filled = 0;
                while (filled < buffer.Length)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(filled), ct);
                    // ReadAsync returns 0 at end of stream, and a partial read just advances
                    // filled.
                    if (read == 0) break;
                    filled += read;
                }

                if (filled > MaxBytes)
                    return (null, $"opskriften er større end loftet på {MaxBytes / 1024} KB");
                text = Encoding.UTF8.GetString(buffer, 0, filled);
            }
            catch (HttpRequestException ex)
            {
                return (null, "hentningen knækkede: " + ex.Message);
            }
            catch (IOException ex)
            {
                return (null, "hentningen knækkede: " + ex.Message);
            }

            // Parse is given the install path, so the recipe's Path already points where Install
            // will write it.
            var (recipe, error) = RecipeFolder.Parse(text, request.Slug, TargetPath(TrayPaths.RecipesDir, request.Slug));
            if (recipe is null)
                return (null, error);

            return (new FetchedRecipe(request, recipe, text), null);
        }
    }

    public static string TargetPath(string recipesDir, string slug) =>
        Path.Combine(recipesDir, slug + ".json");

    public static void Install(string recipesDir, FetchedRecipe fetched)
    {
        Directory.CreateDirectory(recipesDir);
        // Writes the downloaded text as received and overwrites an existing file for the same
        // slug.
        File.WriteAllText(TargetPath(recipesDir, fetched.Request.Slug), fetched.Text);
    }
}
