/*
 * Keeps a bounded, thread-safe queue of recent USB transfers, each with a rising sequence id,
 * direction, sizes, status and hex bytes. Recording only happens while the enabled flag is set,
 * and that flag can only be true when the log was created as available. Read lets a poller fetch
 * entries newer than a given id and learn how many it missed.
 */
namespace Alrero.Offline.Host.Usb;

public sealed class UsbTrafficLog
{
    public const int Capacity = 512;
    private readonly bool _available;
    private readonly Queue<UsbTrafficEntry> _entries = new();
    private readonly object _sync = new();
    private bool _enabled;
    private long _sequence;

    public UsbTrafficLog(bool available = true, bool enabled = false)
    {
        _available = available;
        _enabled = available && enabled;
    }

    public void SetEnabled(bool enabled)
    {
        lock (_sync) _enabled = _available && enabled;
    }

    public void Clear()
    {
        lock (_sync) _entries.Clear();
    }

    public void Record(byte endpoint, ReadOnlySpan<byte> bytes, int requested, int result)
    {
        lock (_sync)
        {
            // Empty IN reads that succeeded or timed out (-7) are skipped, so idle polling does
            // not flood the log.
            if (!_enabled || ((endpoint & 0x80) != 0 && bytes.IsEmpty && (result == 0 || result == -7))) return;
            // At 512 entries the oldest is dropped, while ids keep counting, so the gap stays
            // visible.
            if (_entries.Count == Capacity) _entries.Dequeue();
            _entries.Enqueue(new(++_sequence, DateTimeOffset.UtcNow, (endpoint & 0x80) == 0 ? "TX" : "RX",
                endpoint, requested, bytes.Length, result, Convert.ToHexString(bytes)));
        }
    }

    public UsbTrafficSnapshot Read(long after = 0)
    {
        lock (_sync)
        {
            after = Math.Clamp(after, 0, _sequence);
            var oldest = _entries.TryPeek(out var first) ? first.Id : _sequence + 1;
            // The fourth value counts dropped entries after `after`: with entries 101 to 612 kept
            // and after = 40, oldest is 101, giving 101 - 40 - 1 = 60.
            return new(_available, _enabled, _sequence, Math.Max(0, oldest - after - 1), _entries.Where(entry => entry.Id > after).ToArray());
        }
    }
}
