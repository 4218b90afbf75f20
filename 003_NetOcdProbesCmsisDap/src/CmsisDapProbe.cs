/*
 * Drives a CMSIS-DAP debug probe through an IProbeTransport. Most operations build a request with
 * CmsisDapCodec, send it with the transport's ExchangeAsync, then decode or status-check the
 * reply. Calls must run in the order OpenAsync, then ConnectAsync (directly or through
 * InitializeSwdAsync), then register and block transfers, because most methods first check the
 * _opened and _connected flags. The usable packet size starts at the transport's size and is
 * narrowed once from the probe's reported size. That size then limits how transfer lists and block
 * operations are split. AuthenticateAsync needs only an open probe and checks an HMAC tag built
 * from a UID-derived key.
 */
using System.Security.Cryptography;
using System.Text;
using NetOcd.Abstractions;

namespace NetOcd.Probes.CmsisDap;

public sealed class CmsisDapProbe : IDebugProbe, IAsyncDisposable
{
    /// <summary>
    /// Value written through the WriteAbort command by ClearErrorsAsync and by the WAIT recovery in
    /// ExecuteTransferWithRetryAsync.
    /// </summary>
    private const uint DpAbortClearErrors = 0x1E;
    /// <summary>
    /// Sent as byte 1 of the authentication request; the reply must carry the same value at offset
    /// 2.
    /// </summary>
    private const byte AuthenticationVersion = 1;
    /// <summary>
    /// Number of fresh random bytes sent with each authentication request.
    /// </summary>
    private const int AuthenticationChallengeSize = 32;
    /// <summary>
    /// Length of the tag read from the reply, which matches the 32-byte HMAC-SHA256 output; it is
    /// also the required master key length.
    /// </summary>
    private const int AuthenticationTagSize = 32;
    /// <summary>
    /// Prefix of the authenticated message, 18 ASCII bytes placed before the UID text and the
    /// challenge.
    /// </summary>
    private static readonly byte[] AuthenticationDomain = Encoding.ASCII.GetBytes("ALRERO-DAP-AUTH-V1");
    /// <summary>
    /// Prefix of the device-key input, 17 ASCII bytes placed before the 12 bytes decoded from the
    /// UID.
    /// </summary>
    private static readonly byte[] DeviceKeyDomain = Encoding.ASCII.GetBytes("ALRERO-DAP-KEY-V1");
    private readonly IProbeTransport _transport;
    /// <summary>
    /// Set by OpenAsync and cleared by DisposeAsync; EnsureOpened checks it.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// Set only after ConnectAsync decodes its reply without throwing; cleared by DisconnectAsync
    /// or by a failed disconnect during dispose.
    /// </summary>
    private bool _connected;
    /// <summary>
    /// Effective packet size used to split transfers; UpdatePacketSize recomputes it.
    /// </summary>
    private int _packetSize;
    /// <summary>
    /// Set once a packet size reply has been handled, even a zero one, so EnsurePacketSizeAsync
    /// does not query again.
    /// </summary>
    private bool _packetSizeKnown;

    public CmsisDapProbe(ProbeInfo info, IProbeTransport transport)
    {
        Info = info ?? throw new ArgumentNullException(nameof(info));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        // Until the probe reports its own size, chunking uses the transport's size.
        _packetSize = transport.PacketSize;
    }

    public ProbeInfo Info { get; }
    /// <summary>
    /// Equals transport.PacketSize until EnsurePacketSizeAsync or GetInfoAsync has run.
    /// </summary>
    public int PacketSize => _packetSize;

