using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Timers;
using System.Threading;

namespace CyveLia.Datafeed
{
    /// <summary>
    /// Queue that wakes a reader through a loopback TCP pair. A single byte written to
    /// mNotifySocket makes mDrainSocket readable, so a caller can wait on GetFD() with select or
    /// poll. The byte is sent when the count reaches sMessageLimit, or when the timer ticks with
    /// items pending. mNotified keeps at most one byte outstanding until Swap drains it.
    /// </summary>
    internal class NotifyQueue<T>
    {
		public static void SetNotifyQueueMessageLimit(int limit)
		{
			// Static fields of a generic class are separate for each T, so this limit applies only
			// to queues of the same T.
			Interlocked.Exchange(ref sMessageLimit, limit);
		}

		public static int GetNotifyQueueMessageLimit()
		{
			// Comparing with 0 and writing 0 never changes the value, so this is an atomic read.
			return Interlocked.CompareExchange(ref sMessageLimit, 0, 0);
		}

		public static void SetNotifyQueueTimeLimitMS(int limit)
		{
			Interlocked.Exchange(ref sTimeLimitMS, limit);
		}

		public static int GetNotifyQueueTimeLimitMS()
		{
			return Interlocked.CompareExchange(ref sTimeLimitMS, 0, 0);
		}

        public NotifyQueue()
        {
			mInitialized = false;
			mNotified = false;
			mLock = new object();
            mQueue = new Queue<T>();
            mNotifySocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            mDrainSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        }

        ~NotifyQueue()
        {
			// mTimer and the connected sockets exist only after Init succeeded.
			if (!mInitialized)
			{
				return;
			}

			if (mNotifySocket.Connected)
            {
                mNotifySocket.Close();
            }

            if (mDrainSocket.Connected)
            {
                mDrainSocket.Close();
            }

			lock (mLock)
			{
				mTimer.Dispose();
			}
        }

        public bool Init()
        {
			lock (mLock)
			{
				// System.Timers.Timer rejects an interval of zero or less, so a time limit of 0
				// makes Init throw. The Interval setter in ResetTimer throws for the same values.
				mTimer = new System.Timers.Timer(sTimeLimitMS);

				mTimer.Elapsed += new ElapsedEventHandler(OnTimerExpire);
				// The timer is not started here. The first Push into an empty queue starts it
				// through ResetTimer.
				mTimer.AutoReset = true;
				

				var rc = TcpPipeOpen();

				if (rc != 0)
				{
					FEConsumer.LogError("Unable to open tcp pipe: error " + rc);
					return false;
				}

				// Set only after the pipe is open, because the finalizer and the limit checks rely
				// on connected sockets.
				mInitialized = true;

				return true;
			}
        }

        /// <summary>
        ///  Stops the timer and closes both sockets once the queue is no longer used
        /// </summary>
        public void Close()
        {
			lock (mLock)
			{
				mTimer.Stop();
				mNotified = true; // a late Push or timer tick sends nothing on the closed socket
				mNotifySocket.Close();
				mDrainSocket.Close();
			}
        }

        /// <summary>
        ///  Puts an item in the queue
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Push(T item)
        {
			lock (mLock)
			{
				// The countdown restarts only when the queue goes from empty to non-empty, so it
				// runs from the oldest pending item. With 10 ms, items pushed at 0, 4 and 8 ms are
				// notified at about 10 ms.
				if (mQueue.Count == 0) ResetTimer();

				mQueue.Enqueue(item);
				// Once notified, later pushes only enqueue until Swap clears mNotified. With a
				// limit of 100, the 100th push sends the byte and the 101st sends nothing.
				if (!mNotified && mQueue.Count >= Interlocked.CompareExchange(ref sMessageLimit, 0, 0))
				{
					// If Notify fails the item stays queued and Push returns false. mNotified
					// stays false, so the next Push or tick retries.
					return Notify();
				}
				else
				{
					return true;
				}
			}
        }

        /// <summary>
        ///  Swaps our queue with the input queue to avoid copying
        /// </summary>
        /// <param name="queueToSwap"></param>
        public bool Swap(ref Queue<T> queueToSwap)
        {
            try
            {
				lock (mLock)
				{
					// The caller gets the whole queue by reference, and whatever queue it passed
					// in is dropped.
					queueToSwap = mQueue;
					mQueue = new Queue<T>();

					// Drain the drainSocket
					byte[] buffer = new byte[256];
					// mDrainSocket is non-blocking. With no byte pending this throws, and Swap
					// returns false although queueToSwap already holds the items. mNotified allows
					// only one outstanding byte, so a single read empties the socket.
					mDrainSocket.Receive(buffer);

					// Clearing this lets the next limit hit or timer tick send a byte again.
					mNotified = false;
					return true;
				}
            }
			catch (SocketException e)
			{
				FEConsumer.LogError("Unable to drain " + mDrainSocket + ": error " + e.Message);
				return false;
			}
        }

        public bool Empty()
        {
			lock (mLock)
			{
				return mQueue.Count == 0;
			}
        }

        public int Size()
        {
			lock (mLock)
			{
				return mQueue.Count;
			}
        }

