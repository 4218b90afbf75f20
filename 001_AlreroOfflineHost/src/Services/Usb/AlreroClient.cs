using Alrero.Offline.Host.Usb;

namespace Alrero.Offline.Host.Services.Usb;

/// <summary>The Alrero offline programmer's client over its USB transport.</summary>
public sealed class AlreroClient(IAlreroTransport transport)
{
    public bool IsConnected => transport.IsConnected;

    public Task DisconnectAsync() => transport.DisconnectAsync();
}
