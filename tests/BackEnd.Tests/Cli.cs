using System.Diagnostics;

namespace BackEnd.Tests;

// Runs BroadcastCli as its users do, from its output folder (where etc/ and the native libraries are).
static class Cli
{
    public static string Run(string commands, params string[] options)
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
        using var process = Process.Start(start);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(60000))
        {
            process.Kill(true);
        }
        return output.Result + error.Result;
    }
}
