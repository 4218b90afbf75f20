/*
 * Drives CmsisDapProbe against a scripted transport that answers each exchange with the next
 * queued reply and records every request. Each test can then check how the probe splits transfers
 * and block accesses to fit the packet size, and how it handles WAIT and FAULT acks. Replies are
 * consumed strictly first in, first out. ConnectedAsync therefore queues the connect reply and
 * optional size report before opening and connecting. Each test then queues one reply for every
 * request it expects.
 */
using System.Buffers.Binary;
using NetOcd.Abstractions;
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Tests;

public class CmsisDapProbeTests
{
    /// <summary>
    /// Each row gives the transport's packet size, the adapter's reported size, the transfer kind,
    /// the number of transfers and the expected batch counts. For example, 64-byte packets fit 15
    /// reads because 3 + 4 × 15 = 63, while 16 would need 67, so 16 reads go out as 15 then 1. The
    /// 2048-byte row would fit 511 reads, but the count byte stops each batch at 255, leaving 45 of
    /// 300.
    /// </summary>
    [Theory]
    [InlineData(64, 64, true, 16, "15,1")] // the reply (3 + 4 per read) bounds reads
    [InlineData(64, 64, false, 13, "12,1")] // the request (3 + 5 per write) bounds writes
    [InlineData(64, 16, true, 4, "3,1")] // a smaller adapter report lowers the packet size
    [InlineData(16, 64, true, 4, "3,1")] // a larger one never raises it
    [InlineData(64, 0, true, 16, "15,1")] // a zero report keeps the transport size
    [InlineData(2048, 2048, true, 300, "255,45")] // the count byte caps a batch at 255
    [InlineData(64, 7, false, 1, "")] // a write needs 8 bytes: it can never be sent
    public async Task TransferAsync_splits_batches_to_fit_the_packet(
        int transportSize, int reportedSize, bool reads, int count, string batches)
    {
        var (probe, t) = await ConnectedAsync(transportSize, reportedSize);
        var sizes = batches.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        uint next = 0;
        foreach (var n in sizes)
        {
            // Each scripted reply echoes the batch count n with ack 1. For reads it carries n
            // words from a running counter, so across all batches the returned values must read 0,
            // 1, 2 … in request order.
            var reply = new List<byte> { 0x05, (byte)n, 0x01 };
            for (var i = 0; reads && i < n; i++) reply.AddRange(BitConverter.GetBytes(next++));
            t.Replies.Enqueue(reply.ToArray());
        }
        // Every transfer carries its index as its value; for reads it is the probe's returned
        // values that get checked, not these.
        var items = Enumerable.Range(0, count).Select(i => new CmsisDapTransfer(true, reads, 0x0C, (uint)i)).ToArray();
        // An empty batch list marks a transfer that can never fit. The probe must throw before
        // sending any request whose first byte is 0x05, the byte these tests use to pick out
        // transfer requests.
        if (sizes.Length == 0)
        {
            await Assert.ThrowsAsync<CmsisDapException>(() => probe.TransferAsync(items));
            Assert.DoesNotContain(t.Requests, r => r[0] == 0x05);
            return;
        }
        var values = await probe.TransferAsync(items);
        // The third byte of each transfer request is its count, which must match the expected
        // split exactly and in order.
        Assert.Equal(sizes, t.Requests.Where(r => r[0] == 0x05).Select(r => (int)r[2]));
        // Reads return every word in order; writes return an empty list.
        Assert.Equal(Enumerable.Range(0, reads ? count : 0).Select(i => (uint)i), values);
    }

