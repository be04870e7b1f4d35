/*
 * Wraps a native event handle from the libtoolkit_c_wrapper library as a managed object. A
 * constructor obtains or adopts a handle in mImpl. Every property and lookup passes that handle to
 * a P/Invoke call, checks its boolean result, and turns a false result into a
 * BroadcastToolkitException. Key strings are copied to unmanaged ANSI memory only for the length
 * of a call, and results arrive as UnmanagedString values converted with ToString. The finalizer
 * hands the handle to Event_delete, so each instance owns its handle for its whole life.
 */
using System;
using System.Runtime.InteropServices;


namespace CyveLia.Datafeed
{
    public class Event
    {
        /// <summary>
        /// Native handle shared by every member below; a constructor sets it once and only the
        /// finalizer releases it.
        /// </summary>
        private IntPtr mImpl;

        [DllImport("libtoolkit_c_wrapper")]
        private static extern IntPtr Event_new(); // returns new_event*

        [DllImport("libtoolkit_c_wrapper")]
        private static extern IntPtr Event_new_copy(IntPtr other); // EventImpl*

        [DllImport("libtoolkit_c_wrapper")]
        private static extern void Event_delete(IntPtr h);

        /// <summary>
        /// From here on the native calls report success as a one-byte boolean (I1); each managed
        /// caller throws when it is false and reads the out value only after a true result.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Event_copy(IntPtr h, IntPtr other); // EventImpl*

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Event_get_error(IntPtr h, out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Event_get_type(IntPtr h, out EventType event_type_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Event_get_id(IntPtr h, out UnmanagedString id_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Event_has_value(
            IntPtr h, ref UnmanagedString key, out bool value_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Event_get_value(
            IntPtr h, ref UnmanagedString key, out UnmanagedString value_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Event_get_all_values(
           IntPtr h, out UnmanagedString values_out);

    /// <summary>
    /// Members take default numbering from zero, so STOP is 0 and SUBSCRIBE is 7; Event_get_type
    /// writes values of this type directly into its out parameter.
    /// </summary>
    public enum EventType {
            STOP,
            AUTHENTICATE,
            CONNECTION_CHANGED,
            CONNECTION_RECOVERY,
            CONNECT,
            DISCONNECT,
            LOGIN,
            SUBSCRIBE,
            UNSUBSCRIBE,
            REQUEST_FILE,
            SNAPSHOT_COMPLETE,
            RECOVER,
            RECOVERY_COMPLETE,
            /// <summary>
            /// COUNT is 13, equal to the number of members declared before it.
            /// </summary>
            COUNT
        }

        // Return standard string representation of an enum
        public static string EventTypeToString(EventType type)
	    {
	        // Gives the member name, so EventType.LOGIN yields "LOGIN"; a value with no named
	        // member yields null.
	        return System.Enum.GetName(typeof(EventType), type);
	    }

        internal Event() // makes a new event
        {
            mImpl = Event_new();
            if (mImpl == IntPtr.Zero)
            {
                throw new BroadcastToolkitException("Failed to create new noarg Event");
            }
        }

        internal Event(IntPtr impl)
        {
            // The handle is adopted, not copied: the finalizer will delete it, so the caller must
            // not free it as well.
            mImpl = impl;
            if (mImpl == IntPtr.Zero)
            {
                throw new BroadcastToolkitException("Internal Event constructor called with null pointer");
            }
        }

        public Event(Event other)
        {

            // A null source, or one holding a zero handle, yields a fresh empty event rather than
            // an error.
            if (other == null || other.mImpl == default(IntPtr))
            {
                mImpl = Event_new();
            }
            else
            {
                mImpl = Event_new_copy(other.mImpl);
            }
            if (mImpl == IntPtr.Zero)
            {
                throw new BroadcastToolkitException("Failed to create new Event using copy constructor");
            }
        }

        ~Event()
        {
            // Runs on the finalizer thread at a time the garbage collector chooses; this is the
            // only place the handle is released.
            Event_delete(mImpl);
        }

        public void Copy(Event other)
        {
            // Unlike the copy constructor, this has no null check, so a null other throws
            // NullReferenceException when other.mImpl is read.
            if (!Event_copy(mImpl, other.mImpl))
            {
                throw new BroadcastToolkitException("Failed to Copy Event");
            }
        }

        public Error Err
        {
            get
            {
                IntPtr errorOut;
                if (!Event_get_error(mImpl, out errorOut))
                {
                    throw new BroadcastToolkitException("Get call for Error property failed");
                }
                // Each read of Err builds a new Error wrapper around the returned pointer.
                return new Error(errorOut);
            }
        }

        public EventType Type
        {
            get
            {
                EventType type_out;
                if(!Event_get_type(mImpl, out type_out))
                {
                    throw new BroadcastToolkitException("Get call for Type property failed");
                }
                return type_out;
            }
        }

        public Guid Id
        {
            get
            {
                UnmanagedString ustr_id_out;
                if(!Event_get_id(mImpl, out ustr_id_out))
                {
                    throw new BroadcastToolkitException("Get call for ID property failed");
                }

                // The native id text must parse as a Guid; otherwise the Guid constructor throws
                // FormatException.
                return new Guid(ustr_id_out.ToString());
            }
        }

        public bool HasValue(string key)
        {
            UnmanagedString ustr_key;
            // The size field takes the character count of key; a null key throws at key.Length
            // before the try, and the zero pointer needs no freeing.
            ustr_key.ptr = Marshal.StringToHGlobalAnsi(key);
            ustr_key.size = (UInt16) key.Length;
            bool value_out;
            try
            {
                if(!Event_has_value(mImpl, ref ustr_key, out value_out))
                {
                    throw new BroadcastToolkitException($"HasValue call for key \"{key}\" failed");
                }
            }
            finally
            {
                // Runs whether the native call succeeds or the exception is thrown, so the ANSI
                // copy of the key never outlives the call.
                Marshal.FreeHGlobal(ustr_key.ptr);
            }
            return value_out;
        }

        public string GetValue(string key)
        {
            UnmanagedString ustr_key;
            ustr_key.ptr = Marshal.StringToHGlobalAnsi(key);
            ustr_key.size = (UInt16) key.Length;
            UnmanagedString ustr_value_out;
            try
            {
                if (!Event_get_value(mImpl, ref ustr_key, out ustr_value_out))
                {
                    throw new BroadcastToolkitException($"GetValue call for key \"{key}\" failed");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ustr_key.ptr);
            }
            // Conversion happens after the key buffer is freed, because only the output string is
            // needed at this point.
            return ustr_value_out.ToString();
        }

        public string GetAllValues()
        {
            UnmanagedString ustr_values_out;
            if(!Event_get_all_values(mImpl, out ustr_values_out))
            {
                throw new BroadcastToolkitException("GetAllValues call failed");
            }
            return ustr_values_out.ToString();
        }

        [Obsolete("Use GetValue(\"Connected\") on CONNECTION_CHANGED events instead")]
        public Error ConnectionChangedResults(out bool currentlyConnected)
        {
            // Set first so that every return path, including the error ones, leaves a defined
            // value.
            currentlyConnected = false;
            if (Type != EventType.CONNECTION_CHANGED)
            {
                return new Error(Error.ErrorCode.FE_E_INVAL, $"Event is not of type {EventType.CONNECTION_CHANGED}");
            }
            string status = GetValue("Connected");
            // Matching ignores case, so "TRUE" or "False" are accepted; any other text, including
            // an empty string, falls through to the unknown-error branch.
            if (string.Equals(status, "true", StringComparison.OrdinalIgnoreCase))
            {
                currentlyConnected = true;
                return Error.NoError;
            }
            else if (string.Equals(status, "false", StringComparison.OrdinalIgnoreCase))
            {
                return Error.NoError;
            }
            else
            {
                // A failing native lookup inside GetValue throws instead of reaching this branch.
                return new Error(Error.ErrorCode.FE_E_UNKNOWN,
                                 "Event values missing expected value Connected");
            }
        }
    }
}
