/*
 * Runs a WPF window that connects to a datafeed consumer, subscribes to topics and keeps one grid
 * row per topic filled with the latest field values. connectAndLogin creates the consumer on first
 * use, then authenticates, connects and logs in, optionally opens a message dump file, and starts
 * a thread that calls Dispatch in a loop. The consumer then calls OnMessage for registered topics.
 * OnMessage counts the message, optionally dumps it, finds or creates the topic's BQData row and
 * fills it through the field map. The row map and RowList share two locks, taken map first
 * wherever both are held. subscribe, unsubscribe and loadTopics use mConsumer without a null
 * check, so they need a prior successful connectAndLogin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Timers;
using System.Net.Sockets;
using CyveLia.Datafeed;
using CyveLia.Datafeed.MD;
using NLog;
using NLog.Config;
using NLog.Targets;
using LogLevel = NLog.LogLevel;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.IO;

namespace BQList
{
    /// <summary>
    /// Carries one error text to ErrorUpdateEvent handlers; errMsg builds one for each reported
    /// error.
    /// </summary>
    public class MyEventArgs : EventArgs
    {
        public MyEventArgs(string msg) { mMsg = msg; }
        private string mMsg;
        public string Message
        {
            get { return mMsg; }
            set { mMsg = value; }
        }
    }
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        internal const string BQL_REGKEY = "BQList";

        /// <summary>
        /// Topics currently subscribed; being a set, adding a topic already present has no effect,
        /// and save writes the topics in sorted order.
        /// </summary>
        private SortedSet<string> userSubs = new SortedSet<string>();

        internal SortedSet<string> Subscriptions
        {
            get { return userSubs; }
        }

        /// <summary>
        /// While true, OnMessage still counts incoming messages but returns before dumping them or
        /// touching any rows.
        /// </summary>
        internal bool isPaused = false;
        /// <summary>
        /// Read from the log checkbox at each login; when true, OnMessage writes every unpaused
        /// message to mMsgLogger.
        /// </summary>
        internal bool isMsgLoggingOn = false;
        StreamWriter mMsgLogger;

        /// <summary>
        /// Text stored for a field whose type the switch doesn't handle or whose read throws
        /// MessageException.
        /// </summary>
        internal const string DEFAULT_FIELD_VAL = "#NA";

        internal const int DEFAULT_SUB_THREADS = 1;
        internal const int DEFAULT_WORKER_THREADS = 1;
        /// <summary>
        /// Passed to the consumer's MaxSnapshotQueueSize in setupConsumer.
        /// </summary>
        internal const int MAX_SNAPSHOT_QUEUE_SIZE = 100000; //messages
        internal const int DEFAULT_TIMEOUT_SEC = 30; //seconds

        /// <summary>
        /// Loop flag for the dispatch thread; clearing it ends the loop once the current
        /// Dispatch(1000) call returns.
        /// </summary>
        internal bool mContinueDispatching = false;
        internal Thread mDispatchThread;

        /// <summary>
        /// Stays null until the first connectAndLogin calls setupConsumer; later logins reuse the
        /// same instance.
        /// </summary>
        internal FEConsumer mConsumer;
        internal FieldMap mFieldMap = new FieldMap();

        /// <summary>
        /// Bound to the grid; holds the same BQData instances as the values of mRowMap, one per
        /// topic that has received a message.
        /// </summary>
        internal ObservableCollection<BQData> RowList { get; } = new ObservableCollection<BQData>();
        /// <summary>
        /// Maps topic to its row so OnMessage can update an existing row instead of adding a new
        /// one; guarded by _rowMapLock.
        /// </summary>
        private Dictionary<string, BQData> mRowMap = new Dictionary<string, BQData>();

        /// <summary>
        /// mMessageCount is incremented for every message, including paused ones; mLastMessageCount
        /// holds the value seen at the previous timer tick.
        /// </summary>
        private long mMessageCount, mLastMessageCount = 0;

        /// <summary>
        /// Fires UpdateStats once per second on a timer thread.
        /// </summary>
        private System.Timers.Timer mStatsTimer = new System.Timers.Timer();

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both lock objects are registered with WPF collection synchronization; code that needs
        /// both takes _rowMapLock first and _rowListLock inside it, keeping one lock order.
        /// </summary>
        private static object _rowListLock = new object();
        private static object _rowMapLock = new object();

        /// <summary>
        /// errMsg calls Invoke on this event directly, so a handler must be attached before any
        /// error is reported.
        /// </summary>
        internal event EventHandler<MyEventArgs> ErrorUpdateEvent;

        internal MainWindow mainWindow;
        /// <summary>
        /// Any exception during startup is logged, shown in a message box, and then the application
        /// is shut down.
        /// </summary>
        private void AppStartup(object sender, StartupEventArgs args)
        {
            try
            {
                //setup timer to dump stats
                mStatsTimer.AutoReset = true;
                mStatsTimer.Interval = 1000.0;
                mStatsTimer.Elapsed += UpdateStats;
                mStatsTimer.Start();

                //setup logging
                setup_logging(string.Format("{0}.log", System.DateTime.Now.ToString("dd-MM-yyyy-HHmmss")));

                logger.Info("Starting App");

                logger.Info(string.Format("Loaded field map from {0}etc", AppDomain.CurrentDomain.BaseDirectory));

                mainWindow = new MainWindow();

                // Lets WPF bindings lock these objects while reading collections that OnMessage
                // changes from a non-UI thread.
                BindingOperations.EnableCollectionSynchronization(RowList, _rowListLock);
                BindingOperations.EnableCollectionSynchronization(mRowMap, _rowMapLock);

                mainWindow.Show();
            }
            catch (Exception exc)
            {
                logger.Error(exc.Message); 
                MessageBox.Show(exc.Message + "\n\nApplication will exit now.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// This function is called every second from timer thread
        /// </summary>
        private void UpdateStats(object source, ElapsedEventArgs e)
        {
            // Works out the messages received since the last tick; for example, counts of 1500
            // then 2300 give 800, after which 2300 becomes the new last count.
            long currCount = Interlocked.Read(ref mMessageCount);
            long lastCount = Interlocked.Read(ref mLastMessageCount);

            long diffCount = currCount - lastCount;
            Interlocked.Exchange(ref mLastMessageCount, currCount);

        }
        /// <summary>
        /// Replaces the whole NLog configuration with one file target in the base directory that
        /// takes every logger at Debug and above. It then opens the datafeed library's log under
        /// the same file name, and a failure there only raises a warning box.
        /// </summary>
        void setup_logging(string filename)
        {
            // Create new Logging Configuration
            LoggingConfiguration config = new LoggingConfiguration();

            // Create new File Target and wrap with Logging Configuration
            var fileTarget = new FileTarget();
            fileTarget.FileName = "${basedir}/" + filename;
            config.AddTarget("file", fileTarget);

            // Create Logging Rule and add it to the configuration
            var rule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            config.LoggingRules.Add(rule);

            // Apply config           
            LogManager.Configuration = config;

            CyveLia.Datafeed.Error err = FEConsumer.LogOpen(filename, false);
            if (err != CyveLia.Datafeed.Error.NoError)
            {
                MessageBox.Show(err.Description, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Consumer event callback; only events that carry an error are reported, all others are
        /// ignored.
        /// </summary>
        private void HandleEvent(CyveLia.Datafeed.Event e)
        {
            if (e.Err != CyveLia.Datafeed.Error.NoError)
            {
                errMsg(string.Format("Error {0}: {1}", e.Type, e.Err.ToString()));
            }
        }

        /// <summary>
        /// This function will create a FEConsumer instance and initialize it with
        /// callbacks. Will log any errors encountered.
        /// </summary>
        private bool setupConsumer()
        {
            try
            {
                // Creates the consumer with one subscriber thread and one worker thread, then sets
                // the snapshot queue cap, timeout and event callback. An exception is logged and
                // makes the method return false.
                mConsumer = new FEConsumer(DEFAULT_SUB_THREADS, DEFAULT_WORKER_THREADS);

                if (mConsumer == null)
                {
                    logger.Error("Failed to create consumer");
                    return false;
                }

                logger.Info("Consumer created with " + DEFAULT_SUB_THREADS + " subscriber threads and "
                            + DEFAULT_WORKER_THREADS + " worker threads");

                mConsumer.MaxSnapshotQueueSize = MAX_SNAPSHOT_QUEUE_SIZE;
                mConsumer.TimeoutSec = DEFAULT_TIMEOUT_SEC;
                mConsumer.EventCb = new FEConsumer.EventCallback(this.HandleEvent);

            }
            catch (Exception e)
            {
                logger.Log(LogLevel.Error, e, "Error when trying to create consumer");
                return false;

            }
            return true;
        }

        /// <summary>
        /// This function authenticates using info given in 'args' map.
        /// It expects the keys to be one of host, user, serial, deviceID, and path.
        /// This function logs any error encountered.
        /// </summary>
        internal bool connectAndLogin(Dictionary<string, string> args)
        {
            // The consumer is created only on the first call or after a failed setup; an existing
            // one is reused.
            if (mConsumer == null && !setupConsumer())
            {
                errMsg("Failed to setup FEConsumer");
                return false;
            }

            // args must hold the keys host, user, serial, deviceID and path; a missing key throws
            // KeyNotFoundException, which this method does not catch.
            Error err = mConsumer.Authenticate(args["host"], args["user"], args["serial"], args["deviceID"], "", "", args["path"], false);

            if (err != Error.NoError)
            {
                errMsg(err, "authenticate");
                return false;
            }

            //Connect to remote host
            err = mConsumer.Connect();

            // Authenticate, connect and log in run in that order. Each failure is reported through
            // errMsg and returns false before the dump file or dispatch thread is set up.
            if (err != Error.NoError)
            {
                errMsg(err, "connect");
                return false;
            }

            // This function is used to login to server. 
            err = mConsumer.LogIn();
            if (err != Error.NoError)
            {
                errMsg(err, "log in");
                return false;
            }

            isMsgLoggingOn = mainWindow.logMsgCheckBox.IsChecked.GetValueOrDefault(false);

            if (isMsgLoggingOn)
            {
                // The dump file name has no extension and sits in the base directory; AutoFlush
                // sends each WriteLine to disk at once.
                string filepath = string.Format("{0}msgdump_{1}", AppDomain.CurrentDomain.BaseDirectory, System.DateTime.Now.ToString("dd-MM-yyyy-HHmmss"));
                mMsgLogger = File.CreateText(filepath);
                mMsgLogger.AutoFlush = true;
            }

            //Start message dispatching in a different thread
            mContinueDispatching = true;
            // Foreground thread that keeps calling Dispatch until mContinueDispatching is cleared;
            // disconnect and Application_Exit clear the flag and Join it.
            mDispatchThread = new Thread((s) => { while (mContinueDispatching) mConsumer.Dispatch(1000); });
            mDispatchThread.Start();
            return true;
        }

        /// <summary>
        /// see function name
        /// </summary>
        internal void disconnect()
        {
            if (mConsumer == null)
            {
                logger.Error("Invalid Application State: consumer does not exist");
                return;
            }
            // Pausing before Disconnect makes messages that arrive meanwhile only be counted. If
            // Disconnect fails, isPaused stays true and the dispatch thread keeps running.
            isPaused = true;
            Error err = mConsumer.Disconnect();

            if (err != Error.NoError)
            {
                logger.Error(err.Description);
                errMsg(err, "disconnect");
            }
            else
            {
                // The dispatch loop is stopped and joined and logging is switched off before the
                // dump file is closed, so OnMessage cannot write to a closed writer.
                mContinueDispatching = false;
                mDispatchThread?.Join();
                Subscriptions.Clear();
                isMsgLoggingOn = false;
                isPaused = false;
                clearDataRows();
                if (mMsgLogger != null)
                {
                    mMsgLogger.Close();
                    mMsgLogger.Dispose();
                    mMsgLogger = null;
                }
            }
        }

        /// <summary>
        /// This function is used to subscribe to a topic.
        /// </summary>
        internal bool subscribe(string topic, FEConsumer.SnapshotMode snapMode)
        {
            // DataMode.DELAYED is recommended and is the default if datamode is not specified.
            return subscribe(topic, snapMode, FEConsumer.DataMode.DELAYED);
        }

        /// <summary>
        /// This function is used to subscribe to a topic.
        /// </summary>
        internal bool subscribe(string topic, FEConsumer.SnapshotMode snap, FEConsumer.DataMode dataMode)
        {
            // A failed registration is tolerated when GetNotifySocket succeeds for the topic; the
            // socket returned is not used further here.
            Socket sock;
			Error err = mConsumer.RegisterCallback(topic, this.OnMessage, out sock);

            if (err != Error.NoError && mConsumer.GetNotifySocket(topic, out sock) != Error.NoError)
            {
                errMsg(err, "register callback");
                return false;
            }

            // If the subscribe fails, the callback is unregistered again; the topic is added to
            // Subscriptions only after a successful subscribe.
            err = mConsumer.Subscribe(topic, snap, dataMode);

            if (err != Error.NoError)
            {
                mConsumer.UnregisterCallback(topic);
                errMsg(err.Description);
                return false;
            }

            Subscriptions.Add(topic);

            return true;
        }

        /// <summary>
        /// Takes the map lock and then the list lock, the same order as OnMessage, so the two
        /// cannot each hold one lock while waiting for the other.
        /// </summary>
        void clearDataRows()
        {
            lock (_rowMapLock)
            {
                mRowMap.Clear();
                lock (_rowListLock)
                {
                    RowList.Clear();
                }
            }
        }

        /// <summary>
        /// Unsubscribes first and changes nothing else if that fails. A failed unregister is
        /// reported, but the topic is still removed and every row is cleared, not only this topic's
        /// row.
        /// </summary>
        internal void unsubscribeSingle(string topic)
        {
            Error err = mConsumer.Unsubscribe(topic);

            if (err != Error.NoError)
            {
                errMsg(err, "unsubscribe");
            }
            else
            {
                err = mConsumer.UnregisterCallback(topic);
                if (err != Error.NoError)
                {
                    errMsg(err, "unsubscribe");
                }
                Subscriptions.Remove(topic);
                //Note: This will clear all data. We dont support subscribe at runtime yet.
                clearDataRows();
            }
        }

        /// <summary>
        /// Pauses, then for each topic unregisters the callback before unsubscribing. Errors are
        /// reported while the loop continues, and afterwards all subscriptions and rows are
        /// cleared.
        /// </summary>
        internal void unsubAll()
        {
            isPaused = true;
            foreach (var topic in Subscriptions)
            {
                Error err = mConsumer.UnregisterCallback(topic);
                if (err != Error.NoError)
                {
                    errMsg(err, "unsubscribe");
                }
                err = mConsumer.Unsubscribe(topic);
                if (err != Error.NoError)
                    errMsg(err, "unsubscribe");
            }
            Subscriptions.Clear();
            isPaused = false;
            clearDataRows();
        }

        /// <summary>
        /// Writes nothing when there are no subscriptions. Without data, it writes a "Topic" header
        /// and one topic per line. With data, the header is "Topic" plus a tab and each grid column
        /// name, e.g. "Topic\tBid\tAsk". Each row line has the topic and its values in column
        /// order. Rows come from mRowMap, so only topics that have received a message are saved.
        /// </summary>
        internal void save(string path, bool saveWithData)
        {
            try
            {
                //check if list is empty first
                if (Subscriptions.Count == 0)
                    return;

                // File.CreateText overwrites any existing file at path.
                using (StreamWriter  sw = File.CreateText(path))
                {
                    if (!saveWithData)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("Topic");
                        foreach (var topic in Subscriptions)
                            sb.AppendLine(topic);
                        sw.Write(sb.ToString());
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("Topic");
                        //Append headers aka Field Names
                        var headFields = mainWindow.dataHeaders();
                        foreach (var field in headFields)
                            sb.Append(string.Format("\t{0}", field));
                        sb.AppendLine();

                        //Append data from each dictionary in a new line
                        //with leading topic-symbol.
                        lock (_rowMapLock)
                        {
                            foreach (var mitem in mRowMap)
                            {
                                sb.Append(mitem.Key);
                                foreach (var field in headFields)
                                    sb.Append(string.Format("\t{0}", mitem.Value[field]));
                                sb.AppendLine();
                            }
                        }
                        sw.Write(sb.ToString());
                    }
                    sw.Flush();
                }
            }
            catch (Exception e)
            {
                // Failures are logged and shown to the user; nothing is rethrown to the caller.
                logger.Error(e.Message);
                MessageBox.Show(e.Message, "Save operation failed!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the first line; if it isn't the header line, reports an error and returns.
        /// Every following line is subscribed using the topic in its first column.
        /// </summary>
        /// <param name="filepath">file containing data, usually with header</param>
        internal void loadTopics(string filepath)
        {
            try
            {
                using (StreamReader sr = File.OpenText(filepath))
                {
                    // Only the first tab-separated column of the header is checked, so files saved
                    // with or without data both load. An empty file makes ReadLine return null,
                    // and the exception lands in the catch below.
                    var header = sr.ReadLine().Split('\t')[0];
                    if (header != "Topic")
                    {
                        MessageBox.Show("Missing or bad data header row in file", "Load Failed!", MessageBoxButton.OK, MessageBoxImage.Error);
                        errMsg(string.Format("Couldn't load symbols from {0} due to bad or missing header row.", filepath));
                        return;
                    }

                    // One snapshot mode, read from the checkbox, is used for every topic in the
                    // file.
                    var snapMode = (mainWindow.snapCheckBox.IsChecked.GetValueOrDefault(false)) ?
                        FEConsumer.SnapshotMode.REQUIRE_SNAPSHOT : FEConsumer.SnapshotMode.NO_SNAPSHOT;

                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        var words = line.Split('\t');
                        var topic = words[0];

                        // The return value is ignored; a failed subscribe is already reported
                        // through errMsg, and loading goes on with the next line.
                        subscribe(topic, snapMode);
                    }
                }
            }
            catch(Exception e)
            {
                MessageBox.Show("Unable to load symbols from file due to possible corruption, or bad data formatting.", "Load Failed!", MessageBoxButton.OK, MessageBoxImage.Error);
                errMsg(e.Message);
            }
        }

        /// <summary>
        /// Turns one field into text according to its declared type. EPOCH_NSEC is shown as epoch
        /// milliseconds and BUFFER is decoded as UTF-8. An unhandled type is logged and gives
        /// DEFAULT_FIELD_VAL, as does a MessageException from any getter.
        /// </summary>
        internal string getMsgFieldValue(CyveLia.Datafeed.Field fld, Message msg)
        {
            ushort fldid = (ushort) fld.fid;
            try
            {
                switch(fld.type)
                {
                    case BroadcastFieldType.INT:
                        return msg.GetInt(fldid).ToString();
                    case BroadcastFieldType.INT64:
                        return msg.GetInt64(fldid).ToString();
                    case BroadcastFieldType.FLOAT:
                        return msg.GetFloat(fldid).ToString();
                    case BroadcastFieldType.DOUBLE:
                        return msg.GetDouble(fldid).ToString();
                    case BroadcastFieldType.STRING:
                        return msg.GetString(fldid);
                    case BroadcastFieldType.EPOCH_NSEC:
                        return msg.GetEpochNS(fldid).GetEpochInMilliseconds().ToString();
                    case BroadcastFieldType.CHAR:
                        return msg.GetChar(fldid).ToString();
                    case BroadcastFieldType.BUFFER:
                        var tmpBuff = msg.GetBuffer(fldid);
                        return Encoding.UTF8.GetString(tmpBuff, 0, tmpBuff.Length);
                    default:
                        logger.Error("Message contains field with id {0} (type {1}) not handled by switch", fld.fid, fld.type);
                        return DEFAULT_FIELD_VAL;
                }
            }
            catch (MessageException)
            {
                return DEFAULT_FIELD_VAL;
            }

        }

        /// <summary>
        /// Looks the field up by name in the field map and formats it like any other field.
        /// </summary>
        internal string getMsgVal(string fieldname, Message msg)
        {
            return getMsgFieldValue(mFieldMap.GetField(fieldname), msg);
        }

        /// <summary>
        /// Gives one "\nname: value" entry per field id in the message; OnMessage replaces each
        /// "\n" with "\n\t" so the fields appear indented under the dump header.
        /// </summary>
        internal string sprintMsg(Message msg)
        {
            StringBuilder sb = new StringBuilder();

            var fldList = msg.GetFieldIds();

            foreach (ushort fldid in fldList)
            {
                var field = mFieldMap.GetField(fldid);

                sb.Append(string.Format("\n{0}: {1}", field.name, getMsgFieldValue(field, msg)));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Processes any messages sent from datafeed
        /// </summary>
        private void OnMessage(string topic, Message msg)
        {
                  
            // Counted before the pause check, so the per-second stats include messages dropped
            // while paused.
            Interlocked.Increment(ref mMessageCount);

            if (isPaused)
                return;

            // Each dump entry looks like "[time] RECEIVED: Topic [X]\nMessage Body =>" followed by
            // one "\n\tname: value" line per field.
            if (isMsgLoggingOn)
                mMsgLogger.WriteLine(
                    string.Format("[{0}] RECEIVED: Topic [{1}]\nMessage Body =>{2}\n",
                    System.DateTime.Now.ToString(),
                    topic,
                    sprintMsg(msg).Replace("\n", "\n\t")));

            BQData row;
            // The first message for a topic creates its row and appends it to RowList while both
            // locks are held; the row's fields are then filled outside the locks by loadFields.
            lock (_rowMapLock)
            {
                if (!mRowMap.TryGetValue(topic, out row))
                {
                    row = new BQData();
                    mRowMap[topic] = row;
                    lock (_rowListLock)
                    {
                        RowList.Add(row);
                    }
                }
            }

            loadFields(msg, row);

        }

        /// <summary>
        /// Writes each field present in the message into the row by field name; fields missing from
        /// this message keep their earlier values, so a row accumulates the latest value seen for
        /// every field.
        /// </summary>
        internal void loadFields(Message msg, BQData data)
        {
            ushort[] fldList = msg.GetFieldIds();
            foreach (var fldid in fldList)
            {
                var field = mFieldMap.GetField(fldid);
                data[field.name] = getMsgFieldValue(field, msg);
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            logger.Info("Shutting down BQList");

            // The dispatch thread is stopped and joined before the consumer is disposed, so no
            // Dispatch call is running while it is destroyed.
            mContinueDispatching = false;
            mDispatchThread?.Join();

            if (mConsumer != null)
            {
                logger.Info("Stopping Consumer process");
                mConsumer.Dispose();
                logger.Info("Consumer destroyed successfully");
            }

            logger.Info("Saving state of DataGrid Columns for next run");
            // Saves the grid's column layout through the main window when one was created.
            mainWindow?.saveView();

            logger.Info("Application exited with code: " + e.ApplicationExitCode);
            FEConsumer.LogClose();
        }

        internal void errMsg(string msg)
        {
            // Raises ErrorUpdateEvent on the calling thread, which may be the dispatch thread when
            // called from HandleEvent.
            ErrorUpdateEvent.Invoke(this, new MyEventArgs(msg));
        }
        internal void errMsg(Error err, string action)
        {
            // Produces text such as "Error [<code>] when trying to connect", using the error's
            // Code and the action name.
            errMsg(string.Format("Error [{0}] when trying to {1}", err.Code, action));
        }

        public App():base()
        {
            
        }
    }
}