    // ack 1: the value comes back; otherwise the failure carries no value.
    [Theory]
    [InlineData(3, "05010178563412")] // WAIT three times: an abort after each, then the value
    [InlineData(16, null)] // WAIT on all 16 tries: gives up after 15 aborts
    [InlineData(0, "050104")] // FAULT: thrown at once, no abort
    public async Task ReadDpAsync_retries_wait_with_abort_then_gives_up(int waits, string? lastReply)
    {
        // No size report is queued, so the 64-byte transport size stands. Each WAIT reply is
        // followed by the reply to an abort, but only for the first 15 WAITs: on the sixteenth the
        // probe gives up, so no abort reply is queued for it.
        var (probe, t) = await ConnectedAsync(64, null);
        for (var i = 0; i < waits; i++)
        {
            t.Reply("050102");
            if (i < 15) t.Reply("0800");
        }
        // The final reply is either a value (count 1, ack 1, then the little-endian word
        // 0x12345678) or a FAULT. A null final reply leaves the 16 WAITs to end in failure.
        if (lastReply != null) t.Reply(lastReply);
        // Only the value reply is longer than six hex digits, which is how that row is told apart.
        if (lastReply?.Length > 6) Assert.Equal(0x12345678u, await probe.ReadDpAsync(0x04));
        else
        {
            var ex = await Assert.ThrowsAnyAsync<CmsisDapException>(() => probe.ReadDpAsync(0x04));
            // Only the FAULT row's exception is checked for its ack; after 16 WAITs only the
            // exception type is asserted.
            if (lastReply != null) Assert.Equal(CmsisDapTransferAck.Fault, ((CmsisDapTransferException)ex).Ack);
        }
        byte[] abort = [0x08, 0x00, 0x1E, 0x00, 0x00, 0x00];
        // For 3 WAITs: 3 aborts and 4 transfer requests; for 16: 15 aborts and 16 transfer
        // requests; for FAULT: no abort and 1 transfer request.
        Assert.Equal(Math.Min(waits, 15), t.Requests.Count(r => r.SequenceEqual(abort)));
        Assert.Equal(waits + (lastReply == null ? 0 : 1), t.Requests.Count(r => r[0] == 0x05));
        // An empty queue shows the probe used every scripted reply. An extra request would instead
        // have failed on Dequeue.
        Assert.Empty(t.Replies);
    }

    /// <summary>
    /// Block reads put 4 bytes before the words and 4 per word in the reply, and a chunk holds at
    /// most four words. A 64-byte report would fit 15 words but still gives 4, 4, 1 for nine words.
    /// A 15-byte report gives (15 − 4) / 4 = 2 words per chunk, and 8 bytes fit none, so the read
    /// is refused.
    /// </summary>
    [Theory]
    [InlineData(64, 9, "4,4,1")]
    [InlineData(20, 5, "4,1")] // the reply (4 + 4 per word) bounds each chunk
    [InlineData(15, 3, "2,1")]
    [InlineData(9, 2, "1,1")]
    [InlineData(8, 1, "")] // below 9 bytes a block read is refused
    public async Task ReadApBlockAsync_chunks_up_to_four_words(int reportedSize, int count, string chunks)
    {
        var (probe, t) = await ConnectedAsync(64, reportedSize);
        var sizes = chunks.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        uint next = 0;
        foreach (var n in sizes)
        {
            // A block reply echoes the chunk's word count in its second byte and carries ack 1 in
            // its fourth, followed by words from the running counter.
            var reply = new List<byte> { 0x06, (byte)n, 0x00, 0x01 };
            for (var i = 0; i < n; i++) reply.AddRange(BitConverter.GetBytes(next++));
            t.Replies.Enqueue(reply.ToArray());
        }
        // A refused read must throw; otherwise the chunks together must return words 0 to count −
        // 1.
        if (sizes.Length == 0)
            await Assert.ThrowsAsync<CmsisDapException>(() => probe.ReadApBlockAsync(0x0C, count));
        else
            Assert.Equal(Enumerable.Range(0, count).Select(i => (uint)i), await probe.ReadApBlockAsync(0x0C, count));
        // In the refused case no block request may be sent, so the recorded counts must be empty
        // too.
        Assert.Equal(sizes, BlockCounts(t));
    }

