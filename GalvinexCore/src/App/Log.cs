/*
 * Write stamps each line and keeps the last 400 in memory. It also appends the line to the file
 * and adds to a running size count. Past 2 MiB the file is renamed to .old.txt and a fresh one is
 * opened. One lock guards the queue, the writer and the count. Echo copies lines to the standard
 * error outside that lock.
 */
using System.Text;

namespace Galvinex.Core.App;

/// <summary>
/// The trace: written to a file that is moved aside past the cap, and its
/// last lines kept in memory.
/// </summary>
public sealed class Log : IDisposable
{
    /// <summary>
    /// 2 MiB.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private readonly string? _file;
    private StreamWriter? _writer;
    private long _written;
    private readonly object _gate = new();
    private const int Remembered = 400;
    private readonly Queue<string> _recent = new();

    /// <summary>Whether every line is also written to the standard error.</summary>
    public bool Echo { get; set; }

    /// <summary>Null keeps the lines in memory only.</summary>
    public Log(string? file)
    {
        _file = file;
        Open();
    }

    public void Write(string line)
    {
        string stamped = FormattableString.Invariant($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}");
        lock (_gate)
        {
            _recent.Enqueue(stamped);
            while (_recent.Count > Remembered) _recent.Dequeue();
            try
            {
                if (_writer is not null)
                {
                    _writer.WriteLine(stamped);
                    // The count adds the string length plus one for the newline.
                    _written += stamped.Length + 1;
                    // Rotation runs inside the lock, so no line is written while the file changes.
                    if (_written > MaxBytes) Rotate();
                }
            }
            catch (Exception) { /* nowhere left to write it down */ }
        }
        // Outside the lock, so a slow console does not hold up other writers.
        if (Echo) { try { Console.Error.WriteLine(stamped); } catch (Exception) { } }
    }

    public string[] Recent() { lock (_gate) return _recent.ToArray(); }

    private void Open()
    {
        if (_file is null) return;
        try
        {
            var stream = new FileStream(_file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // Counting starts from the existing length, so the cap holds across runs.
            _written = stream.Length;
            // Without byte-order mark, and shared, so that a view already
            // reading it does not end this.
            _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = true };
        }
        catch (Exception) { _writer = null; }
    }

    private void Rotate()
    {
        if (_file is null) return;
        try
        {
            _writer?.Dispose();
            _writer = null;
            // log.txt becomes log.old.txt, replacing the previous one, so only one old file is
            // kept.
            string old = Path.ChangeExtension(_file, ".old.txt");
            File.Delete(old);
            File.Move(_file, old);
        }
        catch (Exception) { /* the file is held elsewhere, keep adding to it */ }
        // If the move failed, this reopens the same large file, and the next write tries to rotate
        // again.
        Open();
    }

    public void Dispose()
    {
        // After this, lines are still kept in memory but no longer reach the file.
        lock (_gate) { _writer?.Dispose(); _writer = null; }
    }
}
