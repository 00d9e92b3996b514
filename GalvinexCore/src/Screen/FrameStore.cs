/*
 * Keeps one packed copy of the newest BGRA frame and decides, for each frame, whether the picture
 * changed. Put copies the pixels under the lock, samples them into _newPrint and compares that
 * sample with _print, which holds the sample of the last frame that counted as a change. Only a
 * change replaces _print, moves LastChangeAt and raises Changed. Sequence moves on every Put and
 * every Clear, and Read uses it to hand a reader only frames it has not seen yet. Pixel and size
 * state is shared through _gate, and the timestamps are read through Interlocked.
 */
namespace Galvinex.Core.Screen;

/// <summary>
/// The most recent frame, with the work of looking at it already done.
/// </summary>
/// <remarks>
/// Every frame is copied into a tightly packed buffer and reduced to a small sample of itself: 24 columns by
/// 48 rows, a pixel each. Comparing those 3456 bytes with the ones the last change was taken from is what says
/// whether anything changed; a change of size always counts as one.
///
/// Readers take the lock while their own use of the pixels is going on.
/// </remarks>
public sealed class FrameStore
{
    private const int PrintColumns = 24;
    private const int PrintRows = 48;
    /// <summary>
    /// A point counts as moved when its blue, green or red byte differs by more than 14 from the
    /// stored sample; a difference of exactly 14 still counts as unchanged.
    /// </summary>
    private const int Tolerance = 14;
    /// <summary>
    /// Two moved points are needed, so a single flickering pixel is not a change.
    /// </summary>
    private const int ChangedSamples = 2;

    private readonly object _gate = new();
    private byte[] _pixels = Array.Empty<byte>();
    /// <summary>
    /// This is only overwritten when a change is found, so it holds the sample of the last changed
    /// frame, not of the last frame. A slow fade that moves each frame by a few levels therefore
    /// still counts once its total drift passes the tolerance.
    /// </summary>
    private readonly byte[] _print = new byte[PrintColumns * PrintRows * 3];
    private readonly byte[] _newPrint = new byte[PrintColumns * PrintRows * 3];
    private int _width;
    private int _height;
    private int _stride;
    private long _sequence;
    private long _lastFrameAt;
    private long _lastChangeAt;
    /// <summary>
    /// False until the first frame and again after Clear, so the first frame after either one
    /// always counts as a change.
    /// </summary>
    private bool _havePrint;

    /// <summary>Raised, on whichever thread put the frame in, only when the picture changed. The argument is Environment.TickCount64 taken when the frame arrived.</summary>
    public event Action<long>? Changed;

    /// <summary>Bumps whenever there is a frame in place of whatever was there before - including a change of screen size.</summary>
    public long Sequence => Interlocked.Read(ref _sequence);

    /// <summary>Environment.TickCount64 at the last frame; 0 when there hasn't been one.</summary>
    public long LastFrameAt => Interlocked.Read(ref _lastFrameAt);

    /// <summary>Environment.TickCount64 at the last frame that was different from what it came in place of; 0 when there hasn't been one.</summary>
    public long LastChangeAt => Interlocked.Read(ref _lastChangeAt);

    public (int W, int H) Size { get { lock (_gate) return (_width, _height); } }
    public double Aspect { get { lock (_gate) return _width > 0 ? (double)_height / _width : 0; } }