        /// <summary>
        /// Readable exactly when a notification byte is waiting.
        /// </summary>
        public Socket GetFD()
        {
			lock (mLock)
			{
				return mDrainSocket;
			}
        }

        /// <summary>
        ///  Writes a single byte to the socket
        /// </summary>
        /// <returns>true if successful, otherwise false</returns>
        private bool Notify()
        {
            // Only the arrival of a byte matters, not its value.
            byte[] buffer = new byte[1];

			try
			{
				int bytesSent = mNotifySocket.Send(buffer);
				if (bytesSent <= 0)
				{
					FEConsumer.LogError("Unable to notify " + mDrainSocket + ": bytes sent returned " + bytesSent);
					return false;
				}

				// Set only after a successful send, so a failed send is retried later.
				mNotified = true;
				return true;
			}
			catch (SocketException e)
			{
				FEConsumer.LogError("A socket exception occurred when attempting to notify. Error code: " + e.ErrorCode + '\n' + "Message: " + e.Message);

				return false;
			}
        }

		#region Timer stuff
		private void OnTimerExpire(Object source, ElapsedEventArgs e)
		{
			lock (mLock)
			{
				// Runs on a thread-pool thread, hence the lock. AutoReset keeps the timer ticking,
				// and a tick with nothing pending or already notified does nothing.
				if (!mNotified && mQueue.Count != 0) Notify();
			}
		}

		/// <summary>
		/// Resets the Timer on Push messages, so messages sitting in the queue will be notified
		/// after some period of time if Push does not trigger the Notify message.
		/// </summary>
		private void ResetTimer()
		{
			// Stop then Start restarts the countdown. Setting Interval picks up a limit changed
			// since Init.
			mTimer.Stop();
			mTimer.Interval = sTimeLimitMS;
			mTimer.Start();
		}
		#endregion

        /// <summary>
        ///  Sets up the notification and draining sockets over localhost.
        /// </summary>
        /// <returns></returns>
        private Int32 TcpPipeOpen()
        {
            try
            {
                // A manual reset event will prevent us from continuing before we're absolutely certain we have a valid connection
                ManualResetEvent connectionCompleted = new ManualResetEvent(false);
                
                // End points for the initial connection to localhost
                IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Loopback, 0);
                // Port 0 lets the OS choose free ports for both ends.
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Loopback, 0);

                // Create and bind a listening socket
                Socket tempSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                tempSocket.Bind(serverEndPoint);
                // A backlog of one is enough because a single connection is expected.
                tempSocket.Listen(1);

                // Bind the mNotifySocket
                mNotifySocket.Bind(clientEndPoint);

                // A lambda cannot refer to its own variable unless that variable is already
                // assigned. The placeholder lets the real callback re-arm BeginAccept with itself.
                AsyncCallback connectionCallback = ar => { }; // no-op we overwrite it below

                // Create a callback for when the temp socket receives an incoming connection; we must ack the incoming packet
                connectionCallback = ar => {
                    // dequeue the accepted connection
                    Socket receivedConnection = tempSocket.EndAccept(ar);

                    // if it's the match we expect, use it as our draining socket
                    if (receivedConnection.RemoteEndPoint.Equals(mNotifySocket.LocalEndPoint))
                    {
                        // Replaces the unconnected socket made in the constructor with the
                        // accepted end of the pair.
                        mDrainSocket.Close();
                        mDrainSocket = receivedConnection;
                        tempSocket.Close();
                        connectionCompleted.Set();
                    }
                    // otherwise ignore it
                    else
                    {
                        // Another local client may connect to the temporary port first. Only the
                        // connection from mNotifySocket's own endpoint is kept.
                        tempSocket.BeginAccept(connectionCallback, tempSocket);
                    }
                };

                // Begin the request to accept the connection
                tempSocket.BeginAccept(connectionCallback, tempSocket);

                // Connect to localhost
                mNotifySocket.Connect(tempSocket.LocalEndPoint);
                
                // Wait to syncronize the temp socket
                return connectionCompleted.WaitOne(1000) ? 0 : -1;
            }
            catch (SocketException e)
            {
                FEConsumer.LogError("An error occurred when initializing NotifyQueue's tcpPipe. Error number: " + e.ErrorCode);
                // Init treats any nonzero value as failure. -1 means no matching connection
                // arrived within one second.
                return e.ErrorCode;
            }
            finally
            {
                // Runs on success and on failure, so both sockets are always non-blocking
                // afterwards.
                mNotifySocket.Blocking = false;
                mDrainSocket.Blocking = false;
            }
        }

		// The time limit between when messages are pushed to the queue and when it is guaranteed to be notified in MS
		// Example: a message (M) that is pushed to the queue, but not notified because other messages have not arrived
		// If no messages arrive in a 10ms window after M is pushed, M will be Notified.
		private static int sTimeLimitMS = 10;

		// The message limit, after which the queue will be notified
		private static int sMessageLimit = 100;

        private bool mInitialized;
        private bool mNotified;

		// Timer to notify the queue after some number of MS
		private System.Timers.Timer mTimer;
        
		private Socket mNotifySocket;
        private Socket mDrainSocket;
		private object mLock;
        private Queue<T> mQueue;
    }

}
