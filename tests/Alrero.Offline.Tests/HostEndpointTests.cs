using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Alrero.Offline.Host.Services.Online;
using Alrero.Offline.Host.Usb;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Alrero.Offline.Tests;

/// <summary>
/// The real Program with a temporary content root, whose device library holds the stand-in pack.
/// </summary>
public sealed class HostFactory : WebApplicationFactory<Program>
{
    public HostFactory()
    {
        // The ContentRoot initializer has already run here, since property initializers run before
        // the constructor body, so Library resolves under the new temporary folder.
        Directory.CreateDirectory(Library);
        File.Copy(StandIn.PackPath, Path.Combine(Library, Path.GetFileName(StandIn.PackPath)));
    }

    /// <summary>
    /// Each factory gets its own unique folder, which Dispose removes again.
    /// </summary>
    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("alrero-host-").FullName;

    public string Library => Path.Combine(ContentRoot, ".local", "device-library");

    /// <summary>
    /// The web root is found from the pack's location: the folder two levels above the one holding
    /// the pack, then 001_AlreroOfflineHost/wwwroot inside it.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseContentRoot(ContentRoot)
            .UseWebRoot(Path.GetFullPath(Path.Combine(StandIn.PackPath, "../../../001_AlreroOfflineHost/wwwroot")));

    protected override void Dispose(bool disposing)
    {
        // The host is disposed first, so nothing still uses the content root when it is deleted.
        base.Dispose(disposing);
        if (Directory.Exists(ContentRoot))
            Directory.Delete(ContentRoot, recursive: true);
    }
}

