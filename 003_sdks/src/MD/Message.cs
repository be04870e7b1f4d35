/*
 * Wraps a native message object, reached through P/Invoke into libmd_message_c_wrapper, as a set
 * of fields keyed by 16-bit field ids with typed get, add, update and erase operations. Each
 * public method passes the stored native handle to a matching extern function and, for most
 * operations, turns a false result into a MessageException. Managed inputs such as byte arrays,
 * strings and id lists are copied into unmanaged memory that this class allocates and frees around
 * each native call. The native object is released only by the finalizer; the class does not
 * implement IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed.MD
{
    /// <summary>
    /// The native handle is obtained in a constructor and is deleted by the finalizer. A Message
    /// built from an existing pointer therefore takes ownership of that pointer, and nothing else
    /// should delete it afterwards.
    /// </summary>
    public class Message
    {
        // opaque pointer to implementation 
        private IntPtr mImpl;

        // wrapper around functions in the C wrapper for libmd_message
        [DllImport("libmd_message_c_wrapper")]
        private static extern IntPtr MD_Message_new();
        /// <summary>
        /// Called only from the finalizer, so the native object lives until the garbage collector
        /// finalizes this wrapper.
        /// </summary>
        [DllImport("libmd_message_c_wrapper")]
        private static extern void MD_Message_delete(IntPtr m);
        /// <summary>
        /// Receives a pointer and length for a temporary unmanaged copy that the caller frees as
        /// soon as this returns.
        /// </summary>
        [DllImport("libmd_message_c_wrapper")]
        private static extern IntPtr MD_Message_createFromBytes(IntPtr ptr, uint length);
        /// <summary>
        /// Boolean results use UnmanagedType.I1 so each one is read as a single byte rather than
        /// the default four-byte Win32 BOOL. The same pattern applies to every bool-returning
        /// import below.
        /// </summary>
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_setBinary(IntPtr m, IntPtr ptr, uint length);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getChar(IntPtr m, UInt16 fid, out Char result_out);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getInt(IntPtr m, UInt16 fid, out Int32 result_out);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getInt64(IntPtr m, UInt16 fid, out Int64 result_out);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getFloat(IntPtr m, UInt16 fid, out float result_out);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getDouble(IntPtr m, UInt16 fid, out double result_out);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getString(IntPtr m, UInt16 fid, out UnmanagedString result_out);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getBuffer(IntPtr m, UInt16 fid, out MDBuffer result_out);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getEpochNS(IntPtr m, UInt16 fid, out UInt64 result_out);
        /// <summary>
        /// Yields a raw native pointer, which GetDateTime wraps in a DateTime object.
        /// </summary>
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getDateTime(IntPtr m, UInt16 fid, out IntPtr result_out);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addChar(IntPtr m, UInt16 fid, Char data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addInt(IntPtr m, UInt16 fid, Int32 data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addInt64(IntPtr m, UInt16 fid, Int64 data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addFloat(IntPtr m, UInt16 fid, float data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addDouble(IntPtr m, UInt16 fid, double data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addString(IntPtr m, UInt16 fid, MDString data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addBuffer(IntPtr m, UInt16 fid, MDBuffer data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addEpochNS(IntPtr m, UInt16 fid, UInt64 data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_addDateTime(IntPtr m, UInt16 fid, IntPtr data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateChar(IntPtr m, UInt16 fid, Char data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateInt(IntPtr m, UInt16 fid, Int32 data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateInt64(IntPtr m, UInt16 fid, Int64 data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateFloat(IntPtr m, UInt16 fid, float data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateDouble(IntPtr m, UInt16 fid, double data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateString(IntPtr m, UInt16 fid, MDString data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateBuffer(IntPtr m, UInt16 fid, MDBuffer data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateEpochNS(IntPtr m, UInt16 fid, UInt64 data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_updateDateTime(IntPtr m, UInt16 fid, IntPtr data);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_erase(IntPtr m, UInt16 fid);
        /// <summary>
        /// Takes a pointer to a packed array of 16-bit ids plus its element count; Erase(UInt16[])
        /// builds that array.
        /// </summary>
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_erase_array(IntPtr m, IntPtr fids, UInt64 fids_length);
        [DllImport("libmd_message_c_wrapper")]
        private static extern void MD_Message_clear(IntPtr m);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_empty(IntPtr m);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_exists(IntPtr m, UInt16 fid);
        [DllImport("libmd_message_c_wrapper")]
        private static extern UInt32 MD_Message_getSize(IntPtr m);
        [DllImport("libmd_message_c_wrapper")]
        private static extern UInt64 MD_Message_fieldCount(IntPtr m);
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_print(IntPtr m);
        /// <summary>
        /// The caller supplies the output buffer, and the native side reports how many ids it wrote
        /// through fids_length_out.
        /// </summary>
        [DllImport("libmd_message_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool MD_Message_getFieldIds(IntPtr m, IntPtr fids_out, out UInt64 fids_length_out);

        // creates a new, empty message
        public Message()
        {
            // A zero handle means native creation failed. Throwing here leaves mImpl at zero, so
            // the finalizer's zero check skips the delete.
            mImpl = MD_Message_new();
            if (mImpl == System.IntPtr.Zero)
            {
                throw new MessageException("Unable to create new empty message");
            }
        }

        // created a new message from a byte array input
        internal Message(byte[] data)
        {
            // The managed array may move during collection, so its bytes are copied to fixed
            // unmanaged memory before the native call. The finally block frees that copy whether
            // creation succeeds or throws.
            IntPtr d = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, d, data.Length);
                // data.Length is never negative, so this conversion cannot overflow.
                mImpl = MD_Message_createFromBytes(d, Convert.ToUInt32(data.Length));
                if (mImpl == System.IntPtr.Zero)
                {
                    throw new MessageException("Unable to create new message from bytes");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(d);
            }
        }

        // used to create new Message class from C# Interface
        internal Message(IntPtr impl)
        {
            // A zero pointer is rejected, which keeps mImpl nonzero for every successfully
            // constructed instance.
            if (impl == System.IntPtr.Zero)
            {
                throw new MessageException("Unable to create new message from empty pointer");
            }
            mImpl = impl;
        }

        // destructor
        ~Message()
        {
            // The handle can still be zero if a constructor threw after the object was allocated;
            // the check keeps a null handle from being passed to the delete call.
            if (mImpl != System.IntPtr.Zero) {
                MD_Message_delete(mImpl);
            }
        }

        // sets the message to the input binary.
        // binary can AS-IS be put on the (Session) to send
        internal void SetBinary(byte[] data)
        {
            // Follows the same copy, call and free pattern as the byte-array constructor. The
            // native object replaces its contents with the given bytes, and the temporary copy is
            // freed in finally on both outcomes.
            IntPtr d = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, d, data.Length);
                if (!MD_Message_setBinary(mImpl, d, Convert.ToUInt32(data.Length)))
                {
                    throw new MessageException("Unable to create new message from bytes");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(d);
            }
        }

        // get char at fid
        public Char GetChar(UInt16 fid)
        {
            Char result;
            // Every getter follows this pattern: the native call fills the out value and returns
            // false when it cannot produce one, and the false result becomes an exception carrying
            // the field id.
            if (!MD_Message_getChar(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get char at fid " + fid);
            }

            return result;
        }

        // get int at fid
        public Int32 GetInt(UInt16 fid)
        {
            Int32 result;
            if (!MD_Message_getInt(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get int at fid " + fid);
            }

            return result;
        }

        // get int64 at fid
        public Int64 GetInt64(UInt16 fid)
        {
            Int64 result;
            if (!MD_Message_getInt64(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get int64 at fid " + fid);
            }

            return result;
        }

        // get float at fid
        public float GetFloat(UInt16 fid)
        {
            float result;
            if (!MD_Message_getFloat(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get float at fid " + fid);
            }

            return result;
        }

        // get double at fid
        public double GetDouble(UInt16 fid)
        {
            double result;
            if (!MD_Message_getDouble(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get double at fid " + fid);
            }

            return result;
        }

        // get string at fid
        public string GetString(UInt16 fid)
        {
            // The native side hands back an UnmanagedString, and its ToString supplies the managed
            // string that is returned.
            UnmanagedString result;
            if (!MD_Message_getString(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get string at fid " + fid);
            }

            return result.ToString();
        }

        // get buffer at fid
        public byte[] GetBuffer(UInt16 fid)
        {
            MDBuffer result;
            if (!MD_Message_getBuffer(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get buffer at fid " + fid);
            }
            // MDBuffer reports its length in a 16-bit field, so the returned array holds at most
            // 65535 bytes. Its contents are copied out of native memory; for example, size 4
            // yields a new 4-byte array read from ptr.
            byte[] buffer = new byte[result.size];
            Marshal.Copy(result.ptr, buffer, 0, result.size);
            return buffer;
        }

        // get EpochNS at fid
        public EpochNS GetEpochNS(UInt16 fid)
        {
            UInt64 result;
            if (!MD_Message_getEpochNS(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get EpochNS at fid " + fid);
            }
            // The native call returns a count of nanoseconds, which is wrapped in an EpochNS
            // through its setter.
            EpochNS epoch = new EpochNS();
            epoch.SetEpochInNanoseconds(result);
            return epoch;
        }

        // get DateTime at fid
        public DateTime GetDateTime(UInt16 fid)
        {
            IntPtr result;
            if (!MD_Message_getDateTime(mImpl, fid, out result))
            {
                throw new MessageException("Unable to get DateTime at fid " + fid);
            }
            // DateTime here resolves to a type in this namespace rather than System.DateTime,
            // because System.DateTime has no IntPtr constructor. Namespace members take precedence
            // over the using directive.
            return new DateTime(result);
        }

        // add char at fid
        public void AddChar(UInt16 fid, Char data)
        {
            if (!MD_Message_addChar(mImpl, fid, data))
            {
                throw new MessageException("Unable to add char at fid " + fid);
            }
        }

        // add int at fid
        public void AddInt(UInt16 fid, Int32 data)
        {
            if (!MD_Message_addInt(mImpl, fid, data))
            {
                throw new MessageException("Unable to add int at fid " + fid);
            }
        }

        // add int64 at fid
        public void AddInt64(UInt16 fid, Int64 data)
        {
            if (!MD_Message_addInt64(mImpl, fid, data))
            {
                throw new MessageException("Unable to add int64 at fid " + fid);
            }
        }

        // add float at fid
        public void AddFloat(UInt16 fid, float data)
        {
            if (!MD_Message_addFloat(mImpl, fid, data))
            {
                throw new MessageException("Unable to add float at fid " + fid);
            }
        }

        // add double at fid
        public void AddDouble(UInt16 fid, double data)
        {
            if (!MD_Message_addDouble(mImpl, fid, data))
            {
                throw new MessageException("Unable to add double at fid " + fid);
            }
        }

        // add string at fid
        public void AddString(UInt16 fid, string data)
        {
            // StringToHGlobalAnsi allocates an unmanaged, null-terminated ANSI copy. The size
            // field holds the managed character count, cast to 16 bits, so the native side
            // receives data.Length modulo 65536.
            MDString dataStr = new MDString();
            dataStr.ptr = Marshal.StringToHGlobalAnsi(data);
            dataStr.size = (UInt16)data.Length;
            bool result = MD_Message_addString(mImpl, fid, dataStr);
            // The unmanaged copy is freed right after the call returns and before the result is
            // checked, so it is released on both the success path and the failure path.
            Marshal.FreeHGlobal(dataStr.ptr);
            if (!result)
            {
                throw new MessageException("Unable to add string at fid " + fid);
            }
        }

        // add buffer at fid
        public void AddBuffer(UInt16 fid, byte[] data)
        {
            MDBuffer bufferData = new MDBuffer();
            // The bytes are copied into a fresh unmanaged block described by pointer and length,
            // which MDBuffer carries to the native side by value.
            bufferData.ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, bufferData.ptr, data.Length);
            // Only the low 16 bits of the length fit in size. For example, 70000 bytes are copied,
            // but the native side is told 4464.
            bufferData.size = (UInt16)data.Length;
            bool result = MD_Message_addBuffer(mImpl, fid, bufferData);
            Marshal.FreeHGlobal(bufferData.ptr);
            if (!result)
            {
                throw new MessageException("Unable to add buffer at fid " + fid);
            }
        }

        // add EpochNS at fid
        public void AddEpochNS(UInt16 fid, EpochNS data)
        {
            // EpochNS is flattened to its nanosecond count for the native call.
            if (!MD_Message_addEpochNS(mImpl, fid, data.GetEpochInNanoseconds()))
            {
                throw new MessageException("Unable to add EpochNS at fid " + fid);
            }
        }

        // add DateTime at fid
        public void AddDateTime(UInt16 fid, DateTime data)
        {
            // The native side receives the handle held by the DateTime object, not a copy of its
            // value.
            if (!MD_Message_addDateTime(mImpl, fid, data.GetHandle()))
            {
                throw new MessageException("Unable to add DateTime at fid " + fid);
            }
        }

        // updates or adds char at fid
        public void UpdateChar(UInt16 fid, Char data)
        {
            // Unlike the Add methods, the native update call can set a field whether or not it is
            // already present.
            if (!MD_Message_updateChar(mImpl, fid, data))
            {
                throw new MessageException("Unable to update char at fid " + fid);
            }
        }

        // updates or adds int at fid
        public void UpdateInt(UInt16 fid, Int32 data)
        {
            if (!MD_Message_updateInt(mImpl, fid, data))
            {
                throw new MessageException("Unable to update int at fid " + fid);
            }
        }

        // updates or adds int64 at fid
        public void UpdateInt64(UInt16 fid, Int64 data)
        {
            if (!MD_Message_updateInt64(mImpl, fid, data))
            {
                throw new MessageException("Unable to update int64 at fid " + fid);
            }
        }

        // updates or adds float at fid
        public void UpdateFloat(UInt16 fid, float data)
        {
            if (!MD_Message_updateFloat(mImpl, fid, data))
            {
                throw new MessageException("Unable to update float at fid " + fid);
            }
        }

        // updates or adds double at fid
        public void UpdateDouble(UInt16 fid, double data)
        {
            if (!MD_Message_updateDouble(mImpl, fid, data))
            {
                throw new MessageException("Unable to update double at fid " + fid);
            }
        }

        // updates or adds string at fid
        public void UpdateString(UInt16 fid, string data)
        {
            MDString dataStr = new MDString();
            dataStr.ptr = Marshal.StringToHGlobalAnsi(data);
            // Uses the same temporary ANSI copy and 16-bit length as AddString; the copy is freed
            // before the result is checked.
            dataStr.size = (UInt16)data.Length;
            bool result = MD_Message_updateString(mImpl, fid, dataStr);
            Marshal.FreeHGlobal(dataStr.ptr);
            if (!result)
            {
                throw new MessageException("Unable to update string at fid " + fid);
            }
        }

        // updates or adds buffer at fid
        public void UpdateBuffer(UInt16 fid, byte[] data)
        {
            MDBuffer bufferData = new MDBuffer();
            // Mirrors AddBuffer, including the 16-bit length field and freeing the unmanaged copy
            // before the result is checked.
            bufferData.ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, bufferData.ptr, data.Length);
            bufferData.size = (UInt16)data.Length;
            bool result = MD_Message_updateBuffer(mImpl, fid, bufferData);
            Marshal.FreeHGlobal(bufferData.ptr);
            if (!result)
            {
                throw new MessageException("Unable to update buffer at fid " + fid);
            }
        }

        // updates or adds EpochNS at fid
        public void UpdateEpochNS(UInt16 fid, EpochNS data)
        {
            // Passes the nanosecond count from EpochNS, as AddEpochNS does.
            if (!MD_Message_updateEpochNS(mImpl, fid, data.GetEpochInNanoseconds()))
            {
                throw new MessageException("Unable to add EpochNS at fid " + fid);
            }
        }

        // updates or adds DateTime at fid
        public void UpdateDateTime(UInt16 fid, DateTime data)
        {
            // Passes the DateTime handle, as AddDateTime does.
            if (!MD_Message_updateDateTime(mImpl, fid, data.GetHandle()))
            {
                throw new MessageException("Unable to add DateTime at fid " + fid);
            }
        }

        // erases a field in the message
        public void Erase(UInt16 fid)
        {
            // A false result from the native erase becomes an exception naming the field id.
            if (!MD_Message_erase(mImpl, fid))
            {
                throw new MessageException("Unable to erase field at fid " + fid);
            }
        }

        // erases all of the specified fields in the message
        public void Erase(List<UInt16> fids)
        {
            // The list is copied to an array so that one packing routine serves both overloads.
            Erase(fids.ToArray());
        }

        // erases all of the specified fields in the message
        public void Erase(UInt16[] fids)
        {
            // Each id takes two bytes. For example, three ids need a 6-byte block, with ids
            // written at offsets 0, 2 and 4.
            IntPtr d = Marshal.AllocHGlobal(2 * fids.Length);
            for (int i = 0; i < fids.Length; i++)
            {
                // Casting to short keeps the bit pattern unchanged, so ids above 32767 survive.
                // For example, 40000 is written as -25536, whose bits are identical.
                Marshal.WriteInt16(d, i * 2, (short)fids[i]);
            }
            // The element count is passed, not the byte count.
            bool result = MD_Message_erase_array(mImpl, d, (UInt64)fids.Length);
            // The id block is freed before the result is checked, so it is released whether or not
            // the erase succeeds.
            Marshal.FreeHGlobal(d);
            if (!result)
            {
                throw new MessageException("Unable to erase given fields");
            }
        }

        // removes all fields in this message
        public void Clear()
        {
            // No result is checked here; the native clear returns nothing.
            MD_Message_clear(mImpl);
        }

        // retuns true iff the field set is empty
        public bool Empty()
        {
            // Reports whether the native object currently holds no fields; there is no error path.
            return MD_Message_empty(mImpl);
        }

        // returns true iff the given field exists in the message
        public bool Exists(UInt16 fid)
        {
            // Lets a caller test for a field before calling a getter, which would otherwise throw
            // if the field cannot be read.
            return MD_Message_exists(mImpl, fid);
        }

        // get the number of bytes in the underlying data object
        public UInt32 GetSize()
        {
            // Returns the native object's byte size, whatever the native side reports; there is no
            // error path.
            return MD_Message_getSize(mImpl);
        }

        // returns the number of fields in this message
        public UInt64 FieldCount()
        {
            // GetFieldIds uses this count to size its output buffer.
            return MD_Message_fieldCount(mImpl);
        }

        // prints the message
        public void Print()
        {
            // A false result from the native print becomes an exception.
            if (!MD_Message_print(mImpl))
            {
                throw new MessageException("Unable to print message");
            }
        }

        // Returns a list of the field ids in the message
        public UInt16[] GetFieldIds()
        {
            // The buffer is sized from the current field count at two bytes per id, so a message
            // with five fields gets 10 bytes. FieldCount runs first, and the native call then
            // fills the buffer.
            IntPtr d = Marshal.AllocHGlobal(2 * (int)FieldCount());
            try
            {
                UInt64 fids_length;
                // The native call writes the ids and reports how many it wrote; that reported
                // count, not FieldCount, sizes the returned array.
                if (!MD_Message_getFieldIds(mImpl, d, out fids_length))
                {
                    throw new MessageException("Unable to get field ids");
                }
                UInt16[] fids = new UInt16[fids_length];
                for (int i = 0; i < (int)fids_length; i++)
                {
                    // Each two-byte slot is read as a signed short and cast back to UInt16, which
                    // restores the original bit pattern. For example, -25536 becomes 40000.
                    fids[i] = (UInt16)Marshal.ReadInt16(d, i * 2);
                }
                return fids;
            }
            finally
            {
                // The id buffer is freed on every path, including when the native call fails and
                // an exception is thrown.
                Marshal.FreeHGlobal(d);
            }
        }

        #region helper functions
        /// <summary>
        /// A struct's default layout is sequential, so a pointer followed by a 16-bit length is
        /// marshaled in that order. It is passed by value to the buffer imports and received as an
        /// out value from getBuffer.
        /// </summary>
        private struct MDBuffer
        {
            public IntPtr ptr;
            public UInt16 size;
        }

        /// <summary>
        /// Has the same shape as MDBuffer and is used only for outgoing strings; incoming strings
        /// arrive as UnmanagedString instead.
        /// </summary>
        private struct MDString
        {
            public IntPtr ptr;
            public UInt16 size;
        }

        #endregion
    }
}
