/*
 * Launches the Python broadcast server script from the stubs folder as a child process on an
 * OS-chosen port, takes its host from the first output line, and exposes the authenticate command
 * and key path that tests paste into CLI scripts or pass to the API. Signal sends Unix signals so
 * a test can pause the server, and Dispose resumes and then kills it.
 */
using System.Diagnostics;

namespace BackEnd.Tests;

// Starts the broadcast server stand-in on a free loopback port with the sample data, and stops it.
sealed class BroadcastServer : IDisposable
{
    /// <summary>
    /// Walks up from the test binary folder to the first ancestor holding
    /// stubs/broadcast_server.py; type initialization throws if none is found.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    public static readonly string KeyPath = Path.Combine(Stubs, "data", "keys");
    public const string Device = "DEVICE1";

    readonly Process mProcess;

    public BroadcastServer(string interval = "0.05")
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(Stubs, "broadcast_server.py"), "--port", "0", "--interval", interval })
        {
            start.ArgumentList.Add(arg);
        }
        mProcess = Process.Start(start);
        // Blocks until the server prints its ready line; the last space-separated word of that
        // line is taken as the host address.
        var ready = mProcess.StandardOutput.ReadLine() ?? throw new InvalidOperationException("server did not start");
        Host = ready.Substring(ready.LastIndexOf(' ') + 1);
    }

    public string Host { get; }

    public string Authenticate => $"authenticate {Host} user serial {Device} {KeyPath}";

    public void Signal(string signal)
    {
        Process.Start("kill", new[] { "-" + signal, mProcess.Id.ToString() }).WaitForExit();
    }

    public void Dispose()
    {
        // Resumes a server a test paused with STOP before killing it.
        Signal("CONT");
        mProcess.Kill();
        mProcess.WaitForExit();
        mProcess.Dispose();
    }

    static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var stubs = Path.Combine(dir.FullName, "stubs");
            if (File.Exists(Path.Combine(stubs, "broadcast_server.py")))
            {
                return stubs;
            }
        }
        throw new DirectoryNotFoundException("stubs/ not found above " + AppContext.BaseDirectory);
    }
}
