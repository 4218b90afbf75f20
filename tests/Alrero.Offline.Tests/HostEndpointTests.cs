using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Alrero.Offline.Tests;

/// <summary>The real Program with a temporary content root (and so a temporary device library).</summary>
public sealed class HostFactory : WebApplicationFactory<Program>
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);

    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("alrero-host-").FullName;

    public string Library => Directory.CreateDirectory(Path.Combine(ContentRoot, ".local", "device-library")).FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseContentRoot(ContentRoot).UseWebRoot(Path.Combine(Repo, "001_AlreroOfflineHost", "wwwroot"));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(ContentRoot))
            Directory.Delete(ContentRoot, recursive: true);
    }

    private static string FindRepo(string dir)
        => File.Exists(Path.Combine(dir, "Alrero.Offline.sln")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);
}

public sealed class HostEndpointTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _factory;
    private readonly HttpClient _client;

    public HostEndpointTests(HostFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    [Fact]
    public async Task OnlinePage_IsServedAndTheBarePathRedirects()
    {
        HttpResponseMessage bare = await _client.GetAsync("/online");
        Assert.Equal(HttpStatusCode.Redirect, bare.StatusCode);
        Assert.Equal("/online/", bare.Headers.Location?.OriginalString);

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

    [Fact]
    public async Task FilePicker_WhereNoDialogCanStart_IsNotImplemented()
    {
        // These machines have no zenity (nor any other platform dialog).
        HttpResponseMessage response = await _client.PostAsync("/api/online/files/select", null);
        Assert.Equal(HttpStatusCode.NotImplemented, response.StatusCode);
    }
}
