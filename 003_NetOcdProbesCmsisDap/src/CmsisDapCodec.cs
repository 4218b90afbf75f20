/*
 * Turns CMSIS-DAP commands into request bytes and checks the probe's response bytes, without
 * keeping any state. Each Encode method checks that the caller's span is large enough, writes the
 * command ID followed by little-endian fields, and returns the number of bytes written. Each
 * Decode method first checks that the response is long enough and echoes the expected command ID.
 * It then checks the status or acknowledgement bytes and throws CmsisDapException or
 * CmsisDapTransferException on failure. Every transfer request it builds targets DAP index 0, and
 * the caller must pair each response with the request and counts that produced it.
 */
using System.Buffers.Binary;
using System.Text;

namespace NetOcd.Probes.CmsisDap;

public static class CmsisDapCodec
{
    private const byte ResponseAckMask = 0x07;
    private const byte ResponseProtocolError = 0x08;
    private const byte ResponseValueMismatch = 0x10;

    /// <summary>
    /// Byte 1 gives the value's length: one byte is returned as is, and two bytes are read
    /// little-endian, so [Info, 2, 0x40, 0x00] gives 0x0040.
    /// </summary>
    public static ushort DecodeInfoUInt16(ReadOnlySpan<byte> response)
    {
        ValidateResponse(response, CmsisDapCommand.Info, 2);
        byte length = response[1];
        if (length is not 1 and not 2)
            throw new CmsisDapException($"Expected a 1- or 2-byte DAP_Info value, received {length} bytes.");
        if (response.Length < 2 + length)
            throw new CmsisDapException("DAP_Info response is truncated.");
        return length == 1 ? response[2] : BinaryPrimitives.ReadUInt16LittleEndian(response[2..]);
    }

    public static int EncodeInfo(Span<byte> destination, byte infoId)
    {
        EnsureCapacity(destination, 2);
        destination[0] = (byte)CmsisDapCommand.Info;
        destination[1] = infoId;
        return 2;
    }

    /// <summary>
    /// Reads the length byte, slices that many bytes and cuts the value at the first zero byte
    /// before decoding it as UTF-8; a length of zero gives an empty string.
    /// </summary>
    public static string DecodeInfoString(ReadOnlySpan<byte> response)
    {
        ValidateResponse(response, CmsisDapCommand.Info, 2);
        byte length = response[1];
        if (response.Length < 2 + length)
            throw new CmsisDapException("DAP_Info response is truncated.");
        var value = response.Slice(2, length);
        int nullIndex = value.IndexOf((byte)0);
        if (nullIndex >= 0) value = value[..nullIndex];
        return Encoding.UTF8.GetString(value);
    }

    public static int EncodeConnect(Span<byte> destination, byte port)
    {
        EnsureCapacity(destination, 2);
        destination[0] = (byte)CmsisDapCommand.Connect;
        destination[1] = port;
        return 2;
    }

    /// <summary>
    /// A nonzero byte is returned as the connected port; zero means the probe made no connection.
    /// </summary>
    public static byte DecodeConnect(ReadOnlySpan<byte> response)
    {
        ValidateResponse(response, CmsisDapCommand.Connect, 2);
        if (response[1] == 0) throw new CmsisDapException("The probe could not connect to a debug port.");
        return response[1];
    }

    public static int EncodeSwjClock(Span<byte> destination, uint frequencyHz)
    {
        EnsureCapacity(destination, 5);
        destination[0] = (byte)CmsisDapCommand.SwjClock;
        // The frequency is written as four little-endian bytes after the command ID, five bytes in
        // total.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[1..], frequencyHz);
        return 5;
    }

    public static int EncodeTransferConfigure(Span<byte> destination, byte idleCycles, ushort waitRetry,
        ushort matchRetry)
    {
        EnsureCapacity(destination, 6);
        destination[0] = (byte)CmsisDapCommand.TransferConfigure;
        destination[1] = idleCycles;
        // Layout: idle cycles at byte 1, wait retry count at bytes 2–3, and match retry count at
        // bytes 4–5.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], waitRetry);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], matchRetry);
        return 6;
    }

    public static int EncodeSwdConfigure(Span<byte> destination, byte configuration = 0)
    {
        EnsureCapacity(destination, 2);
        destination[0] = (byte)CmsisDapCommand.SwdConfigure;
        destination[1] = configuration;
        return 2;
    }

