using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CyveLia.Datafeed.MD;
using DateTime = System.DateTime;


namespace CyveLia.Datafeed
{
    /// <summary>
    /// Owns exactly one native consumer handle. Every instance member relies on mImpl staying valid
    /// from construction until Dispose, while the logging members are static and work without an
    /// instance.
    /// </summary>
    public class FEConsumer : IDisposable
    {
        /// <summary>
        /// Creates the native consumer with the given subscriber and worker thread counts.
        /// workerThreads is also kept, because PollDataQueues sizes its id buffer from it.
        /// </summary>
        public FEConsumer(int subscriberThreads, int workerThreads)
        {
            // FEConsumer_new yields IntPtr.Zero on failure, and initialize turns that into an
            // exception before any callback is hooked up.
            mImpl = FEConsumer_new(subscriberThreads, workerThreads);
            initialize(workerThreads);
        }

        /// <summary>
        /// Same as the two-argument constructor, but the high watermark is passed on to
        /// FEConsumer_new_hwm.
        /// </summary>
        public FEConsumer(int subscriberThreads, int workerThreads, int highWatermark)
        {
            mImpl = FEConsumer_new_hwm(subscriberThreads, workerThreads, highWatermark);
            initialize(workerThreads);
        }

        /// <summary>
        /// Shared tail of both constructors, and its order matters. The handle is checked first, so
        /// SetupCallbacks never registers relays against a null pointer. Callbacks are registered
        /// before the Collector is created and started, so the relays and mCallbackTable already
        /// exist when it begins running.
        /// </summary>
        private void initialize(int workerCount)
        {
            mWorkerCount = workerCount;
            if (mImpl == IntPtr.Zero)
            {
                // The exception escapes the constructor, so the caller never receives a half-built
                // instance and Dispose is never run for it.
                throw new BroadcastToolkitException("Unable to create new FEConsumer");
            }

            SetupCallbacks();
            mCollector = new Collector(this);
            mCollector.Start();
        }

        /// <summary>
        /// The Collector is disposed first and the native object deleted second. Anything the
        /// Collector does while disposing therefore still sees a live mImpl. Reversing the order
        /// would hand it a deleted handle.
        /// </summary>
        public void Dispose()
        {
            mCollector.Dispose();
            FEConsumer_delete(mImpl);
        }

        /// <summary>
        /// The numeric values go straight to the native subscribe calls as integers, so they must
        /// stay in step with the native side.
        /// </summary>
        public enum SnapshotMode
        {
            NO_SNAPSHOT = 0,
            REQUIRE_SNAPSHOT = 1,
        }

        public enum DataMode
        {
            LIVE = 0,
            /// <summary>
            /// REALTIME is an alias with the same value as LIVE, so both are sent as 0.
            /// </summary>
            REALTIME = LIVE,
            DELAYED = 1,
            CANNED = 2,
        }

        /// <summary>
        /// Tags a callback registration or a notify socket with the queue family it belongs to. The
        /// overloads that take no DataSource use MARKET. FEConsumer_get_source_for_queue also
        /// returns this enum, marshalled as its underlying int.
        /// </summary>
        public enum DataSource
        {
            MARKET = 0,
            RECOVERY = 1
        }

        /// <summary>
        /// Called with the topic string and a Message that MessageCallbackWrapper builds from the
        /// native message pointer.
        /// </summary>
        public delegate void MessageCallback(string topic, CyveLia.Datafeed.MD.Message msg);
        public delegate void EventCallback(Event e);
        public delegate void LoggingCallback(LogMessage message);
        public const uint NO_TIMEOUT = 0;
        public const int HWM_UNLIMITED = 0;

        /// <summary>
        /// Static, so the toolkit log can be opened before any consumer exists. The filename buffer
        /// is freed right after the native call returns, so the native side must copy it if it
        /// keeps it. The native function returns no bool, so the error pointer is wrapped in an
        /// Error unconditionally.
        /// </summary>
        public static Error LogOpen(string filename, bool append)
        {
            var un = wrapString(filename);
            IntPtr err;
            FEConsumer_log_open(ref un, append, out err);
            Marshal.FreeHGlobal(un.ptr);
            return new Error(err);
        }

        public static void LogClose()
        {
            FEConsumer_log_close();
        }

        public static void EnableVerboseLogging()
        {
            FEConsumer_enable_verbose_logging();
        }

        public static void DisableVerboseLogging()
        {
            FEConsumer_disable_verbose_logging();
        }

        /// <summary>
        /// Process-wide logging hook shared by all instances. The setter registers or clears the
        /// native callback at once.
        /// </summary>
        public static LoggingCallback LoggingCb
        {
            get { return mLoggingCallback; }
            set
            {
                // The field is assigned before the native registration, because
                // LoggingCallbackWrapper reads it on every call.
                mLoggingCallback = value;
                if(mLoggingCallback == null)
                {
                    // Passing a zero function pointer detaches the native logging callback.
                    FEConsumer_set_logging_callback(IntPtr.Zero);
                }
                else
                {
                    // The relay delegate is created once and kept in a static field.
                    // Marshal.GetFunctionPointerForDelegate does not keep a delegate alive, so if
                    // the garbage collector reclaimed it, native code would call through a
                    // dangling pointer.
                    if(mLoggingCallback_C == null)
                    {
                        mLoggingCallback_C = new LoggingCallback_C(LoggingCallbackWrapper);
                    }
                    FEConsumer_set_logging_callback(Marshal.GetFunctionPointerForDelegate(mLoggingCallback_C));
                }
            }
        }

        [Obsolete("Please use LoggingCb property instead.")]
        public static void SetLoggingCallback(LoggingCallback callback)
        {
            LoggingCb = callback;
        }

        [Obsolete("Will always return null.")]
        public MessageCallback MessageCb
        {
            get { return null; }
        }

        /// <summary>
        /// Stored only in managed code and needs no native call. EventCallbackWrapper is registered
        /// once in SetupCallbacks and reads this field each time an event arrives, so setting null
        /// simply stops delivery without unregistering anything.
        /// </summary>
        public EventCallback EventCb
        {
            set { mEventCallback = value; }
            get { return mEventCallback; }
        }

