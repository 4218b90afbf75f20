namespace Alrero.Offline.Host.Usb;

/// <summary>The USB link to the Alrero offline programmer.</summary>
public interface IAlreroTransport
{
    bool IsConnected { get; }

    Task DisconnectAsync();
}
