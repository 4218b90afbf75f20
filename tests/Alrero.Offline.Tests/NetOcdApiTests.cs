using System.Text;
using NetOcd.Api;
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Tests;

[Collection("StandIn")]
public sealed class NetOcdClientTests : IDisposable
{
    private const string Target = "DEMO-M0A";
    private const uint Flash = 0x0800_0000;
    private readonly NetOcdClient _client = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("netocd-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ListProbes_lists_the_v1_and_v2_probes_with_their_transports()
    {
        var probes = _client.ListProbes();

        Assert.Equal(2, probes.Count);
        // The v2 probe's unique id is 48 characters long.
        Assert.Contains(probes, p => p.Product == "Stand-in CMSIS-DAP v2" && p.Transport == "CMSIS-DAP v2 (bulk)" && p.UniqueId.Length == 48);
        Assert.Contains(probes, p => p.Product == "Stand-in CMSIS-DAP v1" && p.Transport == "CMSIS-DAP v1 (HID)");
    }

    [Fact]
    public async Task GetTargetStatusAsync_reads_the_halted_core()
    {
        // This connection is disposed before the client opens its own, so the core is halted and
        // the probe released first.
        await using (var connection = await NetOcdTesting.ConnectAsync())
            await connection.Core.HaltAsync();

        // The target is named in lower case, so the lookup must ignore case.
        var status = await _client.GetTargetStatusAsync(NetOcdTesting.Options(), StandIn.PackPath, "demo-m0b");

        Assert.Equal(CortexMExecutionState.Halted, status.State);
        // Bit 17 of DHCSR is the Cortex-M status bit set while the core is halted.
        Assert.NotEqual(0u, status.Dhcsr & (1u << 17));
    }

    [Fact]
    public async Task FlashAsync_programs_a_hex_image_and_leaves_it_when_flashed_again()
    {
        await EraseAsync();
        var data = RandomBytes(0x500, 1);
        var first = new Recorder();

        var result = await FlashAsync(data, first);
        var again = new Recorder();
        var repeated = await FlashAsync(data, again);

        // 0x500 bytes make five 256-byte pages across two 0x400-byte sectors, all programmed and
        // verified. Flashing the same data again finds all five unchanged, so it erases and
        // programs nothing, reports a speed of 0 and reports only the Analyze stage.
        Assert.Equal(0x500, result.ImageBytes);
        Assert.Equal((0, 2, 5, 5 * 256L), (result.UnchangedPages, result.Programming.ErasedSectors, result.Programming.ProgrammedPages, result.Programming.VerifiedBytes));
        Assert.True(result.ProgrammingSpeedKiBPerSecond > 0);
        Assert.Equal([FlashProgressStage.Analyze, FlashProgressStage.Erase, FlashProgressStage.Program, FlashProgressStage.Verify], first.Stages);
        Assert.Equal(data, await NetOcdTesting.ReadFlashAsync(Flash, data.Length));
        Assert.Equal((5, 0, 0, 0.0), (repeated.UnchangedPages, repeated.Programming.ErasedSectors, repeated.Programming.ProgrammedPages, repeated.ProgrammingSpeedKiBPerSecond));
        Assert.Equal([FlashProgressStage.Analyze], again.Stages);
    }

    [Fact]
    public async Task FlashAsync_erases_and_reprograms_only_the_sector_with_a_changed_page()
    {
        await EraseAsync();
        var data = RandomBytes(0x800, 2);
        await FlashAsync(data);
        // Flipping byte 0x500 changes page 5, which lies in the second sector (0x400 to 0x7FF).
        data[0x500] ^= 0xFF;
        var progress = new Recorder();

        var result = await FlashAsync(data, progress);

        // That whole sector is erased and its four pages are programmed. The 7 unchanged pages
        // include the other three pages in that sector, which are written again after the erase.
        Assert.Equal((7, 1, 4), (result.UnchangedPages, result.Programming.ErasedSectors, result.Programming.ProgrammedPages));
        // Every erase report names that sector's start, 0x08000400.
        Assert.All(progress.Items.Where(p => p.Stage == FlashProgressStage.Erase), p => Assert.Equal(Flash + 0x400, p.Address));
        Assert.Equal(data, await NetOcdTesting.ReadFlashAsync(Flash, data.Length));
    }

    [Fact]
    public async Task EraseAsync_erases_the_whole_chip()
    {
        // The data goes near the end of flash at 0x0800F000, so the check shows the erase reached
        // beyond the first sectors.
        await FlashAsync(RandomBytes(0x100, 3), address: Flash + 0xF000);

        var result = await EraseAsync();

        Assert.Equal(new FlashEraseResult(true, null, true), result);
        Assert.All(await NetOcdTesting.ReadFlashAsync(Flash + 0xF000, 0x100), value => Assert.Equal(0xFF, value));
    }

    [Fact]
    public async Task FlashAsync_refuses_an_image_outside_the_flash()
    {
        // 0x08010000 lies outside the flash, and the message must quote that address in hex.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => FlashAsync(new byte[0x100], address: Flash + 0x1_0000));

        Assert.Contains("0x08010000", error.Message);
    }

    [Fact]
    public async Task An_unknown_probe_is_named_in_the_error()
    {
        var options = new NetOcdConnectionOptions { ProbeUid = "NO-SUCH-PROBE" };

        // The unknown uid must be quoted in the error message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _client.GetTargetStatusAsync(options, null, null));

        Assert.Contains("NO-SUCH-PROBE", error.Message);
    }

    [Fact]
    public async Task An_unknown_target_is_refused()
        => await Assert.ThrowsAsync<KeyNotFoundException>(
            () => _client.GetTargetStatusAsync(NetOcdTesting.Options(), StandIn.PackPath, "DEMO-M0C"));

    /// <summary>
    /// "1.5" is no whole number of hertz. An ArgumentException rather than the unknown-probe error
    /// shows the frequency is checked first.
    /// </summary>
    [Fact]
    public async Task A_bad_frequency_is_refused_before_any_probe_is_looked_up()
        => await Assert.ThrowsAsync<ArgumentException>(() => _client.GetTargetStatusAsync(
            new NetOcdConnectionOptions { ProbeUid = "NO-SUCH-PROBE", Frequency = "1.5" }, null, null));

    /// <summary>
    /// By row: a record whose checksum should be FE (0x01 + 0x01 = 0x02, negated) but is FF; a
    /// record cut off after its type; a line without the leading colon; and a file with no
    /// end-of-file record.
    /// </summary>
    [Theory]
    [InlineData(":0100000001FF\n:00000001FF\n")]
    [InlineData(":01000000\n:00000001FF\n")]
    [InlineData("0100000001FE\n:00000001FF\n")]
    [InlineData(":0100000001FE\n")]
    public void IntelHexImage_Parse_rejects_a_bad_checksum_a_malformed_line_and_a_missing_end_record(string text)
        => Assert.Throws<InvalidDataException>(() => IntelHexImage.Parse(Encoding.ASCII.GetBytes(text)));

    private Task<FlashEraseResult> EraseAsync()
        => _client.EraseAsync(new NetOcdEraseOptions { ProbeUid = NetOcdTesting.ProbeUid, PackPath = StandIn.PackPath, Target = Target });

    private Task<NetOcdFlashResult> FlashAsync(byte[] data, IProgress<FlashProgress>? progress = null, uint address = Flash)
    {
        // Each call overwrites the same file in the test's folder.
        var path = Path.Combine(_folder, "firmware.hex");
        File.WriteAllText(path, TestHex.Write(address, data));
        return _client.FlashAsync(
            new NetOcdFlashOptions { ProbeUid = NetOcdTesting.ProbeUid, PackPath = StandIn.PackPath, Target = Target, FirmwarePath = path },
            progress);
    }

    private static byte[] RandomBytes(int length, int seed)
    {
        var data = new byte[length];
        // A fixed seed gives the same bytes on every run, so failures repeat.
        new Random(seed).NextBytes(data);
        return data;
    }

    private sealed class Recorder : IProgress<FlashProgress>
    {
        public List<FlashProgress> Items { get; } = [];
        /// <summary>
        /// Each stage once, however many reports it produced.
        /// </summary>
        public FlashProgressStage[] Stages => Items.Select(p => p.Stage).Distinct().ToArray();
        public void Report(FlashProgress value) => Items.Add(value);
    }
}

/// <summary>The NetOcd calls no client path reaches, through the same transport and connection.</summary>
[Collection("StandIn")]
public sealed class NetOcdProbeCallTests
{
    [Fact]
    public async Task CmsisDapProbe_GetInfoAsync_reads_the_probe()
    {
        await using var connection = await NetOcdTesting.ConnectAsync();

        var info = await connection.Probe.GetInfoAsync();

        // The probe reports as its serial number the same id the client listed, and 64-byte
        // packets.
        Assert.Equal((NetOcdTesting.ProbeUid, (ushort)64), (info.SerialNumber, info.PacketSize));
    }

