/*
 * Checks the CMSIS-DAP codec without hardware. Encoder tests compare the exact bytes written and
 * the returned length against expected hex, and confirm that out-of-range fields raise
 * ArgumentOutOfRangeException. One test sizes transfer batches and checks the count cap and short
 * buffers. Decoder tests feed hex replies through the Decode helper and either compare the decoded
 * value or require the exact exception type and, for transfer failures, the ack it carries.
 */
using NetOcd.Probes.CmsisDap;
using Codec = NetOcd.Probes.CmsisDap.CmsisDapCodec;

namespace Alrero.Offline.Tests;

public class CmsisDapCodecTests
{
    /// <summary>
    /// Each row names an encoder and the expected hex of the bytes it reports writing. For example,
    /// the DP and AP writes end in 78563412, the value 0x12345678 in little-endian order.
    /// </summary>
    [Theory]
    [InlineData("info", "00FF")]
    [InlineData("connect", "0201")]
    [InlineData("clock", "1140420F00")]
    [InlineData("configure", "040296000000")]
    [InlineData("swd", "1300")]
    [InlineData("swj51", "1233FFFFFFFFFFFFFF")]
    [InlineData("swj256", "12000000000000000000000000000000000000000000000000000000000000000000")]
    [InlineData("readdp", "0500010E")]
    [InlineData("writedp", "0500010878563412")]
    [InlineData("readap", "0500010F")]
    [InlineData("writeap", "0500010578563412")]
    [InlineData("transfers", "050002087856341207")]
    [InlineData("blockread", "060004000F")]
    [InlineData("blockwrite", "060002000D0100000002000000")]
    [InlineData("abort", "08001E000000")]
    public void Encoders_write_the_command_layout(string encoder, string expectedHex)
    {
        // The buffer is 64 bytes; only the first n bytes, the encoder's returned length, are
        // compared.
        var b = new byte[64];
        int n = encoder switch
        {
            "info" => Codec.EncodeInfo(b, 0xFF),
            "connect" => Codec.EncodeConnect(b, 1),
            "clock" => Codec.EncodeSwjClock(b, 1_000_000),
            "configure" => Codec.EncodeTransferConfigure(b, 2, 150, 0),
            "swd" => Codec.EncodeSwdConfigure(b),
            "swj51" => Codec.EncodeSwjSequence(b, Enumerable.Repeat((byte)0xFF, 7).ToArray(), 51),
            "swj256" => Codec.EncodeSwjSequence(b, new byte[32], 256),
            "readdp" => Codec.EncodeTransferReadDp(b, 0x0C),
            "writedp" => Codec.EncodeTransferWriteDp(b, 0x08, 0x12345678),
            "readap" => Codec.EncodeTransferReadAp(b, 0x0C),
            "writeap" => Codec.EncodeTransferWriteAp(b, 0x04, 0x12345678),
            "transfers" => Codec.EncodeTransfers(b,
                [new(false, false, 0x08, 0x12345678), new(true, true, 0x04)]),
            "blockread" => Codec.EncodeTransferBlockReadAp(b, 0x0C, 4),
            "blockwrite" => Codec.EncodeTransferBlockWriteAp(b, 0x0C, [1u, 2u]),
            _ => Codec.EncodeWriteAbort(b, 0x1E),
        };
        // Convert.ToHexString emits upper-case hex, so the expected strings must be upper case.
        Assert.Equal(expectedHex, Convert.ToHexString(b, 0, n));
    }

    [Theory]
    [InlineData("dp-address")]
    [InlineData("ap-address")]
    [InlineData("transfer-address")]
    [InlineData("swj-0-bits")]
    [InlineData("swj-257-bits")]
    [InlineData("block-read-0")]
    [InlineData("block-write-0")]
    [InlineData("block-write-65536")]
    public void Encoders_reject_out_of_range_fields(string field)
    {
        // The buffer is large enough that 65,536 words, which need 262,144 bytes, still fit, so
        // that row's exception must come from the word-count check, not from buffer size.
        var b = new byte[300_000];
        Assert.Throws<ArgumentOutOfRangeException>(() => field switch
        {
            "dp-address" => Codec.EncodeTransferReadDp(b, 0x01),
            "ap-address" => Codec.EncodeTransferWriteAp(b, 0x10, 0),
            "transfer-address" => Codec.EncodeTransfers(b, [new(true, true, 0x02)]),
            "swj-0-bits" => Codec.EncodeSwjSequence(b, new byte[40], 0),
            "swj-257-bits" => Codec.EncodeSwjSequence(b, new byte[40], 257),
            "block-read-0" => Codec.EncodeTransferBlockReadAp(b, 0, 0),
            "block-write-0" => Codec.EncodeTransferBlockWriteAp(b, 0, ReadOnlySpan<uint>.Empty),
            _ => Codec.EncodeTransferBlockWriteAp(b, 0, new uint[65536]),
        });
    }

