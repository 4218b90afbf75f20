namespace Alrero.Offline.Host.Usb;

/// <summary>
/// The log's entries after a cursor; Sequence is the last id given out and Missed the entries
/// dropped from the ring after the cursor.
/// </summary>
public sealed record UsbTrafficSnapshot(
    bool Available,
    bool Enabled,
    long Sequence,
    long Missed,
    IReadOnlyList<UsbTrafficEntry> Entries);
