/*
 * Checks the field map built by the parameterless constructor: lookup by id and by name with their
 * types, the full field list, and failures for a folder without a map file or an unknown id.
 */
using CyveLia.Datafeed;

namespace BackEnd.Tests;

public class FieldMapTests
{
    [Fact]
    public void ShippedMapFindsFieldsByIdAndByName()
    {
        var map = new FieldMap();

        var byId = map.GetField(BroadcastFieldId.MSG_GENESIS);
        Assert.Equal("MSG_GENESIS", byId.name);
        Assert.Equal(BroadcastFieldType.INT64, byId.type);
        var byName = map.GetField("BID");
        Assert.Equal(BroadcastFieldId.BID, byName.fid);
        Assert.Equal(BroadcastFieldType.DOUBLE, byName.type);
        Assert.Equal(BroadcastFieldType.INT, map.GetField("FDS_SEQ_NUM").type);
        Assert.Equal(BroadcastFieldType.CHAR, map.GetField("MESSAGE_TYPE").type);
        Assert.Contains(map.GetFieldsList(), f => f.name == "LAST_TS" && f.type == BroadcastFieldType.EPOCH_NSEC);
    }

    [Fact]
    public void MissingMapFileOrFieldIsReported()
    {
        // A fresh temporary folder holds no map file, so construction must throw
        // FileNotFoundException.
        var empty = Directory.CreateTempSubdirectory().FullName;

        Assert.Throws<FileNotFoundException>(() => new FieldMap(empty));
        Assert.Throws<KeyNotFoundException>(() => new FieldMap().GetField(4242));
    }
}
