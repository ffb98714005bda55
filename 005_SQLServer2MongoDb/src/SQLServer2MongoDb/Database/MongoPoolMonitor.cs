using MongoDB.Driver.Core.Events;
using ObdeNix.CrossSync.Helpers;
using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Subscribes to the official driver's automatic connection-pool CMAP events so we
    /// can see, in real time, how many connections are busy — without hand-mutating a
    /// counter. Counts are driven entirely by events the driver fires itself.
    /// </summary>
    public static class MongoPoolMonitor
    {
        /// <summary>
        /// Maps each checked-out connection to the Stopwatch timestamp of its checkout. An entry is
        /// added on checkout and removed on the matching check-in, so the count is always the
        /// number of busy connections.
        /// </summary>
        private static readonly ConcurrentDictionary<global::MongoDB.Driver.Core.Connections.ConnectionId, long> _held = new ConcurrentDictionary<global::MongoDB.Driver.Core.Connections.ConnectionId, long>();
        private static readonly object _logLock = new object();

        private const int WarnInUse = 80;            // pool size
        private const double SlowHoldSeconds = 60;    // a single connection held this long => likely leak
        private const double SlowCheckoutSeconds = 5; // waiting this long on checkout => pool pressure
        private const double HeldLongSeconds = 30;    // a hold longer than this is counted in the snapshot
        private const long ThrottleSeconds = 5;       // slow/failed-checkout messages: at most once per 5s
        private const long HighUsageThrottleSeconds = 30; // high-usage messages: at most once per 30s

        /// <summary>
        /// Raised when a checkout starts and lowered when it succeeds or fails, so it counts
        /// callers still waiting for a connection.
        /// </summary>
        private static int _waiting;
        private static int _peakInUse;
        private static long _failedCount;
        private static long _lastHighUsageLog;
        private static long _lastSlowCheckoutLog;
        private static long _lastFailedLog;
        private static long _suppressedFailed;

        /// <summary>
        /// Must be applied to the ClusterBuilder before the cluster is built. All state here is
        /// static, so every client configured this way shares the same counters and throttles.
        /// </summary>
        public static void Configure(MongoDB.Driver.Core.Configuration.ClusterBuilder builder)
        {
            // Bind events to named methods (no closures over MongoDbHelper), so the
            // delegate the driver holds does not pin a client instance or its cluster.
            builder.Subscribe<ConnectionPoolCheckingOutConnectionEvent>(OnCheckingOut);
            builder.Subscribe<ConnectionPoolCheckedOutConnectionEvent>(OnCheckedOut);
            builder.Subscribe<ConnectionPoolCheckedInConnectionEvent>(OnCheckedIn);
            builder.Subscribe<ConnectionPoolCheckingOutConnectionFailedEvent>(OnCheckOutFailed);
        }

        /// <summary>
        /// inUse is computed from the ConnectionIds currently checked out (not an
        /// incremented counter), so it cannot drift: it goes up on checkout and down
        /// on the matching check-in by construction.
        /// </summary>
        public static string GetSnapshot()
        {
            // Every age below is in Stopwatch ticks. With a Frequency of 10,000,000, the 30 s
            // threshold is 300,000,000 ticks.
            long now = Stopwatch.GetTimestamp();
            long longestHold = 0;
            int heldLong = 0;
            // Busy connections grouped by the Mongo cluster each belongs to. Usage grows with
            // process uptime even though one monitor serves every client, so the per-cluster
            // split is what pinpoints which client is actually responsible for the growth.
            var heldPerCluster = new System.Collections.Generic.SortedDictionary<int, int>();
            foreach (System.Collections.Generic.KeyValuePair<global::MongoDB.Driver.Core.Connections.ConnectionId, long> kv in _held)
            {
                long age = now - kv.Value;
                if (age > longestHold) longestHold = age;
                if (age >= HeldLongSeconds * Stopwatch.Frequency) heldLong++;
                // Clients with separate clusters get different cluster ids, so the counts below
                // split busy connections per client.
                int clusterId = kv.Key.ServerId.ClusterId.Value;
                int clusterCount;
                heldPerCluster.TryGetValue(clusterId, out clusterCount);
                heldPerCluster[clusterId] = clusterCount + 1;
            }

            var byCluster = new StringBuilder();
            foreach (System.Collections.Generic.KeyValuePair<int, int> entry in heldPerCluster)
            {
                if (byCluster.Length > 0) byCluster.Append(", ");
                byCluster.Append(entry.Key).Append(':').Append(entry.Value);
            }

            // Example output: "Mongo pool: inUse=3, waiting=0, peakInUse=12, checkoutFailed=1,
            // heldOver30s=1, oldestHold=42.5s, byCluster=[1:2, 3:1]". A transiently negative
            // waiting count is shown as 0.
            return string.Format("Mongo pool: inUse={0}, waiting={1}, peakInUse={2}, checkoutFailed={3}, heldOver{4}s={5}, oldestHold={6:0.#}s, byCluster=[{7}]",
                _held.Count,
                Math.Max(0, Volatile.Read(ref _waiting)),
                _peakInUse,
                Interlocked.Read(ref _failedCount),
                (int)HeldLongSeconds,
                heldLong,
                longestHold / (double)Stopwatch.Frequency,
                byCluster);
        }

        private static void OnCheckingOut(ConnectionPoolCheckingOutConnectionEvent e)
        {
            Interlocked.Increment(ref _waiting);
        }

        private static void OnCheckedOut(ConnectionPoolCheckedOutConnectionEvent e)
        {
            try
            {
                Interlocked.Decrement(ref _waiting);
                // Uses the indexer rather than Add, so a reused ConnectionId overwrites its old
                // timestamp instead of throwing.
                _held[e.ConnectionId] = Stopwatch.GetTimestamp();
                int inUse = _held.Count;
                // This is a plain read-compare-write, so concurrent checkouts can each see an
                // older peak. The peak is only a diagnostic figure.
                if (inUse > _peakInUse) _peakInUse = inUse;

                // Throttle per message type so whichever fires first cannot suppress the
                // other for an entire window: high-usage is reported on its own cadence, and
                // slow-checkout separately (and only when it is actually slow).
                if (inUse >= WarnInUse && IsThrottleOpen(ref _lastHighUsageLog, HighUsageThrottleSeconds))
                {
                    WriteLog(LogTypeEnum.Error, "High usage - " + GetSnapshot());
                }
                // Uses SlowCheckoutSeconds both as the threshold and as the throttle interval, so
                // there is at most one slow-checkout line every 5 s.
                if (e.Duration.TotalSeconds >= SlowCheckoutSeconds && IsThrottleOpen(ref _lastSlowCheckoutLog, (long)SlowCheckoutSeconds))
                {
                    WriteLog(LogTypeEnum.Warning, string.Format("Slow checkout {0:0.#}s - {1}", e.Duration.TotalSeconds, GetSnapshot()));
                }
            }
            catch (Exception ex)
            {
                WriteLog(LogTypeEnum.Error, "Monitor error - " + ex.Message);
            }
        }

        private static void OnCheckedIn(ConnectionPoolCheckedInConnectionEvent e)
        {
            try
            {
                long heldAt;
                // Only connections recorded at checkout are timed. A check-in with no matching
                // entry is ignored.
                if (_held.TryRemove(e.ConnectionId, out heldAt))
                {
                    double heldSeconds = (Stopwatch.GetTimestamp() - heldAt) / (double)Stopwatch.Frequency;
                    if (heldSeconds >= SlowHoldSeconds)
                    {
                        WriteLog(LogTypeEnum.Warning, string.Format("Connection held {0:0.#}s - {1}", heldSeconds, GetSnapshot()));
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(LogTypeEnum.Error, "Monitor error - " + ex.Message);
            }
        }

        private static void OnCheckOutFailed(ConnectionPoolCheckingOutConnectionFailedEvent e)
        {
            try
            {
                Interlocked.Decrement(ref _waiting);
                Interlocked.Increment(ref _failedCount);
                if (IsThrottleOpen(ref _lastFailedLog, ThrottleSeconds))
                {
                    // Reads and resets the count in one step, so each message reports exactly the
                    // failures swallowed since the previous message.
                    long suppressed = Interlocked.Exchange(ref _suppressedFailed, 0);
                    WriteLog(LogTypeEnum.Error, string.Format("Checkout failed ({0}), {1} more since last log - {2}", e.Exception.Message, suppressed, GetSnapshot()));
                }
                else
                {
                    Interlocked.Increment(ref _suppressedFailed);
                }
            }
            catch (Exception ex)
            {
                WriteLog(LogTypeEnum.Error, "Monitor error - " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true at most once per interval across all threads. A stored value of 0 means
        /// nothing has been logged yet, so the first call opens. The CompareExchange lets only one
        /// racing caller win. For example, with a 5 s interval and Frequency 10,000,000, a call
        /// 40,000,000 ticks after the last log returns false.
        /// </summary>
        private static bool IsThrottleOpen(ref long lastLogTicks, long intervalSeconds)
        {
            long now = Stopwatch.GetTimestamp();
            long last = Interlocked.Read(ref lastLogTicks);
            if (last == 0 || now - last >= intervalSeconds * Stopwatch.Frequency)
            {
                return Interlocked.CompareExchange(ref lastLogTicks, now, last) == last;
            }
            return false;
        }

        private static void WriteLog(LogTypeEnum type, string msg)
        {
            // Serialises writes so that lines from concurrent pool events do not interleave in the
            // log file.
            lock (_logLock)
            {
                ObdeNix.CrossSync.Helpers.LogWriter.WriteLogToFile(type, "[Mongo pool] " + msg);
            }
        }
    }
}
