/*
 * Copies the built out/ tree into a fresh temp folder, replaces release 1.0.0's game launcher with
 * a shell script that records its arguments and pid, then runs ElroVia.exe, DORVIRO.exe and the
 * DORVIRO.ps1 update script as child processes. Feed zips the copy's own release under a chosen
 * version and serves it from a local python http.server, with current.json pointing at it, so
 * updates install from loopback only. The GUI tests read the bridge address from the rewritten
 * launcher.html and poll its check, status and restart endpoints through Until. Dispose kills the
 * recorded launcher pids and the tracked processes, then deletes the copy.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// Runs the built exes under mono in a copy of out/, with stubs/ first on PATH, as a user does.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Climbs four folders from the test assembly's directory (the bin/configuration/framework
    /// nesting under tests/) to reach the repository root.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Update runs this stub directly rather than finding powershell through PATH.
    /// </summary>
    static readonly string PowerShell = Path.Combine(Repo, "stubs/WindowsPowerShell/v1.0/powershell.exe");
    static readonly HttpClient Http = new HttpClient();
    // The game launcher of the copy: records its arguments and pid; waits with --gui, else exits 7.
    const string TestLauncher = "#!/bin/sh\nprintf '%s\\n' \"$@\" > launcher.args\necho $$ > launcher.pid\n[ \"$1\" = --gui ] && exec sleep 600\nexit 7\n";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own copy.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "dorviro-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Tests index into this list: when Feed runs first, its server is element 0 and the GUI is
    /// element 1; otherwise the GUI is element 0.
    /// </summary>
    readonly List<Process> started = new List<Process>();

    public LauncherTests()
    {
        // root does not exist yet, so cp -a makes root itself the copy of out/ rather than a
        // folder containing it.
        Run("cp", "-a", Path.Combine(Repo, "out"), root).WaitForExit();
        // ElroVia then starts this script in place of the game launcher, so its arguments, pid and
        // exit code 7 can be observed.
        File.WriteAllText(Path.Combine(Release("1.0.0"), "KcdMp_launcher.exe"), TestLauncher);
    }

    public void Dispose()
    {
        // A restart writes launcher.pid into the new release folder too, so every release is
        // searched; ArgumentException means that pid is already gone.
        foreach (string pid in Directory.GetFiles(root, "launcher.pid", SearchOption.AllDirectories))
            try { Process.GetProcessById(int.Parse(File.ReadAllText(pid))).Kill(); } catch (ArgumentException) { }
        // Kill(true) takes the whole process tree; InvalidOperationException is thrown when the
        // process has already exited.
        foreach (Process p in started) { try { p.Kill(true); } catch (InvalidOperationException) { } }
        Directory.Delete(root, true);
    }

    string Release(string version) { return Path.Combine(root, "releases", version); }

    static Process Run(string file, params string[] args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true };
        // Puts stubs/ ahead of the inherited PATH so stub commands win over system ones; stdout is
        // redirected so Update can capture it.
        psi.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + psi.Environment["PATH"];
        return Process.Start(psi);
    }

    static void Until(Func<bool> condition)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Polls every 200 ms and fails the test once 60 seconds have passed.
        while (!condition()) { Assert.True(clock.Elapsed.TotalSeconds < 60, "timed out"); Thread.Sleep(200); }
    }

    static int FreePort()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped before returning, so
        // nothing is listening there until a caller binds it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    /// <summary>
    /// Resets current.json to version 1.0.0 with the given feed; the URL is inserted without JSON
    /// escaping.
    /// </summary>
    void SetFeed(string feed) { File.WriteAllText(Path.Combine(root, "current.json"), "{\"version\": \"1.0.0\", \"feed\": \"" + feed + "\"}"); }

    // Serves the copy's release 1.0.0 as the given version from a feed of its own.
    void Feed(string version)
    {
        string feed = Directory.CreateDirectory(Path.Combine(root, "feed")).FullName;
        // Archives every top-level entry of release 1.0.0, so the zip reproduces that release
        // under the new version number.
        Run("python3", new[] { "-m", "zipfile", "-c", Path.Combine(feed, version + ".zip") }.Concat(Directory.GetFileSystemEntries(Release("1.0.0"))).ToArray()).WaitForExit();
        File.WriteAllText(Path.Combine(feed, "latest.json"), "{\"version\": \"" + version + "\"}");
        int port = FreePort();
        started.Add(Run("python3", "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", feed));
        // Waits until the server accepts a TCP connection so the script never reaches a feed that
        // is not yet up.
        Until(() => { try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch (SocketException) { return false; } });
        SetFeed("http://127.0.0.1:" + port + "/");
    }

    string Current() { return File.ReadAllText(Path.Combine(root, "current.json")); }

    (int, string) Update(params string[] args)
    {
        Process p = Run(PowerShell, new[] { "-File", Path.Combine(root, "launcher", "DORVIRO.ps1") }.Concat(args).ToArray());
        // Reads stdout to the end before waiting, since a full pipe would otherwise block the
        // child and WaitForExit would never return.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    // Starts ElroVia.exe --gui of release 1.0.0 and returns the bridge address written into its page.
    string Gui()
    {
        started.Add(Run("mono", Path.Combine(Release("1.0.0"), "ElroVia.exe"), "--gui"));
        // The test launcher writes launcher.pid once ElroVia has started it, and the page is read
        // only after that.
        Until(() => File.Exists(Path.Combine(Release("1.0.0"), "launcher.pid")));
        return Regex.Match(File.ReadAllText(Path.Combine(Release("1.0.0"), "ui", "launcher.html")), "\"(http://127\\.0\\.0\\.1:[0-9]+/[0-9a-f]{32}/)\"").Groups[1].Value;
    }

    static string Get(string url) { return Http.GetStringAsync(url).Result; }

    static HttpStatusCode Send(HttpMethod method, string url) { return Http.Send(new HttpRequestMessage(method, url)).StatusCode; }

    /// <summary>
    /// Status, check and restart all answer with this JavaScript call carrying the state.
    /// </summary>
    static string Status(string status) { return "window.dorviroUpdateStatus(\"" + status + "\");"; }

    /// <summary>
    /// Leaves the GUI running with 1.0.1 installed and returns its bridge address, ready for
    /// restart tests.
    /// </summary>
    string Installed()
    {
        Feed("1.0.1");
        string bridge = Gui();
        Get(bridge + "check");
        Until(() => Get(bridge + "status") == Status("installed"));
        return bridge;
    }

    [Fact]
    public void ElroViaPassesArgumentsToTheLauncherAndReturnsItsExitCode()
    {
        Process p = Run("mono", Path.Combine(Release("1.0.0"), "ElroVia.exe"), "one", "two three");
        p.WaitForExit();
        Assert.Equal(7, p.ExitCode);
        Assert.Equal(new[] { "one", "two three" }, File.ReadAllLines(Path.Combine(Release("1.0.0"), "launcher.args")));
    }

    [Fact]
    public void DorviroRunsItsScriptThroughPowerShellAndClosesWhenItEnds()
    {
        // The replacement script leaves a ran file behind and prints a progress line.
        File.WriteAllText(Path.Combine(root, "launcher", "DORVIRO.ps1"), "New-Item ran -ItemType File\n'DORVIRO: downloading 9.9.9...'\n");
        Process p = Run("mono", Path.Combine(root, "DORVIRO.exe"));
        Assert.True(p.WaitForExit(60000));
        Assert.True(File.Exists(Path.Combine(root, "launcher", "ran")));
    }

    [Fact]
    public void UpdateScriptInstallsANewerReleaseAndWithUpdateOnlyStartsNothing()
    {
        Feed("1.0.1");
        // Kept so the test can assert that installing leaves the feed unchanged.
        string feed = JsonDocument.Parse(Current()).RootElement.GetProperty("feed").GetString();
        (int code, string output) = Update("-UpdateOnly");
        Assert.Equal(0, code);
        Assert.Contains("DORVIRO: downloading 1.0.1...", output);
        Assert.True(File.Exists(Path.Combine(Release("1.0.1"), "dorviro", "launcher.html")));
        JsonElement current = JsonDocument.Parse(Current()).RootElement;
        Assert.Equal("1.0.1", current.GetProperty("version").GetString());
        Assert.Equal(feed, current.GetProperty("feed").GetString());
        // Gives any wrongly started launcher time to write launcher.args before asserting it is
        // absent.
        Thread.Sleep(3000);
        Assert.False(File.Exists(Path.Combine(Release("1.0.1"), "launcher.args")));
    }

    [Fact]
    public void UpdateScriptWithTheSameVersionChangesNothingStartsTheGuiAndFailsWithoutServer()
    {
        Feed("1.0.0");
        string before = Current();
        Assert.Equal(0, Update("-UpdateOnly").Item1);
        Assert.Equal(before, Current());
        Assert.Single(Directory.GetDirectories(Path.Combine(root, "releases")));
        Assert.Equal(0, Update().Item1);
        Until(() => File.Exists(Path.Combine(Release("1.0.0"), "launcher.args")));
        Assert.Equal("--gui", File.ReadAllText(Path.Combine(Release("1.0.0"), "launcher.args")).Trim());
        // Nothing listens on this port, so the download fails and the script must exit non-zero.
        SetFeed("http://127.0.0.1:" + FreePort() + "/");
        Assert.NotEqual(0, Update("-UpdateOnly").Item1);
    }

    [Theory]
    [InlineData("1.0.1", "installed")]
    [InlineData("1.0.0", "current")]
    [InlineData(null, "error")]
    public void BridgeCheckRunsTheUpdateAndReportsItsOutcome(string version, string outcome)
    {
        // A null version points the feed at a port with no server, which should end in error.
        if (version != null) Feed(version); else SetFeed("http://127.0.0.1:" + FreePort() + "/");
        string bridge = Gui();
        Assert.Equal(Status("checking"), Get(bridge + "check"));
        Until(() => Get(bridge + "status") != Status("checking"));
        Assert.Equal(Status(outcome), Get(bridge + "status"));
    }

    [Fact]
    public void BridgeAnswersStatusOnlyToGetWithTheTokenAndRestartNeedsAnInstall()
    {
        string bridge = Gui();
        Assert.DoesNotContain("__DORVIRO_UPDATE_BRIDGE__", File.ReadAllText(Path.Combine(Release("1.0.0"), "ui", "launcher.html")));
        Assert.Equal(Status("idle"), Get(bridge + "status"));
        // Dropping the last 33 characters removes the token and its slash, leaving only the server
        // root, which must answer 404.
        Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, bridge.Substring(0, bridge.Length - 33) + "status"));
        Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Post, bridge + "status"));
        // Without an install, restart only reports idle and must leave the launcher running.
        Assert.Equal(Status("idle"), Get(bridge + "restart"));
        Thread.Sleep(1000);
        Assert.False(started[0].HasExited);
    }

    [Fact]
    public void BridgeRestartClosesTheLauncherAndStartsTheNewRelease()
    {
        string bridge = Installed();
        Assert.Equal(Status("restarting"), Get(bridge + "restart"));
        Until(() => File.Exists(Path.Combine(Release("1.0.1"), "launcher.pid")));
        Assert.True(File.Exists(Path.Combine(Release("1.0.1"), "ui", "launcher.html")));
        // started[1] is the old ElroVia, which must exit once the new release is running.
        Assert.True(started[1].WaitForExit(10000));
    }

    [Fact]
    public void BridgeRestartFailsWhenTheNewReleaseHasNoExe()
    {
        string bridge = Installed();
        File.Delete(Path.Combine(Release("1.0.1"), "ElroVia.exe"));
        File.Delete(Path.Combine(Release("1.0.1"), "KcdMp_launcher.exe"));
        Get(bridge + "restart");
        Until(() => Get(bridge + "status") == Status("restart_failed"));
        // A failed restart must keep the old GUI alive.
        Assert.False(started[1].HasExited);
    }
}
