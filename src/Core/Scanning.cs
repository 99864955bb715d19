/*
 * Finds threats in files in up to three stages. ScanFile first hashes the whole file with SHA-256
 * and looks the digest up in the set loaded from hashes.txt; a shallow call stops there. A deep
 * call then searches the bytes, read as Latin-1 text, for each heuristic phrase without regard to
 * case, and finally hands the buffer to the Windows AMSI engine if it initialized. Scan walks the
 * given folders recursively, deep-scans every file and keeps the first hit for each file.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SellaLin.Core.Scanning;

public enum ScanType { Folder }
public enum ThreatLevel { Low, High }
public record Heuristic(string Name, ThreatLevel Level, string Text);
public record ThreatHit(string Name, ThreatLevel Level, string Source, string Detail, string Path);
public record ScanResult(List<ThreatHit> Threats, int FilesScanned, TimeSpan Duration);

public sealed class ScanEngine : IDisposable
{
    /// <summary>
    /// AMSI context handle, meaningful only when WindowsEngineAvailable is true.
    /// </summary>
    private readonly IntPtr _amsi;

    /// <summary>
    /// Replaced as a whole by Reload; it holds one hex digest per line of hashes.txt.
    /// </summary>
    public HashSet<string> Hashes { get; private set; } = [];
    public List<Heuristic> Heuristics { get; } =
    [
        new("Ransom.ShadowCopyDelete", ThreatLevel.High, "vssadmin delete shadows"),
        new("HackTool.CredentialDump", ThreatLevel.High, "sekurlsa::logonpasswords"),
        new("EICAR-Test-File", ThreatLevel.Low, "EICAR-STANDARD-ANTIVIRUS-TEST-FILE")
    ];
    public bool WindowsEngineAvailable { get; }
    public string WindowsEngineProblem { get; } = "";

    public ScanEngine()
    {
        // Signatures load before AMSI starts, so the hash check still works where AMSI cannot be
        // initialized.
        Reload();
        try
        {
            // Where the amsi library cannot be loaded, the call throws. A failing HRESULT also
            // throws here. Both cases are caught below, leaving the engine unavailable with the
            // reason recorded.
            Marshal.ThrowExceptionForHR(AmsiInitialize("SellaLin", out _amsi));
            WindowsEngineAvailable = true;
        }
        catch (Exception ex) { WindowsEngineProblem = ex.Message; }
    }

    public void Reload()
    {
        var path = Path.Combine(AppPaths.Data, "hashes.txt");
        // Lines are stored exactly as read, so only lines that equal the lower-case hex produced
        // by ScanFile can match. A missing file gives an empty set.
        Hashes = File.Exists(path) ? File.ReadLines(path).ToHashSet() : [];
    }

    public ThreatHit? ScanFile(string path, bool deep)
    {
        byte[] data;
        // Unreadable, locked or vanished files are reported as clean instead of aborting the
        // caller.
        try { data = File.ReadAllBytes(path); }
        catch { return null; }
        var hash = Convert.ToHexStringLower(SHA256.HashData(data));
        if (Hashes.Contains(hash)) return new("Malware.Signature", ThreatLevel.High, "signatures", hash, path);
        if (!deep) return null;
        // Latin-1 maps each byte to exactly one char and never rejects a byte, so ASCII phrases
        // can be found inside binary files.
        var text = Encoding.Latin1.GetString(data);
        foreach (var rule in Heuristics)
            if (text.Contains(rule.Text, StringComparison.OrdinalIgnoreCase))
                return new(rule.Name, rule.Level, "behaviour rules", rule.Text, path);
        // A call that returns 0 with a result of 32768 or more counts as a detection. This stage
        // is reached only when the hash and heuristic stages found nothing.
        if (WindowsEngineAvailable && AmsiScanBuffer(_amsi, data, (uint)data.Length, path, IntPtr.Zero, out var result) == 0 && result >= 32768)
            return new("AMSI detection", ThreatLevel.High, "AMSI", "result " + result, path);
        return null;
    }

    public ScanResult Scan(ScanType type, string[] paths, CancellationToken ct)
    {
        var start = DateTime.Now;
        // AttributesToSkip = 0 includes hidden and system files, which the default options would
        // skip. Directories that cannot be opened are passed over.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
        var threats = new List<ThreatHit>();
        var count = 0;
        // A folder path is enumerated recursively, an existing file is scanned on its own, and any
        // other path adds nothing.
        foreach (var file in paths.SelectMany(p => Directory.Exists(p) ? Directory.EnumerateFiles(p, "*", options) : File.Exists(p) ? [p] : []))
        {
            // Cancellation is checked between files; the partial result is still returned, with
            // the count so far.
            if (ct.IsCancellationRequested) break;
            count++;
            if (ScanFile(file, deep: true) is { } hit) threats.Add(hit);
        }
        return new(threats, count, DateTime.Now - start);
    }

    public void Dispose()
    {
        if (WindowsEngineAvailable) AmsiUninitialize(_amsi);
    }

    [DllImport("amsi", CharSet = CharSet.Unicode)]
    private static extern int AmsiInitialize(string appName, out IntPtr context);

    [DllImport("amsi", CharSet = CharSet.Unicode)]
    private static extern int AmsiScanBuffer(IntPtr context, byte[] buffer, uint length, string contentName, IntPtr session, out int result);

    [DllImport("amsi")]
    private static extern void AmsiUninitialize(IntPtr context);
}
