/*
 * Exercises the Message container: adding and reading each field type, updating, erasing and
 * clearing, the MessageException cases for missing, mistyped or duplicate fields, and a DateTime
 * serialization round trip.
 */
using CyveLia.Datafeed.MD;
using MDDateTime = CyveLia.Datafeed.MD.DateTime;

namespace BackEnd.Tests;

public class MessageTests
{
    [Fact]
    public void FieldsOfEveryTypeReadBackAndUpdate()
    {
        var msg = new Message();
        var epoch = new EpochNS();
        epoch.SetEpochInMilliseconds(1765000000123);
        msg.AddChar(1750, 'T');
        msg.AddInt(1, 42);
        msg.AddInt64(1409, 1L << 40);
        msg.AddFloat(2, 1.5f);
        msg.AddDouble(509, 101.25);
        msg.AddString(4, "AAPL-USA");
        msg.AddBuffer(3, new byte[] { 1, 2, 3 });
        msg.AddEpochNS(1674, epoch);
        msg.AddDateTime(5, new MDDateTime(20261210, 93000, -5));

        // Field ids come back in insertion order, not sorted.
        Assert.Equal(new ushort[] { 1750, 1, 1409, 2, 509, 4, 3, 1674, 5 }, msg.GetFieldIds());
        Assert.Equal('T', msg.GetChar(1750));
        Assert.Equal(42, msg.GetInt(1));
        Assert.Equal(1L << 40, msg.GetInt64(1409));
        Assert.Equal(1.5f, msg.GetFloat(2));
        Assert.Equal(101.25, msg.GetDouble(509));
        Assert.Equal("AAPL-USA", msg.GetString(4));
        Assert.Equal(new byte[] { 1, 2, 3 }, msg.GetBuffer(3));
        Assert.Equal(epoch, msg.GetEpochNS(1674));
        var stored = msg.GetDateTime(5);
        // DateTime keeps date, time and exchange GMT offset as given, compared together as one
        // tuple.
        Assert.Equal((20261210, 93000, (short)-5), (stored.GetDate(), stored.GetTime(), stored.GetExchangeGmtOffset()));
        Assert.True(msg.GetSize() > 0);

        msg.UpdateString(4, "MSFT-USA");
        // Id 609 was never added, yet reading it back after UpdateDouble succeeds.
        msg.UpdateDouble(609, 7.5);
        Assert.Equal("MSFT-USA", msg.GetString(4));
        Assert.Equal(7.5, msg.GetDouble(609));
        msg.Erase(new ushort[] { 1, 2 });
        Assert.False(msg.Exists(1));
        // Nine fields added, one more through the update, minus two erased leaves eight.
        Assert.Equal(8UL, msg.FieldCount());
        msg.Clear();
        Assert.True(msg.Empty());
    }

    [Fact]
    public void MissingMistypedOrDuplicateFieldsThrow()
    {
        var msg = new Message();
        msg.AddInt(1, 7);

        // Reading the original value last shows the failed calls left the message unchanged;
        // AddInt on an existing id counts as a duplicate.
        Assert.Throws<MessageException>(() => msg.GetInt(2));
        Assert.Throws<MessageException>(() => msg.GetInt64(1));
        Assert.Throws<MessageException>(() => msg.GetString(1));
        Assert.Throws<MessageException>(() => msg.AddInt(1, 8));
        Assert.Throws<MessageException>(() => msg.Erase(2));
        Assert.Equal(7, msg.GetInt(1));
    }

    [Fact]
    public void DateTimeSurvivesSerialization()
    {
        var original = new MDDateTime(20261210, 153045, 60);

        var bytes = MDDateTime.Serialize(original);
        var copy = MDDateTime.Deserialize(bytes);

        // The serialized form is 64 bytes long.
        Assert.Equal(64, bytes.Length);
        Assert.Equal(20261210, copy.GetDate());
        Assert.Equal(153045, copy.GetTime());
        Assert.Equal((short)60, copy.GetExchangeGmtOffset());
    }
}
