namespace LorviDex.Core.Services.Transcription;

/// <summary>
/// Bounded, in-memory PCM buffer for the moment between mic open and Flux
/// connect-complete. Holds at most <see cref="Capacity"/> bytes; once full,
/// further <see cref="Append"/> calls are no-ops until <see cref="DrainTo"/>
/// or <see cref="Discard"/> resets the buffer.
/// </summary>
/// <remarks>
/// Thread-safe is NOT a goal — callers are expected to serialize access.
/// </remarks>
public sealed class MicPrefixBuffer
{
    /// <summary>
    /// Allocated once at full size and never grown, so memory use is fixed at Capacity bytes.
    /// </summary>
    private readonly byte[] _buffer;
    /// <summary>
    /// Serves as both the fill level and the next write offset. It stays within 0..Capacity.
    /// </summary>
    private int _count;

    /// <summary>
    /// Construct a buffer of <paramref name="maxBytes"/> capacity.
    /// </summary>
    public MicPrefixBuffer(int maxBytes)
    {
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        _buffer = new byte[maxBytes];
    }

    /// <summary>Bytes currently held in the buffer (0..Capacity).</summary>
    public int BytesBuffered => _count;

    /// <summary>True when <see cref="BytesBuffered"/> == <see cref="Capacity"/>.</summary>
    public bool IsAtCapacity => _count >= _buffer.Length;

    /// <summary>Configured maximum size in bytes.</summary>
    public int Capacity => _buffer.Length;

    /// <summary>
    /// Append <paramref name="count"/> bytes from <paramref name="data"/>
    /// starting at <paramref name="offset"/>. Bytes beyond capacity are
    /// silently dropped (matches "buffer then drain" semantics — anything
    /// past capacity is by definition arriving too late to matter).
    /// </summary>
    public void Append(byte[] data, int offset, int count)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        if (offset < 0 || count < 0 || offset + count > data.Length)
            throw new ArgumentOutOfRangeException(nameof(count));

        var free = _buffer.Length - _count;
        if (free <= 0) return; // full — drop

        // Partial copies are allowed. For example, with capacity 3200 and 3000 held, appending 512
        // copies 200 bytes and drops the last 312.
        var toCopy = Math.Min(free, count);
        Buffer.BlockCopy(data, offset, _buffer, _count, toCopy);
        _count += toCopy;
    }

    /// <summary>
    /// Write the buffered bytes to <paramref name="destination"/> and reset.
    /// No-op when empty.
    /// </summary>
    public void DrainTo(Stream destination)
    {
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        // Returns before touching the stream, so nothing is written for an empty buffer.
        if (_count == 0) return;
        destination.Write(_buffer, 0, _count);
        // Reset happens only after Write returns. If Write throws, the bytes stay buffered and can
        // be drained again or discarded.
        _count = 0;
    }

    /// <summary>Drop all buffered bytes without writing.</summary>
    public void Discard() => _count = 0;
}
