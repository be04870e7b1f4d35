/*
 * Routes messages from the consumer's data queues to callbacks registered per data source and
 * topic prefix. RegisterCallback gives each prefix its own notify queue and hands that queue's
 * socket both to the caller and to the Dispatcher. After Start, a background thread polls the
 * consumer, picks the longest registered prefix for each message's topic and pushes the message
 * onto that prefix's queue; messages with no matching prefix are dropped. Callbacks run on
 * whichever thread calls Dispatch or DispatchFD, which drain a queue once its socket is readable.
 * The prefix maps and the socket map are shared between these threads under mLock, and Dispose
 * stops and joins the poll thread.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace CyveLia.Datafeed
{
    internal class Collector : System.IDisposable
    {
        /// <summary>
        /// One registration. The same value is stored under its prefix in the source's map in
        /// mSources and under its queue's socket in mFDQueueMap, and each lookup returns a copy of
        /// it.
        /// </summary>
        internal struct QueueInfo
        {
            internal string topicPrefix;
            internal NotifyQueue<ToolkitMessageHandle> queue;
            internal FEConsumer.MessageCallback callback;
            internal FEConsumer.DataSource source;

            internal QueueInfo(string prefix, FEConsumer.MessageCallback cb, FEConsumer.DataSource source)
            {
                this.topicPrefix = prefix;
                this.queue = new NotifyQueue<ToolkitMessageHandle>();
                this.callback = cb;
                this.source = source;
            }
        };

        private object mLock;

        private FEConsumer mConsumer;
        /// <summary>
        /// The poll thread checks this once per poll round, and Dispose clears it to end the loop.
        /// </summary>
        private bool mContinueRunning;
        private Thread mPollThread;

        // access to these two members must be locked using mLock

        // maps notify queues' file descriptors to callbacks
        private Dictionary<Socket, QueueInfo> mFDQueueMap;

        // maps topic prefixes to notify queues
        List<Dictionary<string, QueueInfo>> mSources;

        // handles dispatching of messages to client callbacks
        private Dispatcher mDispatcher;

        internal Collector(FEConsumer consumer)
        {
            this.mLock = new object();

            this.mConsumer = consumer;
            this.mContinueRunning = true;

            this.mFDQueueMap = new Dictionary<Socket, QueueInfo>();

            this.mSources = new List<Dictionary<string, QueueInfo>>();
            // Adds one empty prefix map for each DataSource value, so later code can pick a
            // source's map with mSources[(int)source].
            foreach (int source in System.Enum.GetValues(typeof(FEConsumer.DataSource)))
            {
                this.mSources.Add(new Dictionary<string, QueueInfo>());
            }

            this.mDispatcher = new Dispatcher();
        }

        /// <summary>
        /// Looks up the exact prefix key, not the longest match. On a miss, the error message lists
        /// every prefix registered for that source.
        /// </summary>
        internal Error GetNotifySocket(string topicPrefix, FEConsumer.DataSource source, out Socket fdOut)
        {
            fdOut = null;

            if (!ValidSource(source))
            {
                return new Error(Error.ErrorCode.FE_E_INVAL,
                        string.Format("Source [{0}] is not valid", source));
            }

            lock (mLock)
            {
                Dictionary<string, QueueInfo> sourceMap = mSources[(int)source];
                if (!sourceMap.ContainsKey(topicPrefix))
                {
                    string topicList = "topics known: ";
                    foreach (string topic in sourceMap.Keys)
                    {
                        topicList = topicList + topic + " ";
                    }

                    return new Error(Error.ErrorCode.FE_E_NOT_FOUND,
                            "Callback for [" + topicPrefix + "] not registered, " + topicList);
                }

                fdOut = sourceMap[topicPrefix].queue.GetFD();

                return Error.NoError;
            }
        }

        internal Error Dispatch(int timeoutMs)
        {
            return mDispatcher.Dispatch(timeoutMs);
        }

        /// <summary>
        /// Called through the handler that RegisterCallback gives the Dispatcher, or directly by a
        /// caller holding the socket. Pending messages are moved into a local queue, and the
        /// callbacks then run outside mLock in arrival order.
        /// </summary>
        internal Error DispatchFD(Socket fd)
        {
            QueueInfo? queueInfoOptional = GetQueueInfoForFD(fd);
            if (!queueInfoOptional.HasValue)
            {
                return new Error(Error.ErrorCode.FE_E_INVAL,
                                 "File descriptor [" + fd.ToString() + "]" +
                                                 " is invalid for dispatch");
            }

            QueueInfo queueInfo = queueInfoOptional.Value;
            Queue<ToolkitMessageHandle> buffer = new Queue<ToolkitMessageHandle>();
            // If the swap fails, no callback is invoked for this socket.
            if (!queueInfo.queue.Swap(ref buffer))
            {
                return new Error(Error.ErrorCode.FE_E_INVAL, "Unable to dispatch messages");
            }

            while (buffer.Count > 0)
            {
                ToolkitMessageHandle message = buffer.Dequeue();

                queueInfo.callback.Invoke(message.GetTopic(), message.GetData());
            }

            return Error.NoError;
        }

        /// <summary>
        /// Until this runs, registered queues receive nothing, because only the poll thread fills
        /// them.
        /// </summary>
        internal void Start()
        {
            this.mPollThread = new Thread(this.PollThreadMain);
            this.mPollThread.Start();
        }

        /// <summary>
        /// Only a started thread is joined. The loop rechecks mContinueRunning after each poll of
        /// up to 1000 ms, so Dispose can block for about that long plus the time to route the last
        /// batch. Registered queues are not closed here.
        /// </summary>
        public void Dispose()
        {
            mContinueRunning = false;

            if (mPollThread != null &&
                mPollThread.ThreadState != System.Threading.ThreadState.Unstarted)
            {
                mPollThread.Join();
            }
        }

        internal Error RegisterCallback(
            string topicPrefix,
            FEConsumer.MessageCallback callback,
            FEConsumer.DataSource source,
            out Socket fdOut)
        {
            fdOut = null;

            if (callback == null)
            {
                return new Error(Error.ErrorCode.FE_E_INVAL, "Callback must not be null");
            }

            if (!ValidSource(source))
            {
                return new Error(Error.ErrorCode.FE_E_INVAL,
                        string.Format("Source [{0}] is not valid", source));
            }

            lock (mLock)
            {
                QueueInfo queueInfo = new QueueInfo(topicPrefix, callback, source);
                // The queue is opened before the duplicate check, so registering a duplicate
                // prefix opens a queue and then closes it again.
                if (!queueInfo.queue.Init())
                {
                    // System Level error
                    return new Error(Error.ErrorCode.FE_E_RESOURCE, "Unable to open " +
                                     "file descriptor for callback");
                }

                Dictionary<string, QueueInfo> sourceMap = mSources[(int)source];
                // The duplicate check covers only this source's map, so the same prefix can be
                // registered once per data source.
                if (sourceMap.ContainsKey(topicPrefix))
                {
                    // topic already registered
                    queueInfo.queue.Close();
                    return new Error(Error.ErrorCode.FE_E_INVAL,
                                     "Callback for [" + topicPrefix +
                                     " already registered");
                }

                Socket eventFD = queueInfo.queue.GetFD();

                // add it to the collection structs
                sourceMap[topicPrefix] = queueInfo;
                // Keying by socket lets DispatchFD and UnregisterCallback(Socket) find the
                // registration without the prefix. The Dispatcher then gets a handler that routes
                // this socket back to DispatchFD.
                mFDQueueMap[eventFD] = queueInfo;

                // register with Dispatcher
                mDispatcher.AddFD(eventFD, (Socket file) => this.DispatchFD(file));

                fdOut = eventFD;

                return Error.NoError;
            }
        }

        internal Error UnregisterCallback(string prefix, FEConsumer.DataSource source)
        {
            QueueInfo? queueInfoOptional = GetQueueInfoForPrefix(prefix, source);
            if (!queueInfoOptional.HasValue)
            {
                return new Error(Error.ErrorCode.FE_E_NOT_FOUND,
                                 "Topic prefix [" + prefix +
                                         "] is not associated with a callback");
            }

            // The prefix must match a registered key exactly. A topic that only starts with it is
            // not enough.
            return RemoveQueue(queueInfoOptional.Value);
        }

        internal Error UnregisterCallback(Socket fd)
        {
            QueueInfo? queueInfoOptional = GetQueueInfoForFD(fd);
            if (!queueInfoOptional.HasValue)
            {
                return new Error(Error.ErrorCode.FE_E_NOT_FOUND,
                                 "File descriptor [" + fd.ToString() + "]" +
                                         " is not associated with a callback");
            }

            return RemoveQueue(queueInfoOptional.Value);
        }

        private bool ValidSource(FEConsumer.DataSource source)
        {
            return System.Enum.IsDefined(source.GetType(), source);
        }

        private void PollThreadMain()
        {
            Queue<ToolkitMessageHandle> buffer = new Queue<ToolkitMessageHandle>();

            while (mContinueRunning)
            {
                // Waits up to 1000 ms for handles of consumer queues that hold new data. When none
                // do, the loop comes back around and rechecks mContinueRunning.
                ulong[] queuesWithNewData = mConsumer.PollDataQueues(1000);
                foreach (ulong handle in queuesWithNewData)
                {
                    FEConsumer.DataSource source = mConsumer.SourceForQueue(handle);

                    // One buffer is reused across rounds. The inner loop empties it before the
                    // next swap.
                    mConsumer.SwapDataQueue(handle, ref buffer);

                    while (buffer.Count > 0)
                    {
                        ToolkitMessageHandle message = buffer.Dequeue();
                        // Each lookup takes mLock on its own, so a registration or removal can
                        // take effect between two messages of the same batch.
                        QueueInfo? queueInfoOptional =
                                GetQueueInfoForTopic(message.GetTopic(), source);
                        if (!queueInfoOptional.HasValue)
                        {
                            // Topic does not have a listener
                            continue;
                        }

                        // Hands the message to the matching registration's queue, whose socket is
                        // the one the Dispatcher selects on.
                        queueInfoOptional.GetValueOrDefault().queue.Push(message);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the registration from the Dispatcher, the source's prefix map and the socket
        /// map. It reports FE_E_NOT_FOUND only if none of the three still held it. If at least one
        /// did, it succeeds and closes the queue.
        /// </summary>
        private Error RemoveQueue(QueueInfo queueInfo)
        {
            lock (mLock)
            {
                Socket socketFd = queueInfo.queue.GetFD();
                bool mapsEntryDeleted = mDispatcher.RemoveFD(socketFd);

                Dictionary<string, QueueInfo> sourceMap = mSources[(int)queueInfo.source];
                bool sourceMapEntryRemoved = sourceMap.Remove(queueInfo.topicPrefix);

                bool fdMapEntryRemoved = mFDQueueMap.Remove(socketFd);

                if (!sourceMapEntryRemoved &&
                    !fdMapEntryRemoved &&
                    !mapsEntryDeleted)
                {
                    return new Error(Error.ErrorCode.FE_E_NOT_FOUND,
                                     "Queue with file descriptor [" +
                                     socketFd.Handle.ToString() + "] and prefix [" +
                                     queueInfo.topicPrefix + "] not found");
                }

                queueInfo.queue.Close();
                return Error.NoError;
            }
        }

        private QueueInfo? GetQueueInfoForFD(Socket fd)
        {
            lock (mLock)
            {
                if (mFDQueueMap.ContainsKey(fd))
                {
                    return mFDQueueMap[fd];
                }

                return null;
            }
        }

        private QueueInfo? GetQueueInfoForPrefix(string topicPrefix,
                                                 FEConsumer.DataSource source)
        {
            if (!ValidSource(source))
            {
                return null;
            }

            lock (mLock)
            {
                Dictionary<string, QueueInfo> sourceMap = mSources[(int)source];
                if (sourceMap.ContainsKey(topicPrefix))
                {
                    return sourceMap[topicPrefix];
                }

                return null;
            }
        }

        /// <summary>
        /// Chooses the longest registered prefix that the topic starts with. With prefixes "a" and
        /// "a.b", the topic "a.b.c" matches both, and "a.b" wins with length 3.
        /// </summary>
        private QueueInfo? GetQueueInfoForTopic(string topic, FEConsumer.DataSource source)
        {
            if (!ValidSource(source))
            {
                return null;
            }

            lock (mLock)
            {
                // most-specific-match wins
                int mostSpecificMatchLength = 0;
                QueueInfo? mostSpecificMatch = null;

                Dictionary<string, QueueInfo> sourceMap = mSources[(int)source];
                foreach (var pair in sourceMap)
                {
                    // Starting from 0 with >= lets an empty prefix match every topic, while losing
                    // to any longer match. Two different keys of equal length cannot both be
                    // prefixes of the same topic.
                    if (pair.Key.Length >= mostSpecificMatchLength &&
                            topic.StartsWith(pair.Key))
                    {
                        mostSpecificMatchLength = pair.Key.Length;
                        mostSpecificMatch = pair.Value;
                    }
                }

                return mostSpecificMatch;
            }
        }
    }
}