    public async Task<CmsisDapInfo> GetInfoAsync(CancellationToken cancellationToken = default)
    {
        // Needs only an open probe, not a connection, and issues eight separate info exchanges in
        // the order shown.
        EnsureOpened();
        var vendor = await ReadInfoStringAsync(0x01, cancellationToken).ConfigureAwait(false);
        var product = await ReadInfoStringAsync(0x02, cancellationToken).ConfigureAwait(false);
        var serial = await ReadInfoStringAsync(0x03, cancellationToken).ConfigureAwait(false);
        var protocolVersion = await ReadInfoStringAsync(0x04, cancellationToken).ConfigureAwait(false);
        var firmwareVersion = await ReadInfoStringAsync(0x09, cancellationToken).ConfigureAwait(false);
        // The capabilities reply is decoded as a 16-bit number and only its low byte is kept.
        var capabilityBits = (byte)await ReadInfoNumberAsync(0xF0, cancellationToken).ConfigureAwait(false);
        var packetCount = await ReadInfoNumberAsync(0xFE, cancellationToken).ConfigureAwait(false);
        var packetSize = await ReadInfoNumberAsync(0xFF, cancellationToken).ConfigureAwait(false);
        var parsed = new CmsisDapInfo(
            vendor, product, serial, protocolVersion, firmwareVersion, capabilityBits, packetCount, packetSize);
        // The reported packet size also updates the effective size. A zero report leaves the size
        // unchanged but still marks it known.
        UpdatePacketSize(parsed.PacketSize);
        return parsed;
    }

    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // Repeated calls are no-ops. If transport.OpenAsync throws, _opened stays false, so a
        // later call tries again.
        if (_opened)
        {
            return;
        }
        await _transport.OpenAsync(cancellationToken).ConfigureAwait(false);
        _opened = true;
    }

    public async Task AuthenticateAsync(ReadOnlyMemory<byte> masterKey, CancellationToken cancellationToken = default)
    {
        EnsureOpened();
        if (masterKey.Length != AuthenticationTagSize)
        {
            throw new ArgumentException(
                $"The DAP authentication master key must contain exactly {AuthenticationTagSize} bytes.",
                nameof(masterKey));
        }
        // A UID of the right length from ProbeInfo saves an exchange; otherwise the serial info
        // string is read from the probe.
        var serial = Info.UniqueId;
        if (serial.Length != 48)
        {
            serial = await ReadInfoStringAsync(0x03, cancellationToken).ConfigureAwait(false);
        }
        // Both checks apply after the fallback, so a malformed UID fails here with its text in the
        // message rather than inside Convert.FromHexString.
        if (serial.Length != 48 || !serial.All(Uri.IsHexDigit))
        {
            throw new CmsisDapException($"DAP authentication requires a 48-character hexadecimal probe UID; received '{serial}'.");
        }
        // The request is 34 bytes: command, version, then the 32-byte challenge.
        var challenge = RandomNumberGenerator.GetBytes(AuthenticationChallengeSize);
        var request = new byte[2 + challenge.Length];
        request[0] = (byte)CmsisDapCommand.VendorAuthentication;
        request[1] = AuthenticationVersion;
        challenge.CopyTo(request.AsSpan(2));
        var response = new byte[_transport.PacketSize];
        var responseLength = await _transport.ExchangeAsync(request, response, cancellationToken).ConfigureAwait(false);
        var responseMemory = response.AsMemory(0, responseLength);
        // Passes 35, the three header bytes plus the tag; the checks below read the status at
        // offset 1, the version at offset 2 and the tag at offsets 3 to 34.
        CmsisDapCodec.ValidateResponse(
            responseMemory.Span,
            CmsisDapCommand.VendorAuthentication,
            3 + AuthenticationTagSize);
        if (responseMemory.Span[1] != 0)
        {
            throw new CmsisDapException(
                $"The probe rejected DAP authentication with status {responseMemory.Span[1]}.");
        }
        if (responseMemory.Span[2] != AuthenticationVersion)
        {
            throw new CmsisDapException(
                $"The probe returned unsupported DAP authentication version {responseMemory.Span[2]}.");
        }
        // Only UID characters 8 to 31 feed the key derivation. For example, a 48-character UID
        // gives 24 hex characters, which become 12 bytes appended after the 17-byte domain, so the
        // master key is applied by HMAC to 29 bytes.
        var serialBytes = Convert.FromHexString(serial[8..32]);
        var deviceKeyInput = new byte[DeviceKeyDomain.Length + serialBytes.Length];
        DeviceKeyDomain.CopyTo(deviceKeyInput, 0);
        serialBytes.CopyTo(deviceKeyInput, DeviceKeyDomain.Length);
        var deviceKey = HMACSHA256.HashData(masterKey.Span, deviceKeyInput);
        // The authenticated message uses the full 48-character UID as ASCII, not the decoded
        // bytes: 18 + 48 + 32 = 98 bytes.
        var serialAscii = Encoding.ASCII.GetBytes(serial);
        var authenticatedBytes = new byte[AuthenticationDomain.Length + serialAscii.Length + challenge.Length];
        AuthenticationDomain.CopyTo(authenticatedBytes, 0);
        serialAscii.CopyTo(authenticatedBytes, AuthenticationDomain.Length);
        challenge.CopyTo(authenticatedBytes, AuthenticationDomain.Length + serialAscii.Length);
        // The expected tag is keyed with the derived device key and compared in fixed time against
        // reply bytes 3 to 34.
        var expected = HMACSHA256.HashData(deviceKey, authenticatedBytes);
        if (!CryptographicOperations.FixedTimeEquals(
                responseMemory.Span.Slice(3, AuthenticationTagSize),
                expected))
        {
            // Only on a mismatch, a second tag keyed directly by the master key over the same
            // message selects the error text; both outcomes throw.
            var legacyExpected = HMACSHA256.HashData(masterKey.Span, authenticatedBytes);
            var reason = CryptographicOperations.FixedTimeEquals(
                responseMemory.Span.Slice(3, AuthenticationTagSize),
                legacyExpected)
                ? "the probe is running older non-UID-derived authentication firmware"
                : "the HMAC differs; check the probe firmware, UID, and master key";
            throw new CmsisDapException($"DAP authentication failed: {reason}.");
        }
    }

    public async Task ConnectAsync(DebugProtocol protocol, CancellationToken cancellationToken = default)
    {
        EnsureOpened();
        var request = new byte[2];
        var response = new byte[_transport.PacketSize];
        var written = CmsisDapCodec.EncodeConnect(request, (byte)protocol);
        var responseLength = await _transport
            .ExchangeAsync(request.AsMemory(0, written), response, cancellationToken)
            .ConfigureAwait(false);
        // _connected is set only if DecodeConnect returns, so after a failed connect the
        // connection-gated methods keep rejecting calls.
        CmsisDapCodec.DecodeConnect(response.AsSpan(0, responseLength));
        _connected = true;
    }

    public async Task SetClockAsync(uint frequencyHz, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // The first call after connecting may add an info exchange to learn the packet size.
        await EnsurePacketSizeAsync(cancellationToken).ConfigureAwait(false);
        var request = new byte[5];
        var response = new byte[_transport.PacketSize];
        var written = CmsisDapCodec.EncodeSwjClock(request, frequencyHz);
        var responseLength = await _transport
            .ExchangeAsync(request.AsMemory(0, written), response, cancellationToken)
            .ConfigureAwait(false);
        CmsisDapCodec.DecodeOk(response.AsSpan(0, responseLength), CmsisDapCommand.SwjClock);
    }

    public async Task InitializeSwdAsync(
        uint frequencyHz = 1_000_000, CancellationToken cancellationToken = default)
    {
        // ConnectAsync must come first because it sets _connected, which each later step requires.
        // The line reset is sent last, after the transfer and SWD settings.
        await ConnectAsync(DebugProtocol.Swd, cancellationToken).ConfigureAwait(false);
        await SetClockAsync(frequencyHz, cancellationToken).ConfigureAwait(false);
        // Idle cycles 2, WAIT retry 150, match retry 0.
        await ConfigureTransfersAsync(2, 150, 0, cancellationToken).ConfigureAwait(false);
        await ConfigureSwdAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        await SendSwdLineResetAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ConfigureTransfersAsync(
        byte idleCycles,
        ushort waitRetry,
        ushort matchRetry,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        var request = new byte[6];
        var written = CmsisDapCodec.EncodeTransferConfigure(request, idleCycles, waitRetry, matchRetry);
        await ExecuteStatusRequestAsync(
                request.AsMemory(0, written), CmsisDapCommand.TransferConfigure, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task ConfigureSwdAsync(
        byte configuration = 0, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        var request = new byte[2];
        var written = CmsisDapCodec.EncodeSwdConfigure(request, configuration);
        await ExecuteStatusRequestAsync(
                request.AsMemory(0, written), CmsisDapCommand.SwdConfigure, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task SendSwdLineResetAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // Sends 51 clocks from seven all-ones bytes (only 51 bits used), a 16-bit pattern, another
        // 51 all-ones clocks, then 8 clocks of zero bits.
        await SendSwjSequenceAsync(
                new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 51, cancellationToken)
            .ConfigureAwait(false);
        await SendSwjSequenceAsync(new byte[] { 0x9E, 0xE7 }, 16, cancellationToken).ConfigureAwait(false);
        await SendSwjSequenceAsync(
                new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 51, cancellationToken)
            .ConfigureAwait(false);
        await SendSwjSequenceAsync(new byte[] { 0x00 }, 8, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A single DP read that goes through the WAIT retry loop; DecodeTransferRead supplies the
    /// value.
    /// </summary>
    public Task<uint> ReadDpAsync(byte address, CancellationToken cancellationToken = default)
        => ExecuteTransferWithRetryAsync(
            request => CmsisDapCodec.EncodeTransferReadDp(request, address),
            CmsisDapCodec.DecodeTransferRead, cancellationToken);

    public async Task WriteDpAsync(
        byte address, uint value, CancellationToken cancellationToken = default)
    {
        // Writes reuse the generic retry helper with T as bool. The decoder only checks the reply,
        // and the returned true is discarded.
        _ = await ExecuteTransferWithRetryAsync(
                request => CmsisDapCodec.EncodeTransferWriteDp(request, address, value),
                response =>
                {
                    CmsisDapCodec.DecodeTransferWrite(response);
                    return true;
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Same path as ReadDpAsync, but the request is encoded as an AP access.
    /// </summary>
    public Task<uint> ReadApAsync(byte address, CancellationToken cancellationToken = default)
        => ExecuteTransferWithRetryAsync(
            request => CmsisDapCodec.EncodeTransferReadAp(request, address),
            CmsisDapCodec.DecodeTransferRead, cancellationToken);

    public async Task WriteApAsync(
        byte address, uint value, CancellationToken cancellationToken = default)
    {
        _ = await ExecuteTransferWithRetryAsync(
                request => CmsisDapCodec.EncodeTransferWriteAp(request, address, value),
                response =>
                {
                    CmsisDapCodec.DecodeTransferWrite(response);
                    return true;
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<uint[]> TransferAsync(
        IReadOnlyList<CmsisDapTransfer> transfers, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await EnsurePacketSizeAsync(cancellationToken).ConfigureAwait(false);
        // Takes a snapshot of the list. An empty list sends nothing and returns an empty array,
        // though the connection and packet size are still checked.
        var items = transfers.ToArray();
        var values = new List<uint>();
        var offset = 0;
        while (offset < items.Length)
        {
            // Each chunk starts with 3 bytes in both directions. Each item adds 1 request byte,
            // plus 4 more for a write, and 4 reply bytes for a read. With PacketSize 64 and all
            // writes, 3 + 5 * 12 = 63 fits and a 13th would need 68, so a chunk holds 12. With all
            // reads the reply limits it to 15 (3 + 4 * 15 = 63).
            var count = 0;
            var requestSize = 3;
            var responseSize = 3;
            // Capped at 255 items so a chunk's count fits in one byte.
            while (offset + count < items.Length && count < byte.MaxValue)
            {
                var item = items[offset + count];
                var nextRequestSize = requestSize + 1 + (item.IsRead ? 0 : sizeof(uint));
                var nextResponseSize = responseSize + (item.IsRead ? sizeof(uint) : 0);
                // Once a chunk holds at least one item, an item that would overflow ends the chunk
                // and starts the next one.
                if (count > 0 && (nextRequestSize > PacketSize || nextResponseSize > PacketSize))
                {
                    break;
                }
                // Reached only for a chunk's first item, where splitting cannot help: a write
                // needs PacketSize of at least 8, a read at least 7.
                if (nextRequestSize > PacketSize || nextResponseSize > PacketSize)
                {
                    throw new CmsisDapException("A DAP transfer cannot fit in the probe packet.");
                }
                requestSize = nextRequestSize;
                responseSize = nextResponseSize;
                count++;
            }
            var chunk = items.AsSpan(offset, count).ToArray();
            // Results are appended in chunk order; only reads contribute values.
            values.AddRange(await TransferChunkAsync(chunk, cancellationToken).ConfigureAwait(false));
            offset += count;
        }
        return values.ToArray();
    }

    private async Task<uint[]> TransferChunkAsync(
        CmsisDapTransfer[] items, CancellationToken cancellationToken)
    {
        // Buffers use the same per-item arithmetic as TransferAsync, so the chunk sizing and the
        // buffer sizes agree.
        var request = new byte[3 + items.Sum(static item => 1 + (item.IsRead ? 0 : sizeof(uint)))];
        var written = CmsisDapCodec.EncodeTransfers(request, items);
        var response = new byte[3 + items.Count(static item => item.IsRead) * sizeof(uint)];
        var responseLength = await _transport
            .ExchangeAsync(request.AsMemory(0, written), response, cancellationToken)
            .ConfigureAwait(false);
        // The decoder is given the total item count and the read count to check the reply against.
        return CmsisDapCodec.DecodeTransfers(
            response.AsSpan(0, responseLength), items.Length, items.Count(static item => item.IsRead));
    }

    public async Task<uint[]> ReadApBlockAsync(
        byte address, int count, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await EnsurePacketSizeAsync(cancellationToken).ConfigureAwait(false);
        // Picks the largest chunk of 1 to 4 words whose reply (4 bytes plus 4 per word) fits
        // PacketSize. Below 9 it throws before the count is checked.
        var maximumCount = PacketSize switch
        {
            >= 4 + 4 * sizeof(uint) => 4,
            >= 4 + 3 * sizeof(uint) => 3,
            >= 4 + 2 * sizeof(uint) => 2,
            >= 9 => 1,
            _ => throw new CmsisDapException(
                $"A DAP block read requires at least 9 bytes; probe supports {PacketSize}.")
        };
        if (count is < 1 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(count), count, "Block count must be 1-65535.");
        }
        // For example, count 10 with PacketSize 64 gives a maximum of 4 per chunk, so chunks of 4,
        // 4 and 2 make three exchanges and return 10 values.
        var values = new List<uint>(count);
        var remaining = count;
        while (remaining > 0)
        {
            var chunk = Math.Min(remaining, maximumCount);
            var request = new byte[11];
            // The cast cannot truncate because chunk is at most 4.
            var requestLength = CmsisDapCodec.EncodeTransferBlockReadAp(request, address, (ushort)chunk);
            // The reply holds a 4-byte header plus 4 bytes per word.
            var response = new byte[4 + chunk * sizeof(uint)];
            var responseLength = await _transport
                .ExchangeAsync(request.AsMemory(0, requestLength), response, cancellationToken)
                .ConfigureAwait(false);
            values.AddRange(CmsisDapCodec.DecodeTransferBlockRead(
                response.AsSpan(0, responseLength), (ushort)chunk));
            remaining -= chunk;
        }
        return values.ToArray();
    }

    public async Task WriteApBlockAsync(
        byte address, ReadOnlyMemory<uint> values, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await EnsurePacketSizeAsync(cancellationToken).ConfigureAwait(false);
        // PacketSize 24 or more allows 4 words per request, 19 to 23 allows 3, 14 to 18 allows 2,
        // 9 to 13 allows 1, and below 9 it throws. For example, PacketSize 20 with 7 values sends
        // chunks of 3, 3 and 1.
        var maximumCount = PacketSize switch
        {
            >= 8 + 4 * sizeof(uint) => 4,
            >= 7 + 3 * sizeof(uint) => 3,
            >= 6 + 2 * sizeof(uint) => 2,
            >= 5 + sizeof(uint) => 1,
            _ => throw new CmsisDapException(
                $"A DAP block write requires at least 5 bytes; probe supports {PacketSize}.")
        };
        // An empty span sends nothing; each pass slices off the words just sent.
        var remaining = values;
        while (!remaining.IsEmpty)
        {
            var chunk = Math.Min(remaining.Length, maximumCount);
            var request = new byte[8 + chunk * sizeof(uint)];
            var requestLength = CmsisDapCodec.EncodeTransferBlockWriteAp(
                request, address, remaining.Span.Slice(0, chunk));
            // The reply is a fixed 4 bytes, decoded against the chunk's word count.
            var response = new byte[4];
            var responseLength = await _transport
                .ExchangeAsync(request.AsMemory(0, requestLength), response, cancellationToken)
                .ConfigureAwait(false);
            CmsisDapCodec.DecodeTransferBlockWrite(response.AsSpan(0, responseLength), (ushort)chunk);
            remaining = remaining.Slice(chunk);
        }
    }

    public async Task ClearErrorsAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        var request = new byte[6];
        // Uses the codec; the WAIT recovery in ExecuteTransferWithRetryAsync sends the same
        // command as hand-built bytes.
        var written = CmsisDapCodec.EncodeWriteAbort(request, DpAbortClearErrors);
        await ExecuteStatusRequestAsync(
                request.AsMemory(0, written), CmsisDapCommand.WriteAbort, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await ExecuteStatusCommandAsync(CmsisDapCommand.ResetTarget, cancellationToken).ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing when the probe was never opened or is not connected. If the command throws,
        // _connected stays true.
        if (!_opened || !_connected)
        {
            return;
        }
        await ExecuteStatusCommandAsync(CmsisDapCommand.Disconnect, cancellationToken).ConfigureAwait(false);
        _connected = false;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // A failing disconnect is swallowed and _connected is cleared. The transport is
            // disposed in every case, and no cancellation token is passed.
            if (_connected)
            {
                await DisconnectAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            _connected = false;
        }
        finally
        {
            await _transport.DisposeAsync().ConfigureAwait(false);
            _opened = false;
        }
    }

    private async Task ExecuteStatusCommandAsync(
        CmsisDapCommand command, CancellationToken cancellationToken)
    {
        // A one-byte command whose reply DecodeOk checks against the same command.
        var request = new byte[] { (byte)command };
        var response = new byte[_transport.PacketSize];
        var responseLength = await _transport
            .ExchangeAsync(request, response, cancellationToken).ConfigureAwait(false);
        CmsisDapCodec.DecodeOk(response.AsSpan(0, responseLength), command);
    }

    /// <summary>
    /// Writes the request into the buffer it is given and returns the number of bytes written; only
    /// that prefix is sent.
    /// </summary>
    private delegate int EncodeRequest(Span<byte> destination);
    private delegate T DecodeResponse<T>(ReadOnlySpan<byte> response);

    private async Task<T> ExecuteTransferWithRetryAsync<T>(
        EncodeRequest encode, DecodeResponse<T> decode, CancellationToken cancellationToken)
    {
        EnsureConnected();
        // Allows up to 16 exchanges. On attempts 1 to 15, a decode failure with a WAIT ack sends
        // WriteAbort with DAP index 0 and the abort value as four little-endian bytes, then
        // retries. On attempt 16, or for any other ack or exception, the exception from decode
        // propagates unchanged.
        const int maximumAttempts = 16;
        for (var attempt = 1; attempt <= maximumAttempts; attempt++)
        {
            // Each attempt re-encodes into a fresh buffer, so a retry sends the same bytes.
            var request = new byte[8];
            var response = new byte[_transport.PacketSize];
            var requestLength = encode(request);
            var responseLength = await _transport
                .ExchangeAsync(request.AsMemory(0, requestLength), response, cancellationToken)
                .ConfigureAwait(false);
            try
            {
                return decode(response.AsSpan(0, responseLength));
            }
            catch (CmsisDapTransferException ex)
                when (ex.Ack == CmsisDapTransferAck.Wait && attempt < maximumAttempts)
            {
                await ExecuteStatusRequestAsync(
                        new byte[] { (byte)CmsisDapCommand.WriteAbort, 0x00, (byte)DpAbortClearErrors, 0x00, 0x00, 0x00 },
                        CmsisDapCommand.WriteAbort, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        throw new CmsisDapException(
            "A DAP transfer remained in WAIT after the retry limit and abort recovery.");
    }

    private async Task<string> ReadInfoStringAsync(
        byte infoId, CancellationToken cancellationToken)
    {
        var response = await ExecuteInfoAsync(infoId, cancellationToken).ConfigureAwait(false);
        return CmsisDapCodec.DecodeInfoString(response);
    }

    private async Task<ushort> ReadInfoNumberAsync(byte infoId, CancellationToken cancellationToken)
    {
        var response = await ExecuteInfoAsync(infoId, cancellationToken).ConfigureAwait(false);
        return CmsisDapCodec.DecodeInfoUInt16(response);
    }

    private async Task<byte[]> ExecuteInfoAsync(byte infoId, CancellationToken cancellationToken)
    {
        var request = new byte[2];
        var response = new byte[_transport.PacketSize];
        var written = CmsisDapCodec.EncodeInfo(request, infoId);
        var responseLength = await _transport
            .ExchangeAsync(request.AsMemory(0, written), response, cancellationToken)
            .ConfigureAwait(false);
        // Returns a copy trimmed to the actual reply length.
        return response[..responseLength];
    }

    private async Task EnsurePacketSizeAsync(CancellationToken cancellationToken)
    {
        if (_packetSizeKnown)
        {
            return;
        }
        // Uses info ID 0xFF, the same query GetInfoAsync uses for the packet size.
        var packetSize = await ReadInfoNumberAsync(0xFF, cancellationToken).ConfigureAwait(false);
        UpdatePacketSize(packetSize);
    }

    private void UpdatePacketSize(ushort reportedSize)
    {
        // Zero means no size was reported, so the current value stays. Otherwise the size is the
        // smaller of the transport's and the probe's: with a 64-byte transport, a probe reporting
        // 512 gives 64 and one reporting 32 gives 32.
        if (reportedSize > 0)
        {
            _packetSize = Math.Min(_transport.PacketSize, reportedSize);
        }
        _packetSizeKnown = true;
    }

    private async Task SendSwjSequenceAsync(
        ReadOnlyMemory<byte> sequence, int bitCount, CancellationToken cancellationToken)
    {
        // The request is 2 header bytes plus the sequence bytes. bitCount is passed separately, so
        // the last byte may be only partly clocked out.
        var request = new byte[2 + sequence.Length];
        var written = CmsisDapCodec.EncodeSwjSequence(request, sequence.Span, bitCount);
        await ExecuteStatusRequestAsync(
                request.AsMemory(0, written), CmsisDapCommand.SwjSequence, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task ExecuteStatusRequestAsync(
        ReadOnlyMemory<byte> request, CmsisDapCommand command, CancellationToken cancellationToken)
    {
        // The reply buffer is sized to the transport packet, and DecodeOk checks the status for
        // the given command.
        var response = new byte[_transport.PacketSize];
        var responseLength = await _transport
            .ExchangeAsync(request, response, cancellationToken).ConfigureAwait(false);
        CmsisDapCodec.DecodeOk(response.AsSpan(0, responseLength), command);
    }

    private void EnsureOpened()
    {
        if (!_opened)
        {
            throw new InvalidOperationException("The probe is not open.");
        }
    }

    private void EnsureConnected()
    {
        // Checks the open state first, so an unopened probe reports "not open" rather than "not
        // connected".
        EnsureOpened();
        if (!_connected)
        {
            throw new InvalidOperationException("The probe is not connected.");
        }
    }
}
