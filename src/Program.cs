/*
 * Provides a command-line front end and the Windows service entry point. A recognised first
 * argument runs one task and returns an exit code without starting the host: install or remove the
 * service through sc, scan a path, refresh signatures, or clean the hosts file. Any other first
 * argument falls through to the generic host, which runs ShieldWorker. Exit codes are 0 for
 * success or clean, 1 for failure or threats found, and 2 for bad usage or a missing path.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SellaLin.Core;
using SellaLin.Core.Scanning;
using SellaLin.Core.Updates;
using SellaLin.Core.Web;

namespace SellaLin.Service;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            // Matching is case-insensitive. An unrecognised argument, or the --console flag listed
            // in the help text, has no case here and falls through to start the host.
            switch (args[0].ToLowerInvariant())
            {
                case "--install": return Install();
                case "--uninstall": return Uninstall();
                case "--start": return Sc("start SellaLinService");
                case "--stop": return Sc("stop SellaLinService");
                // A missing path becomes an empty string, which ScanPath answers with a usage
                // message and exit code 2.
                case "--scan": return ScanPath(args.Length > 1 ? args[1] : "");
                case "--update": return UpdateSignatures();
                case "--clean-hosts":
                    return CleanHosts();
                case "--help":
                case "-h":
                    Console.WriteLine("SellaLin Protection Service");
                    Console.WriteLine("  --install    install the service (needs administrator rights)");
                    Console.WriteLine("  --uninstall  remove the service");
                    Console.WriteLine("  --start      start the service");
                    Console.WriteLine("  --stop       stop the service");
                    Console.WriteLine("  --console    run in the foreground instead of as a service (for debugging)");
                    return 0;
            }
        }

        var builder = Host.CreateApplicationBuilder(args);
        // This name must match the one passed to sc in Install, Uninstall and the start/stop
        // cases.
        builder.Services.AddWindowsService(options => options.ServiceName = "SellaLinService");
        builder.Services.AddHostedService<ShieldWorker>();

        try
        {
            // Run blocks until the host stops. A crash is logged and turned into exit code 1.
            builder.Build().Run();
            return 0;
        }
        catch (Exception ex)
        {
            ShieldLog.Log(EventKind.Error, "Service", "The service crashed", ex.ToString());
            return 1;
        }
    }

    // The application cannot edit the machine-wide hosts file, so the
    // elevated service does it on its behalf at the user's request.
    private static int CleanHosts()
    {
        if (HostsFileBlocker.Remove(out var problem))
        {
            Console.WriteLine("The hosts file no longer contains a SellaLin block list.");
            return 0;
        }
        Console.WriteLine("Could not clean the hosts file: " + problem);
        return 1;
    }

    private static int UpdateSignatures()
    {
        var updater = new SignatureUpdater();
        var progress = new Progress<string>(feed => Console.WriteLine("  fetching " + feed + "..."));
        // Blocks until every feed has been tried, reporting each feed name through the progress
        // callback as it is fetched.
        var report = updater.UpdateAsync(progress).GetAwaiter().GetResult();
        Console.WriteLine();
        foreach (var feed in report.Feeds)
            Console.WriteLine($"  {(feed.Ok ? "ok  " : "fail")}  {feed.Name,-34} {(feed.Ok ? feed.Entries.ToString("N0") + " entries" : feed.Error)}");
        Console.WriteLine($"\n{report.TotalDomains:N0} domains, {report.TotalHashes:N0} hashes, took {report.Duration.TotalSeconds:F0}s");
        // Succeeds if at least one feed worked, even when others failed.
        return report.AnySuccess ? 0 : 1;
    }

    private static int ScanPath(string target)
    {
        if (target.Length == 0)
        {
            Console.WriteLine("usage: SellaLin.Service --scan <file or folder>");
            return 2;
        }
        using var engine = new ScanEngine();
        Console.WriteLine("Windows engine (AMSI): " + (engine.WindowsEngineAvailable ? "available" : "unavailable - " + engine.WindowsEngineProblem));
        Console.WriteLine($"Hash signatures: {engine.Hashes.Count}, behaviour rules: {engine.Heuristics.Count}");
        if (File.Exists(target))
        {
            // A null hit means the file is clean. A single file is always scanned with deep set.
            var hit = engine.ScanFile(target, deep: true);
            Console.WriteLine(hit == null ? "CLEAN  " + target : $"THREAT {hit.Level} {hit.Name} [{hit.Source}]  {target}\n       {hit.Detail}");
            return hit != null ? 1 : 0;
        }
        if (!Directory.Exists(target))
        {
            Console.WriteLine("Not found: " + target);
            return 2;
        }
        var result = engine.Scan(ScanType.Folder, new[] { target }, CancellationToken.None);
        foreach (var hit in result.Threats)
            Console.WriteLine($"THREAT {hit.Level} {hit.Name} [{hit.Source}]  {hit.Path}\n       {hit.Detail}");
        // The colons are escaped because a TimeSpan custom format treats them as literals only
        // when escaped.
        Console.WriteLine($"{result.FilesScanned} files scanned, {result.Threats.Count} threats, {result.Duration:hh\\:mm\\:ss}");
        return result.Threats.Count > 0 ? 1 : 0;
    }

    /// <summary>
    /// ProcessPath can be null, so the path is rebuilt from the base directory.
    /// </summary>
    private static string ExePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SellaLin.Service.exe");

    private static int Install()
    {
        // sc requires a space after each "=". The binary path is quoted so a path containing
        // spaces stays one argument. If create fails, nothing after it runs.
        var rc = Sc($"create SellaLinService binPath= \"{ExePath}\" start= auto DisplayName= \"SellaLin Protection Service\"");
        if (rc != 0) return rc;
        Sc("description SellaLinService \"SellaLin: real-time malware protection, web filtering and ransomware shield\"");
        // Resets the failure count after 86400 seconds and restarts after 5, 10 and then 30
        // seconds.
        Sc("failure SellaLinService reset= 86400 actions= restart/5000/restart/10000/restart/30000");
        Sc("start SellaLinService");
        Console.WriteLine("The service has been installed and started.");
        return 0;
    }

    private static int Uninstall()
    {
        // The stop result is ignored so the delete still runs when the service was not running.
        Sc("stop SellaLinService");
        var rc = Sc("delete SellaLinService");
        Console.WriteLine(rc == 0 ? "The service has been removed." : "The service could not be removed.");
        return rc;
    }

    private static int Sc(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("sc", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Process.Start returns null when no process was started.
            if (process == null) return 1;
            Console.Write(process.StandardOutput.ReadToEnd());
            Console.Write(process.StandardError.ReadToEnd());
            // If sc is still running after 30 seconds, reading ExitCode throws, and the catch
            // returns 1.
            process.WaitForExit(30000);
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Could not run sc: " + ex.Message);
            return 1;
        }
    }
}
