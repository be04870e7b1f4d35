/*
 * Runs the CLI as a child dotnet process with the given options and the command script after -a,
 * gathering stdout and stderr interleaved into one string. Stdin is closed at once, so the CLI
 * reaches end of input after its commands. An optional trigger text makes the collector send
 * SIGINT once, and after 60 seconds the whole process tree is killed.
 */
using System.Diagnostics;
using System.Text;

namespace BackEnd.Tests;

// Runs BroadcastCli as its users do, from its output folder (where etc/ and the native libraries are).
static class Cli
{
    // interruptOn: send Ctrl+C (SIGINT) once when an output line contains this text
    public static string Run(string commands, string[] options, string interruptOn)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        start.ArgumentList.Add("BroadcastCli.dll");
        foreach (var option in options)
        {
            start.ArgumentList.Add(option);
        }
        start.ArgumentList.Add("-a");
        start.ArgumentList.Add(commands);
        var output = new StringBuilder();
        using var process = new Process { StartInfo = start };
        // Both streams call this handler from reader threads, so the lock keeps appends and the
        // one-shot trigger consistent; clearing interruptOn ensures only one SIGINT is sent.
        DataReceivedEventHandler collect = (sender, e) =>
        {
            lock (output)
            {
                output.Append(e.Data).Append('\n');
                if (interruptOn != null && e.Data != null && e.Data.Contains(interruptOn))
                {
                    interruptOn = null;
                    Process.Start("kill", new[] { "-INT", process.Id.ToString() });
                }
            }
        };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.Start();
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!process.WaitForExit(60000))
        {
            process.Kill(true);
        }
        // The untimed wait also lets the asynchronous readers drain their remaining lines before
        // the output is returned.
        process.WaitForExit();
        lock (output)
        {
            return output.ToString();
        }
    }

    public static string Run(string commands, params string[] options) => Run(commands, options, null);
}