    [Fact]
    public async Task CmsisDapProbe_AuthenticateAsync_is_refused()
    {
        await using var connection = await NetOcdTesting.ConnectAsync();

        var error = await Assert.ThrowsAsync<CmsisDapException>(() => connection.Probe.AuthenticateAsync(new byte[32]));

        Assert.Contains("rejected", error.Message);
    }

    [Fact]
    public async Task MemAp_writes_and_reads_bytes_and_halfwords_on_their_lanes()
    {
        await using var connection = await NetOcdTesting.ConnectAsync();
        // The word is cleared first, so bytes the narrower writes leave alone read as zero.
        await connection.Memory.WriteAsync(0x2000_0300, 0, MemoryAccessWidth.Word);
        await connection.Memory.WriteAsync(0x2000_0301, 0xAB, MemoryAccessWidth.Byte);
        await connection.Memory.WriteAsync(0x2000_0302, 0xCDEF, MemoryAccessWidth.HalfWord);

        // Little-endian lanes: byte 0 stays 0x00, byte 1 is 0xAB, and bytes 2 and 3 hold 0xEF and
        // 0xCD, giving 0xCDEFAB00.
        Assert.Equal(0xCDEF_AB00u, await connection.Memory.ReadAsync(0x2000_0300, MemoryAccessWidth.Word));
        Assert.Equal(0xABu, await connection.Memory.ReadAsync(0x2000_0301, MemoryAccessWidth.Byte));
        Assert.Equal(0xCDEFu, await connection.Memory.ReadAsync(0x2000_0302, MemoryAccessWidth.HalfWord));
    }

