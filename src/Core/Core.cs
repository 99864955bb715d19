/*
 * Shared pieces that every other part reads: the data folder all file paths are built from, an
 * append-only tab-separated event log, and settings read from settings.json in that folder. When
 * the file is absent, or deserializes to null, the built-in defaults are used instead.
 */
using System.Text.Json;

namespace SellaLin.Core;

public enum EventKind { Info, Warning, Error }

public static class AppPaths
{
    /// <summary>
    /// Tests assign a temporary folder here, which moves every file the program reads or writes.
    /// </summary>
    public static string Data { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SellaLin");
}

public static class ShieldLog
{
    /// <summary>
    /// Serializes appends so that lines from callers on different threads do not interleave.
    /// </summary>
    private static readonly Lock Gate = new();

    public static void Log(EventKind kind, string source, string message, string? detail = null)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(AppPaths.Data);
            File.AppendAllText(Path.Combine(AppPaths.Data, "events.log"), $"{DateTime.Now:s}\t{kind}\t{source}\t{message}\t{detail}\n");
        }
    }
}

public record Feed(string Name, string Url, bool Hashes);

public sealed class Settings
{
    public bool RealTimeProtection { get; set; } = true;
    public bool WebFiltering { get; set; } = true;
    public string[] WatchFolders { get; set; } = [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)];
    public Feed[] Feeds { get; set; } =
    [
        new("Hosts", "https://raw.githubusercontent.com/StevenBlack/hosts/master/hosts", false),
        new("SHA-256", "https://bazaar.abuse.ch/export/txt/sha256/recent/", true)
    ];

    public static Settings Load()
    {
        var path = Path.Combine(AppPaths.Data, "settings.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new()
            : new();
    }
}