    public static int EncodeSwjSequence(Span<byte> destination, ReadOnlySpan<byte> data, int bitCount)
    {
        // Also throws when data holds fewer bytes than the bit count needs; any extra bytes are
        // ignored.
        if (bitCount is < 1 or > 256 || data.Length < (bitCount + 7) / 8)
            throw new ArgumentOutOfRangeException(nameof(bitCount), "SWJ sequence must contain 1 to 256 bits.");
        // Rounds up to whole bytes: 50 bits need 7 bytes, so the command takes 9.
        int byteCount = (bitCount + 7) / 8;
        EnsureCapacity(destination, 2 + byteCount);
        destination[0] = (byte)CmsisDapCommand.SwjSequence;
        // 256 does not fit in a byte, so it is encoded as 0.
        destination[1] = bitCount == 256 ? (byte)0 : (byte)bitCount;
        data[..byteCount].CopyTo(destination[2..]);
        return 2 + byteCount;
    }

    public static int EncodeTransferReadDp(Span<byte> destination, byte address)
    {
        ValidateDpAddress(address);
        EnsureCapacity(destination, 4);
        destination[0] = (byte)CmsisDapCommand.Transfer;
        destination[1] = 0; // DAP index.
        destination[2] = 1; // One transfer.
        // The request byte has bit 0 for AP or DP, bit 1 for read, and bits 2–3 for the register;
        // a DP read of 0x4 becomes 0x06.
        destination[3] = (byte)(0x02 | (address & 0x0C));
        return 4;
    }