    [Fact]
    public async Task CortexMCore_TestRamWordAsync_restores_the_word()
    {
        await using var connection = await NetOcdTesting.ConnectAsync();
        await connection.Memory.WriteAsync(0x2000_0100, 0x1234_5678, MemoryAccessWidth.Word);

        // The test reports the value it found before testing, and that value must be back in RAM
        // afterwards.
        var result = await connection.Core.TestRamWordAsync(0x2000_0100);

        Assert.Equal(0x1234_5678u, result.OriginalValue);
        Assert.Equal(0x1234_5678u, await connection.Memory.ReadAsync(0x2000_0100, MemoryAccessWidth.Word));
    }

    [Fact]
    public async Task CortexMCore_SystemResetAndHaltAsync_halts_on_the_reset_vector()
    {
        await using var connection = await NetOcdTesting.ConnectAsync();

        await connection.Core.SystemResetAndHaltAsync();

        Assert.True(await connection.Core.IsHaltedAsync());
        // Bit 3 of DFSR is VCATCH, set when the core halted on a vector catch such as the reset
        // vector.
        Assert.NotEqual(0u, await connection.Memory.ReadAsync(CortexMCore.DfsrAddress, MemoryAccessWidth.Word) & (1u << 3));
    }

    [Fact]
    public async Task ProtectedRamLoader_ValidateAsync_uploads_and_restores_ram()
    {
        await using var connection = await NetOcdTesting.ConnectAsync();
        // Four words (16 bytes) cover the nine bytes uploaded, so comparing them shows the loader
        // restored the area it used.
        var before = await connection.Memory.ReadBlock32Async(0x2000_0200, 4);

        var result = await new ProtectedRamLoader(connection.Core, connection.Memory).ValidateAsync(0x2000_0200, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });

