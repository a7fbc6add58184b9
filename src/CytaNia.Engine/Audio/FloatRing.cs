/*
 * Stores float samples in a circular array addressed by an ever-increasing absolute position, so
 * callers can ask for any range by position and get back only what has not yet been overwritten.
 * Every member takes the same lock. Before a write would overwrite old samples, the array doubles,
 * up to a maximum, and the live samples are moved over. Each sample then goes to its position
 * modulo the current length. Reads clamp the requested range to what is still held, and Clear
 * resets the position to zero.
 */
namespace CytaNia.Engine.Audio;

/// <summary>Thread-safe ring buffer of float samples indexed by absolute write position.</summary>
public sealed class FloatRing
{
    private readonly object _gate = new();
    private float[] _buffer;
    private readonly int _maxCapacity;
    /// <summary>
    /// Absolute count of samples written since construction or the last Clear; the slot for
    /// position p is p % _buffer.Length.
    /// </summary>
    private long _writeIndex;

    /// <summary>
    /// Equal initial and maximum capacity means the ring never grows and simply overwrites its
    /// oldest samples.
    /// </summary>
    public FloatRing(int capacity) : this(capacity, capacity)
    {
    }

    public FloatRing(int initialCapacity, int maxCapacity)
    {
        if (initialCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(initialCapacity));
        if (maxCapacity < initialCapacity) throw new ArgumentOutOfRangeException(nameof(maxCapacity));

        _buffer = new float[initialCapacity];
        _maxCapacity = maxCapacity;
    }

    internal int Capacity
    {
        get { lock (_gate) { return _buffer.Length; } }
    }

    public long TotalWritten { get { lock (_gate) { return _writeIndex; } } }

    /// <summary>Oldest index still present in the ring (inclusive).</summary>
    public long OldestAvailable { get { lock (_gate) { return Math.Max(0, _writeIndex - _buffer.Length); } } }

    /// <summary>Append newly captured samples.</summary>
    public void Write(ReadOnlySpan<float> samples)
    {
        lock (_gate)
        {
            // Growth runs before any sample is placed, so live samples move to their slots in the
            // new array before the wrap-around could overwrite them.
            GrowBeforeOverwrite(samples.Length);
            foreach (var sample in samples)
            {
                _buffer[_writeIndex % _buffer.Length] = sample;
                _writeIndex++;
            }
        }
    }

    /// <summary>Copy [fromIndex, toIndexExclusive) if still available.</summary>
    public float[] Read(long fromIndex, long toIndexExclusive)
    {
        lock (_gate)
        {
            // Example: length 4 with 10 written gives oldest 6, so Read(2, 12) clamps to [6, 10)
            // and returns 4 samples.
            var oldest = Math.Max(0, _writeIndex - _buffer.Length);
            fromIndex = Math.Max(fromIndex, oldest);
            toIndexExclusive = Math.Min(toIndexExclusive, _writeIndex);
            if (toIndexExclusive <= fromIndex) return Array.Empty<float>();

            var length = toIndexExclusive - fromIndex;
            var result = new float[length];
            for (long i = fromIndex; i < toIndexExclusive; i++)
            {
                result[i - fromIndex] = _buffer[i % _buffer.Length];
            }
            return result;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // The array keeps any size it has grown to; only the position and contents are reset.
            _writeIndex = 0;
            Array.Clear(_buffer);
        }
    }

    private void GrowBeforeOverwrite(int incomingSamples)
    {
        // Once at maximum capacity, writes just overwrite the oldest samples.
        if (incomingSamples <= 0 || _buffer.Length >= _maxCapacity) return;

        // Required size is the total written after this call, capped at the maximum; example:
        // length 4, max 16, 3 written, 6 incoming gives 9, and doubling goes 4, 8, 16.
        var required = Math.Min((long)_maxCapacity, checked(_writeIndex + incomingSamples));
        if (required <= _buffer.Length) return;

        var newCapacity = _buffer.Length;
        while (newCapacity < required)
        {
            newCapacity = (int)Math.Min(_maxCapacity, newCapacity * 2L);
        }

        var oldBuffer = _buffer;
        var grown = new float[newCapacity];
        // Only the still-held range is copied, each sample to its absolute position modulo the new
        // length, so Read's index math stays valid after the swap.
        var oldest = Math.Max(0, _writeIndex - oldBuffer.Length);
        for (long index = oldest; index < _writeIndex; index++)
        {
            grown[index % grown.Length] = oldBuffer[index % oldBuffer.Length];
        }
        _buffer = grown;
    }
}