    /// <summary>
    /// Each row gives reads, writes and the encoded length, where 0 means the batch must be
    /// rejected. For example, 3 reads and 2 writes give 3 header bytes plus 3 × 1 plus 2 × 5 = 16,
    /// and 255 reads give 3 + 255 = 258.
    /// </summary>
    [Theory]
    [InlineData(3, 2, 16)]
    [InlineData(255, 0, 258)]
    [InlineData(0, 0, 0)]
    [InlineData(256, 0, 0)]
    public void EncodeTransfers_sizes_the_batch_and_caps_its_count(int reads, int writes, int expectedLength)
    {
        // Reads carry no value, while each write carries the value 7.
        var transfers = Enumerable.Range(0, reads).Select(_ => new CmsisDapTransfer(true, true, 0))
            .Concat(Enumerable.Range(0, writes).Select(_ => new CmsisDapTransfer(true, false, 0, 7))).ToArray();
        if (expectedLength == 0)
        {
            // Both the empty batch and the 256-transfer batch must throw
            // ArgumentOutOfRangeException even with a roomy 2048-byte buffer.
            Assert.Throws<ArgumentOutOfRangeException>(() => Codec.EncodeTransfers(new byte[2048], transfers));
            return;
        }
        var b = new byte[expectedLength];
        Assert.Equal(expectedLength, Codec.EncodeTransfers(b, transfers));
        // The transfer count sits at index 2.
        Assert.Equal(reads + writes, b[2]);
        // xUnit's Throws matches the type exactly, so a buffer one byte short must raise a plain
        // ArgumentException, not ArgumentOutOfRangeException.
        Assert.Throws<ArgumentException>(() => Codec.EncodeTransfers(new byte[expectedLength - 1], transfers));
    }

    /// <summary>
    /// Multi-byte values are read little-endian. "000140" gives 0x40 = 64, and "00020002" gives
    /// 0x0200 = 512.
    /// </summary>
    [Theory]
    [InlineData("batch", "05020178563412", "12345678")]
    [InlineData("read", "05010178563412", "12345678")]
    [InlineData("block", "0602000178563412EFCDAB90", "12345678,90ABCDEF")]
    [InlineData("connect", "0201", "1")]
    [InlineData("u16", "000140", "64")]
    [InlineData("u16", "00020002", "512")]
    [InlineData("string", "000441420043", "AB")]
    public void Decoders_read_values_from_good_replies(string decoder, string hex, string expected) =>
        Assert.Equal(expected, Decode(decoder, hex));

    // ack 0: a plain CmsisDapException; otherwise a CmsisDapTransferException carrying that ack.
    [Theory]
    [InlineData("batch", "05", 0)]
    [InlineData("batch", "06020178563412", 0)]
    [InlineData("batch", "05020278563412", 2)]
    [InlineData("batch", "05020978563412", 1)]
    [InlineData("batch", "05021178563412", 1)]
    [InlineData("batch", "05010178563412", 1)]
    [InlineData("batch", "050201", 1)]
    [InlineData("read", "05010478563412", 4)]
    [InlineData("read", "05010978563412", 1)]
    [InlineData("read", "05011178563412", 1)]
    [InlineData("read", "05020178563412", 1)]
    [InlineData("read", "050101", 1)]
    [InlineData("block", "060200", 0)]
    [InlineData("block", "0502000178563412EFCDAB90", 0)]
    [InlineData("block", "0602000978563412EFCDAB90", 1)]
    [InlineData("block", "0602000278563412EFCDAB90", 2)]
    [InlineData("block", "0601000178563412EFCDAB90", 1)]
    [InlineData("block", "0602000178563412", 1)]
    [InlineData("connect", "0200", 0)]
    [InlineData("ok", "1101", 0)]
    [InlineData("u16", "0003010203", 0)]
    [InlineData("u16", "000240", 0)]
    [InlineData("string", "0005414243", 0)]
    public void Decoders_reject_short_mismatched_failed_and_truncated_replies(string decoder, string hex, int ack)
    {
        // Record.Exception returns the thrown exception, or null if there was none. IsType then
        // requires exactly CmsisDapException for ack 0, or a CmsisDapTransferException whose Ack
        // equals the row's value.
        var ex = Record.Exception(() => Decode(decoder, hex));
        if (ack == 0) Assert.IsType<CmsisDapException>(ex);
        else Assert.Equal((CmsisDapTransferAck)ack, Assert.IsType<CmsisDapTransferException>(ex).Ack);
    }

    // "batch" expects 2 transfers with 1 read, "block" expects 2 words.
    private static string Decode(string decoder, string hex)
    {
        // The hex becomes the raw reply bytes; the decoder switch then formats words as X8 hex and
        // other values as decimal or text.
        var r = Convert.FromHexString(hex);
        return decoder switch
        {
            "batch" => Words(Codec.DecodeTransfers(r, 2, 1)),
            "read" => Codec.DecodeTransferRead(r).ToString("X8"),
            "block" => Words(Codec.DecodeTransferBlockRead(r, 2)),
            "connect" => Codec.DecodeConnect(r).ToString(),
            "u16" => Codec.DecodeInfoUInt16(r).ToString(),
            "string" => Codec.DecodeInfoString(r),
            _ => Ok(r),
        };

        static string Words(uint[] w) => string.Join(",", w.Select(x => x.ToString("X8")));
        static string Ok(byte[] r)
        {
            // DecodeOk is given SwjClock as the command the reply must answer; it returns nothing,
            // so a reply that passes yields an empty string.
            Codec.DecodeOk(r, CmsisDapCommand.SwjClock);
            return "";
        }
    }
}