/// <summary>
/// Sharing the StandIn collection keeps these tests from running in parallel with the other classes
/// that change StandIn.Bench.
/// </summary>
[Collection("StandIn")]
public sealed class HostEndpointTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;
    private readonly HttpClient _client;

    /// <summary>
    /// xUnit passes in the one HostFactory shared by every test of this class.
    /// </summary>
    public HostEndpointTests(HostFactory factory)
    {
        _factory = factory;
        // Redirects are not followed, so the bare-path test sees the redirect status and its
        // Location header.
        _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    [Fact]
    public async Task OnlinePage_IsServedAndTheBarePathRedirects()
    {
        HttpResponseMessage bare = await _client.GetAsync("/online");
        Assert.Equal(HttpStatusCode.Redirect, bare.StatusCode);
        Assert.Equal("/online/", bare.Headers.Location?.OriginalString);

        // The trailing-slash path serves the page itself, which must use EventSource to follow job
        // events.
        HttpResponseMessage page = await _client.GetAsync("/online/");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("EventSource", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Health_NamesTheApplication()
    {
        JsonElement health = await _client.GetFromJsonAsync<JsonElement>("/api/online/health");
        Assert.Equal("alrero", health.GetProperty("application").GetString());
    }

    /// <summary>
    /// Each row leaves one field empty or invalid. A target of a single space counts as missing,
    /// and the frequency message quotes the rejected text.
    /// </summary>
    [Theory]
    [InlineData("", "DEMO-M0A", "a.hex", "1MHz", "请选择调试器。")]
    [InlineData("probe", " ", "a.hex", "1MHz", "请选择目标芯片。")]
    [InlineData("probe", "DEMO-M0A", "", "1MHz", "请填写固件路径。")]
    [InlineData("probe", "DEMO-M0A", "a.hex", "fast", "调试频率无效：fast")]
    public async Task FlashJob_WithAMissingOrInvalidField_IsABadRequest(
        string probeUid, string target, string firmwarePath, string frequency, string message)
    {
        HttpResponseMessage response = await _client.PostAsJsonAsync("/api/online/jobs/flash",
            new { probeUid, target, firmwarePath, frequency });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(message, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    [Theory]
    [InlineData(null, false)] // no display: zenity would only fail, so it is not started
    [InlineData(":0", true)] // a display, but no zenity on PATH
    public async Task FilePicker_WhereNoDialogCanStart_IsNotImplemented(string? display, bool withoutZenity)
    {
        // Environment variables are process-wide and the in-memory host reads the same ones. The
        // test therefore changes them directly and restores all three afterwards. Pointing PATH at
        // an empty folder makes zenity impossible to find.
        string[] names = ["DISPLAY", "WAYLAND_DISPLAY", "PATH"];
        string?[] saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
        DirectoryInfo emptyPath = Directory.CreateTempSubdirectory("alrero-path-");
        try
        {
            Environment.SetEnvironmentVariable("DISPLAY", display);
            Environment.SetEnvironmentVariable("WAYLAND_DISPLAY", null);
            if (withoutZenity)
                Environment.SetEnvironmentVariable("PATH", emptyPath.FullName);
            HttpResponseMessage response = await _client.PostAsync("/api/online/files/select", null);
            Assert.Equal(HttpStatusCode.NotImplemented, response.StatusCode);
            Assert.StartsWith("无法打开文件选择对话框", (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
        }
        finally
        {
            for (int i = 0; i < names.Length; i++)
                Environment.SetEnvironmentVariable(names[i], saved[i]);
            // The folder was never written to, so a non-recursive delete is enough.
            emptyPath.Delete();
        }
    }

    [Fact]
    public async Task Probes_ReleaseTheOfflineProgrammerAndLeaveOutV1()
    {
        // Opens the offline programmer's own USB connection first, so the listing has a connection
        // to release.
        var transport = _factory.Services.GetRequiredService<LibUsbAlreroTransport>();
        await transport.ConnectAsync();

        ProbeView[] probes = (await _client.GetFromJsonAsync<ProbeView[]>("/api/online/probes"))!;
        Assert.False(transport.IsConnected);
        Assert.Equal("CMSIS-DAP v2 (bulk)", Assert.Single(probes).Transport);
    }

    [Fact]
    public async Task Packs_ListTheLibrarysPackWithItsTargets()
    {
        PackView pack = Assert.Single((await _client.GetFromJsonAsync<PackView[]>("/api/online/packs"))!);
        Assert.Equal(("StandIn.DemoMCU_DFP", "StandIn.DemoMCU_DFP.1.0.0.pack"), (pack.DisplayName, pack.FileName));
        Assert.Equal(["DEMO-M0A", "DEMO-M0B"], pack.Targets);
    }

    [Fact]
    public async Task FlashJob_ReportsItsResultOverTheEventStream_AndResumesAfterLastEventId()
    {
        // Chip erase and compatibility mode override RequestAsync's defaults, so this path is
        // covered too.
        FlashRequest request = await RequestAsync("DEMO-M0A") with { EraseMode = "chip", CompatibilityMode = true };
        HttpResponseMessage created = await _client.PostAsJsonAsync("/api/online/jobs/flash", request);
        Assert.Equal(HttpStatusCode.Accepted, created.StatusCode);
        string id = (await created.Content.ReadFromJsonAsync<FlashJobSnapshot>())!.Id;

        // With no Last-Event-ID the whole stream is read from the start, and its ids must run 0,
        // 1, 2 … without gaps.
        List<(long Id, string Kind, JsonElement Data)> events = await EventsAsync(id, lastEventId: null);
        Assert.Equal(Enumerable.Range(0, events.Count).Select(i => (long)i), events.Select(item => item.Id));
        Assert.Contains(events, item => item.Kind == "progress");
        JsonElement result = events.Single(item => item.Kind == "result").Data;
        // The result reports all 1536 firmware bytes as verified.
        Assert.Equal(Firmware.Length, result.GetProperty("verifiedBytes").GetInt64());
        // The last event carries the final status. When resuming, if the ids are 0 to 9, sending
        // Last-Event-ID 7 must return exactly 8 and 9.
        Assert.Equal("succeeded", events[^1].Data.GetProperty("status").GetString());

        // Last-Event-ID names the last event received: the stream resumes right after it.
        Assert.Equal(events[^2..].Select(item => item.Id), (await EventsAsync(id, events[^3].Id)).Select(item => item.Id));
    }

    [Fact]
    public async Task AutomaticJob_FlashesEachAttachedBoardUntilCancelled()
    {
        // With the detached condition on, the job starts with no board fitted. Each off/on toggle
        // below then stands for fitting and removing one board.
        StandIn.Bench(StandIn.TargetDetached, present: true);
        try
        {
            HttpResponseMessage created = await _client.PostAsJsonAsync("/api/online/jobs/auto", await RequestAsync("DEMO-M0B"));
            string id = (await created.Content.ReadFromJsonAsync<FlashJobSnapshot>())!.Id;
            // The new job is reported as the active one.
            Assert.Equal(id, (await _client.GetFromJsonAsync<FlashJobSnapshot>("/api/online/jobs/active"))!.Id);
            // A second job while one is active is a conflict.
            HttpResponseMessage second = await _client.PostAsJsonAsync("/api/online/jobs/flash", await RequestAsync("DEMO-M0A"));
            Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
            Assert.Contains("已有烧录任务正在运行", await second.Content.ReadAsStringAsync());

            // Attaching a board lets the job flash it, after which it waits for that board's
            // removal. Removing it returns the job to waiting for a target, and attaching again
            // flashes the second board.
            StandIn.Bench(StandIn.TargetDetached, present: false);
            await WaitForAsync(id, job => job.BoardsFlashed == 1 && job.Status == "waiting-removal");
            StandIn.Bench(StandIn.TargetDetached, present: true);
            await WaitForAsync(id, job => job.Status == "waiting-target");
            StandIn.Bench(StandIn.TargetDetached, present: false);
            await WaitForAsync(id, job => job.BoardsFlashed == 2);

            // Cancelling ends the job as cancelled with no error, after which /jobs/active answers
            // 204 No Content.
            Assert.Equal(HttpStatusCode.OK, (await _client.PostAsync($"/api/online/jobs/{id}/cancel", null)).StatusCode);
            FlashJobSnapshot cancelled = await WaitForAsync(id, job => job.FinishedAt is not null);
            Assert.Equal(("cancelled", null), (cancelled.Status, cancelled.Error));
            // Idle again: no active job.
            Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/api/online/jobs/active")).StatusCode);
        }
        finally
        {
            // Leaves the target attached for later tests, whatever the outcome.
            StandIn.Bench(StandIn.TargetDetached, present: false);
        }
    }

    /// <summary>
    /// DEMO-M9 is in no pack. DEMO-M0A becomes ambiguous because the copied pack offers it again
    /// under a second vendor.
    /// </summary>
    [Theory]
    [InlineData("DEMO-M9", "找不到目标芯片")]
    [InlineData("DEMO-M0A", "同时存在于多个 Pack")]
    public async Task FlashJob_WithAnUnknownOrAmbiguousTarget_IsAConflict(string target, string message)
    {
        // A copy of the stand-in pack renamed to another vendor: a second family with the same devices.
        string other = Path.Combine(_factory.Library, "Other.DemoMCU_DFP.1.0.0.pack");
        File.Copy(StandIn.PackPath, other);
        try
        {
            // The archive is disposed at the end of this block, which writes the changed pack to
            // disk before the request reads the library.
            using (ZipArchive zip = ZipFile.Open(other, ZipArchiveMode.Update))
            {
                ZipArchiveEntry pdsc = zip.Entries.Single(entry => entry.FullName.EndsWith(".pdsc"));
                string text;
                using (var reader = new StreamReader(pdsc.Open()))
                    text = reader.ReadToEnd().Replace("<vendor>StandIn<", "<vendor>Other<");
                // The entry is deleted and recreated rather than overwritten. The replacement text
                // is shorter, and writing over the old entry stream would not shorten it.
                pdsc.Delete();
                using var writer = new StreamWriter(zip.CreateEntry(pdsc.FullName).Open());
                writer.Write(text);
            }
            HttpResponseMessage response = await _client.PostAsJsonAsync("/api/online/jobs/flash", await RequestAsync(target));
            Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
            Assert.Contains(message, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }
        finally
        {
            // Removing the copy leaves the library with a single pack again, which the
            // pack-listing test expects.
            File.Delete(other);
        }
    }

    /// <summary>
    /// 1536 bytes of a repeating pattern (index × 7, truncated to a byte), used as every job's
    /// firmware.
    /// </summary>
    private static readonly byte[] Firmware = Enumerable.Range(0, 1536).Select(i => (byte)(i * 7)).ToArray();

    private async Task<FlashRequest> RequestAsync(string target)
    {
        // Each call rewrites the same firmware file, in Intel HEX at 0x08000000.
        string firmwarePath = Path.Combine(_factory.ContentRoot, "firmware.hex");
        File.WriteAllText(firmwarePath, TestHex.Write(0x0800_0000, Firmware));
        // Single throws unless exactly one probe is listed.
        ProbeView probe = (await _client.GetFromJsonAsync<ProbeView[]>("/api/online/probes"))!.Single();
        return new FlashRequest
        {
            ProbeUid = probe.UniqueId, Target = target, FirmwarePath = firmwarePath, Frequency = "4MHz",
            EraseMode = "sector", Verify = true, ResetAfterFlash = true,
        };
    }

    /// <summary>The job's event stream, read to its end (the job's end).</summary>
    private async Task<List<(long Id, string Kind, JsonElement Data)>> EventsAsync(string id, long? lastEventId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/api/online/jobs/{id}/events");
        if (lastEventId is not null)
            request.Headers.Add("Last-Event-ID", lastEventId.ToString());
        // Reading to the end waits until the server closes the stream, which these tests expect
        // once the job finishes.
        string body = await (await _client.SendAsync(request)).Content.ReadAsStringAsync();
        // Events are split on blank lines, and each line on its first ": ", so JSON data
        // containing ": " stays whole. Every event must carry id, event and data each on a single
        // line; otherwise the dictionary or the field lookup throws.
        return body.Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(block => block.Split('\n').Select(line => line.Split(": ", 2)).ToDictionary(pair => pair[0], pair => pair[1]))
            .Select(fields => (long.Parse(fields["id"]), fields["event"], JsonSerializer.Deserialize<JsonElement>(fields["data"])))
            .ToList();
    }

    private async Task<FlashJobSnapshot> WaitForAsync(string id, Func<FlashJobSnapshot, bool> condition)
    {
        // Polls every 100 ms and fails after about 30 seconds (300 retries), naming the job's last
        // status and error.
        for (int attempt = 0; ; attempt++)
        {
            FlashJobSnapshot job = (await _client.GetFromJsonAsync<FlashJobSnapshot>($"/api/online/jobs/{id}"))!;
            if (condition(job))
                return job;
            Assert.True(attempt < 300, $"job {id} stuck in {job.Status}: {job.Error}");
            await Task.Delay(100);
        }
    }
}
