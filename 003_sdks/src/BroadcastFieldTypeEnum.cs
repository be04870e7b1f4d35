/*
 * Gives each broadcast field type a fixed integer code; members are listed alphabetically, not
 * numerically.
 */
namespace CyveLia.Datafeed
{
    internal enum BroadcastFieldTypeEnum
    {
        BUFFER = 14,
        CHAR = 1,
        DOUBLE = 5,
        EPOCH_NSEC = 22,
        FLOAT = 4,
        INT = 2,
        INT64 = 19,
        RAW = 0,
        STRING = 6
    }
}
