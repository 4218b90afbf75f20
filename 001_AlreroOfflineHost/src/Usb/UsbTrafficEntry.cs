namespace Alrero.Offline.Host.Usb;

/// <summary>One logged bulk transfer; Direction is "TX" for OUT and "RX" for IN, Hex the bytes moved.</summary>
public sealed record UsbTrafficEntry(
    long Id,
    DateTimeOffset Timestamp,
    string Direction,
    byte Endpoint,
    int Requested,
    int Length,
    int Result,
    string Hex);
