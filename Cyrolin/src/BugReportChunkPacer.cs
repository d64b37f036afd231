/*
 * Splits a body length into ranges of at most 15360 bytes, releasing one only after the previous
 * range's gap has passed.
 */
using System;

/// Paces a request body into chunked messages, one chunk per gap.
public sealed class BugReportChunkPacer
{
    readonly int _bytes;
    int _offset;
    double _nextSendAt;

    public BugReportChunkPacer(int bytes) { _bytes = Math.Max(0, bytes); }

    public bool Done => _offset >= _bytes;

    public bool TryTake(double now, double gapSeconds, out int offset, out int length)
    {
        offset = _offset;
        length = 0;
        if (Done || now < _nextSendAt) return false;
        // For example, 40000 bytes yields 15360, 15360, then 9280.
        length = Math.Min(15360, _bytes - _offset);
        _offset += length;
        _nextSendAt = now + gapSeconds;
        return true;
    }
}
