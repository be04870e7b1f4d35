/*
 * Wraps a log record held by a native toolkit library behind an unmanaged handle. Its text,
 * timestamp, level, source location and thread id are exposed as read-only properties. Each
 * property getter calls the matching native getter on every read, throws BroadcastToolkitException
 * when that call reports failure, and converts the result to a managed type. The handle is
 * obtained at construction, by creating a new record, copying another message or taking one handed
 * in by assembly code, and it is released by the finalizer.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace CyveLia.Datafeed
{
	public class LogMessage
	{
		/// <summary>
		/// Native handle owned by this object. Every constructor throws instead of leaving it zero.
		/// </summary>
		private IntPtr mImpl;

        [DllImport("libtoolkit_c_wrapper")]
        private static extern IntPtr LogMessage_new();

        [DllImport("libtoolkit_c_wrapper")]
        private static extern IntPtr LogMessage_new_copy(IntPtr other);

        [DllImport("libtoolkit_c_wrapper")]
        private static extern void LogMessage_delete(IntPtr m);

        /// <summary>
        /// Each native getter returns a one-byte success flag, matched here by I1 marshalling, and
        /// writes its value through the out parameter.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LogMessage_get_text(IntPtr m, out UnmanagedString result_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LogMessage_get_time(IntPtr m, out int result_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LogMessage_get_microseconds(IntPtr m, out uint result_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LogMessage_get_level(IntPtr m, out short result_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LogMessage_get_filename(IntPtr m, out UnmanagedString result_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LogMessage_get_line_number(IntPtr m, out short result_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool LogMessage_get_thread_id(IntPtr m, out ulong result_out);

        [Obsolete("Objects created this way will always be empty. Use the copy constructor to create meaningful LogMessage objects.")]
		public LogMessage()
        {
            mImpl = LogMessage_new();
			if (mImpl == IntPtr.Zero)
			{
				throw new BroadcastToolkitException("Failed to create new empty LogMessage");
			}
        }

        /// <summary>
        /// Takes ownership of a handle supplied by assembly code. The finalizer deletes it later.
        /// </summary>
        internal LogMessage(IntPtr impl)
        {
            mImpl = impl;
			if (mImpl == IntPtr.Zero)
			{
				throw new BroadcastToolkitException("Internal LogMessage constructor called with null pointer");
			}
		}

        /// <summary>
        /// A null source, or one without a handle, yields an empty native message instead of an
        /// exception. Otherwise the native record is copied, so each object owns and deletes its
        /// own handle.
        /// </summary>
        public LogMessage(LogMessage other)
        {
			if (other == null)
			{
				mImpl = LogMessage_new();
			}
			else if (other.mImpl == IntPtr.Zero)
			{
				mImpl = LogMessage_new();
			}
			else
			{
				mImpl = LogMessage_new_copy(other.mImpl);
			}

			if (mImpl == IntPtr.Zero)
			{
				throw new BroadcastToolkitException("Failed to create new LogMessage using copy constructor");
			}
		}

        /// <summary>
        /// Releases the native record this object owns when the garbage collector finalizes it.
        /// </summary>
        ~LogMessage()
        {
            LogMessage_delete(mImpl);
        }

        public string Text
        {
            get
            {
                UnmanagedString unmanagedString;
				if (!LogMessage_get_text(mImpl, out unmanagedString))
				{
					throw new BroadcastToolkitException("Get call for Text property failed");
				}
				// UnmanagedString gives an empty string when the native pointer is null or the
				// length is zero.
				return unmanagedString.ToString();
			}
        }
			
        public DateTime Time
        {
            get
            {
                int seconds;
                if (!LogMessage_get_time(mImpl, out seconds))
				{
					throw new BroadcastToolkitException("Get call for Time property failed");
				}
                // The native value is whole seconds since the Unix epoch, returned in the
                // machine's local zone. For example, 86400 is one day after the epoch. The
                // sub-second part is read separately through Microseconds.
                return DateTime.UnixEpoch.AddSeconds(seconds).ToLocalTime();
            }
        }

        public int Milliseconds
        {
            get
            {
                // Integer division truncates, so 123456 microseconds gives 123 milliseconds.
                return Microseconds / 1000;
            }
        }

        public int Microseconds
        {
            get
            {
                uint microseconds;
				if (!LogMessage_get_microseconds(mImpl, out microseconds))
				{
					throw new BroadcastToolkitException("Get call for Microseconds property failed");
				}
                return (int)microseconds;
            }
        }

        public LogLevel Level
        {
            get
            {
                short level;
				if (!LogMessage_get_level(mImpl, out level))
				{
					throw new BroadcastToolkitException("Get call for Level property failed");
				}
				// The native short is cast with no range check, so a number with no LogLevel name
				// passes through as an unnamed enum value.
				return (LogLevel)level;
            }
        }

		public string FileName
		{
            get
            {
                UnmanagedString fileName;
				if (!LogMessage_get_filename(mImpl, out fileName))
				{
					throw new BroadcastToolkitException("Get call for Filename property failed");
				}
				return fileName.ToString();
            }
        }

        public int LineNumber
        {
            get
            {
                short lineNumber;
				if (!LogMessage_get_line_number(mImpl, out lineNumber))
				{
					throw new BroadcastToolkitException("Get call for LineNumber property failed");
				}
				return lineNumber;
            }
        }

        public UInt64 ThreadId
        {
            get
            {
                UInt64 threadId;
				if (!LogMessage_get_thread_id(mImpl, out threadId))
				{
					throw new BroadcastToolkitException("Get call for ThreadId property failed");
				}
                return threadId;
            }
        }

        [Obsolete("The StackTrace returned is relevant only to the LogMessage object, and not the message itself")]
        public StackTrace StackTrace
        {
            get
            {
                // Captures the managed call stack at the moment of reading. Nothing in it comes
                // from the native record.
                return new StackTrace();
            }
        }
    }
}
