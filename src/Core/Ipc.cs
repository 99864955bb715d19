/*
 * Serves one-line text requests over a named pipe. "status" reports settings, the signature count
 * and the last update time, while "scan <path>" runs a deep scan and returns one line per threat
 * plus a summary. Each connection gets exactly one request and one reply before its stream is
 * disposed. Dispose cancels the token, which ends the connection wait and the loop.
 */
using System.IO.Pipes;
using System.Text;
using SellaLin.Core.Engine;
using SellaLin.Core.Scanning;
using SellaLin.Core.Updates;

namespace SellaLin.Core.Ipc;

public sealed class IpcServer(ShieldEngine engine) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();

    public void Start() => Task.Run(Listen);

    private async Task Listen()
    {
        // At most two server instances may share this pipe name.
        NamedPipeServerStream Open() => new("SellaLin", PipeDirection.InOut, 2);
        var pipe = Open();
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
                // Binding the connected stream to a using variable disposes it at the end of this
                // iteration, after the reply is written.
                await using var connected = pipe;
                // A second instance keeps the socket open for a client connecting meanwhile.
                pipe = Open();
                // A client that disconnects without sending a line yields null, which is answered
                // as an empty request, that is "unknown request".
                var request = await new StreamReader(connected).ReadLineAsync();
                await connected.WriteAsync(Encoding.UTF8.GetBytes(Answer(request ?? "") + "\n"));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                ShieldLog.Log(EventKind.Error, "Ipc", "A request failed", ex.Message);
            }
        }
        pipe.Dispose();
    }

    private string Answer(string request)
    {
        if (request == "status")
        {
            var settings = Settings.Load();
            return $"realtime={settings.RealTimeProtection} web={settings.WebFiltering} hashes={engine.Scanner.Hashes.Count} updated={SignatureUpdater.ReadState().LastUpdate:s}";
        }
        if (!request.StartsWith("scan ")) return "unknown request";
        // request[5..] strips "scan ", so "scan /tmp/q" scans "/tmp/q". The scan runs inside the
        // listen loop, so other clients wait until it finishes.
        var result = engine.Scanner.Scan(ScanType.Folder, [request[5..]], _stop.Token);
        return string.Concat(result.Threats.Select(t => $"{t.Level} {t.Name} [{t.Source}] {t.Path}\n"))
            + $"{result.FilesScanned} files scanned, {result.Threats.Count} threats";
    }

    public void Dispose() => _stop.Cancel();
}
