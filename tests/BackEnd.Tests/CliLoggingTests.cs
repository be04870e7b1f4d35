/*
 * Checks where the CLI sends its log lines: to a new .log file in the output folder without -c, to
 * the printed custom callback fields while set_custom_logging is on, plus latency bucket reports
 * and settings that require a consumer.
 */
using System.Text.RegularExpressions;

namespace BackEnd.Tests;

public class CliLoggingTests
{
    [Fact]
    public void WithoutConsoleLoggingTheClientWritesALogFileAndVerboseAddsDebugLines()
    {
        using var server = new BroadcastServer();
        // Lists existing log files so the one this run creates can be isolated with Except;
        // Assert.Single fails if zero or several new files appear.
        var before = Directory.GetFiles(AppContext.BaseDirectory, "*.log");

        var output = Cli.Run($"create 1 1; {server.Authenticate}; connect; login; verbose_logging true; subscribe AAPL-USA; sleep 1; " +
                             "verbose_logging false; set_custom_logging true; unsubscribe AAPL-USA; set_custom_logging false; quit");

        var log = Assert.Single(Directory.GetFiles(AppContext.BaseDirectory, "*.log").Except(before));
        var text = File.ReadAllText(log);
        File.Delete(log);
        Assert.Contains("INFO [toolkit.c:", text);
        Assert.Contains("Authenticated user with " + server.Host, text);
        Assert.Matches(@"DEBUG \[toolkit.c:\d+\] Received market message for topic AAPL-USA", text);
        // While custom logging is on, the unsubscribe line goes to the callback printout on stdout
        // instead of the file, as the next assertions show.
        Assert.DoesNotContain("Unsubscribed from AAPL-USA", text);
        Assert.Contains("Verbose logging enabled", output);
        Assert.Contains("Filename: toolkit.c\nText: Unsubscribed from AAPL-USA\nTime: ", output);
        Assert.Contains("Level: LOG_INFO\nLine: ", output);
        Assert.DoesNotContain("INFO [toolkit.c:", output);
    }

    [Fact]
    public void LatencyTrackingLogsEachBucket()
    {
        using var server = new BroadcastServer();

        var output = Cli.Run($"create 1 1; {server.Authenticate}; connect; login; set_latency_tracking true 1; subscribe MSFT-USA; sleep 2; " +
                             "set_latency_tracking false; quit", "-c");

        Assert.Contains("Enabled latency tracking with 1s bucket interval", output);
        Assert.Matches(@"Latency bucket of 1s: count=[1-9]\d* avg=\d+us max=\d+us", output);
        Assert.Contains("Disabled latency tracking", output);
    }

    [Fact]
    public void TimeoutAndHeartbeatSettingsNeedAConsumer()
    {
        // The first set_heartbeat_interval comes before create and must be refused; the unparsable
        // x falls back to the previously set value 2.
        var output = Cli.Run("set_heartbeat_interval 2; create 1 1; set_heartbeat_interval 2; set_heartbeat_timeout x; " +
                             "set_snapshot_timeout 60; set_command_timeout 5; quit", "-c");

        Assert.Contains("No consumer exists, use create command first", output);
        Assert.Contains("Set heartbeat interval to 2", output);
        Assert.Contains("Failed to parse uint x, using 2", output);
        Assert.Contains("Set snapshot timeout to 60", output);
        Assert.Contains("Set command timeout to 5", output);
    }
}
