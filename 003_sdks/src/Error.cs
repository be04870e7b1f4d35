/*
 * Turns error objects handed out by the native toolkit library into managed values with a code and
 * a description, and defines the exception type for toolkit failures. The handle constructor reads
 * both fields through the imported functions and then deletes the native object, so each handle
 * may be passed to it only once. Errors compare equal by code alone, and their hash code follows
 * that rule.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveLia.Datafeed
{
    public class Error
    {
        public enum ErrorCode
        {
            FE_E_NOERROR = 0,
            FE_E_UNKNOWN = 1,
            FE_E_INVAL = 2,
            FE_E_NOT_FOUND = 3,
            FE_E_RESOURCE = 4,
        }

        /// <summary>
        /// Equals any error whose code is FE_E_NOERROR, including one built from IntPtr.Zero, since
        /// descriptions are ignored when comparing.
        /// </summary>
        public static readonly Error NoError = new Error(ErrorCode.FE_E_NOERROR, "");

        [DllImport("libtoolkit_c_wrapper")]
        private static extern void Error_delete(IntPtr e);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Error_get_code(IntPtr e, out ErrorCode code_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Error_get_description(IntPtr e, out UnmanagedString description_out);

        public Error(ErrorCode code, string description)
        {
            Code = code;
            Description = description;
        }

        // Reads and releases an error object handed out by the toolkit; IntPtr.Zero means no error
        internal Error(IntPtr impl)
        {
            Code = ErrorCode.FE_E_NOERROR;
            Description = "";
            if (impl == IntPtr.Zero)
            {
                return;
            }
            ErrorCode code;
            UnmanagedString description;
            // A failed read reports FE_E_UNKNOWN instead of leaving the NOERROR default, so a
            // broken handle never looks like success.
            Code = Error_get_code(impl, out code) ? code : ErrorCode.FE_E_UNKNOWN;
            Description = Error_get_description(impl, out description) ? description.ToString() : "";
            // Runs after both reads because the handle is unusable once deleted.
            Error_delete(impl);
        }

        public ErrorCode Code { get; }

        public string Description { get; }

        public override string ToString()
        {
            return Code + ": " + Description;
        }

        public static bool operator ==(Error a, Error b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a is null || b is null)
            {
                return false;
            }
            // For example, FE_E_INVAL with description "a" equals FE_E_INVAL with description "b".
            return a.Code == b.Code;
        }

        public static bool operator !=(Error a, Error b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            // Routes through the operator so Equals stays consistent with GetHashCode, which also
            // uses only Code.
            return obj is Error other && this == other;
        }

        public override int GetHashCode()
        {
            return Code.GetHashCode();
        }
    }

    public class BroadcastToolkitException : Exception
    {
        public BroadcastToolkitException(string message) : base(message)
        {
        }

        public BroadcastToolkitException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
