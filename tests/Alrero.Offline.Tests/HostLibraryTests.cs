using System.Text;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Usb;

namespace Alrero.Offline.Tests;

public sealed class HostLibraryTests
{
    /// <summary>
    /// An image at 0x08000000 is a bootloader; one at 0x08008000 is an application whose last 32
    /// bytes form a trailer.
    /// </summary>
    [Theory]
    [InlineData(0x0800_0000u, 5, AlreroOtaTarget.Bootloader)]
    [InlineData(0x0800_8000u, 36 + 32, AlreroOtaTarget.Application)]
    public void AlreroOtaImage_FromHex_SplitsEachTarget(uint address, int length, AlreroOtaTarget target)
    {
        byte[] data = Enumerable.Range(1, length).Select(value => (byte)value).ToArray();
        AlreroOtaImage image = AlreroOtaImage.FromHex(Hex((address, data)));

        Assert.Equal((address, target), (image.Address, image.Target));
        // Five bytes become eight, padded with 0xFF to the next whole word.
        if (target == AlreroOtaTarget.Bootloader)
        {
            // Padded with 0xFF to a whole word, no trailer.
            Assert.Equal([1, 2, 3, 4, 5, 0xFF, 0xFF, 0xFF], image.Data);
            Assert.Empty(image.Nonce);
        }
        else
        {
            // Of the 68 application bytes, 36 are data, the next 16 the nonce and the last 16 the
            // tag.
            Assert.Equal(data[..36], image.Data);
            Assert.Equal(data[36..52], image.Nonce);
            Assert.Equal(data[52..], image.Tag);
        }
    }

    /// <summary>
    /// By row, the refusals are: a start address that is neither image's; a bootloader whose 8
    /// bytes from 0x08007FFC run past 0x08008000; and a second data segment. Then 67 bytes, one
    /// short of 36 data bytes plus the 32-byte trailer. Last, AppCapacity + 1 data bytes once the
    /// trailer is removed.
    /// </summary>
    [Theory]
    [InlineData(0x0800_1000u, 64, 0u, "起始地址")]
    [InlineData(0x0800_7FFCu, 8, 0x0800_0000u, "BL HEX 超出")]
    [InlineData(0x0800_8000u, 68, 0x0800_9000u, "单个连续数据段")]
    [InlineData(0x0800_8000u, 67, 0u, "数据长度")] // shorter than 36 bytes plus trailer
    [InlineData(0x0800_8000u, AlreroOtaImage.AppCapacity + 33, 0u, "数据长度")] // larger than its region
    public void AlreroOtaImage_FromHex_RejectsAnImageOutsideItsRules(uint address, int length, uint secondAddress, string message)
    {
        var segments = new List<(uint, byte[])> { (address, new byte[length]) };
        // A second address of 0 means the row has a single segment.
        if (secondAddress != 0)
            segments.Add((secondAddress, new byte[4]));

        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => AlreroOtaImage.FromHex(Hex(segments.ToArray()))).Message);
    }

    private static byte[] Hex(params (uint Address, byte[] Data)[] segments)
        => Encoding.ASCII.GetBytes(TestHex.Write(segments));

    [Fact]
    public void UsbTrafficLog_DropsTheOldestEntriesAndCountsTheMissed()
    {
        // Ten more records than the log holds, so the ten oldest are dropped.
        var log = new UsbTrafficLog(enabled: true);
        for (int i = 0; i < UsbTrafficLog.Capacity + 10; i++)
            log.Record(LibUsbAlreroTransport.EndpointOut, [(byte)i], 1, 0);

        UsbTrafficSnapshot all = log.Read();
        // Sequence counts every record and Missed the dropped ones. Ids start at 1, so the oldest
        // kept entry is id 11, whose single byte is 10 (0x0A); it went out and is logged as TX.
        Assert.Equal((UsbTrafficLog.Capacity + 10L, 10L), (all.Sequence, all.Missed));
        Assert.Equal(UsbTrafficLog.Capacity, all.Entries.Count);
        Assert.Equal((11L, "TX", "0A"), (all.Entries[0].Id, all.Entries[0].Direction, all.Entries[0].Hex));
        // Reading after id 5 finds ids 6 to 10 already dropped, so five are missed.
        Assert.Equal(5L, log.Read(after: 5).Missed);
    }

    [Theory]
    [InlineData(true)] // available, not enabled
    [InlineData(false)] // unavailable: enabling it has no effect
    public void UsbTrafficLog_RecordsNothingWhileDisabledOrUnavailable(bool available)
    {
        var log = new UsbTrafficLog(available);
        if (!available)
            log.SetEnabled(true);
        log.Record(LibUsbAlreroTransport.EndpointOut, [1, 2], 2, 0);

        UsbTrafficSnapshot snapshot = log.Read();
        Assert.Equal((available, false, 0L), (snapshot.Available, snapshot.Enabled, snapshot.Sequence));
        Assert.Empty(snapshot.Entries);
    }
}

[Collection("StandIn")]
public sealed class AlreroTransportTests
{
    [Theory]
    [InlineData(false)] // seen by CheckConnectionAsync
    [InlineData(true)] // seen by a transfer
    public async Task LibUsbAlreroTransport_RoundTripsAPacketThenSeesAnUnplug(bool byTransfer)
    {
        var log = new UsbTrafficLog(enabled: true);
        await using var transport = new LibUsbAlreroTransport(log);
        await transport.ConnectAsync();
        await transport.WriteAsync(new byte[] { 0xA5, 1, 2 }, 1000);
        var reply = new byte[64];
        Assert.Equal(3, await transport.ReadAsync(reply, 1000));
        Assert.Equal(["TX", "RX"], log.Read().Entries.Select(entry => entry.Direction));
        Assert.Equal("A50102", log.Read().Entries[1].Hex);

        // Simulates unplugging the programmer; finally plugs it back in for later tests.
        StandIn.Bench(StandIn.AlreroUnplugged, present: true);
        try
        {
            // Either a read, failing with IOException, or a connection check must notice the
            // unplug, and both must leave the transport disconnected.
            if (byTransfer)
                await Assert.ThrowsAsync<IOException>(() => transport.ReadAsync(reply, 1000));
            else
                Assert.False(await transport.CheckConnectionAsync());
            Assert.False(transport.IsConnected);
        }
        finally
        {
            StandIn.Bench(StandIn.AlreroUnplugged, present: false);
        }
    }
}