    /// <summary>
    /// Block writes carry their words from offset 5 of the request, so a chunk fits (size − 5) / 4
    /// words. That gives 4 words for 24, 3 for 19, 2 for 14 and 1 for 9; at 8 none fit and the
    /// write is refused.
    /// </summary>
    [Theory]
    [InlineData(24, 9, "4,4,1")]
    [InlineData(19, 4, "3,1")]
    [InlineData(14, 3, "2,1")]
    [InlineData(9, 2, "1,1")]
    [InlineData(8, 1, "")] // below 9 bytes a block write is refused
    public async Task WriteApBlockAsync_chunks_to_fit_the_packet(int reportedSize, int count, string chunks)
    {
        var (probe, t) = await ConnectedAsync(64, reportedSize);
        var sizes = chunks.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        // Block write replies carry no data, only the echoed count and ack 1.
        foreach (var n in sizes) t.Replies.Enqueue([0x06, (byte)n, 0x00, 0x01]);
        var values = Enumerable.Range(100, count).Select(i => (uint)i).ToArray();
        if (sizes.Length == 0)
            await Assert.ThrowsAsync<CmsisDapException>(() => probe.WriteApBlockAsync(0x0C, values));
        else
            await probe.WriteApBlockAsync(0x0C, values);
        Assert.Equal(sizes, BlockCounts(t));
        // Reassembles the words actually sent, read little-endian from offset 5 of every block
        // request, so the check covers both the split and the payload order.
        var sent = t.Requests.Where(r => r[0] == 0x06)
            .SelectMany(r => Enumerable.Range(0, (r.Length - 5) / 4).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(5 + i * 4))));
        // A refused write must send no words at all.
        Assert.Equal(sizes.Length == 0 ? [] : values, sent);
    }

    /// <summary>
    /// The word count of each block request, a little-endian 16-bit value at offset 2.
    /// </summary>
    private static IEnumerable<int> BlockCounts(ScriptedTransport t) =>
        t.Requests.Where(r => r[0] == 0x06).Select(r => (int)BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(2)));

    // Queues the connect reply and, when given, the adapter's packet-size report (DAP_Info 0xFF).
    private static async Task<(CmsisDapProbe, ScriptedTransport)> ConnectedAsync(int transportSize, int? reportedSize)
    {
        var t = new ScriptedTransport(transportSize);
        t.Reply("0201");
        // The size report holds the size little-endian in its last two bytes, e.g. 2048 as 0x00,
        // 0x08. A null size queues nothing here.
        if (reportedSize is int size) t.Replies.Enqueue([0x00, 0x02, (byte)size, (byte)(size >> 8)]);
        // The probe info is left blank; these tests need only the transport.
        var probe = new CmsisDapProbe(new ProbeInfo("", "", "", 0, 0), t);
        await probe.OpenAsync();
        await probe.ConnectAsync(DebugProtocol.Swd);
        return (probe, t);
    }

    /// <summary>
    /// Stands in for the probe's transport: each exchange records the request and answers with the
    /// next queued reply.
    /// </summary>
    private sealed class ScriptedTransport(int packetSize) : IProbeTransport
    {
        public Queue<byte[]> Replies { get; } = new();
        public List<byte[]> Requests { get; } = [];
        public int PacketSize => packetSize;

        public void Reply(string hex) => Replies.Enqueue(Convert.FromHexString(hex));

        public Task OpenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<int> ExchangeAsync(ReadOnlyMemory<byte> request, Memory<byte> response,
            CancellationToken cancellationToken = default)
        {
            // The request is copied so that later changes to the caller's buffer cannot alter the
            // record.
            Requests.Add(request.ToArray());
            // An exchange with no reply left makes Queue.Dequeue throw InvalidOperationException,
            // which fails the test.
            var reply = Replies.Dequeue();
            // A reply longer than the response buffer makes CopyTo throw.
            reply.CopyTo(response);
            // The reply's full length is returned as the number of bytes received.
            return Task.FromResult(reply.Length);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