        /// <summary>
        /// The native query reports two things. A false return means the query itself failed and
        /// becomes an exception; otherwise result holds the state. The same split is used by every
        /// property getter and setter below.
        /// </summary>
        public bool Connected
        {
            get
            {
                bool result;
                if (!FEConsumer_connected(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for Connected property failed");
                }
                return result;
            }
        }

        /// <summary>
        /// Same two-channel pattern as Connected, asking the native object for its authentication
        /// state.
        /// </summary>
        public bool Authenticated
        {
            get
            {
                bool result;
                if (!FEConsumer_authenticated(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for Authenticated property failed");
                }
                return result;
            }
        }

        /// <summary>
        /// Same pattern, for the logged-in state.
        /// </summary>
        public bool LoggedIn
        {
            get
            {
                bool result;
                if (!FEConsumer_logged_in(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for LoggedIn property failed");
                }
                return result;
            }
        }

        /// <summary>
        /// Nothing is cached in managed code. Every get and every set makes its own native call, so
        /// reads reflect the native object's current value.
        /// </summary>
        public uint TimeoutSec
        {
            get
            {
                uint result;
                if (!FEConsumer_get_timeout_sec(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for TimeoutSec property failed");
                }
                return result;
            }

            set
            {
                if (!FEConsumer_set_timeout_sec(mImpl, value))
                {
                    throw new BroadcastToolkitException("Set call for TimeoutSec property failed");
                }
            }
        }

        /// <summary>
        /// Same pattern as TimeoutSec, for the snapshot timeout held by the native object.
        /// </summary>
        public uint SnapshotTimeoutSec
        {
            get
            {
                uint result;
                if (!FEConsumer_get_snapshot_timeout_sec(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for SnapshotTimeoutSec property failed");
                }
                return result;
            }

            set
            {
                if (!FEConsumer_set_snapshot_timeout_sec(mImpl, value))
                {
                    throw new BroadcastToolkitException("Set call for SnapshotTimeoutSec property failed");
                }
            }
        }

        /// <summary>
        /// Same pattern, for the heartbeat timeout.
        /// </summary>
        public uint HeartbeatTimeoutSec
        {
            get
            {
                uint result;
                if (!FEConsumer_get_heartbeat_timeout_sec(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for HeartbeatTimeoutSec property failed");
                }
                return result;
            }

            set
            {
                if (!FEConsumer_set_heartbeat_timeout_sec(mImpl, value))
                {
                    throw new BroadcastToolkitException("Set call for HeartbeatTimeoutSec property failed");
                }
            }
        }

        /// <summary>
        /// Same pattern, for the heartbeat interval.
        /// </summary>
        public uint HeartbeatIntervalSec
        {
            get
            {
                uint result;
                if (!FEConsumer_get_heartbeat_interval_sec(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for HeartbeatIntervalSec property failed");
                }
                return result;
            }

            set
            {
                if (!FEConsumer_set_heartbeat_interval_sec(mImpl, value))
                {
                    throw new BroadcastToolkitException("Set call for HeartbeatIntervalSec property failed");
                }
            }
        }

        /// <summary>
        /// Unsigned, so a negative size cannot be expressed here, unlike the int-typed
        /// NotifyQueueMessageLimit.
        /// </summary>
        public uint MaxSnapshotQueueSize
        {
            get
            {
                uint result;
                if (!FEConsumer_get_max_snapshot_queue_size(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for MaxSnapshotQueueSize property failed");
                }
                return result;
            }

            set
            {
                if (!FEConsumer_set_max_snapshot_queue_size(mImpl, value))
                {
                    throw new BroadcastToolkitException("Set call for MaxSnapshotQueueSize property failed");
                }
            }
        }

        /// <summary>
        /// The limit is kept in two places, the native object and the managed NotifyQueue. The
        /// getter reads only the native value.
        /// </summary>
        public int NotifyQueueMessageLimit
        {
            get
            {
                int result;
                if (!FEConsumer_get_notify_queue_message_limit(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for NotifyQueueMessageLimit property failed");
                }
                return result;
            }

            set
            {
                // A negative limit is dropped silently: neither the native object nor NotifyQueue
                // changes, and no exception is raised.
                if (value < 0)
                {
                    return;
                }
                // The int is widened to ulong and then to UIntPtr to match the native size-sized
                // parameter. The sign check above guarantees a non-negative value, so 500 arrives
                // as 500.
                if (!FEConsumer_set_notify_queue_message_limit(mImpl, (System.UIntPtr)(ulong)value))
                {
                    throw new BroadcastToolkitException("Set call for NotifyQueueMessageLimit property failed");
                }
                // Mirrors the limit into NotifyQueue<ToolkitMessageHandle> through a static call
                // that is not tied to this instance. It runs only after the native setter
                // succeeded, so a failed native set leaves the managed side unchanged.
                NotifyQueue<ToolkitMessageHandle>.SetNotifyQueueMessageLimit(value);
            }
        }

        [Obsolete("Please use NotifyQueueMessageLimit property instead.")]
        public void SetNotifyQueueMessageLimit(int limit)
        {
            NotifyQueueMessageLimit = limit;
        }

        [Obsolete("Please use NotifyQueueMessageLimit property instead.")]
        public int GetNotifyQueueMessageLimit()
        {
            return NotifyQueueMessageLimit;
        }

        /// <summary>
        /// Unlike NotifyQueueMessageLimit there is no sign check. Any int, negatives included, goes
        /// to the native setter and, if that setter accepts it, to NotifyQueue as well.
        /// </summary>
        public int NotifyQueueTimeLimitMS
        {
            get
            {
                int result;
                if (!FEConsumer_get_notify_queue_time_limit_ms(mImpl, out result))
                {
                    throw new BroadcastToolkitException("Get call for NotifyQueueTimeLimitMS property failed");
                }
                return result;
            }

            set
            {
                if (!FEConsumer_set_notify_queue_time_limit_ms(mImpl, value))
                {
                    throw new BroadcastToolkitException("Set call for NotifyQueueTimeLimitMS property failed");
                }
                NotifyQueue<ToolkitMessageHandle>.SetNotifyQueueTimeLimitMS(value);
            }
        }

        [Obsolete("Please use NotifyQueueTimeLimitMS property instead.")]
        public void SetNotifyQueueTimeLimitMS(int limit)
        {
            NotifyQueueTimeLimitMS = limit;
        }

        [Obsolete("Please use NotifyQueueTimeLimitMS property instead.")]
        public int GetNotifyQueueTimeLimitMS()
        {
            return NotifyQueueTimeLimitMS;
        }

        /// <summary>
        /// The topic buffer is freed on both paths, before throwing and before returning. Every
        /// string-taking method in this class follows the same rule.
        /// </summary>
        public bool IsSubscribed(string topic)
        {
            var t = wrapString(topic);
            bool result;
            if (!FEConsumer_is_subscribed(mImpl, ref t, out result))
            {
                Marshal.FreeHGlobal(t.ptr);
                throw new BroadcastToolkitException("IsSubscribed call for topic \"" + topic + "\" failed");
            }
            Marshal.FreeHGlobal(t.ptr);
            return result;
        }

        /// <summary>
        /// Passes the bucket interval in seconds to the native object. A false return throws; there
        /// is no Error result.
        /// </summary>
        public void EnableLatencyTracking(uint bucketIntervalSec)
        {
            if (!FEConsumer_enable_latency_tracking(mImpl, bucketIntervalSec))
            {
                throw new BroadcastToolkitException("EnableLatencyTracking call failed");
            }
        }

        /// <summary>
        /// Same pattern as EnableLatencyTracking, with no argument beyond the handle.
        /// </summary>
        public void DisableLatencyTracking()
        {
            if (!FEConsumer_disable_latency_tracking(mImpl))
            {
                throw new BroadcastToolkitException("DisableLatencyTracking call failed");
            }
        }

        /// <summary>
        /// Forwards to the out-socket overload, which uses DataSource.MARKET.
        /// </summary>
        [Obsolete("Please use RegisterCallback(string topicPrefix, MessageCallback callback, out Socket notifySocket) instead.")]
        public Error RegisterCallback(string topicPrefix, MessageCallback callback, object closure, Socket fdOut)
        {
            Socket notifySocket;
            return RegisterCallback(topicPrefix, callback, out notifySocket);
        }

        /// <summary>
        /// Defaults the source to DataSource.MARKET.
        /// </summary>
        public Error RegisterCallback(string topicPrefix, MessageCallback callback, out Socket notifySocket)
        {
            return RegisterCallback(topicPrefix, callback, DataSource.MARKET, out notifySocket);
        }

        /// <summary>
        /// The registration, the topic lookup table it feeds and the notify socket are all handled
        /// by the Collector; this class only forwards the call.
        /// </summary>
        public Error RegisterCallback(string topicPrefix, MessageCallback callback, DataSource source, out Socket notifySocket)
        {
            return mCollector.RegisterCallback(topicPrefix, callback, source, out notifySocket);
        }

        /// <summary>
        /// Defaults the source to DataSource.MARKET, so a MARKET registration is only removed when
        /// it was made under that source.
        /// </summary>
        public Error UnregisterCallback(string topicPrefix)
        {
            return UnregisterCallback(topicPrefix, DataSource.MARKET);
        }

        public Error UnregisterCallback(string topicPrefix, DataSource source)
        {
            return mCollector.UnregisterCallback(topicPrefix, source);
        }

        /// <summary>
        /// Removes a registration by the notify socket it was given, not by topic prefix.
        /// </summary>
        public Error UnregisterCallback(Socket socket)
        {
            return mCollector.UnregisterCallback(socket);
        }

        /// <summary>
        /// Defaults the source to DataSource.MARKET.
        /// </summary>
        public Error GetNotifySocket(string topicPrefix, out Socket socket)
        {
            return GetNotifySocket(topicPrefix, DataSource.MARKET, out socket);
        }

        public Error GetNotifySocket(string topicPrefix, DataSource source, out Socket socket)
        {
            return mCollector.GetNotifySocket(topicPrefix, source, out socket);
        }

        /// <summary>
        /// Forwards to the Collector with timeoutMs unchanged.
        /// </summary>
        public Error Dispatch(int timeoutMs)
        {
            return mCollector.Dispatch(timeoutMs);
        }

        /// <summary>
        /// Forwards to the Collector, which handles the single socket passed in.
        /// </summary>
        public Error DispatchFD(Socket socket)
        {
            return mCollector.DispatchFD(socket);
        }

        /// <summary>
        /// All seven strings are copied to unmanaged ANSI buffers, one native call is made, and all
        /// seven buffers are freed before the result is inspected. No buffer outlives the method,
        /// whether it returns or throws.
        /// </summary>
        public Error Authenticate(string host, string user, string serial, string deviceId, string key, string counter, string path, bool forceInput)
        {
            var h = wrapString(host);
            var u = wrapString(user);
            var s = wrapString(serial);
            var d = wrapString(deviceId);
            var k = wrapString(key);
            var c = wrapString(counter);
            var p = wrapString(path);
            IntPtr err;
            // deviceId is passed in the native key_id position.
            bool succeeded = FEConsumer_authenticate(mImpl, ref h, ref u, ref s, ref d, ref k, ref c, ref p, forceInput, out err);
            Marshal.FreeHGlobal(h.ptr);
            Marshal.FreeHGlobal(u.ptr);
            Marshal.FreeHGlobal(s.ptr);
            Marshal.FreeHGlobal(d.ptr);
            Marshal.FreeHGlobal(k.ptr);
            Marshal.FreeHGlobal(c.ptr);
            Marshal.FreeHGlobal(p.ptr);
            // A false return means the call itself failed. Otherwise the outcome travels in err
            // and is handed back as an Error without throwing.
            if (!succeeded)
            {
                throw new BroadcastToolkitException("Authenticate call (with serial) failed");
            }
            return new Error(err);
        }

        /// <summary>
        /// Same flow as the serial overload, but with six strings sent to
        /// FEConsumer_authenticate_no_serial. deviceId again fills key_id.
        /// </summary>
        public Error Authenticate(string host, string user, string deviceId, string key, string counter, string path, bool forceInput)
        {
            var h = wrapString(host);
            var u = wrapString(user);
            var d = wrapString(deviceId);
            var k = wrapString(key);
            var c = wrapString(counter);
            var p = wrapString(path);
            IntPtr err;
            bool succeeded = FEConsumer_authenticate_no_serial(mImpl, ref h, ref u, ref d, ref k, ref c, ref p, forceInput, out err);
            Marshal.FreeHGlobal(h.ptr);
            Marshal.FreeHGlobal(u.ptr);
            Marshal.FreeHGlobal(d.ptr);
            Marshal.FreeHGlobal(k.ptr);
            Marshal.FreeHGlobal(c.ptr);
            Marshal.FreeHGlobal(p.ptr);
            if (!succeeded)
            {
                throw new BroadcastToolkitException("Authenticate call (without serial) failed");
            }
            return new Error(err);
        }

        /// <summary>
        /// Two failure channels: a false native return throws, while problems reported through err
        /// come back in the Error without an exception.
        /// </summary>
        public Error Connect()
        {
            IntPtr err;
            if (!FEConsumer_connect(mImpl, out err))
            {
                throw new BroadcastToolkitException("Connect call failed");
            }
            return new Error(err);
        }

        /// <summary>
        /// Same two-channel handling as Connect.
        /// </summary>
        public Error Disconnect()
        {
            IntPtr err;
            if (!FEConsumer_disconnect(mImpl, out err))
            {
                throw new BroadcastToolkitException("Disconnect call failed");
            }
            return new Error(err);
        }

        /// <summary>
        /// Same two-channel handling as Connect, using the native log-in call that takes no flag.
        /// </summary>
        public Error LogIn()
        {
            IntPtr err;
            if (!FEConsumer_log_in(mImpl, out err))
            {
                throw new BroadcastToolkitException("LogIn call (no bool arg) failed");
            }
            return new Error(err);
        }

        /// <summary>
        /// Same as LogIn(), but requestFiles is forwarded to FEConsumer_log_in_request_file.
        /// </summary>
        public Error LogIn(bool requestFiles)
        {
            IntPtr err;
            if (!FEConsumer_log_in_request_file(mImpl, requestFiles, out err))
            {
                throw new BroadcastToolkitException("LogIn call (with bool arg) failed");
            }
            return new Error(err);
        }

        /// <summary>
        /// snapshotMode and dataMode are sent as their enum integer values, so REALTIME and LIVE
        /// produce the same request.
        /// </summary>
        public Error Subscribe(string topic, SnapshotMode snapshotMode, DataMode dataMode)
        {
            var t = wrapString(topic);
            IntPtr err;
            if (!FEConsumer_subscribe(mImpl, ref t, snapshotMode, dataMode, out err))
            {
                Marshal.FreeHGlobal(t.ptr);
                throw new BroadcastToolkitException("Subscribe call failed");
            }
            Marshal.FreeHGlobal(t.ptr);
            return new Error(err);
        }

        /// <summary>
        /// Same string and error handling as Subscribe, with the topic included in the exception
        /// text.
        /// </summary>
        public Error Unsubscribe(string topic)
        {
            var t = wrapString(topic);
            IntPtr err;
            if (!FEConsumer_unsubscribe(mImpl, ref t, out err))
            {
                Marshal.FreeHGlobal(t.ptr);
                throw new BroadcastToolkitException("Unsubscribe call for topic \"" + topic + "\" failed");
            }
            Marshal.FreeHGlobal(t.ptr);
            return new Error(err);
        }

        /// <summary>
        /// Fetches a file's contents from the native object. Native code allocates the contents
        /// buffer and reports its length separately. The bytes are copied into a managed string,
        /// and the native buffer is released through FEConsumer_delete_string on both paths.
        /// </summary>
        public Error RequestFile(string filename, out string contentsOut)
        {
            var fn = wrapString(filename);
            IntPtr fileContents;
            ulong fileSize;
            IntPtr error;
            if (!FEConsumer_request_file(mImpl, ref fn, out fileContents, out fileSize, out error))
            {
                // Even on failure the native string is released before throwing, so any contents
                // pointer the call produced does not stay allocated.
                FEConsumer_delete_string(fileContents);
                Marshal.FreeHGlobal(fn.ptr);
                throw new BroadcastToolkitException("RequestFile call for file \"" + filename + "\" failed");
            }
            // Starts as an empty string, so the caller receives a non-null string when the native
            // side returns a zero pointer or a zero length.
            contentsOut = "";
            if (fileContents != IntPtr.Zero)
            {
                if (fileSize > 0)
                {
                    // The length comes from fileSize, not from a terminator, so the copy takes
                    // exactly that many bytes: a 1024-byte file yields a 1024-character string,
                    // embedded zero bytes included.
                    contentsOut = Marshal.PtrToStringAnsi(fileContents, (int)fileSize);
                }
            }
            // Released only after its bytes have been copied into contentsOut, so the managed
            // string no longer depends on native memory.
            FEConsumer_delete_string(fileContents);
            Marshal.FreeHGlobal(fn.ptr);
            return new Error(error);
        }

        /// <summary>
        /// Replays a topic between two times. The DateTimes are converted to Unix seconds before
        /// crossing into native code.
        /// </summary>
        public Error Recover(string topic, DateTime beginTime, DateTime endTime, DataMode dataMode)
        {
            var t = wrapString(topic);
            IntPtr err;
            // new DateTimeOffset(DateTime) uses a zero offset for Utc values and the machine's
            // local offset for Local or Unspecified ones. An unspecified time is therefore read as
            // local time. ToUnixTimeSeconds then gives whole seconds since the Unix epoch and
            // drops any sub-second part.
            var b = new System.DateTimeOffset(beginTime);
            var e = new System.DateTimeOffset(endTime);
            if (!FEConsumer_recover(mImpl, ref t, b.ToUnixTimeSeconds(), e.ToUnixTimeSeconds(), dataMode, out err))
            {
                Marshal.FreeHGlobal(t.ptr);
                throw new BroadcastToolkitException("Recover for topic " + topic + " failed");
            }
            Marshal.FreeHGlobal(t.ptr);
            return new Error(err);
        }

        /// <summary>
        /// Same string handling as the synchronous overload, but no Error is produced. The method
        /// checks only whether the native call was accepted, and throws if it was not.
        /// </summary>
        public void AuthenticateAsync(string host, string user, string serial, string deviceId, string key, string counter, string path, bool forceInput)
        {
            var h = wrapString(host);
            var u = wrapString(user);
            var s = wrapString(serial);
            var d = wrapString(deviceId);
            var k = wrapString(key);
            var c = wrapString(counter);
            var p = wrapString(path);
            bool succeeded = FEConsumer_authenticate_async(mImpl, ref h, ref u, ref s, ref d, ref k, ref c, ref p, forceInput);
            Marshal.FreeHGlobal(h.ptr);
            Marshal.FreeHGlobal(u.ptr);
            Marshal.FreeHGlobal(s.ptr);
            Marshal.FreeHGlobal(d.ptr);
            Marshal.FreeHGlobal(k.ptr);
            Marshal.FreeHGlobal(c.ptr);
            Marshal.FreeHGlobal(p.ptr);
            if (!succeeded)
            {
                throw new BroadcastToolkitException("AuthenticateAsync call (with serial) failed");
            }
        }

        /// <summary>
        /// Six-string form of AuthenticateAsync, calling FEConsumer_authenticate_no_serial_async.
        /// deviceId again fills key_id.
        /// </summary>
        public void AuthenticateAsync(string host, string user, string deviceId, string key, string counter, string path, bool forceInput)
        {
            var h = wrapString(host);
            var u = wrapString(user);
            var d = wrapString(deviceId);
            var k = wrapString(key);
            var c = wrapString(counter);
            var p = wrapString(path);
            bool succeeded = FEConsumer_authenticate_no_serial_async(mImpl, ref h, ref u, ref d, ref k, ref c, ref p, forceInput);
            Marshal.FreeHGlobal(h.ptr);
            Marshal.FreeHGlobal(u.ptr);
            Marshal.FreeHGlobal(d.ptr);
            Marshal.FreeHGlobal(k.ptr);
            Marshal.FreeHGlobal(c.ptr);
            Marshal.FreeHGlobal(p.ptr);
            if (!succeeded)
            {
                throw new BroadcastToolkitException("Authenticate Async call (without serial) failed");
            }
        }

        /// <summary>
        /// Only the native acceptance bool is checked; there is no error pointer to return.
        /// </summary>
        public void ConnectAsync()
        {
            if (!FEConsumer_connect_async(mImpl))
            {
                throw new BroadcastToolkitException("ConnectAsync call failed");
            }
        }

        /// <summary>
        /// Same acceptance-only check as ConnectAsync.
        /// </summary>
        public void DisconnectAsync()
        {
            if (!FEConsumer_disconnect_async(mImpl))
            {
                throw new BroadcastToolkitException("DisconnectAsync call failed");
            }
        }

        /// <summary>
        /// Same acceptance-only check, using the log-in call that takes no flag.
        /// </summary>
        public void LogInAsync()
        {
            if (!FEConsumer_log_in_async(mImpl))
            {
                throw new BroadcastToolkitException("LoginAsync call (without bool arg) failed");
            }
        }

        /// <summary>
        /// Same as LogInAsync(), with requestFiles forwarded.
        /// </summary>
        public void LogInAsync(bool requestFiles)
        {
            if (!FEConsumer_log_in_request_file_async(mImpl, requestFiles))
            {
                throw new BroadcastToolkitException("LoginAsync call (with bool arg) failed");
            }
        }

        /// <summary>
        /// Same enum and string handling as Subscribe, without an Error result.
        /// </summary>
        public void SubscribeAsync(string topic, SnapshotMode snapshotMode, DataMode dataMode)
        {
            var t = wrapString(topic);
            if (!FEConsumer_subscribe_async(mImpl, ref t, snapshotMode, dataMode))
            {
                Marshal.FreeHGlobal(t.ptr);
                throw new BroadcastToolkitException("SubscribeAsync call failed");
            }
            Marshal.FreeHGlobal(t.ptr);
        }

        /// <summary>
        /// Acceptance-only counterpart of Unsubscribe, with the topic buffer freed on both paths.
        /// </summary>
        public void UnsubscribeAsync(string topic)
        {
            var t = wrapString(topic);
            if (!FEConsumer_unsubscribe_async(mImpl, ref t))
            {
                Marshal.FreeHGlobal(t.ptr);
                throw new BroadcastToolkitException("UnsubscribeAsync call failed");
            }
            Marshal.FreeHGlobal(t.ptr);
        }

        /// <summary>
        /// Acceptance-only counterpart of RequestFile. No contents come back from this call.
        /// </summary>
        public void RequestFileAsync(string filename)
        {
            var fn = wrapString(filename);
            if (!FEConsumer_request_file_async(mImpl, ref fn))
            {
                Marshal.FreeHGlobal(fn.ptr);
                throw new BroadcastToolkitException("RequestFileAsync call failed");
            }
            Marshal.FreeHGlobal(fn.ptr);
        }

        /// <summary>
        /// Converts the times exactly as Recover does, with the same local-time reading for
        /// unspecified DateTime values.
        /// </summary>
        public void RecoverAsync(string topic, DateTime beginTime, DateTime endTime, DataMode dataMode)
        {
            var t = wrapString(topic);
            var b = new System.DateTimeOffset(beginTime);
            var e = new System.DateTimeOffset(endTime);
            if (!FEConsumer_recover_async(mImpl, ref t, b.ToUnixTimeSeconds(), e.ToUnixTimeSeconds(), dataMode))
            {
                Marshal.FreeHGlobal(t.ptr);
                throw new BroadcastToolkitException("RecoverAsync for topic " + topic + " failed");
            }
            Marshal.FreeHGlobal(t.ptr);
        }

        /// <summary>
        /// Lets managed code write into the toolkit's own log at a fixed level, as
        /// MessageCallbackWrapper does with LogError.
        /// </summary>
        internal static void LogInfo(string message)
        {
            LogBase(message, LogLevel.INFO);
        }

        internal static void LogWarn(string message)
        {
            LogBase(message, LogLevel.WARN);
        }

        internal static void LogError(string message)
        {
            LogBase(message, LogLevel.ERROR);
        }

        /// <summary>
        /// The LogLevel is passed as its integer value, so INFO sends 2, WARN 3 and ERROR 4. The
        /// string is converted by the marshaller, so no manual free is needed here.
        /// </summary>
        private static void LogBase(string message, LogLevel level)
        {
            FEConsumer_log(message, (int)level);
        }

        /// <summary>
        /// Asks the native object which data queues are ready, waiting up to timeoutMs, and returns
        /// their ids. The native side fills the first numIds slots and Array.Resize trims the rest.
        /// With 4 workers and 2 ready queues the result has length 2; with none ready it is empty.
        /// </summary>
        internal ulong[] PollDataQueues(int timeoutMs)
        {
            var ids = new ulong[mWorkerCount];  // Max possible workers
            ulong numIds;
            // A ulong array is blittable, so the marshaller pins it and the native side writes ids
            // directly into the managed buffer.
            if (!FEConsumer_poll_data_queues(mImpl, timeoutMs, ids, out numIds))
            {
                throw new BroadcastToolkitException("Poll call failed");
            }
            Array.Resize(ref ids, (int)numIds);
            return ids;
        }

        /// <summary>
        /// Fetches the native pointer array for queue id and appends each message to the caller's
        /// queue as a ToolkitMessageHandle, in native array order. The queue is passed by ref and
        /// only appended to.
        /// </summary>
        internal void SwapDataQueue(ulong id, ref Queue<ToolkitMessageHandle> queue)
        {
            IntPtr messages;
            ulong numMessages;
            if (!FEConsumer_swap_data_queue(mImpl, id, out messages, out numMessages))
            {
                throw new BroadcastToolkitException("Unable to swap queues");
            }
            // With zero messages the loop does nothing, and the array pointer still goes to the
            // delete call below.
            for (ulong a = 0; a < numMessages; ++a)
            {
                // Element a sits at a times the pointer size, so in a 64-bit process element 3 is
                // read at byte offset 24.
                IntPtr ip = Marshal.ReadIntPtr(messages, (int)a * Marshal.SizeOf(typeof(IntPtr)));  // ToolkitMessage**
                queue.Enqueue(new ToolkitMessageHandle(ip));
            }
            // Only the array block is released here, after every pointer has been copied out. The
            // message pointers themselves now live on in the handles queued above.
            FEConsumer_delete_toolkit_message_array(messages);
        }

        /// <summary>
        /// Reports which DataSource a queue id belongs to, so queued data can be told apart as
        /// market or recovery.
        /// </summary>
        internal DataSource SourceForQueue(ulong id)
        {
            DataSource s;
            if (!FEConsumer_get_source_for_queue(mImpl, id, out s))
            {
                throw new BroadcastToolkitException("Unable to get source for queue");
            }
            return s;
        }

        /// <summary>
        /// Sent as plain integers to FEConsumer_log, so the order from ALL to NONE must match the
        /// native levels. RAW shares 0 with ALL.
        /// </summary>
        internal enum LogLevel
        {
            ALL = 0,
            RAW = ALL,
            DEBUG = 1,
            INFO = 2,
            WARN = 3,
            ERROR = 4,
            PANIC = 5,
            NONE = 6,
        }

        /// <summary>
        /// Copies a string into an unmanaged ANSI buffer allocated by Marshal.StringToHGlobalAnsi.
        /// The caller owns ptr and must release it with Marshal.FreeHGlobal. size is the managed
        /// character count cast to ushort, so only the low 16 bits survive: a 70000-character
        /// string records 4464. A null string throws when Length is read.
        /// </summary>
        private static UnmanagedString wrapString(string original)
        {
            return new UnmanagedString { ptr = Marshal.StringToHGlobalAnsi(original), size = (ushort)original.Length };
        }

        /// <summary>
        /// Invoked by native code through mEventCallback_C. The null check lets events arrive
        /// before any EventCb is set. Each call wraps the raw pointer in a new Event.
        /// </summary>
        private void EventCallbackWrapper(IntPtr e)
        {
            if (mEventCallback != null)
            {
                mEventCallback(new Event(e));
            }
        }

        /// <summary>
        /// Static because the logging callback is static. The null-conditional call makes a message
        /// that races with clearing LoggingCb do nothing.
        /// </summary>
        private static void LoggingCallbackWrapper(IntPtr messagePtr)
        {
            mLoggingCallback?.Invoke(new LogMessage(messagePtr));
        }

        /// <summary>
        /// Registers both instance relays with the native object, then creates the callback table
        /// and its lock object. The delegates are kept in fields so they live as long as this
        /// instance. The returned bool reflects only the event registration; the initial-callback
        /// result is not checked.
        /// </summary>
        private bool SetupCallbacks()
        {
            // Register a C# callback for events that will relay to a registered
            // callback, if one has been explicitly registered through the API.
            // Relay to mEventCallback
            mEventCallback_C = new EventCallback_C(EventCallbackWrapper);
            bool ret = FEConsumer_event_cb(mImpl, Marshal.GetFunctionPointerForDelegate(mEventCallback_C));

            // Initial message callback, relayed to the callbacks in mCallbackTable.
            mMessageCallback_C = new MessageCallback_C(MessageCallbackWrapper);
            IntPtr ip = Marshal.GetFunctionPointerForDelegate(mMessageCallback_C);
            // Gives the native side one entry point for every message. Choosing the callback for a
            // topic then happens in managed code, in MessageCallbackWrapper.
            FEConsumer_register_initial_callback(mImpl, ip);

            // Both objects are created once per instance here and are not reassigned anywhere else
            // in this class.
            mCallbackTable = new Hashtable();
            mCbLock = new object();

            return ret;
        }

        /// <summary>
        /// Native entry point for messages. The topic is looked up by its exact text in
        /// mCallbackTable. A Hashtable indexer returns null for a missing key, so messages for
        /// unknown topics are dropped before any Message is built from the pointer.
        /// </summary>
        private void MessageCallbackWrapper(UnmanagedString topic, IntPtr message)
        {
            var t = topic.ToString();
            var item = (MessageCallbackItem)mCallbackTable[t];
            if(item != null)
            {
                // Only a MessageException from building the Message is caught and logged. An
                // exception thrown by the user's callback is not caught here and propagates out of
                // this method.
                try
                {
                    var msg = new CyveLia.Datafeed.MD.Message(message);
                    item.Callback?.Invoke(t, msg);
                }
                catch (CyveLia.Datafeed.MD.MessageException e)
                {
                    LogError("Failed to create MD Message object from pointer: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Pairs a topic with its user callback. FD is the only member that can change after
        /// construction.
        /// </summary>
        private class MessageCallbackItem
        {
            private string _topic;
            private int _fd;
            private MessageCallback _callback;

            internal string Topic { get { return _topic; } }
            internal int FD { get { return _fd; } set { _fd = value; } }
            internal MessageCallback Callback { get { return _callback; } }

            internal MessageCallbackItem(string topic, MessageCallback cb)
            {
                _topic = topic;
                _callback = cb;
            }
        }

        #region PInvoke

        /// <summary>
        /// Each import binds by name to libtoolkit_c_wrapper. When probing, the runtime adds the
        /// platform's usual library prefix and file extension.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        private static extern void FEConsumer_log_open(
            ref UnmanagedString filename,
            bool append,
            out IntPtr errorOut);

        [DllImport("libtoolkit_c_wrapper")]
        private static extern void FEConsumer_log_close();

        [DllImport("libtoolkit_c_wrapper")]
        private static extern void FEConsumer_enable_verbose_logging();

        [DllImport("libtoolkit_c_wrapper")]
        private static extern void FEConsumer_disable_verbose_logging();

        [DllImport("libtoolkit_c_wrapper")]
        private static extern void FEConsumer_set_logging_callback(IntPtr callback);

        /// <summary>
        /// MarshalAs(UnmanagedType.I1) reads the native result as a single byte. Without it, the
        /// default bool marshalling would read four bytes. Every bool-returning import below uses
        /// the same attribute.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_connected(
            IntPtr m,
            out bool resultOut);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_authenticated(
            IntPtr m,
            out bool resultOut);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_logged_in(
            IntPtr m,
            out bool resultOut);

        /// <summary>
        /// The topic struct is passed by ref, so native code receives a pointer to the ptr and size
        /// pair built by wrapString.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_is_subscribed(
            IntPtr m,
            ref UnmanagedString topic,
            out bool resultOut);


        //  Timeout getters
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_timeout_sec(
            IntPtr m,
            out uint resultOut);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_snapshot_timeout_sec(
            IntPtr m,
            out uint resultOut);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_heartbeat_timeout_sec(
            IntPtr m,
            out uint resultOut);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_heartbeat_interval_sec(
            IntPtr m,
            out uint resultOut);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_max_snapshot_queue_size(
            IntPtr m,
            out uint resultOut);
        
        /// <summary>
        /// The getter reports an int, while the matching setter takes a UIntPtr.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_notify_queue_message_limit(
            IntPtr m,
            out int resultOut);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_notify_queue_time_limit_ms(
            IntPtr m,
            out int resultOut);


        // Callback setters
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_event_cb(
            IntPtr m,
            IntPtr callback);


        // Configuration
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_set_timeout_sec(
            IntPtr m,
            uint seconds);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_set_snapshot_timeout_sec(
            IntPtr m,
            uint seconds);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_set_heartbeat_timeout_sec(
            IntPtr m,
            uint seconds);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_set_heartbeat_interval_sec(
            IntPtr m,
            uint seconds);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_set_max_snapshot_queue_size(
            IntPtr m,
            uint size);

        /// <summary>
        /// UIntPtr matches a pointer-sized unsigned native parameter, which is 8 bytes in a 64-bit
        /// process.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_set_notify_queue_message_limit(
            IntPtr m,
            System.UIntPtr limit);

        /// <summary>
        /// Plain int in both directions, which is why the property setter can pass negative values
        /// through.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_set_notify_queue_time_limit_ms(
            IntPtr m,
            int limit);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_enable_latency_tracking(
            IntPtr m,
            uint bucketIntervalSec);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_disable_latency_tracking(
            IntPtr m);


        // Registration
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_register_callback(
            IntPtr m,
            ref UnmanagedString topic_prefix,
            out int fd_out,
            out IntPtr error_out);

        /// <summary>
        /// Receives the function pointer of mMessageCallback_C, which must stay referenced for as
        /// long as the native object may call it.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_register_initial_callback(
            IntPtr m,
            IntPtr callback);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_unregister_callback(
            IntPtr m,
            ref UnmanagedString topic_prefix,
            out IntPtr error_out);

        /// <summary>
        /// Identifies the registration by its integer file descriptor rather than by topic prefix.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_unregister_callback_fd(
            IntPtr m,
            int fd,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_notify_socket(
            IntPtr m,
            ref UnmanagedString topic_prefix,
            out int fd_out,
            out IntPtr error_out);

        /// <summary>
        /// The timeout is a 64-bit long here, while the managed Dispatch takes an int.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_dispatch(
            IntPtr m,
            long timeout_ms,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_dispatch_fd(
            IntPtr m,
            int fd,
            out IntPtr error_out);


        // Public
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_authenticate(
            IntPtr m,
            ref UnmanagedString host,
            ref UnmanagedString user,
            ref UnmanagedString serial,
            ref UnmanagedString key_id,
            ref UnmanagedString key,
            ref UnmanagedString counter,
            ref UnmanagedString path,
            bool force_input,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_authenticate_no_serial(
            IntPtr m,
            ref UnmanagedString host,
            ref UnmanagedString user,
            ref UnmanagedString key_id,
            ref UnmanagedString key,
            ref UnmanagedString counter,
            ref UnmanagedString path,
            bool force_input,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_connect(
            IntPtr m,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_disconnect(
            IntPtr m,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_log_in(
            IntPtr m,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_log_in_request_file(
            IntPtr m,
            bool request_files,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_subscribe(
            IntPtr m,
            ref UnmanagedString topic,
            SnapshotMode snapshot_mode,
            DataMode data_mode,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_unsubscribe(
            IntPtr m,
            ref UnmanagedString topic,
            out IntPtr error_out);

        /// <summary>
        /// contents_out is a buffer allocated by native code and released with
        /// FEConsumer_delete_string. Its length arrives separately in contents_length_out.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_request_file(
            IntPtr m,
            ref UnmanagedString filename,
            out IntPtr contents_out,
            out ulong contents_length_out,
            out IntPtr error_out);

        /// <summary>
        /// beginTime and endTime are Unix seconds, as produced by ToUnixTimeSeconds in Recover.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_recover(
            IntPtr m,
            ref UnmanagedString topic,
            long beginTime,
            long endTime,
            DataMode data_mode,
            out IntPtr error_out);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_authenticate_async(
            IntPtr m,
            ref UnmanagedString host,
            ref UnmanagedString user,
            ref UnmanagedString serial,
            ref UnmanagedString key_id,
            ref UnmanagedString key,
            ref UnmanagedString counter,
            ref UnmanagedString path,
            bool force_input);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_authenticate_no_serial_async(
            IntPtr m,
            ref UnmanagedString host,
            ref UnmanagedString user,
            ref UnmanagedString key_id,
            ref UnmanagedString key,
            ref UnmanagedString counter,
            ref UnmanagedString path,
            bool force_input);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_connect_async(
            IntPtr m);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_disconnect_async(
            IntPtr m);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_log_in_async(
            IntPtr m);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_log_in_request_file_async(
            IntPtr m,
            bool request_file);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_subscribe_async(
            IntPtr m,
            ref UnmanagedString topic,
            SnapshotMode snapshot_mode,
            DataMode data_mode);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_unsubscribe_async(
            IntPtr m,
            ref UnmanagedString topic);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_request_file_async(
            IntPtr m,
            ref UnmanagedString filename);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_recover_async(
            IntPtr m,
            ref UnmanagedString topic,
            long beginTime,
            long endTime,
            DataMode data_mode);


        // Setup
        [DllImport("libtoolkit_c_wrapper")]
        private static extern IntPtr FEConsumer_new(
            int sub_count, 
            int worker_count);

        /// <summary>
        /// Same as FEConsumer_new plus a high-watermark count. Both return IntPtr.Zero when
        /// creation fails, and initialize checks for that.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        private static extern IntPtr FEConsumer_new_hwm(
            int sub_count, 
            int worker_count, 
            int high_watermark);

        /// <summary>
        /// Ends the native object's life. mImpl must not be passed to any import after this call.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        private static extern void FEConsumer_delete(
            IntPtr m);


        // Input/output
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_poll_data_queues(
            IntPtr consumer, 
            int timeout_ms,
            ulong[] readable_ids, 
            out ulong id_count);

        /// <summary>
        /// messages receives a native array of message_count pointers. Only the array is released,
        /// later, with FEConsumer_delete_toolkit_message_array.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_swap_data_queue(
            IntPtr consumer, 
            ulong queue_id, 
            out IntPtr messages, 
            out ulong message_count);

        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_get_source_for_queue(
            IntPtr consumer, 
            ulong queue_id, 
            out DataSource source);

        /// <summary>
        /// Unlike the UnmanagedString imports, the message uses LPStr marshalling, so the runtime
        /// makes and frees the ANSI copy itself.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool FEConsumer_log(
            [MarshalAs(UnmanagedType.LPStr)] string message, 
            int log_level); // severity of message from 0 (all) to 5 (panic)


        // Memory
        [DllImport("libtoolkit_c_wrapper")]
        private static extern void FEConsumer_delete_toolkit_message_array(
                IntPtr message_array);

        /// <summary>
        /// Pairs with the contents buffer from FEConsumer_request_file.
        /// </summary>
        [DllImport("libtoolkit_c_wrapper")]
        private static extern void FEConsumer_delete_string(
                IntPtr str);

        #endregion

        #region Callbacks

        /// <summary>
        /// Native-callable shape of the event relay. The raw event pointer is wrapped by
        /// EventCallbackWrapper.
        /// </summary>
        private delegate void EventCallback_C(IntPtr e);

        private delegate void LoggingCallback_C(IntPtr messagePtr);

        /// <summary>
        /// Internal, unlike the other two relay delegates. The topic arrives by value as an
        /// UnmanagedString struct.
        /// </summary>
        internal delegate void MessageCallback_C(
            UnmanagedString topic,
            IntPtr message);

        #endregion

        #region Callback arrays

        // Held references to our function pointers that may be given to the toolkit.
        private static LoggingCallback_C mLoggingCallback_C;

        // Callbacks
        private EventCallback mEventCallback;
        /// <summary>
        /// Static, so a single logging callback is shared by every FEConsumer instance.
        /// </summary>
        private static LoggingCallback mLoggingCallback;

        // Held references to our function pointers that may be given to the toolkit.
        private MessageCallback_C mMessageCallback_C;
        /// <summary>
        /// Assigned in SetupCallbacks and never cleared, so it stays reachable for as long as this
        /// instance and its native event registration exist.
        /// </summary>
        private EventCallback_C mEventCallback_C;

        // Use to manage message callbacks registered by users.
        private Hashtable mCallbackTable;
        private object mCbLock;

        #endregion global

        /// <summary>
        /// Native consumer handle from FEConsumer_new or FEConsumer_new_hwm. It is the first
        /// argument to every instance-level native call and is deleted in Dispose.
        /// </summary>
        private IntPtr mImpl;
        /// <summary>
        /// Created and started in initialize. Registration, notify-socket and dispatch calls
        /// forward to it, and it is disposed before mImpl is deleted.
        /// </summary>
        private Collector mCollector;
        /// <summary>
        /// Worker thread count given at construction. It sizes the id buffer in PollDataQueues.
        /// </summary>
        private int mWorkerCount;
    }
}
