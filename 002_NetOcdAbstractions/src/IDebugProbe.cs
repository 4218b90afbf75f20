/*
 * Describes a debug probe as a set of async operations: open it, connect or disconnect over a
 * chosen protocol, set its clock, and reset, with cleanup through IAsyncDisposable.
 */
namespace NetOcd.Abstractions;

public interface IDebugProbe : IAsyncDisposable
{
    ProbeInfo Info { get; }

    Task OpenAsync(CancellationToken cancellationToken = default);

    Task ConnectAsync(DebugProtocol protocol, CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>SWJ / TMS clock; <paramref name="frequencyHz"/> must be positive.</summary>
    Task SetClockAsync(uint frequencyHz, CancellationToken cancellationToken = default);

    Task ResetAsync(CancellationToken cancellationToken = default);
}