    public static int EncodeTransferWriteDp(Span<byte> destination, byte address, uint value)
    {
        ValidateDpAddress(address);
        EnsureCapacity(destination, 8);
        destination[0] = (byte)CmsisDapCommand.Transfer;
        destination[1] = 0;
        destination[2] = 1;
        // A DP write leaves bits 0 and 1 clear, and the value follows at bytes 4–7.
        destination[3] = (byte)(address & 0x0C);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], value);
        return 8;
    }

    public static int EncodeTransferReadAp(Span<byte> destination, byte address)
    {
        ValidateApAddress(address);
        EnsureCapacity(destination, 4);
        destination[0] = (byte)CmsisDapCommand.Transfer;
        destination[1] = 0;
        destination[2] = 1;
        // Sets both the AP and read bits, so register 0xC gives 0x0F.
        destination[3] = (byte)(0x03 | (address & 0x0C));
        return 4;
    }

    public static int EncodeTransferWriteAp(Span<byte> destination, byte address, uint value)
    {
        ValidateApAddress(address);
        EnsureCapacity(destination, 8);
        destination[0] = (byte)CmsisDapCommand.Transfer;
        destination[1] = 0;
        destination[2] = 1;
        // Sets only the AP bit; register 0x4 gives 0x05.
        destination[3] = (byte)(0x01 | (address & 0x0C));
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], value);
        return 8;
    }

    public static int EncodeTransfers(Span<byte> destination, ReadOnlySpan<CmsisDapTransfer> transfers)
    {
        int transferCount = transfers.Length;
        // The count must fit in byte 2 of the request.
        if (transferCount is < 1 or > 255)
            throw new ArgumentOutOfRangeException(nameof(transfers));
        int writeCount = 0;
        foreach (var transfer in transfers)
            if (!transfer.IsRead) writeCount++;
        // Three header bytes, one request byte per transfer, and four value bytes per write: two
        // reads and one write need 3 + 3 + 4 = 10 bytes.
        int required = 3 + transfers.Length + writeCount * 4;
        EnsureCapacity(destination, required);
        destination[0] = (byte)CmsisDapCommand.Transfer;
        destination[1] = 0;
        destination[2] = (byte)transfers.Length;
        int offset = 3;
        foreach (var transfer in transfers)
        {
            // Only bits 2–3 may be set, so the address can be ORed straight into the request byte.
            if ((transfer.Address & 0xF3) != 0) throw new ArgumentOutOfRangeException(nameof(transfers));
            destination[offset++] = (byte)((transfer.IsAp ? 0x01 : 0) | (transfer.IsRead ? 0x02 : 0) |
                transfer.Address);
            if (!transfer.IsRead)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], transfer.Value);
                offset += 4;
            }
        }
        return offset;
    }

    public static uint[] DecodeTransfers(ReadOnlySpan<byte> response, int expectedTransferCount,
        int expectedReadCount)
    {
        // Byte 1 counts the completed transfers and byte 2 holds the acknowledgement of the last
        // one.
        ValidateResponse(response, CmsisDapCommand.Transfer, 3);
        byte acknowledgement = response[2];
        var ack = (CmsisDapTransferAck)(acknowledgement & ResponseAckMask);
        // Fails on the protocol-error bit, the value-mismatch bit, or any acknowledgement other
        // than Ok, and reports how many transfers finished first.
        if ((acknowledgement & ResponseProtocolError) != 0 ||
            (acknowledgement & ResponseValueMismatch) != 0 ||
            ack != CmsisDapTransferAck.Ok)
        {
            throw new CmsisDapTransferException(
                $"DAP_Transfer batch failed after {response[1]} transfer(s) with {ack} acknowledgement.", ack);
        }
        if (response[1] != expectedTransferCount)
            throw new CmsisDapTransferException(
                $"DAP_Transfer completed {response[1]} transfers instead of {expectedTransferCount}.", ack);
        // Read values follow the three-byte header in request order; two reads need 11 bytes, and
        // bytes beyond that are ignored.
        int expectedLength = 3 + expectedReadCount * 4;
        if (response.Length < expectedLength)
            throw new CmsisDapTransferException("DAP_Transfer batch response is truncated.", ack);
        var values = new uint[expectedReadCount];
        for (int index = 0; index < values.Length; index++)
            values[index] = BinaryPrimitives.ReadUInt32LittleEndian(response[(3 + index * 4)..]);
        return values;
    }

    public static int EncodeTransferBlockReadAp(Span<byte> destination, byte address, ushort transferCount)
    {
        ValidateApAddress(address);
        if (transferCount == 0) throw new ArgumentOutOfRangeException(nameof(transferCount));
        EnsureCapacity(destination, 5);
        destination[0] = (byte)CmsisDapCommand.TransferBlock;
        destination[1] = 0;
        // Byte 1 is the DAP index, bytes 2–3 hold the little-endian count, and byte 4 is the
        // request byte; a count of zero is rejected.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], transferCount);
        destination[4] = (byte)(0x03 | (address & 0x0C));
        return 5;
    }

    public static int EncodeTransferBlockWriteAp(Span<byte> destination, byte address,
        ReadOnlySpan<uint> values)
    {
        ValidateApAddress(address);
        // The count must fit in the 16-bit field, and checked arithmetic makes an oversized size
        // calculation throw.
        if (values.Length > ushort.MaxValue || values.Length == 0)
            throw new ArgumentOutOfRangeException(nameof(values));
        EnsureCapacity(destination, checked(5 + values.Length * 4));
        destination[0] = (byte)CmsisDapCommand.TransferBlock;
        destination[1] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], (ushort)values.Length);
        destination[4] = (byte)(0x01 | (address & 0x0C));
        for (int index = 0; index < values.Length; index++)
            BinaryPrimitives.WriteUInt32LittleEndian(destination[(5 + index * 4)..], values[index]);
        // Three values give 5 + 12 = 17 bytes.
        return 5 + values.Length * 4;
    }

    public static uint[] DecodeTransferBlockRead(ReadOnlySpan<byte> response, ushort expectedCount)
    {
        ValidateTransferBlockResponse(response, expectedCount, expectsData: true);
        var values = new uint[expectedCount];
        for (int index = 0; index < values.Length; index++)
            values[index] = BinaryPrimitives.ReadUInt32LittleEndian(response[(4 + index * 4)..]);
        return values;
    }

    public static void DecodeTransferBlockWrite(ReadOnlySpan<byte> response, ushort expectedCount) =>
        ValidateTransferBlockResponse(response, expectedCount, expectsData: false);

    public static uint DecodeTransferRead(ReadOnlySpan<byte> response)
    {
        ValidateTransferResponse(response, expectsData: true);
        // The single data word follows the three-byte header at offset 3.
        return BinaryPrimitives.ReadUInt32LittleEndian(response[3..]);
    }

    public static void DecodeTransferWrite(ReadOnlySpan<byte> response) =>
        ValidateTransferResponse(response, expectsData: false);

    public static int EncodeWriteAbort(Span<byte> destination, uint value)
    {
        EnsureCapacity(destination, 6);
        destination[0] = (byte)CmsisDapCommand.WriteAbort;
        destination[1] = 0;
        // The abort value follows the DAP index as four little-endian bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(destination[2..], value);
        return 6;
    }

    public static void DecodeOk(ReadOnlySpan<byte> response, CmsisDapCommand command)
    {
        ValidateResponse(response, command, 2);
        // Status byte 0 means success; any other value throws with that value in hex.
        if (response[1] != 0) throw new CmsisDapException($"{command} failed with status 0x{response[1]:X2}.");
    }

    public static void ValidateResponse(ReadOnlySpan<byte> response, CmsisDapCommand command,
        int minimumLength)
    {
        // The length check comes before reading byte 0, so minimumLength must be at least 1 for
        // the ID check to be safe.
        if (response.Length < minimumLength) throw new CmsisDapException($"{command} response is too short.");
        if (response[0] != (byte)command)
            throw new CmsisDapException(
                $"Expected {command} response, received command 0x{response[0]:X2}.");
    }

    private static void EnsureCapacity(Span<byte> destination, int required)
    {
        if (destination.Length < required)
            throw new ArgumentException($"The destination must contain at least {required} bytes.",
                nameof(destination));
    }

    private static void ValidateTransferResponse(ReadOnlySpan<byte> response, bool expectsData)
    {
        // Checks in order: protocol error, value mismatch, acknowledgement, exactly one completed
        // transfer, and for reads a seven-byte length.
        ValidateResponse(response, CmsisDapCommand.Transfer, 3);
        byte acknowledgement = response[2];
        var ack = (CmsisDapTransferAck)(acknowledgement & ResponseAckMask);
        if ((acknowledgement & ResponseProtocolError) != 0)
            throw new CmsisDapTransferException("DAP_Transfer reported a protocol error.", ack);
        if ((acknowledgement & ResponseValueMismatch) != 0)
            throw new CmsisDapTransferException("DAP_Transfer reported a value mismatch.", ack);
        if (ack != CmsisDapTransferAck.Ok) throw new CmsisDapTransferException(
            $"DAP_Transfer returned {ack} acknowledgement.", ack);
        if (response[1] != 1)
            throw new CmsisDapTransferException(
                $"DAP_Transfer completed {response[1]} transfers instead of 1.", ack);
        if (expectsData && response.Length < 7)
            throw new CmsisDapTransferException("DAP_Transfer read response is missing its data word.", ack);
    }

    private static void ValidateTransferBlockResponse(ReadOnlySpan<byte> response, ushort expectedCount,
        bool expectsData)
    {
        ValidateResponse(response, CmsisDapCommand.TransferBlock, 4);
        // The count is read little-endian from bytes 1–2, and the acknowledgement from byte 3.
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(response[1..]);
        byte acknowledgement = response[3];
        var ack = (CmsisDapTransferAck)(acknowledgement & ResponseAckMask);
        if ((acknowledgement & ResponseProtocolError) != 0)
            throw new CmsisDapTransferException("DAP_TransferBlock reported a protocol error.", ack);
        if (ack != CmsisDapTransferAck.Ok)
            throw new CmsisDapTransferException(
                $"DAP_TransferBlock returned {ack} acknowledgement after {count} transfers.", ack);
        if (count != expectedCount)
            throw new CmsisDapTransferException(
                $"DAP_TransferBlock completed {count} transfers instead of {expectedCount}.", ack);
        // A write response needs only its four header bytes, while a read of n words needs 4 + 4n.
        int expectedLength = expectsData ? 4 + expectedCount * 4 : 4;
        if (response.Length < expectedLength)
            throw new CmsisDapTransferException("DAP_TransferBlock response is truncated.", ack);
    }

    private static void ValidateDpAddress(byte address)
    {
        // Mask 0xF3 leaves only bits 2 and 3 free, so values such as 0x02 or 0x10 are rejected.
        if ((address & 0xF3) != 0)
            throw new ArgumentOutOfRangeException(nameof(address),
                "DP register address must be 0x0, 0x4, 0x8, or 0xC.");
    }

    private static void ValidateApAddress(byte address)
    {
        // Uses the same mask as DP addresses, because the bank bits of an AP register are carried
        // in SELECT and not in the request.
        if ((address & 0xF3) != 0)
            throw new ArgumentOutOfRangeException(nameof(address),
                "AP register address must be 0x0, 0x4, 0x8, or 0xC.");
    }
}