        Assert.Equal(9, result.ByteCount);
        Assert.Equal(before, await connection.Memory.ReadBlock32Async(0x2000_0200, 4));
    }

    [Fact]
    public async Task FlashAlgorithmRunner_ValidateInitAsync_calls_Init_and_UnInit()
    {
        var algorithm = TargetAlgorithm.Load(StandIn.PackPath, "DEMO-M0A");
        await using var connection = await NetOcdTesting.ConnectAsync();

        var result = await new FlashAlgorithmRunner(connection.Core, connection.Memory).ValidateInitAsync(
            algorithm.Layout, algorithm.Descriptor.Image, algorithm.Device.Algorithm.Start, algorithm.Device.Clock);

        // Both Init and UnInit of the pack's algorithm must return 0.
        Assert.Equal((0u, 0u), (result.InitResult, result.UnInitResult));
    }

    [Fact]
    public async Task FlashAlgorithmRunner_EraseAsync_erases_one_sector()
    {
        var algorithm = TargetAlgorithm.Load(StandIn.PackPath, "DEMO-M0A");
        await using var connection = await NetOcdTesting.ConnectAsync();
        var runner = new FlashAlgorithmRunner(connection.Core, connection.Memory);
        var page = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        // Erases the 0x400 bytes at 0x08000800 and programs one 256-byte page there, so the erase
        // under test has data to remove.
        await runner.ProgramAsync(algorithm.Layout, algorithm.Descriptor.Image, 0x0800_0000, 0,
            [new FlashEraseRequest(0x0800_0800, 0x400)], [new FlashProgramRequest(0x0800_0800, page)], [],
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), false);

        var result = await runner.EraseAsync(algorithm.Layout, algorithm.Descriptor.Image, 0x0800_0000, 0, 0x0800_0800, TimeSpan.FromSeconds(1), false);

        Assert.Equal(new FlashEraseResult(false, 0x0800_0800u, false), result);
        // All 64 words (256 bytes) of that page must read back as 0xFFFFFFFF.
        Assert.All(await connection.Memory.ReadBlock32Async(0x0800_0800, 64), word => Assert.Equal(uint.MaxValue, word));
    }
}

internal static class NetOcdTesting
{
    /// <summary>
    /// Listed once, on first use; the first v2 bulk probe is the one every test connects to.
    /// </summary>
    public static string ProbeUid { get; } = new NetOcdClient().ListProbes().First(p => p.Transport == "CMSIS-DAP v2 (bulk)").UniqueId;

    public static NetOcdConnectionOptions Options() => new() { ProbeUid = ProbeUid };

    public static Task<NetOcdConnection> ConnectAsync() => NetOcdConnection.OpenAsync(Options(), 1_000_000, CancellationToken.None);

    /// <summary>
    /// length must be a multiple of 4: only whole words are read, and BlockCopy throws if length
    /// exceeds the bytes read. Bytes come out in host byte order.
    /// </summary>
    public static async Task<byte[]> ReadFlashAsync(uint address, int length)
    {
        await using var connection = await ConnectAsync();
        var words = await connection.Memory.ReadBlock32Async(address, length / 4);
        var bytes = new byte[length];
        Buffer.BlockCopy(words, 0, bytes, 0, length);
        return bytes;
    }
}
