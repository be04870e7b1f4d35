/*
 * Runs an interactive console around one FEConsumer: commands come first from the scripted `-a`
 * list, then from standard input, and each is routed to a small wrapper that checks a consumer
 * exists and prints the returned Error. Create registers a live callback (OnMessage) and a
 * recovery callback (OnRecoveryMessage) for each dispatch prefix, then starts one DispatchLoop
 * thread per prefix that selects on the two returned sockets and passes ready ones to DispatchFD.
 * The message callbacks update shared counters through Interlocked. A one-second
 * System.Timers.Timer (UpdateStats) turns those totals into per-interval rates and resets the
 * latency peak. The STATS command parks the command loop on mLock until the Ctrl+C handler pulses
 * it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.Threading;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Concurrent;
using System.Globalization;
using CommandLine;
using CommandLine.Text;

using CyveLia.Datafeed;
using CyveLia.Datafeed.MD;
using MD = CyveLia.Datafeed.MD;
using DateTime = System.DateTime;
using Error = CyveLia.Datafeed.Error;

namespace BroadcastCli
{
class BroadcastCli
{
	const string PROMPT = "> ";
	/// <summary>
	/// Command names are matched against the first word of each line after ToUpperInvariant, so
	/// typed commands are case-insensitive, while the help text lists them in lower case.
	/// </summary>
	const string HELP = "HELP";
	const string CREATE = "CREATE";
	const string DESTROY = "DESTROY";
	const string AUTHENTICATE = "AUTHENTICATE";
	const string CONNECT = "CONNECT";
	const string DISCONNECT = "DISCONNECT";
	const string LOGIN = "LOGIN";
	const string SUBSCRIBE = "SUBSCRIBE";
	const string IS_SUBSCRIBED = "IS_SUBSCRIBED";
	const string UNSUBSCRIBE = "UNSUBSCRIBE";
	const string RECOVER = "RECOVER";
	const string VERBOSE_LOGGING = "VERBOSE_LOGGING";
	const string QUIT = "QUIT";
	const string STATS = "STATS";
	const string STATS_ONCE = "STATS_ONCE";
	const string SLEEP = "SLEEP";
	const string REQUEST_FILE = "REQUEST_FILE";
	const string SET_CUSTOM_LOGGING = "SET_CUSTOM_LOGGING";
	const string SET_LATENCY_TRACKING = "SET_LATENCY_TRACKING";
	const string SET_HEARTBEAT_INTERVAL = "SET_HEARTBEAT_INTERVAL";
	const string SET_HEARTBEAT_TIMEOUT = "SET_HEARTBEAT_TIMEOUT";
	const string SET_SNAPSHOT_TIMEOUT = "SET_SNAPSHOT_TIMEOUT";
	const string SET_COMMAND_TIMEOUT = "SET_COMMAND_TIMEOUT";

	/// <summary>
	/// Field ids that the gap and latency logic reads directly, without going through the field
	/// map.
	/// </summary>
	private static class MessageFields
	{
		public const ushort SEQUENCE_NO = 1;
		public const ushort RCV_PUB_TIME = 1409;
		public const ushort UPDATE_TYPE = 1750;
	}

	/// <summary>
	/// Type codes compared against Field.type from mFieldMap to choose the typed getter in
	/// PrintMessage and IterateMessage; a type with no constant here falls to the default branch.
	/// </summary>
	private static class FieldType
	{
		public const int CHAR = 1;
		public const int INT = 2;
		public const int FLOAT = 4;
		public const int DOUBLE = 5;
		public const int STRING = 6;
		public const int BUFFER = 14;
		public const int INT64 = 19;
		public const int EPOCH_NS = 22;
	}

	/// <summary>
	/// Ends the command loop in Start. It is cleared by QUIT, by end of input and by Ctrl+C while
	/// stats mode is off.
	/// </summary>
	private bool mContinueRunning = true;
	/// <summary>
	/// Polled by every DispatchLoop once per Select pass, which lasts at most one second, so
	/// clearing it makes Destroy's Join wait roughly that long plus any dispatch in progress.
	/// </summary>
	private bool mContinueDispatching = true;
	private bool mConsoleLogging;
	private bool mPrintGaps;
	private bool mPrintMessages;
	private bool mPrintStats;
	private bool mIterateMessages;
	/// <summary>
	/// Starts at 1 so the average Mb/sec division in PrintStats never divides by zero. UpdateStats
	/// adds one for each tick that saw messages.
	/// </summary>
	private long mUpdates = 1;
	/// <summary>
	/// Latency threshold in milliseconds. The UInt32.MaxValue default means a message is only kept
	/// as "slow" if its latency exceeds 4,294,967,295 ms, so in practice capture is off unless `-s`
	/// is given.
	/// </summary>
	private uint mSlowThreshold = UInt32.MaxValue;
	private FEConsumer mConsumer;
	/// <summary>
	/// Started in the constructor and fires every 1000 ms from then on, whether or not a consumer
	/// exists.
	/// </summary>
	System.Timers.Timer mStatsTimer = new System.Timers.Timer();
	/// <summary>
	/// Largest per-message latency in ms since the last timer tick. OnMessage raises it with a
	/// compare-and-swap loop, and UpdateStats reads it and then resets it to 0.
	/// </summary>
	private long mCurrentLatency;
	/// <summary>
	/// Running maximum over all ticks. Only UpdateStats raises it, by folding in each tick's
	/// mCurrentLatency.
	/// </summary>
	private long mHighestLatency;
	private long mMessageCount;
	private long mGapsCount;
	/// <summary>
	/// Each mIntervalX holds the delta computed at the last tick, and each mLastX holds the
	/// cumulative total at that tick. With a one-second timer, the deltas are per-second rates.
	/// </summary>
	private long mIntervalMessages;
	private long mLastMessageCount;
	private long mIntervalGaps;
	private long mLastGapsCount;
	private long mIntervalBytes;
	private long mLastBytesCount;
	private long mBytesCount;
	/// <summary>
	/// Last sequence number seen per topic, used by CheckForGaps. A ConcurrentDictionary is used
	/// because several dispatch threads may call the callbacks.
	/// </summary>
	private ConcurrentDictionary<string, int> mSequenceMap = new ConcurrentDictionary<string, int>();
	/// <summary>
	/// Maps a field id to its name and type code for PrintMessage and IterateMessage, built from
	/// the "etc" argument.
	/// </summary>
	FieldMap mFieldMap = new FieldMap("etc");
	/// <summary>
	/// After Start, this list always ends with an empty-string prefix, so Create registers at least
	/// one callback pair and starts at least one dispatch thread.
	/// </summary>
	private List<string> mDispatchPrefixes;
	/// <summary>
	/// Threads started by Create, one per prefix. Destroy joins them before disposing the consumer.
	/// </summary>
	private List<Thread> mDispatchThreads = new List<Thread>();
	/// <summary>
	/// Guards the mPrintStats handshake between the STATS command (Monitor.Wait) and SigintHandler
	/// (Monitor.Pulse).
	/// </summary>
	object mLock = new Object();
	/// <summary>
	/// Keeps mSlowMessage, mSlowTime and mSlowTopic consistent as a set, so PrintStats never prints
	/// a message with another message's topic or time.
	/// </summary>
	object mMessageLock = new Object();

	/// <summary>
	/// Latest message whose latency exceeded mSlowThreshold, with its receive time in ms since the
	/// Unix epoch and its topic. OnMessage writes these and PrintStats prints them.
	/// </summary>
	MD.Message mSlowMessage;
	long mSlowTime;
	string mSlowTopic;

	/// <summary>
	/// Per-type counts of field values that IterateMessage found positive or non-empty. They are
	/// incremented with Interlocked because IterateMessage can run on several dispatch threads at
	/// once.
	/// </summary>
	static int gIntCount;
	static int gLongCount;
	static int gDoubleCount;
	static int gStringCount;
	static int gCharCount;
	static int gNSCount;
	static int gFloatCount;
	static int gBufferCount;

	/// <summary>
	/// Starts the stats timer and installs the Ctrl+C handler before any consumer exists. Ctrl+C is
	/// therefore intercepted for the whole life of the object.
	/// </summary>
	public BroadcastCli()
	{
		mStatsTimer.AutoReset = true;
		mStatsTimer.Interval = 1000;
		mStatsTimer.Elapsed += UpdateStats;
		mStatsTimer.Start();
		Console.CancelKeyPress += SigintHandler;
	}




	/// <summary>
	/// Runs the command loop until mContinueRunning is cleared, then calls Quit. Scripted inputs
	/// are taken from the front of the list one at a time and echoed after the prompt, and input
	/// switches to Console.ReadLine once the list is empty. If no console logging is requested, the
	/// consumer log goes to a file named from the local start time. Each command that fails an
	/// argument check prints a notice and leaves state unchanged.
	/// </summary>
	public void Start(bool consoleLogging, bool printGaps, bool printMessages, bool iterateMessages, List<string> inputs, List<string> dispatchPrefixes, uint slowThreshold)
	{
		mConsoleLogging = consoleLogging;
		if (!mConsoleLogging)
		{
			// The log file name has second resolution, so two runs started in the same second get
			// the same name; the false argument is passed as given.
			FEConsumer.LogOpen(DateTime.Now.ToString("dd-MM-yyyy-HHmmss") + ".log", false);
		}
		mPrintGaps = printGaps;
		mPrintMessages = printMessages;
		mIterateMessages = iterateMessages;
		mSlowThreshold = slowThreshold;

		if (dispatchPrefixes == null || (dispatchPrefixes.Count == 0))
		{
			mDispatchPrefixes = new List<string>()
			{
				""
			};
		}
		else
		{
			mDispatchPrefixes = dispatchPrefixes;
			// The empty prefix is appended after any user prefixes, so it is registered last in
			// Create.
			mDispatchPrefixes.Add("");
		}

		while (mContinueRunning)
		{
			string input;
			if (inputs != null && inputs.Count > 0)
			{
				// Use the first input in our list
				input = inputs[0].Trim();
				Console.WriteLine(PROMPT + input);
				inputs.RemoveAt(0);
			}
			else
			{
				// Prompt user for input
				Console.Write(PROMPT);
				input = Console.ReadLine();
			}

			// ReadLine returns null at end of input, for example when piped input runs out.
			// `continue` then re-tests the loop condition, which is now false.
			if (null == input)
			{
				mContinueRunning = false;
				Console.WriteLine("\nExiting...");
				continue;
			}

			// Splits on single spaces, so repeated spaces create empty words. For example, "create
			// 2 3" yields ["create", "", "2", "3"]: the empty word gives subThreads = 1 and "2"
			// gives workerThreads = 2.
			string[] command = input.Split(' ');
			switch (command[0].ToUpperInvariant())
			{
			case HELP:
				PrintHelp();
				break;
			case QUIT:
				mContinueRunning = false;
				break;
			case CREATE:
				if (command.Length < 3)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				int subThreads;
				int workerThreads;
				// A non-numeric count, or a count below 1, falls back to 1 rather than being
				// rejected.
				if (!Int32.TryParse(command[1], out subThreads) || (subThreads < 1)) subThreads = 1;
				if (!Int32.TryParse(command[2], out workerThreads) || (workerThreads < 1)) workerThreads = 1;

				Create(subThreads, workerThreads);
				break;
			case DESTROY:
				Destroy();
				break;
			case AUTHENTICATE:
				if (command.Length < 6)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				Authenticate(command[1], command[2], command[3], command[4], command[5]);
				break;
			case CONNECT:
				Connect();
				break;
			case DISCONNECT:
				Disconnect();
				break;
			case LOGIN:
				Login();
				break;
			case SUBSCRIBE:
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				// Defaults are no snapshot and delayed data. A snapshot is required only when the
				// third word equals "true" ignoring case; any other word keeps NO_SNAPSHOT. The
				// data mode word is optional and parsed by ParseDataMode.
				FEConsumer.SnapshotMode snapMode = FEConsumer.SnapshotMode.NO_SNAPSHOT;
				FEConsumer.DataMode dataMode = FEConsumer.DataMode.DELAYED;
				if (command.Length > 2 && EqualsIgnoreCase(command[2], "true"))
				{
					snapMode = FEConsumer.SnapshotMode.REQUIRE_SNAPSHOT;
				}
				if (command.Length > 3)
				{
					dataMode = ParseDataMode(command[3]);
				}
				Subscribe(command[1], snapMode, dataMode);
				break;
			case IS_SUBSCRIBED:
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				IsSubscribed(command[1]);
				break;
			case UNSUBSCRIBE:
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				Unsubscribe(command[1]);
				break;
			case RECOVER:
				if (command.Length < 5)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				// RECOVER needs a topic, a start and an end in exact yyyy-MM-ddTHH:mm:ss form
				// (literal T, invariant culture), and a data mode. A bad date prints the expected
				// format and runs nothing.
				string topic = command[1];
				DateTime startDate;
				if (!DateTime.TryParseExact(command[2], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out startDate))
				{
					Console.WriteLine("Cannot parse datetime " + command[2] + ", format is yyyy-MM-ddTHH:mm:ss");
					break;
				}
				DateTime endDate;
				if (!DateTime.TryParseExact(command[3], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate))
				{
					Console.WriteLine("Cannot parse datetime " + command[3] + ", format is yyyy-MM-ddTHH:mm:ss");
					break;
				}
				FEConsumer.DataMode recoveryDataMode = ParseDataMode(command[4]);
				Recover(topic, startDate, endDate, recoveryDataMode);
				break;
			case STATS:
				// Blocks the command loop while the timer prints stats each second. Monitor.Wait
				// releases mLock so SigintHandler can enter, clear mPrintStats and pulse. The
				// while loop re-checks the flag, so a wake-up without the flag cleared keeps
				// waiting.
				lock (mLock)
				{
					mPrintStats = true;
					while (mPrintStats)
					{
						Monitor.Wait(mLock);
					}
				}
				break;
			case STATS_ONCE:
				// Prints a single line. The interval values are those computed at the last tick,
				// and the latency is the peak since that tick.
				PrintStats(
					Interlocked.Read(ref mMessageCount),
					Interlocked.Read(ref mIntervalMessages),
					Interlocked.Read(ref mGapsCount),
					Interlocked.Read(ref mIntervalGaps),
					Interlocked.Read(ref mIntervalBytes),
					Interlocked.Read(ref mBytesCount),
					Interlocked.Read(ref mUpdates),
					Interlocked.Read(ref mCurrentLatency),
					Interlocked.Read(ref mHighestLatency));
				break;
			case SLEEP:
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				int numSec;
				// Int32.MaxValue / 1000 is 2,147,483, so numSec * 1000 stays at most 2,147,483,000
				// and cannot overflow int. Invalid or out-of-range input sleeps 0 seconds.
				if (!Int32.TryParse(command[1], out numSec) || numSec < 0 || numSec > Int32.MaxValue / 1000)
				{
					numSec = 0;
				}
				Console.WriteLine(string.Format("Sleeping for {0} seconds", numSec));
				Thread.Sleep(numSec * 1000);
				break;
			case SET_CUSTOM_LOGGING:
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				SetCustomLogging(EqualsIgnoreCase(command[1], "true"));
				break;
			case VERBOSE_LOGGING:
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				if (EqualsIgnoreCase(command[1], "true"))
				{
					FEConsumer.EnableVerboseLogging();
					Console.WriteLine("Verbose logging enabled");
				}
				else
				{
					FEConsumer.DisableVerboseLogging();
					Console.WriteLine("Verbose logging disabled");
				}
				break;
			case REQUEST_FILE:
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				RequestFile(command[1]);
				break;
			case SET_LATENCY_TRACKING:
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				// The bucket interval is optional and defaults to 1 second. If the third word
				// fails to parse, the value stays 1 and tracking is still enabled or disabled
				// according to the first word.
				uint bucket = 1;
				try
				{
					if (command.Length > 2)
					{
						bucket = UInt32.Parse(command[2]);
					}
				}
				catch (Exception e) when (e is ArgumentNullException || e is FormatException || e is OverflowException)
				{
					Console.WriteLine("Failed to parse uint " + command[2] + ", using 1");
				}
				SetLatencyTracking(EqualsIgnoreCase(command[1], "true"), bucket);
				break;
			case SET_HEARTBEAT_INTERVAL:
				// The consumer check comes before the argument count, so without a consumer,
				// missing arguments are never reported.
				if (mConsumer == null)
				{
					PrintConsumerNull();
					break;
				}
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				// The default applies only when parsing fails. For example, "-1" throws
				// OverflowException in UInt32.Parse, so 5 is used and reported.
				uint newInterval = 5;
				try
				{
					newInterval = UInt32.Parse(command[1]);
				}
				catch (Exception e) when (e is ArgumentNullException || e is FormatException || e is OverflowException)
				{
					Console.WriteLine(string.Format("Failed to parse uint {0}, using {1}", command[1], newInterval));
				}
				mConsumer.HeartbeatIntervalSec = newInterval;
				Console.WriteLine(string.Format("Set heartbeat interval to {0}", newInterval));
				break;
			case SET_HEARTBEAT_TIMEOUT:
				if (mConsumer == null)
				{
					PrintConsumerNull();
					break;
				}
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				// As with the interval, a failed parse sets the timeout to the default of 2
				// seconds instead of leaving the current setting unchanged.
				uint newTimeout = 2;
				try
				{
					newTimeout = UInt32.Parse(command[1]);
				}
				catch (Exception e) when (e is ArgumentNullException || e is FormatException || e is OverflowException)
				{
					Console.WriteLine(string.Format("Failed to parse uint {0}, using {1}", command[1], newTimeout));
				}
				mConsumer.HeartbeatTimeoutSec = newTimeout;
				Console.WriteLine(string.Format("Set heartbeat timeout to {0}", newTimeout));
				break;
			case SET_SNAPSHOT_TIMEOUT:
				if (mConsumer == null)
				{
					PrintConsumerNull();
					break;
				}
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				// A failed parse applies the default of 180 seconds.
				uint newSnapTimeout = 180;
				try
				{
					newSnapTimeout = UInt32.Parse(command[1]);
				}
				catch (Exception e) when (e is ArgumentNullException || e is FormatException || e is OverflowException)
				{
					Console.WriteLine(string.Format("Failed to parse uint {0}, using {1}", command[1], newSnapTimeout));
				}
				mConsumer.SnapshotTimeoutSec = newSnapTimeout;
				Console.WriteLine(string.Format("Set snapshot timeout to {0}", newSnapTimeout));
				break;
			case SET_COMMAND_TIMEOUT:
				if (mConsumer == null)
				{
					PrintConsumerNull();
					break;
				}
				if (command.Length < 2)
				{
					PrintTooFewArgs();
					PrintSuggestHelp();
					break;
				}
				// A failed parse applies 30 seconds, the same value Create sets initially.
				uint newCmdTimeout = 30;
				try
				{
					newCmdTimeout = UInt32.Parse(command[1]);
				}
				catch (Exception e) when (e is ArgumentNullException || e is FormatException || e is OverflowException)
				{
					Console.WriteLine(string.Format("Failed to parse uint {0}, using {1}", command[1], newCmdTimeout));
				}
				mConsumer.TimeoutSec = newCmdTimeout;
				Console.WriteLine(string.Format("Set command timeout to {0}", newCmdTimeout));
				break;
			default:
				Console.WriteLine("Unknown command '" + command[0] + "'");
				PrintSuggestHelp();
				break;
			}
		}

		Quit();
	}

	/// <summary>
	/// Maps aliases case-insensitively to a data mode: "realtime", "rt" and "r" give REALTIME;
	/// "delayed", "dl" and "d" give DELAYED; "canned" and "c" give CANNED. Any other word prints a
	/// notice and falls back to DELAYED.
	/// </summary>
	private FEConsumer.DataMode ParseDataMode(string mode)
	{
		switch (mode.ToLowerInvariant())
		{
		case "realtime":
		case "rt":
		case "r":
			return FEConsumer.DataMode.REALTIME;
		case "delayed":
		case "dl":
		case "d":
			return FEConsumer.DataMode.DELAYED;
		case "canned":
		case "c":
			return FEConsumer.DataMode.CANNED;
		default:
			Console.WriteLine("DataMode argument \"" + mode + "\" not recognized, using default (" + Enum.GetName(typeof(FEConsumer.DataMode), FEConsumer.DataMode.DELAYED) + ")");
			return FEConsumer.DataMode.DELAYED;
		}
	}

	/// <summary>
	/// Counts missing sequence numbers per topic. The first message on a topic only records its
	/// number. Later messages add the size of any forward jump to mGapsCount. A message without the
	/// field is ignored and does not change the stored value. A MessageException from the getter is
	/// swallowed, so one bad message cannot stop dispatch.
	/// </summary>
	private void CheckForGaps(string topic, MD.Message msg)
	{
		try
		{
			if (!msg.Exists(MessageFields.SEQUENCE_NO))
			{
				return;
			}
			int currentSeq = msg.GetInt(MessageFields.SEQUENCE_NO);
			int previousSeq = 0;
			if (mSequenceMap.TryGetValue(topic, out previousSeq))
			{
				// Only forward jumps count. A repeated or lower number (duplicate or restart) adds
				// nothing.
				if (currentSeq > (previousSeq + 1))
				{
					if (mPrintGaps)
					{
						Console.WriteLine(string.Format("Gap for {0}, latest seq = {1}, previous seq = {2}", topic, currentSeq, previousSeq));
					}
					// Example: previous 5, current 9 adds 9 - 5 - 1 = 3 gaps, for the missing 6, 7
					// and 8.
					Interlocked.Add(ref mGapsCount, (currentSeq - previousSeq - 1));
				}
			}
			// Stored unconditionally, so after a restart the lower number becomes the new
			// baseline.
			mSequenceMap[topic] = currentSeq;
		}
		catch (MessageException ex)
		{
		}
	}

	/// <summary>
	/// Live-data callback: checks for gaps, measures publish-to-receive latency in ms, counts the
	/// message and its bytes, then optionally walks or prints its fields.
	/// </summary>
	private void OnMessage(string topic, MD.Message msg)
	{
		CheckForGaps(topic, msg);
		// Milliseconds since the Unix epoch in UTC, the same unit rcvPubTime is converted to
		// below.
		long timeReceived = (long) DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalMilliseconds;
		try
		{
			// If either getter throws MessageException, the latency step and slow capture are
			// skipped. The message is still counted below because the counting lies outside the
			// try.
			char updateType = msg.GetChar(MessageFields.UPDATE_TYPE);
			long rcvPubTime = msg.GetInt64(MessageFields.RCV_PUB_TIME);
			long updateLatency = 0;
			// Converts nanoseconds to milliseconds by integer division. For example,
			// 1,700,000,000,123,456,789 ns becomes 1,700,000,000,123 ms.
			rcvPubTime /= 1000000;
			// A publish time equal to or later than the local receive time, as with clock skew,
			// gives latency 0 instead of a negative value.
			if (rcvPubTime < timeReceived)
			{
				updateLatency = timeReceived - rcvPubTime;
			}
			long latest;
			long previous;
			// Lock-free maximum. Each pass reads mCurrentLatency and tries to swap in
			// updateLatency only if it is larger. If another thread changed the value first,
			// CompareExchange returns that value, and the loop stops once the stored value is at
			// least updateLatency.
			do
			{
				latest = System.Threading.Interlocked.Read(ref mCurrentLatency);
				if (latest < updateLatency)
				{
					previous = Interlocked.CompareExchange(ref mCurrentLatency, updateLatency, latest);
					if (previous == latest)
					{
						latest = updateLatency;
					}
					else
					{
						latest = previous;
					}
				}
			}
			while (latest < updateLatency);
			// Keeps a reference to the newest message above the threshold. Later slow messages
			// replace it, even if their latency is lower.
			if (updateLatency > mSlowThreshold)
			{
				lock (mMessageLock)
				{
					mSlowMessage = msg;
					mSlowTime = timeReceived;
					mSlowTopic = topic;
				}
			}
		}
		catch (MessageException ex)
		{
		}

		Interlocked.Increment(ref mMessageCount);
		Interlocked.Add(ref mBytesCount, msg.GetSize());

		if (mIterateMessages)
		{
			IterateMessage(msg);
		}

		if (mPrintMessages)
		{
			PrintMessage(topic, timeReceived, msg);
		}
	}

	/// <summary>
	/// Recovery-data callback. It skips gap and latency checks and IterateMessage, but adds to the
	/// same message and byte totals as live data, so recovered traffic shows up in the stats rates.
	/// </summary>
	private void OnRecoveryMessage(string topic, MD.Message msg)
	{
		if (mPrintMessages)
		{
			long timeReceived = (long) DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalMilliseconds;
			PrintMessage(topic, timeReceived, msg);
		}
		Interlocked.Increment(ref mMessageCount);
		Interlocked.Add(ref mBytesCount, msg.GetSize());
	}

	/// <summary>
	/// Prints the topic, receive time and one "name: value" line per field. If a getter throws
	/// MessageException, that line keeps only "name: ". A field type with no case prints a notice
	/// at once, so the notice appears before the topic header for that message.
	/// </summary>
	private void PrintMessage(string topic, long timeReceived, MD.Message msg)
	{
		var sb = new StringBuilder();
		var fieldIds = msg.GetFieldIds();
		foreach (ushort fieldId in fieldIds)
		{
			Field field = mFieldMap.GetField(fieldId);
			sb.Append(field.name + ": ");
			switch (field.type)
			{
			case FieldType.INT:
				try
				{
					int intVal = msg.GetInt(fieldId);
					sb.Append(intVal);
				}
				catch (MessageException ex)
				{
					break;
				}
				break;
			case FieldType.INT64:
				try
				{
					long longVal = msg.GetInt64(fieldId);
					sb.Append(longVal);
				}
				catch (MessageException ex)
				{
					break;
				}
				break;
			case FieldType.FLOAT:
				try
				{
					float floatVal = msg.GetFloat(fieldId);
					sb.Append(floatVal);
				}
				catch (MessageException ex)
				{
					break;
				}
				break;
			case FieldType.DOUBLE:
				try
				{
					double doubleVal = msg.GetDouble(fieldId);
					sb.Append(doubleVal);
				}
				catch (MessageException ex)
				{
					break;
				}
				break;
			case FieldType.STRING:
				try
				{
					string stringVal = msg.GetString(fieldId);
					sb.Append(stringVal);
				}
				catch (MessageException ex)
				{
					break;
				}
				break;
			case FieldType.EPOCH_NS:
				try
				{
					EpochNS ns = msg.GetEpochNS(fieldId);
					// Printed as the raw nanosecond count, with no date formatting.
					sb.Append(ns.GetEpochInNanoseconds());
				}
				catch (MessageException ex)
				{
					break;
				}
				break;
			case FieldType.CHAR:
				try
				{
					char charVal = msg.GetChar(fieldId);
					sb.Append(charVal);
				}
				catch (MessageException ex)
				{
					break;
				}
				break;
			case FieldType.BUFFER:
				try
				{
					byte[] val = msg.GetBuffer(fieldId);
					// Buffer bytes are decoded as UTF-8 for display. Invalid sequences become
					// replacement characters.
					sb.Append(Encoding.UTF8.GetString(val, 0, val.Length));
				}
				catch (MessageException ex)
				{
					break;
				}
				break;
			default:
				Console.WriteLine(String.Format("Message contains field with id {0}", fieldId)
						+ String.Format(" (type {0}) not handled by switch", field.type));
				break;
			}
			sb.AppendLine();
		}
		Console.WriteLine("Topic = " + topic);
		Console.WriteLine(String.Format("Time Received = {0}", timeReceived));
		Console.WriteLine(sb.ToString());
	}

	/// <summary>
	/// Reads every field with its typed getter to put work in the callback, counting positive or
	/// non-empty values. Unlike PrintMessage, it has no try/catch, so a getter exception propagates
	/// out of OnMessage.
	/// </summary>
	private void IterateMessage(MD.Message msg)
	{
		var fieldIds = msg.GetFieldIds();
		foreach (ushort fieldId in fieldIds)
		{
			Field field = mFieldMap.GetField(fieldId);
			switch (field.type)
			{
			case FieldType.INT:
				{
					int intVal = msg.GetInt(fieldId);
					if (intVal > 0)
					{
						Interlocked.Increment(ref gIntCount);
					}
				}
				break;
			case FieldType.INT64:
				{
					long longVal = msg.GetInt64(fieldId);
					if (longVal > 0)
					{
						Interlocked.Increment(ref gLongCount);
					}
				}
				break;
			case FieldType.FLOAT:
				{
					float floatVal = msg.GetFloat(fieldId);
					if (floatVal > 0)
					{
						Interlocked.Increment(ref gFloatCount);
					}
				}
				break;
			case FieldType.DOUBLE:
				{
					double doubleVal = msg.GetDouble(fieldId);
					if (doubleVal > 0)
					{
						Interlocked.Increment(ref gDoubleCount);
					}
				}
				break;
			case FieldType.STRING:
				{
					string stringVal = msg.GetString(fieldId);
					if (stringVal.Length > 0)
					{
						Interlocked.Increment(ref gStringCount);
					}
				}
				break;
			case FieldType.EPOCH_NS:
				{
					EpochNS ns = msg.GetEpochNS(fieldId);
					if (ns.GetEpochInNanoseconds() > 0)
					{
						Interlocked.Increment(ref gNSCount);
					}
				}
				break;
			case FieldType.CHAR:
				{
					char charVal = msg.GetChar(fieldId);
					if (charVal > 0)
					{
						Interlocked.Increment(ref gCharCount);
					}
				}
				break;
			case FieldType.BUFFER:
				{
					byte[] val = msg.GetBuffer(fieldId);
					if (val.Length > 0)
					{
						Interlocked.Increment(ref gBufferCount);
					}
				}
				break;
			default:
				// Skips fields whose type has no case; here it has the same effect as break.
				continue;
			}
		}
	}

	/// <summary>
	/// Runs on a dispatch thread until mContinueDispatching is cleared. Socket.Select removes
	/// non-ready sockets from the list it is given, so the list is copied from fds on every pass.
	/// The timeout is 1,000,000 microseconds (one second), which bounds how long shutdown waits.
	/// After a dispatch error, the thread pauses one second before continuing.
	/// </summary>
	private void DispatchLoop(List<Socket> fds)
	{
		while (mContinueDispatching)
		{
			var checkRead = new List<Socket>(fds);
			Socket.Select(checkRead, null, null, 1000000);
			foreach (var fd in checkRead)
			{
				Error err = mConsumer.DispatchFD(fd);
				if (err != Error.NoError)
				{
					PrintError(err, string.Format("dispatch {0}", fd.LocalEndPoint));
					Thread.Sleep(1000);
				}
			}
		}
	}


	/// <summary>
	/// Invariant-culture, case-insensitive equality. Used for the "true" flags, so "TRUE" and
	/// "True" both match.
	/// </summary>
	private bool EqualsIgnoreCase(string a, string b)
	{
		return 0 == String.Compare(a, b, StringComparison.InvariantCultureIgnoreCase);
	}

	private void PrintError(Error err, string actionDescription)
	{
		Console.WriteLine("Error " + err.Code + " while trying to " + actionDescription + ": " + err.Description);
	}

	/// <summary>
	/// Stops dispatching and the timer, then disposes any consumer through Destroy, which joins the
	/// dispatch threads first.
	/// </summary>
	private void Quit()
	{
		mContinueDispatching = false;
		mContinueRunning = false;
		mStatsTimer.Stop();
		if (mConsumer != null)
		{
			Destroy();
		}
	}

	/// <summary>
	/// Builds the single consumer, sets its snapshot queue size and command timeout, and installs
	/// an event callback that prints each event with its error. For each prefix it registers a live
	/// and a recovery callback, each returning a socket, and starts a thread that selects on both.
	/// A registration failure calls Destroy, which joins the threads already started.
	/// </summary>
	private void Create(int subThreads, int workerThreads)
	{
		if (mConsumer != null)
		{
			Console.WriteLine("Consumer already exists, use destroy before trying to create another");
			return;
		}
		mConsumer = new FEConsumer(subThreads, workerThreads);
		if (mConsumer == null)
		{
			Console.WriteLine("Failed to create consumer");
		}
		else
		{
			Console.WriteLine(String.Format("Consumer created with {0} subscriber threads and {1} worker threads", subThreads, workerThreads));
		}
		mConsumer.MaxSnapshotQueueSize = 100000;
		mConsumer.TimeoutSec = 30;
		mConsumer.EventCb = (Event e) => {
			string errDescription;
			if (e.Err == Error.NoError)
			{
				errDescription = "No Error";
			}
			else
			{
				errDescription = "Error " + e.Err.Code + ": " + e.Err.Description;
			}
			Console.WriteLine("Received event of type " + e.Type + " (" + errDescription + ") " + e.GetAllValues());
		};

		// Must be set before starting threads, because an earlier Destroy left it false and new
		// loops would exit at once.
		mContinueDispatching = true;
		foreach (string prefix in mDispatchPrefixes)
		{
			Socket fd;
			Error err = mConsumer.RegisterCallback(prefix, OnMessage, out fd);
			if (err != Error.NoError)
			{
				Console.WriteLine("Failed to register callback " + prefix + ": " + err.Description);
				Destroy();
				return;
			}
			Socket recoveryFd;
			err = mConsumer.RegisterCallback(prefix, OnRecoveryMessage, FEConsumer.DataSource.RECOVERY, out recoveryFd);
			if (err != Error.NoError)
			{
				Console.WriteLine("Failed to register recovery callback " + prefix + ": " + err.Description);
				Destroy();
				return;
			}

			Console.WriteLine("Creating dispatch thread for topics starting with \"" + prefix + "\"");
			// fd and recoveryFd are declared inside the loop body, so each lambda captures its own
			// pair rather than the last iteration's.
			Thread t = new Thread(() => DispatchLoop(new List<Socket>() {fd, recoveryFd}));
			t.Name = "Dispatch Thread for [" + prefix + "]";
			t.Start();
			mDispatchThreads.Add(t);
		}
	}

	/// <summary>
	/// Clears the dispatch flag and joins every started thread before Dispose, so no DispatchFD
	/// call overlaps disposal. Joined threads stay in mDispatchThreads, and joining a finished
	/// thread again returns at once. Without a consumer it still joins threads, then prints a
	/// notice and returns.
	/// </summary>
	private void Destroy()
	{
		mContinueDispatching = false;
		if (mDispatchThreads != null && mDispatchThreads.Count > 0)
		{
			foreach (Thread t in mDispatchThreads)
			{
				if (t != null)
				{
					// If we were unable to start our dispatch thread, joining it will hang
					if (t.ThreadState != ThreadState.Unstarted)
					{
						t.Join();
					}
				}
			}
		}
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		mConsumer.Dispose();
		Console.WriteLine("Consumer destroyed successfully");
		mConsumer = null;
	}

	/// <summary>
	/// Passes the five user words through. The two empty strings and the final false are fixed
	/// arguments to FEConsumer.Authenticate.
	/// </summary>
	private void Authenticate(string host, string user, string serial, string deviceId, string path)
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		Error err = mConsumer.Authenticate(host, user, serial, deviceId, "", "", path, false);
		if (err != Error.NoError)
		{
			PrintError(err, "authenticate");
			return;
		}

		Console.WriteLine("Authenticated successfully");
	}

	/// <summary>
	/// The connect, disconnect, login, subscribe and unsubscribe wrappers share one pattern: they
	/// need a consumer, call it once, and print either the Error through PrintError or a success
	/// line.
	/// </summary>
	private void Connect()
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		Error err = mConsumer.Connect();
		if (err != Error.NoError)
		{
			PrintError(err, "connect");
			return;
		}

		Console.WriteLine("Connected successfully");
	}

	private void Disconnect()
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		Error err = mConsumer.Disconnect();
		if (err != Error.NoError)
		{
			PrintError(err, "disconnect");
			return;
		}

		Console.WriteLine("Disconnected successfully");
	}

	private void Login()
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		Error err = mConsumer.LogIn();
		if (err != Error.NoError)
		{
			PrintError(err, "log in");
			return;
		}

		Console.WriteLine("Logged in successfully");
	}

	private void Subscribe(string topic, FEConsumer.SnapshotMode snapMode, FEConsumer.DataMode dataMode)
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		Error err = mConsumer.Subscribe(topic, snapMode, dataMode);
		if (err != Error.NoError)
		{
			PrintError(err, "subscribe to " + topic);
			return;
		}

		Console.WriteLine("Subscribed to " + topic);
	}

	private void IsSubscribed(string topic)
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		Console.WriteLine("Subscribed to " + topic + ": " + mConsumer.IsSubscribed(topic));
	}

	private void Unsubscribe(string topic)
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		Error err = mConsumer.Unsubscribe(topic);
		if (err != Error.NoError)
		{
			PrintError(err, "unsubscribe from " + topic);
			return;
		}
		Console.WriteLine("Unsubscribed from " + topic);
	}

	/// <summary>
	/// On success nothing is printed; only a failure reports the error code and description.
	/// </summary>
	private void Recover(string topic, DateTime start, DateTime end, FEConsumer.DataMode dataMode)
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		Error err = mConsumer.Recover(topic, start, end, dataMode);
		if (err != Error.NoError)
		{
			Console.WriteLine(String.Format("Error {0} while trying to recover: {1}", err.Code, err.Description));
			return;
		}
	}

	/// <summary>
	/// Prints the file name followed by the contents returned through the out parameter.
	/// </summary>
	private void RequestFile(string filename)
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		string contents;
		Error err = mConsumer.RequestFile(filename, out contents);
		if (err != Error.NoError)
		{
			Console.WriteLine(String.Format("Error {0} while requesting file: {1}", err.Code, err.Description));
			return;
		}

		Console.WriteLine(filename + ":\n" + contents);
	}

	/// <summary>
	/// Enabling passes the bucket length in seconds, and disabling ignores bucketSec. Both need an
	/// existing consumer.
	/// </summary>
	private void SetLatencyTracking(bool enable, uint bucketSec)
	{
		if (mConsumer == null)
		{
			PrintConsumerNull();
			return;
		}

		if (enable)
		{
			mConsumer.EnableLatencyTracking(bucketSec);
			Console.WriteLine(string.Format("Enabled latency tracking with {0}s bucket interval", bucketSec));
		}
		else
		{
			mConsumer.DisableLatencyTracking();
			Console.WriteLine("Disabled latency tracking");
		}
	}

	/// <summary>
	/// LoggingCb is set on FEConsumer itself, so this works before a consumer exists. null removes
	/// the handler.
	/// </summary>
	private void SetCustomLogging(bool enable)
	{
		if (enable)
		{
			FEConsumer.LoggingCb = OnLoggingMessage;
		}
		else
		{
			FEConsumer.LoggingCb = null;
		}
		Console.WriteLine("Custom logging " + (enable ? "enabled" : "disabled"));
	}

	/// <summary>
	/// Prints each field of a log record on its own line.
	/// </summary>
	private void OnLoggingMessage(LogMessage message)
	{
		Console.WriteLine("Filename: " + message.FileName);
		Console.WriteLine("Text: " + message.Text);
		Console.WriteLine("Time: " + message.Time);
		Console.WriteLine("Level: " + message.Level);
		Console.WriteLine("Line: " + message.LineNumber);
		Console.WriteLine("Milliseconds: " + message.Milliseconds);
	}

	/// <summary>
	/// Lists the commands handled in Start's switch, so new commands need an entry here as well.
	/// </summary>
	private void PrintHelp()
	{
		Console.WriteLine("Valid commands:\n");

		Console.WriteLine("help");
		Console.WriteLine("\tPrints this message\n");

		Console.WriteLine("quit");
		Console.WriteLine("\tExits this application\n");

		Console.WriteLine("create <subscriber thread count> <worker thread count>");
		Console.WriteLine("\tCreates a new consumer with the given number of subscriber and worker threads\n");

		Console.WriteLine("destroy");
		Console.WriteLine("\tDestroys a previously created consumer\n");

		Console.WriteLine("authenticate <auth server host> <user> <serial> <device id> <path>");
		Console.WriteLine("\tAuthenticates with the auth server at the given address using the given credentials");
		Console.WriteLine("\tPath indicates the location of a file named <device id>.data containing the key and counter\n");

		Console.WriteLine("connect");
		Console.WriteLine("\tConnects to the broadcast server after authenticating\n");

		Console.WriteLine("disconnect");
		Console.WriteLine("\tCompletely disconnects from the broadcast server\n");

		Console.WriteLine("login");
		Console.WriteLine("\tLogs in to the broadcast server after connecting\n");

		Console.WriteLine("subscribe <topic> [snapshot required (true|false)] [dataMode (delayed|realtime|canned)]");
		Console.WriteLine("\tSubscribes to the given topic");
		Console.WriteLine("\tSnapshot required may be omitted, but if it is present and true, snapshots will be requested");
		Console.WriteLine("\tIf data mode is omitted, delayed data will be requested\n");

		Console.WriteLine("unsubscribe <topic>");
		Console.WriteLine("\tUnsubscribes from the given topic\n");

		Console.WriteLine("is_subscribed <topic>");
		Console.WriteLine("\tIndicates whether the given topic is subscribed\n");

		Console.WriteLine("verbose_logging <true|false>");
		Console.WriteLine("\tEnable or disable verbose logging\n");

		Console.WriteLine("stats");
		Console.WriteLine("\tBegin printing message stats until cancelled with ctrl+c\n");

		Console.WriteLine("stats_once");
		Console.WriteLine("\tPrint the latest message stats once\n");

		Console.WriteLine("sleep <seconds>");
		Console.WriteLine("\tSleeps for the given number of seconds\n");

		Console.WriteLine("set_custom_logging <true|false>");
		Console.WriteLine("\tEnable or disable custom logging\n");

		Console.WriteLine("set_latency_tracking <true|false> (<bucket interval seconds>)");
		Console.WriteLine("\tEnable or disable latency tracking with the given interval seconds");
		Console.WriteLine("\tIf unspecified, the interval will be set to 1 second\n");

		Console.WriteLine("set_heartbeat_interval <interval seconds>");
		Console.WriteLine("\tSets the heartbeat interval to the given number of seconds\n");

		Console.WriteLine("set_heartbeat_timeout <timeout seconds>");
		Console.WriteLine("\tSets the heartbeat timeout to the given number of seconds\n");

		Console.WriteLine("set_snapshot_timeout <timeout seconds>");
		Console.WriteLine("\tSets the snapshot timeout to the given number of seconds\n");

		Console.WriteLine("set_command_timeout <timeout seconds>");
		Console.WriteLine("\tSets the command timeout to the given number of seconds");
	}

	private void PrintSuggestHelp()
	{
		Console.WriteLine("Type help for usage instructions");
	}

	private void PrintConsumerNull()
	{
		Console.WriteLine("No consumer exists, use create command first");
	}

	private void PrintTooFewArgs()
	{
		Console.WriteLine("Too few arguments to command");
	}



	/// <summary>
	/// Formats one stats line. Bytes become megabits by multiplying by 8 and dividing by 1,000,000:
	/// 250,000 bytes in an interval gives 2,000,000 / 1,000,000 = 2. The average divides the total
	/// by updates: 5,000,000 bytes over 10 updates gives 40 / 10 = 4. Integer division truncates,
	/// so rates under 1 Mb/sec show 0.
	/// </summary>
	private void PrintStats(
		long messageCount,
		long intervalMessages,
		long gapsCount,
		long intervalGaps,
		long intervalBytes,
		long bytesCount,
		long updates,
		long currentLatency,
		long highestLatency)
	{
		Console.WriteLine(
			string.Format("tmsgs: [{0,9}]", messageCount) +
			string.Format(" msg/sec: [{0,6}]", intervalMessages) +
			string.Format(" tgaps: [{0,3}]", gapsCount) +
			string.Format(" gaps/sec: [{0,2}]", intervalGaps) +
			string.Format(" Mb/sec: [{0,3}]", intervalBytes * 8 / 1000000) +
			string.Format(" avg Mb/sec: [{0,3}]", bytesCount * 8 / 1000000 / updates) +
			string.Format(" lat: [{0,3}]", currentLatency) +
			string.Format(" hw: [{0,3}]", highestLatency));
		// Also prints the stored slow message when this interval's peak latency exceeds the
		// threshold, holding mMessageLock so its three fields match.
		if (currentLatency > mSlowThreshold)
		{
			lock (mMessageLock)
			{
				PrintMessage(mSlowTopic, mSlowTime, mSlowMessage);
			}
		}
	}

	/// <summary>
	/// Timer callback, once per second. For messages, gaps and bytes it computes current total
	/// minus total at the last tick, then stores both. For example, totals of 12,500 now and 10,000
	/// before give 2,500 msg/sec. It folds the interval latency peak into the running high and
	/// resets the peak to 0. mUpdates grows only on ticks that saw messages, so the average rate
	/// covers active seconds only.
	/// </summary>
	private void UpdateStats(System.Object source, ElapsedEventArgs e)
	{
		long _tCurrentMessages = System.Threading.Interlocked.Read(ref mMessageCount);
		long _lastMessages = System.Threading.Interlocked.Read(ref mLastMessageCount);
		long _intervalMsgs = _tCurrentMessages - _lastMessages;
		System.Threading.Interlocked.Exchange(ref mIntervalMessages, _intervalMsgs);
		System.Threading.Interlocked.Exchange(ref mLastMessageCount, _tCurrentMessages);
		long _tCurrentGaps = System.Threading.Interlocked.Read(ref mGapsCount);
		long _lastGaps = System.Threading.Interlocked.Read(ref mLastGapsCount);
		long _intervalGaps = _tCurrentGaps - _lastGaps;
		System.Threading.Interlocked.Exchange(ref mIntervalGaps, _intervalGaps);
		System.Threading.Interlocked.Exchange(ref mLastGapsCount, _tCurrentGaps);
		long _tCurrentBytes = System.Threading.Interlocked.Read(ref mBytesCount);
		long _lastBytes = System.Threading.Interlocked.Read(ref mLastBytesCount);
		long _intervalBytes = _tCurrentBytes - _lastBytes;
		System.Threading.Interlocked.Exchange(ref mIntervalBytes, _intervalBytes);
		System.Threading.Interlocked.Exchange(ref mLastBytesCount, _tCurrentBytes);
		long _currentLatency = System.Threading.Interlocked.Read(ref mCurrentLatency);
		long _highestLatency = System.Threading.Interlocked.Read(ref mHighestLatency);
		if (_currentLatency > _highestLatency)
		{
			System.Threading.Interlocked.Exchange(ref mHighestLatency, _currentLatency);
		}
		System.Threading.Interlocked.Exchange(ref mCurrentLatency, 0);
		long updates;
		if (_intervalMsgs > 0)
		{
			updates = System.Threading.Interlocked.Increment(ref mUpdates);
		}
		else
		{
			updates = System.Threading.Interlocked.Read(ref mUpdates);
		}
		// Printing happens on the timer thread while the command loop waits in the STATS case.
		if (mPrintStats)
		{
			PrintStats(_tCurrentMessages, _intervalMsgs, _tCurrentGaps, _intervalGaps, _intervalBytes, _tCurrentBytes, updates, _currentLatency, _highestLatency);
		}
	}

	/// <summary>
	/// Setting Cancel keeps the process alive. During STATS, Ctrl+C ends stats mode and wakes the
	/// command loop. Otherwise it clears mContinueRunning, and the loop ends at its next check.
	/// </summary>
	private void SigintHandler(object sender, ConsoleCancelEventArgs args)
	{
		args.Cancel = true;
		lock (mLock)
		{
			if (mPrintStats)
			{
				mPrintStats = false;
				Monitor.Pulse(mLock);
			}
			else
			{
				mContinueRunning = false;
			}
		}
	}

	/// <summary>
	/// Command-line options bound by CommandLineParser from the Option attributes.
	/// </summary>
	private class Options
	{
		[Option('h', "help", Default = false, HelpText = "Display help")]
		public bool Help
		{
			get;
			set;
		}

		[Option('c', "console-logging", Default = false, HelpText = "Print logging messages to console instead of to file")]
		public bool ConsoleLogging
		{
			get;
			set;
		}

		[Option('g', "print-gaps", Default = false, HelpText = "Output a message describing each gap detected")]
		public bool PrintGaps
		{
			get;
			set;
		}

		[Option('m', "print-messages", Default = false, HelpText = "Output all fields of all messages received")]
		public bool PrintMessages
		{
			get;
			set;
		}

		/// <summary>
		/// Threshold in milliseconds, copied to mSlowThreshold. The default leaves slow-message
		/// printing effectively off.
		/// </summary>
		[Option('s', "print-slowest", Default = UInt32.MaxValue, HelpText = "When printing stats, the latest message with latency over the given millisecond threshold will be printed.")]
		public uint SlowThreshold
		{
			get;
			set;
		}

		[Option('i', "iterate-messages", Default = false, HelpText = "Iterate fields of each message to simulate work in the callback")]
		public bool IterateMessages
		{
			get;
			set;
		}

		/// <summary>
		/// Items are split on ';' and each one is trimmed in Start, so "create 1 1; connect" runs
		/// "create 1 1" and then "connect".
		/// </summary>
		[Option('a', "auto", Default = null, HelpText = "List of commands to run on startup. Separate commands with a semicolon. E.g. .\\BroadcastCli.exe -a \"create <args>; authenticate <args>; connect; login\"", Separator = ';')]
		public IEnumerable<string> Inputs
		{
			get;
			set;
		}

		[Option('d', "dispatch-prefix", Default = null, HelpText = "A new thread will be created to dispatch topic with the given prefix. Multiple prefixes may be given and a new thread will be created for each of them. If no prefixes are given, a single thread will be created that will handle every topic.")]
		public IEnumerable<string> DispatchPrefixes
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Parses arguments, builds the CLI, which starts the stats timer and Ctrl+C hook, and runs the
	/// command loop. On a parse failure no case matches and the program ends without running
	/// commands.
	/// </summary>
	private static void Main(string[] args)
	{
		ParserResult<Options> result = Parser.Default.ParseArguments<Options>(args);
		switch (result.Tag)
		{
		case ParserResultType.Parsed:
			BroadcastCli cli = new BroadcastCli();
			Parsed<Options> parsed = (Parsed<Options>)result;
			Options options = parsed.Value;
			if (options.Help)
			{
				// Builds help text with unchanged help and error sections, wrapped at 80 columns,
				// then exits without starting the loop.
				Console.WriteLine(HelpText.AutoBuild(parsed, h => h, e => e, false, 80));
				return;
			}

			List<string> inputs = null;
			if (options.Inputs != null)
			{
				// Copies into a List because Start removes each scripted command as it runs.
				inputs = new List<string>(options.Inputs);
			}
			List<string> dispatchPrefixes = null;
			if (options.DispatchPrefixes != null)
			{
				dispatchPrefixes = new List<string>(options.DispatchPrefixes);
			}
			cli.Start(options.ConsoleLogging, options.PrintGaps, options.PrintMessages, options.IterateMessages, inputs, dispatchPrefixes, options.SlowThreshold);
			break;
		}
	}

}
}
