/*
 * Keeps a marked block in the hosts file that maps each blocked domain to 0.0.0.0. Writing first
 * strips any existing block and then appends a fresh one, so repeated writes leave a single block.
 * Removal rewrites the file only when a begin marker is present.
 */
namespace SellaLin.Core.Web;

public static class HostsFileBlocker
{
    private const string Begin = "# SellaLin block list begin", End = "# SellaLin block list end";

    public static string HostsPath { get; set; } =
        OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts") : "/etc/hosts";

    public static void Write(IEnumerable<string> domains) =>
        File.WriteAllLines(HostsPath, Others(File.ReadAllLines(HostsPath)).Append(Begin).Concat(domains.Select(d => "0.0.0.0 " + d)).Append(End));

    public static bool Remove(out string problem)
    {
        problem = "";
        try
        {
            var lines = File.ReadAllLines(HostsPath);
            if (lines.Contains(Begin)) File.WriteAllLines(HostsPath, Others(lines));
            return true;
        }
        catch (Exception ex)
        {
            problem = ex.Message;
            return false;
        }
    }

    private static IEnumerable<string> Others(string[] lines) =>
        lines.TakeWhile(line => line != Begin).Concat(lines.SkipWhile(line => line != End).Skip(1));
}

public sealed class WebFilter
{
    public void ReloadBlocklist()
    {
        var domains = Path.Combine(AppPaths.Data, "domains.txt");
        // Turning filtering off, or having no domain list yet, clears the block; a failed removal
        // is ignored here.
        if (Settings.Load().WebFiltering && File.Exists(domains)) HostsFileBlocker.Write(File.ReadLines(domains));
        else HostsFileBlocker.Remove(out _);
    }
}
