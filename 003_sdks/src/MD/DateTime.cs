/*
 * Wraps a native market-data date/time value made of an integer date, an integer time and a short
 * exchange GMT offset. An instance is created empty, from the three parts, or from a handle passed
 * in by assembly code. The finalizer deletes any non-zero handle. Serialize writes the value into
 * a fixed 64-byte native form. Deserialize fills a new empty instance from a copy of the caller's
 * bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed.MD
{
	public class DateTime
	{
		private IntPtr mImpl;

        [DllImport("libmd_message_c_wrapper")]
        private static extern IntPtr MD_DateTime_new(int date,
															int time,
															short exch_gmt_offset);

        [DllImport("libmd_message_c_wrapper")]
        private static extern IntPtr MD_DateTime_new_empty();

        [DllImport("libmd_message_c_wrapper")]
        private static extern void MD_DateTime_delete(IntPtr d);

        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_DateTime_serialize(IntPtr dst, IntPtr src);

        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_DateTime_deserialize(IntPtr dst, IntPtr src);

        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_DateTime_date(IntPtr d, out int result_out);

        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_DateTime_time(IntPtr d, out int result_out);

        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_DateTime_exch_gmt_offset(IntPtr d, out short result_out);

        public DateTime()
        {
            mImpl = MD_DateTime_new_empty();
			if (mImpl == IntPtr.Zero)
			{
				throw new MessageException("Unable to create new empty DateTime");
			}
        }

        public DateTime(int date, int time, short exchGmtOffset)
        {
            mImpl = MD_DateTime_new(date, time, exchGmtOffset);
			if (mImpl == IntPtr.Zero)
			{
				throw new MessageException("Unable to create new DateTime");
			}
        }

        /// <summary>
        /// Wraps a handle from assembly code without the zero check the public constructors make.
        /// The finalizer skips a zero handle.
        /// </summary>
        internal DateTime(IntPtr impl)
		{
			mImpl = impl;
		}

		~DateTime()
		{
			if (mImpl == IntPtr.Zero)
			{
                return;
			}
			MD_DateTime_delete(mImpl);
		}

		/// <summary>
		/// Gives assembly code the raw handle. The handle stays owned by this object, which deletes
		/// it when finalized.
		/// </summary>
		internal IntPtr GetHandle()
		{
			return mImpl;
		}

		public static Byte[] Serialize(DateTime source)
		{
			// The native serializer writes into a 64-byte unmanaged buffer, and all 64 bytes are
			// copied out. The result therefore always has length 64, whatever the value uses.
			IntPtr unmanagedPointer = Marshal.AllocHGlobal(64);
			try
			{
				if (!MD_DateTime_serialize(unmanagedPointer,
													source.mImpl))
				{
					throw new MessageException("Unable to serialize DateTime");
				}
				Byte[] managedArray = new Byte[64];
				Marshal.Copy(unmanagedPointer, managedArray, 0, 64);
				return managedArray;
			}
			finally
			{
				// Freed in finally, so the buffer is released even when serialization fails and
				// throws.
				Marshal.FreeHGlobal(unmanagedPointer);
			}
		}

		public static DateTime Deserialize(Byte[] source)
		{
			// The caller's bytes are copied into unmanaged memory of the same length for the
			// native reader.
			IntPtr unmanagedSrc = Marshal.AllocHGlobal(source.Length);

			try
			{
				Marshal.Copy(source, 0, unmanagedSrc, source.Length);
				// An empty native value is created first and then filled in place. If filling
				// fails, the empty instance is dropped and its finalizer deletes it.
				var dateTime = new DateTime();
				if (!MD_DateTime_deserialize(dateTime.mImpl, unmanagedSrc))
				{
					throw new MessageException("Unable to deserialize DateTime");
				}
				return dateTime;
			}
			finally
			{
				Marshal.FreeHGlobal(unmanagedSrc);
			}
		}

		/// <summary>
		/// Each getter asks the native value for one part and throws MessageException if the call
		/// reports failure.
		/// </summary>
		public int GetDate()
		{
			if (!MD_DateTime_date(mImpl, out int date))
			{
				throw new MessageException("Unable to get date from DateTime");
			}
			return date;
		}

		public int GetTime()
		{
			if (!MD_DateTime_time(mImpl, out int time))
			{
				throw new MessageException("Unable to get time from DateTime");
			}
			return time;
		}

		public Int16 GetExchangeGmtOffset()
		{
			if (!MD_DateTime_exch_gmt_offset(mImpl, out short exchGmtOffset))
			{
				throw new MessageException("Unable to get exchange gmt offset from DateTime");
			}
			return exchGmtOffset;
		}
	}
}
