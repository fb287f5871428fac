using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace PriviRen.RC.Shared;

/// <summary>
/// The process's one module log. Callers never wait on the disk: <see cref="Write"/> queues a
/// time-stamped line and a background thread appends it to
/// <c>&lt;LogDirectory&gt;\&lt;module&gt;_&lt;yyyy-MM-dd&gt;.log</c>, the name
/// <see cref="LogUpload"/> collects. A day's file that grows past its limit is moved aside as
/// <c>….log.1</c> and a new one is started.
/// </summary>
internal static class AsyncFileLog
{
    private static readonly BlockingCollection<string> s_queue = new(new ConcurrentQueue<string>(), 100_000);
    private static readonly object s_startLock = new();
    private static Thread? s_writer;
    private static string s_module = "";
    private static long s_maxBytes;

    /// <summary>Where every module of this product writes its log:
    /// <c>%ProgramData%\PriviRen\RC\Logs</c>.</summary>
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriviRen", "RC", "Logs");

    /// <summary>Start the writer for <paramref name="module"/>, keeping each day's file under
    /// <paramref name="maxBytes"/>. Lines written before the start are kept and go first.</summary>
    public static void StartForModule(string module, long maxBytes)
    {
        lock (s_startLock)
        {
            if (s_writer != null) return;
            s_module = module;
            s_maxBytes = maxBytes;
            s_writer = new Thread(WriterLoop) { IsBackground = true, Name = "AsyncFileLog" };
            s_writer.Start();
        }
    }

    /// <summary>Queue one line. Never blocks; a line that finds the queue full is dropped.</summary>
    public static void Write(string message)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message;
        try { s_queue.TryAdd(line); } catch (InvalidOperationException) { /* shut down */ }
    }

    /// <summary>Write out what is queued and stop, waiting at most <paramref name="timeoutMs"/>.</summary>
    public static void Shutdown(int timeoutMs)
    {
        Thread? writer;
        lock (s_startLock) writer = s_writer;
        try { s_queue.CompleteAdding(); } catch (ObjectDisposedException) { }
        writer?.Join(timeoutMs);
    }

    /// <summary>The file a line written at <paramref name="now"/> goes to.</summary>
    internal static string FileFor(DateTime now) =>
        Path.Combine(LogDirectory, s_module + "_" + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");

    private static void WriterLoop()
    {
        StreamWriter? w = null;
        string openPath = "";
        try
        {
            foreach (string line in s_queue.GetConsumingEnumerable())
            {
                try
                {
                    string path = FileFor(DateTime.Now);
                    if (w != null && (path != openPath || w.BaseStream.Length >= s_maxBytes))
                    {
                        w.Dispose();
                        w = null;
                        if (path == openPath) RollAside(path);
                    }
                    if (w == null)
                    {
                        Directory.CreateDirectory(LogDirectory);
                        w = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
                                             new UTF8Encoding(false));
                        openPath = path;
                    }
                    w.WriteLine(line);
                    if (s_queue.Count == 0) w.Flush();
                }
                catch (Exception)
                {
                    // The disk refused this line; drop the writer and try again on the next.
                    try { w?.Dispose(); } catch { }
                    w = null;
                }
            }
        }
        finally
        {
            try { w?.Dispose(); } catch { }
        }
    }

    private static void RollAside(string path)
    {
        string aside = path + ".1";
        try
        {
            if (File.Exists(aside)) File.Delete(aside);
            File.Move(path, aside);
        }
        catch (IOException) { }
    }
}
