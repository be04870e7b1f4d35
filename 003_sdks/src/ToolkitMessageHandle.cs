/*
 * Wraps a native toolkit message handle. Its topic and payload are read once at construction and
 * cached as a managed string and an MD.Message. UnmanagedString carries a native pointer and byte
 * length and converts them to a managed string. The finalizer deletes the native message.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    internal class ToolkitMessageHandle
    {
        [DllImport("libtoolkit_c_wrapper")]
        private static extern void ToolkitMessage_delete(IntPtr message);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ToolkitMessage_get_topic(IntPtr message, out UnmanagedString topic);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool ToolkitMessage_get_data(IntPtr message, out IntPtr data);

        internal ToolkitMessageHandle(IntPtr impl)
		{
			// A zero handle is rejected before any native call.
			if (impl == IntPtr.Zero)
			{
				throw new BroadcastToolkitException("Unable to create new message from empty pointer");
			}

			mImpl = impl;

			if (!ToolkitMessage_get_topic(mImpl, out UnmanagedString unmanagedTopic))
			{
				throw new BroadcastToolkitException("Unable to get topic for toolkit message");
			}

			// The topic is copied into a managed string immediately, so GetTopic needs no further
			// native call.
			mTopic = unmanagedTopic.ToString();

			if (!ToolkitMessage_get_data(mImpl, out IntPtr messageHandle))
			{
				throw new BroadcastToolkitException("Unable to get data for toolkit message");
			}

			mData = new MD.Message(messageHandle);
		}

        ~ToolkitMessageHandle()
        {
            ToolkitMessage_delete(mImpl);
        }

        internal string GetTopic()
        {
            return mTopic;
        }

        internal MD.Message GetData()
        {
            return mData;
        }

        private string mTopic;
        private MD.Message mData;
        private IntPtr mImpl;
    }

	internal struct UnmanagedString
	{
		public IntPtr ptr;
		/// <summary>
		/// Byte length. Being 16 bits, it limits a string to 65535 bytes.
		/// </summary>
		public UInt16 size;

		public override string ToString()
		{
			// A null pointer or a zero length gives an empty string instead of an exception.
			if (ptr == IntPtr.Zero || size == 0)
			{
				return "";
			}

			// Reads exactly size bytes as ANSI, so a size of 5 over "hello world" gives "hello".
			return Marshal.PtrToStringAnsi(ptr, size);
		}
	}
}
