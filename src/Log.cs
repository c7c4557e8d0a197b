using System.Collections.Concurrent;

/// <summary>Thread-safe console+file logger plus an in-memory ring buffer of recent lines.
/// File writes go through a background thread.</summary>
internal static class Log
{
    /// <summary>
    /// Unbounded queue drained by the log-writer thread, so Write never blocks on disk I/O.
    /// </summary>
    private static readonly BlockingCollection<string> Queue = new();

    static Log()
    {
        new Thread(() =>
        {
            // Blocks until a line arrives; the loop ends only if the queue is marked complete.
            foreach (var l in Queue.GetConsumingEnumerable())
                try { File.AppendAllText(FilePath, l + Environment.NewLine); } catch { /* never crash logging */ }
        })
        { IsBackground = true, Name = "log-writer" }.Start();
    }

    public static string FilePath { get; } = Path.Combine(AppContext.BaseDirectory, "haptic-server-multi.log");

    /// <summary>
    /// Older lines are dropped past this size, so a cursor older than the oldest kept seq silently
    /// skips the lost lines.
    /// </summary>
    private const int RingCapacity = 500;
    private static readonly object RingLock = new();
    private static readonly Queue<(long Seq, string Line)> Ring = new();
    private static long _seq;

    public static void Info(string m) => Write("INFO", m);
    public static void Warn(string m) => Write("WARN", m);
    public static void Err(string m) => Write("ERR ", m);

    private static void Write(string level, string m)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {m}";
        Console.WriteLine(line);
        try { Queue.Add(line); } catch { /* queue completed/stopped during shutdown */ }
        lock (RingLock)
        {
            // Seq is assigned under the ring lock, so it rises strictly in ring order and callers
            // can use it as a cursor.
            Ring.Enqueue((++_seq, line));
            while (Ring.Count > RingCapacity) Ring.Dequeue();
        }
    }

    /// <summary>Lines newer than <paramref name="since"/>, returned with the current highest seq (the next cursor). since &lt; 0 returns the last 80 lines and lets the caller bookmark from the tail.</summary>
    public static (long NextSeq, List<string> Lines) Since(long since)
    {
        lock (RingLock)
        {
            if (since < 0) // tail the last 80 lines
            {
                var tail = Ring.TakeLast(80).Select(e => e.Line).ToList();
                // Returning the current seq lets the next call ask only for lines written after
                // this tail.
                return (_seq, tail);
            }
            // For example, since=120 with ring seqs 100..130 returns the 10 lines 121..130.
            var fresh = Ring.Where(e => e.Seq > since).Select(e => e.Line).ToList();
            return (_seq, fresh);
        }
    }
}
