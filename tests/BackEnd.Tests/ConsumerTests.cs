/*
 * Uses the FEConsumer API directly against a local broadcast server: prefix-based callback routing
 * with dispatch, the order of events from asynchronous calls, log file errors, logging callback
 * timestamps and the heartbeat timeout. LoggedIn performs the synchronous authenticate, connect
 * and login sequence most tests need, asserting each step, and DispatchUntil calls Dispatch(100)
 * repeatedly until a condition holds or ten seconds pass.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using CyveLia.Datafeed;

namespace BackEnd.Tests;

public class ConsumerTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    static FEConsumer LoggedIn(BroadcastServer server, int workers = 1)
    {
        var consumer = new FEConsumer(1, workers);
        Assert.Equal(Error.NoError, consumer.Authenticate(server.Host, "user", "serial", BroadcastServer.Device, "", "", BroadcastServer.KeyPath, false));
        Assert.Equal(Error.NoError, consumer.Connect());
        Assert.Equal(Error.NoError, consumer.LogIn());
        return consumer;
    }

    static void DispatchUntil(FEConsumer consumer, Func<bool> done)
    {
        var deadline = DateTime.UtcNow + Wait;
        // The condition is checked before each pump, and timing out is not an error here; the
        // caller's assertions report what was missing.
        while (!done() && DateTime.UtcNow < deadline)
        {
            consumer.Dispatch(100);
        }
    }

    [Fact]
    public void MessagesGoToTheMostSpecificRegisteredPrefix()
    {
        using var server = new BroadcastServer();
        using var consumer = LoggedIn(server, 2);
        var specific = new ConcurrentQueue<string>();
        var general = new ConcurrentQueue<string>();
        Assert.True(consumer.Authenticated && consumer.Connected && consumer.LoggedIn);

        // AAPL and the empty prefix set up the routing; a second AAPL registration must fail with
        // FE_E_INVAL as a duplicate.
        Assert.Equal(Error.NoError, consumer.RegisterCallback("AAPL", (topic, msg) => specific.Enqueue(topic), out Socket _));
        Assert.Equal(Error.NoError, consumer.RegisterCallback("", (topic, msg) => general.Enqueue(topic), out Socket _));
        Assert.Equal(Error.ErrorCode.FE_E_INVAL, consumer.RegisterCallback("AAPL", (topic, msg) => { }, out Socket _).Code);
        Assert.Equal(Error.NoError, consumer.Subscribe("AAPL-USA", FEConsumer.SnapshotMode.NO_SNAPSHOT, FEConsumer.DataMode.DELAYED));
        Assert.Equal(Error.NoError, consumer.Subscribe("MSFT-USA", FEConsumer.SnapshotMode.NO_SNAPSHOT, FEConsumer.DataMode.REALTIME));
        // Waits for at least three topics on each callback, so the routing assertions below are
        // not met by empty queues.
        DispatchUntil(consumer, () => specific.Count > 2 && general.Count > 2);

        Assert.True(consumer.IsSubscribed("AAPL-USA"));
        // AAPL-USA matches both prefixes but must reach only the longer one; MSFT-USA matches only
        // the empty prefix.
        Assert.All(specific, topic => Assert.Equal("AAPL-USA", topic));
        Assert.All(general, topic => Assert.Equal("MSFT-USA", topic));
        Assert.NotEmpty(specific);
        Assert.NotEmpty(general);

        // After AAPL is unregistered, a second unregister and its notify socket lookup fail with
        // FE_E_NOT_FOUND, and AAPL-USA traffic must fall back to the empty-prefix callback.
        Assert.Equal(Error.NoError, consumer.UnregisterCallback("AAPL"));
        Assert.Equal(Error.ErrorCode.FE_E_NOT_FOUND, consumer.UnregisterCallback("AAPL").Code);
        Assert.Equal(Error.ErrorCode.FE_E_NOT_FOUND, consumer.GetNotifySocket("AAPL", out Socket _).Code);
        DispatchUntil(consumer, () => general.Contains("AAPL-USA"));
        Assert.Contains("AAPL-USA", general);

        // Disconnecting also drops the subscriptions, so IsSubscribed turns false.
        Assert.Equal(Error.NoError, consumer.Disconnect());
        Assert.False(consumer.Connected);
        Assert.False(consumer.IsSubscribed("AAPL-USA"));
    }

    [Fact]
    public void AsyncCallsReportTheirOutcomeAsEventsThenDataFlows()
    {
        using var server = new BroadcastServer();
        using var consumer = new FEConsumer(1, 1);
        var events = new BlockingCollection<Event>();
        var received = new ConcurrentQueue<string>();
        consumer.EventCb = e => events.Add(e);
        consumer.RegisterCallback("", (topic, msg) => received.Enqueue(topic), out Socket _);

        consumer.AuthenticateAsync(server.Host, "user", BroadcastServer.Device, "", "", BroadcastServer.KeyPath, false);
        consumer.ConnectAsync();
        consumer.LogInAsync();
        consumer.SubscribeAsync("MSFT-USA", FEConsumer.SnapshotMode.REQUIRE_SNAPSHOT, FEConsumer.DataMode.CANNED);
        consumer.SubscribeAsync("NOPE-USA", FEConsumer.SnapshotMode.NO_SNAPSHOT, FEConsumer.DataMode.DELAYED);
        var seen = new List<Event>();
        // Collects events until both SUBSCRIBE outcomes have arrived, or stops after ten seconds
        // with no event.
        while (seen.Count(e => e.Type == Event.EventType.SUBSCRIBE) < 2 && events.TryTake(out var e, Wait))
        {
            seen.Add(e);
        }
        DispatchUntil(consumer, () => received.Count > 0);

        // SNAPSHOT_COMPLETE is removed before comparing, so only the outcome events are checked
        // against call order, with CONNECTION_CHANGED expected before CONNECT.
        seen.RemoveAll(e => e.Type == Event.EventType.SNAPSHOT_COMPLETE);
        Assert.Equal(new[] { Event.EventType.AUTHENTICATE, Event.EventType.CONNECTION_CHANGED, Event.EventType.CONNECT,
                             Event.EventType.LOGIN, Event.EventType.SUBSCRIBE, Event.EventType.SUBSCRIBE }, seen.Select(e => e.Type));
        Assert.All(seen.Take(5), e => Assert.Equal(Error.NoError, e.Err));
        var connected = seen[1].ConnectionChangedResults(out bool isConnected);
        Assert.Equal(Error.NoError, connected);
        Assert.True(isConnected);
        // A copied event keeps its values and its Id, while separate calls get distinct Ids.
        var subscribed = new Event(seen[4]);
        Assert.Equal("MSFT-USA", subscribed.GetValue("Topic"));
        Assert.Equal(seen[4].Id, subscribed.Id);
        Assert.NotEqual(seen[3].Id, seen[4].Id);
        // The NOPE-USA subscribe fails with FE_E_NOT_FOUND, carries only its Topic value, and
        // asking it for connection results yields FE_E_INVAL because it is not a connection event.
        Assert.Equal(Error.ErrorCode.FE_E_NOT_FOUND, seen[5].Err.Code);
        Assert.Equal("Topic=NOPE-USA", seen[5].GetAllValues());
        Assert.False(seen[5].HasValue("Connected"));
        Assert.Equal(Error.ErrorCode.FE_E_INVAL, seen[5].ConnectionChangedResults(out _).Code);
        Assert.Contains("MSFT-USA", received);
    }

    [Fact]
    public void LogFileThatCannotBeOpenedIsReported()
    {
        var err = FEConsumer.LogOpen(Path.Combine(BroadcastServer.Stubs, "no-such-folder", "client.log"), true);

        Assert.Equal(Error.ErrorCode.FE_E_RESOURCE, err.Code);
        Assert.Contains("no-such-folder", err.Description);
    }

    [Fact]
    public void LoggingCallbackMessagesCarryTheirSubSecondTime()
    {
        using var server = new BroadcastServer();
        var times = new ConcurrentQueue<(int Milliseconds, int Microseconds)>();
        // LoggingCb is static, so it is reset in finally to stop later tests from feeding this
        // queue.
        FEConsumer.LoggingCb = message => times.Enqueue((message.Milliseconds, message.Microseconds));
        try
        {
            using var consumer = LoggedIn(server);
        }
        finally
        {
            FEConsumer.LoggingCb = null;
        }

        Assert.True(times.Count >= 3);
        // Milliseconds must equal Microseconds divided by 1000, e.g. 123456 µs gives 123 ms, so
        // both describe the same sub-second offset.
        Assert.All(times, time => Assert.Equal(time.Microseconds / 1000, time.Milliseconds));
    }

    [Fact]
    public void SilentServerIsDroppedAfterTheHeartbeatTimeout()
    {
        using var server = new BroadcastServer();
        using var consumer = LoggedIn(server);
        var events = new BlockingCollection<Event>();
        consumer.EventCb = e => events.Add(e);
        // A 1-second heartbeat with a 2-second timeout; SIGSTOP then freezes the server so it
        // stops answering without closing the connection.
        consumer.HeartbeatIntervalSec = 1;
        consumer.HeartbeatTimeoutSec = 2;

        server.Signal("STOP");
        Event lost = null;
        while (lost == null && events.TryTake(out var e, Wait))
        {
            // Other events are skipped until a CONNECTION_CHANGED with Connected=false arrives.
            lost = e.Type == Event.EventType.CONNECTION_CHANGED && e.GetValue("Connected") == "false" ? e : null;
        }

        Assert.NotNull(lost);
        Assert.False(consumer.Connected);
        // Once dropped, a subscribe must be refused with FE_E_INVAL.
        Assert.Equal(Error.ErrorCode.FE_E_INVAL, consumer.Subscribe("AAPL-USA", FEConsumer.SnapshotMode.NO_SNAPSHOT, FEConsumer.DataMode.DELAYED).Code);
    }
}
