/*
 * End-to-end tests that redirect the data folder and the hosts path into a fresh temporary folder.
 * They then drive the command-line entry point, the background worker and the pipe server against
 * it. Each test prepares files with Put and checks the printed output, exit codes or resulting
 * files.
 */
using System.IO.Pipes;
using System.Net;
using SellaLin.Core;
using SellaLin.Core.Web;
using SellaLin.Service;
using Xunit;

public class ServiceTests
{
    private const string Hash = "e783c014ef7d0145e31390f03514b758ea983bd1bd0bd892e16022792d48aaf3"; // of "test threat"
    /// <summary>
    /// xUnit builds a new instance for each test, so this initializer points the static data folder
    /// at a new temporary folder every time.
    /// </summary>
    private readonly string _dir = AppPaths.Data = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The seeded "a b" line checks that existing hosts entries survive block rewrites.
    /// </summary>
    public ServiceTests() => HostsFileBlocker.HostsPath = Put("/hosts", "a b\n");

    private string Put(string name, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_dir + name)!);
        File.WriteAllText(_dir + name, text);
        return _dir + name;
    }

    private string Read(string name) => File.ReadAllText(_dir + name);

    /// <summary>
    /// Captures whatever Main prints by replacing Console.Out, and returns it with the exit code.
    /// </summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        return (Program.Main(args), output.ToString());
    }

    private static string Ask(string request)
    {
        using var pipe = new NamedPipeClientStream("SellaLin");
        pipe.Connect(5000);
        new StreamWriter(pipe) { AutoFlush = true }.WriteLine(request);
        // ReadToEnd completes because the server disposes its end after one reply.
        return new StreamReader(pipe).ReadToEnd();
    }

    [Fact]
    public void Help() => Assert.Contains("--console", Run("--help").Output);

    [Fact]
    public void Scan()
    {
        Put("/hashes.txt", Hash);
        Put("/s/r/b", "VSSADMIN Delete Shadows");
        Put("/s/h/.c", "test threat");
        // Put returns ".../s/a", and [..^2] cuts "/a", giving ".../s". Three files are counted. b
        // matches the shadow-copy rule despite its case, .c matches the hash, and the empty file a
        // is clean.
        Assert.Contains("3 files scanned, 2 threats", Run("--scan", Put("/s/a", "")[..^2]).Output);
    }

    [Fact]
    public void Update()
    {
        using var server = new HttpListener { Prefixes = { "http://127.0.0.1:48765/" } };
        server.Start();
        Task.Run(() =>
        {
            while (true) server.GetContext().Response.Close(System.Text.Encoding.UTF8.GetBytes("#c\n\n0.0.0.0 a.b\n" + Hash.ToUpper() + " c.d"), false);
        });
        // The third feed targets a port with no listener, so it fails while the two others
        // succeed.
        Put("/settings.json", """{"feeds":[{"url":"http://127.0.0.1:48765"},{"url":"http://127.0.0.1:48765","hashes":true},{"url":"http://127.0.0.1:1"}]}""");
        Assert.Contains("refused", Run("--update").Output);
        Assert.Equal("a.b\nc.d\n" + Hash + "\n", Read("/domains.txt") + Read("/hashes.txt"));
    }

    [Fact]
    public void CleanHosts()
    {
        Put("/domains.txt", "a.b");
        new WebFilter().ReloadBlocklist();
        // The second reload checks that the block is replaced, not duplicated.
        new WebFilter().ReloadBlocklist();
        Assert.Equal("a b\n# SellaLin block list begin\n0.0.0.0 a.b\n# SellaLin block list end\n", Read("/hosts"));
        Assert.Equal(0, Run("--clean-hosts").Code);
        Assert.Equal("a b\n", Read("/hosts"));
        // A directory as the hosts path makes reading fail, so --clean-hosts must exit with 1.
        HostsFileBlocker.HostsPath = _dir;
        Assert.Equal(1, Run("--clean-hosts").Code);
    }

    [Fact]
    public async Task Service()
    {
        Put("/hashes.txt", Hash);
        Put("/domains.txt", "a.b");
        Put("/settings.json", $$"""{"watchFolders":["{{_dir}}/w"],"feeds":[]}""");
        Put("/w/s/x", "");
        var worker = new ShieldWorker();
        await worker.StartAsync(default);
        // Waits for the worker's initial settings pass to write the block list.
        SpinWait.SpinUntil(() => Read("/hosts").Contains("a.b"), 5000);
        var threat = Put("/w/s/t", "test threat");
        // The watcher should move the matching file into quarantine, so its original path
        // disappears.
        Assert.True(SpinWait.SpinUntil(() => !File.Exists(threat), 5000));
        Assert.Contains("hashes=1", Ask("status"));
        // The quarantine folder holds only the moved file, which the deep scan flags again.
        Assert.Contains("1 files scanned, 1 threats", Ask("scan " + _dir + "/Quarantine"));
        Assert.Equal("unknown request\n", Ask("x"));
        Put("/settings.json", "{\"webFiltering\":false}");
        // The test expects the running worker to notice the new settings and clear the block.
        Assert.True(SpinWait.SpinUntil(() => !Read("/hosts").Contains("a.b"), 5000));
        await worker.StopAsync(default);
    }

    [Fact]
    public void Install()
    {
        // The stubs path is relative to the test's working directory, and the trailing colon joins
        // it to the existing PATH as a Unix separator.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../stubs:") + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("TMPDIR", _dir);
        Assert.Equal(0, Run("--install").Code);
        Assert.Equal(0, Run("--uninstall").Code);
    }
}
