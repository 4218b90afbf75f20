namespace NetOcd.Abstractions;

/// <summary>One request/response exchange per <see cref="ExchangeAsync"/> call.</summary>
public interface IProbeTransport : IAsyncDisposable
{
    /// <summary>
    /// Size in bytes of one packet on this transport.
    /// </summary>
    int PacketSize { get; }

    Task OpenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the number of bytes written into the response buffer.
    /// </summary>
    Task<int> ExchangeAsync(
        ReadOnlyMemory<byte> request,
        Memory<byte> response,
        CancellationToken cancellationToken = default);
}
