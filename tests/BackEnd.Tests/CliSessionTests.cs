/*
 * Drives full CLI sessions against a local broadcast server process and checks the printed output:
 * connection steps and events, field dumps, subscription state, statistics lines, gap reports,
 * error replies, recovery windows and file requests. Each test starts its own server, runs one
 * semicolon-separated command script and matches plain text or regular expressions in the combined
 * output.
 */
using System.Text.RegularExpressions;

namespace BackEnd.Tests;

public class CliSessionTests
{
    [Fact]
    public void SessionPrintsEventsFieldsStatsAndEachStep()
    {
        using var server = new BroadcastServer();

        var output = Cli.Run($"create 1 1; {server.Authenticate}; connect; login; subscribe AAPL-USA true; sleep 1; " +
                             "is_subscribed AAPL-USA; stats_once; unsubscribe AAPL-USA; is_subscribed AAPL-USA; disconnect; destroy; quit",
                             "-c", "-m", "-i", "-d", "AAPL");

        Assert.Contains("Creating dispatch thread for topics starting with \"AAPL\"", output);
        Assert.Contains("Creating dispatch thread for topics starting with \"\"", output);
        Assert.Contains("Authenticated successfully", output);
        Assert.Contains("Connected successfully", output);
        Assert.Contains("Received event of type CONNECTION_CHANGED (No Error) Connected=true", output);
        Assert.Contains("Logged in successfully", output);
        Assert.Contains("Received event of type SNAPSHOT_COMPLETE (No Error) Topic=AAPL-USA", output);
        Assert.Contains("Topic = AAPL-USA", output);
        Assert.Contains("DESCRIPTION: Apple Inc", output);
        // The trailing newline pins the value to exactly 231.5, not a longer number starting with
        // it.
        Assert.Contains("BID: 231.5\n", output);
        Assert.Contains("MESSAGE_TYPE: T", output);
        Assert.Contains("Subscribed to AAPL-USA: True", output);
        // tmsgs must be at least one, with space padding allowed inside the brackets.
        Assert.Matches(@"tmsgs: \[ *[1-9]\d*\]", output);
        Assert.Contains("Unsubscribed from AAPL-USA", output);
        Assert.Contains("Subscribed to AAPL-USA: False", output);
        Assert.Contains("Disconnected successfully", output);
        Assert.Contains("Consumer destroyed successfully", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void StatsPrintEverySecondUntilCtrlC()
    {
        using var server = new BroadcastServer();

        var output = Cli.Run($"create 1 1; {server.Authenticate}; connect; login; subscribe MSFT-USA; stats; unsubscribe MSFT-USA; quit",
                             new[] { "-c" }, "tmsgs:");

        Assert.Matches(@"tmsgs: \[ *\d+\] msg/sec: \[ *\d+\] tgaps: \[ *0\] gaps/sec: \[ *0\] Mb/sec: \[ *\d+\] avg Mb/sec: \[ *\d+\] lat: \[ *\d+\] hw: \[ *\d+\]", output);
        Assert.Contains("Unsubscribed from MSFT-USA", output);
    }

    [Fact]
    public void StatsPrintTheSlowestMessageOverTheThreshold()
    {
        // The 0.01 interval makes the server send faster, and -s 0 sets a zero threshold so a
        // slowest message is printed after a stats line; the optional "> " allows a prompt before
        // it.
        using var server = new BroadcastServer("0.01");

        var output = Cli.Run($"create 1 1; {server.Authenticate}; connect; login; subscribe MSFT-USA; sleep 1; stats_once; sleep 1; stats_once; quit",
                             "-c", "-s", "0");

        Assert.Matches(@"tmsgs: \[ *[1-9]\d*\][^\n]*\n(> )?Topic = MSFT-USA\nTime Received = \d+\n", output);
    }

    [Fact]
    public void GapsInTheSequenceArePrintedAndCountedOncePerMissingMessage()
    {
        using var server = new BroadcastServer();

        var output = Cli.Run($"create 1 1; {server.Authenticate}; connect; login; subscribe VOD-LON; sleep 1; unsubscribe VOD-LON; sleep 1; stats_once; quit", "-c", "-g");

        // Each printed gap skips two sequence numbers (from 2 to 5 misses 3 and 4), so the total
        // gap counter must equal twice the number of printed gaps.
        var gaps = Regex.Matches(output, "Gap for VOD-LON, latest seq = 5, previous seq = 2").Count;
        Assert.True(gaps > 0, output);
        Assert.Matches($@"tgaps: \[ *{2 * gaps}\]", output);
    }

    [Fact]
    public void SessionErrorsAreAnsweredNotThrown()
    {
        using var server = new BroadcastServer();

        // The script fails step by step: a device with no key file, an unreachable port, connect
        // before authenticating, login before connecting, then an unknown topic and unrecognized
        // subscribe arguments.
        var output = Cli.Run($"create 1 1; authenticate {server.Host} user serial NODEVICE {BroadcastServer.KeyPath}; " +
                             "authenticate 127.0.0.1:1 user serial DEVICE1 " + BroadcastServer.KeyPath + "; connect; " +
                             $"{server.Authenticate}; login; connect; login; subscribe NOPE-USA; subscribe AAPL-USA true canned; " +
                             "subscribe AAPL-USA false sideways; unsubscribe MSFT-USA; quit", "-c");

        Assert.Contains("Error FE_E_NOT_FOUND while trying to authenticate: Unable to open key file", output);
        Assert.Contains("Error FE_E_RESOURCE while trying to authenticate: Unable to reach server 127.0.0.1:1", output);
        Assert.Contains("Error FE_E_INVAL while trying to connect: Not authenticated", output);
        Assert.Contains("Error FE_E_INVAL while trying to log in: Not connected", output);
        Assert.Contains("Error FE_E_NOT_FOUND while trying to subscribe to NOPE-USA: Unknown topic NOPE-USA", output);
        Assert.Contains("DataMode argument \"sideways\" not recognized, using default (DELAYED)", output);
        // Both AAPL-USA subscribes must succeed, the second using the default data mode after
        // rejecting 'sideways'; the anchored multiline match counts only whole lines.
        Assert.Equal(2, Regex.Matches(output, "^Subscribed to AAPL-USA$", RegexOptions.Multiline).Count);
        Assert.Contains("Error FE_E_NOT_FOUND while trying to unsubscribe from MSFT-USA: Not subscribed to MSFT-USA", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void RecoverDeliversOnlyTheWindowOnTheRecoveryCallback()
    {
        using var server = new BroadcastServer();

        var output = Cli.Run($"create 1 1; {server.Authenticate}; connect; login; " +
                             "recover AAPL-USA 2026-12-01T14:30:01 2026-12-01T14:30:02 delayed; sleep 1; " +
                             "recover NOPE-USA 2026-12-01T14:30:01 2026-12-01T14:30:02 delayed; " +
                             "recover AAPL-USA 2026-12-01 2026-12-01T14:30:02 delayed; quit", "-c", "-m");

        Assert.Contains("Received event of type RECOVERY_COMPLETE (No Error) Topic=AAPL-USA", output);
        // Only the recover window's messages, sequence numbers 2 and 3 in order, may be printed;
        // the later recovers fail on an unknown topic and on a date without a time.
        var sequences = Regex.Matches(output, @"FDS_SEQ_NUM: (\d+)").Select(m => m.Groups[1].Value);
        Assert.Equal(new[] { "2", "3" }, sequences);
        Assert.Contains("Error FE_E_NOT_FOUND while trying to recover: Unknown topic NOPE-USA", output);
        Assert.Contains("Cannot parse datetime 2026-12-01, format is yyyy-MM-ddTHH:mm:ss", output);
    }

    [Fact]
    public void RequestFilePrintsTheServersFileOrTheError()
    {
        using var server = new BroadcastServer();

        var output = Cli.Run($"create 1 1; {server.Authenticate}; connect; login; request_file exchanges.txt; request_file missing.txt; quit", "-c");

        // The file is printed after a "name:" header line, verbatim with its comment line and tab
        // separators.
        Assert.Contains("exchanges.txt:\n# Exchanges served by the broadcast server stand-in\nCME\tChicago Mercantile Exchange\tUSD", output);
        Assert.Contains("Error FE_E_NOT_FOUND while requesting file: Unknown file missing.txt", output);
    }
}
