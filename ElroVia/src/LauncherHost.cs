/*
 * Wraps a launcher executable. Without "--gui" it forwards the arguments and the exit code. With
 * "--gui" it runs one instance per release directory, alongside a loopback HTTP bridge. Main
 * writes the bridge URL, which carries a random per-run token, into the launcher page, starts
 * Serve, then waits for the launcher to exit. Serve reports the shared status held under Gate;
 * "check" starts Check to run the update script, and "restart" after an install runs Restart to
 * swap to the new release.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;

internal static class LauncherHost
{
    static readonly string Release = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// BaseDirectory ends in a separator, so for C:\x\releases\1.2.3\ the two ".." steps give C:\x,
    /// which Restart expects to contain "releases".
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Release, "..", ".."));
    /// <summary>
    /// Every bridge URL starts with this token; requests without it get 404.
    /// </summary>
    static readonly string Token = Guid.NewGuid().ToString("N");
    static readonly object Gate = new object();
    static Process launcher;
    /// <summary>
    /// Takes idle, checking, installed, current, error, restarting or restart_failed; read and
    /// written only under Gate.
    /// </summary>
    static string status = "idle";

    /// <summary>
    /// Returns an empty string when current.json has no x.y.z "version" field.
    /// </summary>
    static string Current() { return Regex.Match(File.ReadAllText(Path.Combine(Root, "current.json")), "\"version\"\\s*:\\s*\"([0-9]+\\.[0-9]+\\.[0-9]+)\"").Groups[1].Value; }

    static void Check()
    {
        string result = "error";
        try
        {
            // The running release's directory name is compared with current.json after the script
            // runs.
            string releaseVersion = new DirectoryInfo(Release).Name;
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(Release, "update-dorviro.ps1") + "\" -UpdateOnly");
            psi.EnvironmentVariables["DORVIRO_INSTALL_ROOT"] = Root;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                // A nonzero exit code or any exception leaves "error".
                if (p.ExitCode == 0) result = Current() != releaseVersion ? "installed" : "current";
            }
        }
        catch (Exception) {}
        lock (Gate) status = result;
    }

    static void Restart()
    {
        try
        {
            string release = Path.Combine(Root, "releases", Current());
            string path = Path.Combine(release, "ElroVia.exe");
            if (!File.Exists(path)) path = Path.Combine(release, "KcdMp_launcher.exe");
            if (!File.Exists(path)) throw new FileNotFoundException();
            // Waits up to 5 seconds for the launcher to close; if it refuses or lingers, the new
            // release is not started and the status becomes restart_failed.
            if (!launcher.HasExited && (!launcher.CloseMainWindow() || !launcher.WaitForExit(5000))) throw new InvalidOperationException("Launcher did not close.");
            Process.Start(new ProcessStartInfo(path, "--gui") { WorkingDirectory = release });
        }
        catch (Exception) { lock (Gate) status = "restart_failed"; }
    }

    static void Serve(TcpListener listener)
    {
        int readByte;
        while (true)
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // Limits how long one stalled client can block the single accept loop.
                    client.ReceiveTimeout = 1500; client.SendTimeout = 1500;
                    using (NetworkStream stream = client.GetStream())
                    {
                        StringBuilder requestLine = new StringBuilder();
                        while (requestLine.Length < 1024 && (readByte = stream.ReadByte()) > 0 && readByte != 10) requestLine.Append((char)readByte);
                        int headerLineLength = 0;
                        // Skips headers until a blank line (an LF with only CR since the previous
                        // LF) or 8192 bytes; any body is never read.
                        for (int i = 0; i < 8192 && (readByte = stream.ReadByte()) > 0; i++)
                        {
                            if (readByte == 10 && headerLineLength == 0) break;
                            headerLineLength = readByte == 10 ? 0 : readByte == 13 ? headerLineLength : headerLineLength + 1;
                        }
                        string[] parts = requestLine.ToString().Split(' ');
                        string target = parts.Length == 3 ? parts[1] : "";
                        // For "GET /<token>/status?t=1 HTTP/1.1" the Substring drops both slashes
                        // and the token, and the query is cut, giving "status".
                        string action = target.StartsWith("/" + Token + "/", StringComparison.Ordinal) && parts[0] == "GET" ? target.Substring(Token.Length + 2).Split('?')[0] : "";
                        string response = "";
                        bool restart = false;
                        lock (Gate)
                        {
                            // A new check is refused while checking, restarting, or once an
                            // install awaits restart.
                            if (action == "check" && status != "checking" && status != "installed" && status != "restarting")
                            {
                                status = "checking";
                                new Thread(Check) { IsBackground = true }.Start();
                            }
                            if (action == "restart" && status == "installed")
                            {
                                status = "restarting";
                                restart = true;
                            }
                            // The body is a script call, so the page can load it with a script
                            // tag; any other action gets an empty 404.
                            if (action == "check" || action == "status" || action == "restart") response = "window.dorviroUpdateStatus(\"" + status + "\");";
                        }
                        byte[] body = Encoding.ASCII.GetBytes("HTTP/1.1 " + (response.Length > 0 ? "200 OK" : "404 Not Found") + "\r\nContent-Type: application/javascript\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + response.Length + "\r\n\r\n" + response);
                        stream.Write(body, 0, body.Length);
                        // Starts only after the reply is written, so the page sees "restarting";
                        // as a foreground thread it keeps the process alive after Main returns.
                        if (restart) new Thread(Restart).Start();
                    }
                }
            }
            catch (SocketException) { return; }
            catch (IOException) { }
        }
    }

    [STAThread]
    static void Main()
    {
        string exe = Path.Combine(Release, "KcdMp_launcher.exe");
        string raw = Environment.CommandLine.TrimStart();
        // Cuts the program path: a quoted path ends at its closing quote, otherwise at the first
        // space; with no arguments, split is at most 0.
        int split = raw.StartsWith("\"") ? raw.IndexOf('"', 1) + 1 : raw.IndexOf(' ');
        raw = split > 0 ? raw.Substring(split).TrimStart() : "";
        if (raw != "--gui")
        {
            using (Process p = Process.Start(new ProcessStartInfo(exe, raw) { WorkingDirectory = Release })) { p.WaitForExit(); Environment.ExitCode = p.ExitCode; }
            return;
        }
        // The name is built from the release path, e.g. C:\X\ becomes C__X_, giving one GUI
        // instance per release directory.
        using (Mutex single = new Mutex(false, "Local\\DORVIRO_GUI_" + Release.ToUpperInvariant().Replace('\\', '_').Replace(':', '_')))
        {
            // An abandoned mutex still counts as acquired.
            try { if (!single.WaitOne(0)) return; } catch (AbandonedMutexException) { }
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            try
            {
                string bridge = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + Token + "/";
                string html = File.ReadAllText(Path.Combine(Release, "dorviro", "launcher.html"));
                // Writes the page without a BOM.
                File.WriteAllText(Path.Combine(Release, "ui", "launcher.html"), html.Replace("__DORVIRO_UPDATE_BRIDGE__", bridge), new UTF8Encoding(false));
                new Thread(() => Serve(listener)) { IsBackground = true }.Start();
                launcher = Process.Start(new ProcessStartInfo(exe, "--gui") { WorkingDirectory = Release });
                launcher.WaitForExit();
            }
            finally { listener.Stop(); single.ReleaseMutex(); }
        }
    }
}
