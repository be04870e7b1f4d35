/*
 * Holds a single count of nanoseconds since an epoch that can be set and read in seconds,
 * milliseconds, microseconds or nanoseconds. Setters scale the input up by the matching
 * multiplier, and getters divide down with truncation. Comparison, equality and hashing all use
 * the stored nanosecond count. Two values set in different units are therefore equal when they
 * name the same nanosecond, such as 1 second and 1000 milliseconds.
 */
using System;

namespace CyveLia.Datafeed.MD
{
    public struct EpochNS : IComparable<EpochNS>, IEquatable<EpochNS>
	{
		public void SetEpochInSeconds(UInt64 secondsSinceEpoch)
		{
            // Example: 2 seconds stores 2,000,000,000 nanoseconds. A product beyond UInt64 range
            // does not fit.
            mEpochNs = secondsSinceEpoch * SECONDS_MULTIPLIER;
		}

		public void SetEpochInMilliseconds(UInt64 millisecondsSinceEpoch)
		{
            mEpochNs = millisecondsSinceEpoch * MSECONDS_MULTIPLIER;
		}

		public void SetEpochInMicroseconds(UInt64 microsecondsSinceEpoch)
		{
            mEpochNs = microsecondsSinceEpoch * USECONDS_MULTIPLIER;
		}

		public void SetEpochInNanoseconds(UInt64 nanosecondsSinceEpoch)
		{
			mEpochNs = nanosecondsSinceEpoch;
		}

		public UInt64 GetEpochInSeconds()
		{
			// Division truncates, so 1,999,999,999 nanoseconds reads back as 1 second.
			return mEpochNs / SECONDS_MULTIPLIER;
		}

		public UInt64 GetEpochInMilliseconds()
		{
			return mEpochNs / MSECONDS_MULTIPLIER;
		}

		public UInt64 GetEpochInMicroseconds()
		{
			return mEpochNs / USECONDS_MULTIPLIER;
		}

		public UInt64 GetEpochInNanoseconds()
		{
			return mEpochNs;
		}

		/// <summary>
		/// Shared ordering helper that the instance CompareTo, both Equals overloads and all six
		/// operators go through.
		/// </summary>
		public static Int32 CompareTo(EpochNS x, EpochNS y)
		{
			return x.mEpochNs.CompareTo(y.mEpochNs);
		}

		// Instance method used for IComparable
		public Int32 CompareTo(EpochNS x)
		{
			return CompareTo(this, x);
		}

		// Instance method used for IEquatable
		public Boolean Equals(EpochNS x)
		{
			return CompareTo(this, x) == 0;
		}

		// Operator overloads

		public static bool operator<(EpochNS x, EpochNS y)
		{
			return CompareTo(x, y) < 0;
		}

		public static bool operator>(EpochNS x, EpochNS y)
		{
			return CompareTo(x, y) > 0;
		}

		public static bool operator<=(EpochNS x, EpochNS y)
		{
			return CompareTo(x, y) <= 0;
		}

		public static bool operator>=(EpochNS x, EpochNS y)
		{
			return CompareTo(x, y) >= 0;
		}

		public static bool operator==(EpochNS x, EpochNS y)
		{
			return CompareTo(x, y) == 0;
		}

		public static bool operator!=(EpochNS x, EpochNS y)
		{
			return CompareTo(x, y) != 0;
		}

		public override bool Equals(Object obj)
		{
			// Any object that is not an EpochNS, null included, is unequal.
			return obj is EpochNS && CompareTo(this, (EpochNS)obj) == 0;
		}

		public override int GetHashCode()
		{
			return mEpochNs.GetHashCode();
		}


		/// <summary>
		/// The only state. A default-constructed struct holds zero nanoseconds.
		/// </summary>
		private UInt64 mEpochNs;
		private const UInt64 SECONDS_MULTIPLIER = 1000 * 1000 * 1000;
		private const UInt64 MSECONDS_MULTIPLIER = 1000 * 1000;
		private const UInt64 USECONDS_MULTIPLIER = 1000;
        }
}
