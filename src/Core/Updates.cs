/*
 * Downloads every configured feed, parses each one into either domain names or SHA-256 digests,
 * and merges them into two sets. If at least one feed succeeded, it rewrites domains.txt and
 * hashes.txt and records the time in update.json. If every feed failed, the previous files stay as
 * they were. Each feed's failure is recorded in the report rather than thrown.
 */
using System.Text.Json;

namespace SellaLin.Core.Updates;

public record FeedResult(string Name, bool Ok, int Entries, string? Error);
public record UpdateState(DateTime LastUpdate);

public record UpdateReport(List<FeedResult> Feeds, int TotalDomains, int TotalHashes, TimeSpan Duration)
{
    public bool AnySuccess => Feeds.Any(f => f.Ok);
}

public sealed class SignatureUpdater
{
    private static readonly HttpClient Http = new();
    private static string StatePath => Path.Combine(AppPaths.Data, "update.json");

    public static UpdateState ReadState() =>
        File.Exists(StatePath) ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(StatePath))! : new(default);

    public async Task<UpdateReport> UpdateAsync(IProgress<string>? progress, CancellationToken cancellationToken = default)
    {
        var start = DateTime.Now;
        var feeds = new List<FeedResult>();
        HashSet<string> domains = [], hashes = [];
        foreach (var feed in Settings.Load().Feeds)
        {
            progress?.Report(feed.Name);
            try
            {
                var entries = (await Http.GetStringAsync(feed.Url, cancellationToken)).Split('\n')
                    .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                    .Where(words => words.Length > 0 && !words[0].StartsWith('#'))
                    .Select(words => feed.Hashes ? words[0].ToLowerInvariant() : words[^1])
                    .Where(entry => !feed.Hashes || entry.Length == 64 && entry.All(char.IsAsciiHexDigit)).ToList();
                (feed.Hashes ? hashes : domains).UnionWith(entries);
                // Entries counts the parsed lines of this feed, before the set removes duplicates
                // across feeds.
                feeds.Add(new(feed.Name, true, entries.Count, null));
            }
            catch (Exception ex)
            {
                feeds.Add(new(feed.Name, false, 0, ex.Message));
            }
        }
        var report = new UpdateReport(feeds, domains.Count, hashes.Count, DateTime.Now - start);
        // Feeds that failed contribute nothing, so a partial success writes files without their
        // entries.
        if (report.AnySuccess)
        {
            Directory.CreateDirectory(AppPaths.Data);
            File.WriteAllLines(Path.Combine(AppPaths.Data, "domains.txt"), domains);
            File.WriteAllLines(Path.Combine(AppPaths.Data, "hashes.txt"), hashes);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new UpdateState(DateTime.Now)));
        }
        return report;
    }
}