    /// <summary>Takes a frame out of <paramref name="pixels"/> (BGRA with the given stride).</summary>
    public unsafe void Put(nint pixels, int width, int height, int stride)
    {
        // A frame with no pixels, a side below 8 or above 16384, or a stride shorter than a row of
        // 4-byte pixels is dropped without touching any state or raising anything.
        if (pixels == IntPtr.Zero || width < 8 || height < 8 || width > 16384 || height > 16384 || stride < width * 4) return;
        var now = Environment.TickCount64;
        bool changed;
        lock (_gate)
        {
            var rowLength = width * 4;
            var length = rowLength * height;
            // The buffer is only reallocated when the byte count changes, so a rotation from
            // 1080×2340 to 2340×1080 reuses it.
            if (_pixels.Length != length) _pixels = new byte[length];
            // A change of size is a change whatever the rest of the picture looks like.
            var resized = width != _width || height != _height;
            _width = width;
            _height = height;
            // The copy below drops any row padding, so the stored stride is always width × 4,
            // whatever the source stride was.
            _stride = rowLength;
            fixed (byte* to = _pixels)
            {
                // A source with no padding goes in one copy; otherwise rows are copied one by one,
                // with offsets in long so that row × stride cannot overflow int.
                if (stride == rowLength) Buffer.MemoryCopy((byte*)pixels, to, length, length);
                else for (var row = 0; row < height; row++)
                    Buffer.MemoryCopy((byte*)pixels + (long)row * stride, to + (long)row * rowLength, rowLength, rowLength);
            }
            TakePrint(_newPrint);
            changed = !_havePrint || resized || Differs(_print, _newPrint);
            if (changed) Buffer.BlockCopy(_newPrint, 0, _print, 0, _print.Length);
            _havePrint = true;
            // The sequence moves on every accepted frame, changed or not, so Read hands readers
            // every new frame.
            _sequence++;
        }
        // The timestamps and the event come after the lock is released, so the lock is not held
        // while handlers run. An exception thrown by a handler is swallowed, so it cannot stop
        // Put.
        Interlocked.Exchange(ref _lastFrameAt, now);
        if (!changed) return;
        Interlocked.Exchange(ref _lastChangeAt, now);
        try { Changed?.Invoke(now); } catch { }
    }

    /// <summary>Takes a frame out of a tightly packed buffer.</summary>
    public unsafe void Put(byte[] pixels, int width, int height)
    {
        if (pixels.Length < width * height * 4) return;
        fixed (byte* p = pixels) Put((nint)p, width, height, width * 4);
    }

    /// <summary>Runs <paramref name="reader"/> on the latest frame if it is newer than <paramref name="seen"/> (the returned sequence is what to pass next time). The frame's memory is only valid inside the call.</summary>
    public unsafe long Read(long seen, FrameReader reader)
    {
        // The reader runs while the lock is held, so a Put or Snapshot on another thread waits for
        // it. When nothing new arrived, or after Clear, the method returns seen unchanged.
        lock (_gate)
        {
            if (_sequence == seen || _width == 0) return seen;
            fixed (byte* from = _pixels) reader((nint)from, _width, _height, _stride);
            return _sequence;
        }
    }

    /// <summary>A copy of the latest frame, or null when there hasn't been one.</summary>
    public (byte[] Pixels, int Width, int Height)? Snapshot()
    {
        lock (_gate) return _width == 0 ? null : ((byte[])_pixels.Clone(), _width, _height);
    }

    /// <summary>Forgets the frame (device changes).</summary>
    public void Clear()
    {
        // With the width at zero, Read and Snapshot report no frame until the next Put. The pixel
        // buffer stays allocated, and LastChangeAt keeps its value.
        lock (_gate) { _width = _height = _stride = 0; _havePrint = false; _sequence++; }
        Interlocked.Exchange(ref _lastFrameAt, 0);
    }

    /// <summary>Reads the frame into the sample, one pixel per point: blue, green and red.</summary>
    private void TakePrint(byte[] print)
    {
        var at = 0;
        for (var row = 0; row < PrintRows; row++)
        {
            // Each sample is taken at the centre of its cell, computed in double and truncated.
            // For a height of 2340, row 0 reads y = 0.5 × 2340 / 48 = 24.375, giving 24, and row
            // 47 reads 2315.6, giving 2315, so y stays below the height.
            var y = (int)((row + 0.5) * _height / PrintRows);
            for (var column = 0; column < PrintColumns; column++)
            {
                var x = (int)((column + 0.5) * _width / PrintColumns);
                // The fourth, alpha byte of each pixel is never sampled.
                var source = y * _stride + x * 4;
                print[at++] = _pixels[source];
                print[at++] = _pixels[source + 1];
                print[at++] = _pixels[source + 2];
            }
        }
    }

    /// <summary>True when at least a couple of the sample's points have moved beyond the tolerance - so that noise in one place of the picture is not what says something happened.</summary>
    private static bool Differs(byte[] a, byte[] b)
    {
        var moved = 0;
        // Counting stops as soon as the second moved point is found.
        for (var at = 0; at < a.Length; at += 3)
            if (Math.Abs(a[at] - b[at]) > Tolerance || Math.Abs(a[at + 1] - b[at + 1]) > Tolerance || Math.Abs(a[at + 2] - b[at + 2]) > Tolerance)
                if (++moved >= ChangedSamples) return true;
        return false;
    }
}
