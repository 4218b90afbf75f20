/*
 * Registers the online-programming services and exposes them as minimal-API HTTP endpoints: the
 * static page, health, probe and pack listings, a native file picker, and flash jobs. Jobs are
 * started through FlashJobManager after request validation. They are then followed either by
 * polling a snapshot or through a server-sent event stream that resumes from a cursor. Failures
 * map to distinct status codes: 400 for validation, 409 for start failures, 503 for probe
 * enumeration and 501 for the picker.
 */
namespace Alrero.Offline.Host.Services.Online;

using Alrero.Offline.Host.Services.Usb;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

public static class OnlineEndpoints
{
    /// <summary>
    /// All are singletons, so job state and the picker's remembered directory last for the whole
    /// process; the directory file sits in .local under the content root.
    /// </summary>
    public static IServiceCollection AddOnlineProgramming(this IServiceCollection services)
    {
        services.AddSingleton<INetOcdService, NetOcdService>();
        services.AddSingleton<PackCatalog>();
        services.AddSingleton<FlashJobManager>();
        services.AddSingleton(provider => new FilePickerDirectoryStore(
            Path.Combine(provider.GetRequiredService<IWebHostEnvironment>().ContentRootPath, ".local", "hex-picker-directory.txt"),
            provider.GetRequiredService<ILogger<FilePickerDirectoryStore>>()));
        services.AddSingleton<SystemFilePicker>();
        return services;
    }
    public static void MapOnlineProgramming(this WebApplication app)
    {
        app.MapGet("/online/", (HttpRequest request, IWebHostEnvironment environment) =>
        {
            // A request whose path lacks the trailing slash is redirected to /online/, so the page
            // is served only at the slash form.
            if (!(request.Path.Value?.EndsWith('/') ?? false))
            {
                return Results.Redirect("/online/");
            }

            return Results.File(Path.Combine(environment.WebRootPath, "online", "index.html"), "text/html; charset=utf-8");
        });

        // Keep the platform endpoints different from the NetOCD-compatible
        // HTTP service's /api/probes endpoint when sharing one local port.
        RouteGroupBuilder api = app.MapGroup("/api/online");
        // The version falls back to "development" when the assembly carries none.
        api.MapGet("/health", () => Results.Ok(new
        {
            application = "alrero",
            version = typeof(OnlineEndpoints).Assembly.GetName().Version?.ToString() ?? "development",
            transport = "NetOCD",
        }));

        api.MapGet("/probes", ListProbesAsync);
        api.MapGet("/packs", (PackCatalog catalog) => Results.Ok(catalog.GetPacks()));
        // The picker is reachable both at the root /api/files/select path and inside the
        // /api/online group, and both routes share one handler.
        app.MapPost("/api/files/select", SelectHexFileAsync);
        api.MapPost("/files/select", SelectHexFileAsync);

        api.MapGet("/jobs/active", (FlashJobManager jobs) => jobs.GetActive() is { } active
            ? Results.Ok(active.Snapshot())
            : Results.NoContent());

        api.MapGet("/jobs/{id}", (string id, FlashJobManager jobs) =>
            jobs.TryGet(id, out FlashJob? job) ? Results.Ok(job.Snapshot()) : Results.NotFound());

        api.MapPost("/jobs/flash", (FlashRequest request, FlashJobManager jobs) =>
            CreateJob(request, jobs, automatic: false));

        api.MapPost("/jobs/auto", (FlashRequest request, FlashJobManager jobs) =>
            CreateJob(request, jobs, automatic: true));

        api.MapPost("/jobs/{id}/cancel", (string id, FlashJobManager jobs) =>
            jobs.Cancel(id) ? Results.Ok(new { id, status = "cancelling" }) : Results.NotFound());

        api.MapGet("/jobs/{id}/events", async (string id, HttpContext context, FlashJobManager jobs) =>
        {
            if (!jobs.TryGet(id, out FlashJob? job))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }

            context.Response.Headers.CacheControl = "no-cache";
            context.Response.Headers.Connection = "keep-alive";
            context.Response.ContentType = "text/event-stream";
            long cursor = 0;
            // Resumes a reconnecting client: with a Last-Event-ID of 7 the cursor starts at 8,
            // while a missing or non-numeric header leaves it at 0.
            if (long.TryParse(context.Request.Headers["Last-Event-ID"], out long lastEventId))
            {
                cursor = lastEventId + 1;
            }

            // Ends when the client disconnects; the writes, the flush and the delay all take
            // RequestAborted, so an abort also cancels whichever of them is pending.
            while (!context.RequestAborted.IsCancellationRequested)
            {
                // The job is polled every 100 ms, and the cursor always holds the id after the
                // last event written, so no event is sent twice on one connection.
                IReadOnlyList<JobEvent> events = job.EventsAfter(cursor);
                foreach (JobEvent item in events)
                {
                    await context.Response.WriteAsync(
                        $"id: {item.Id}\nevent: {item.Kind}\ndata: {item.Json}\n\n",
                        context.RequestAborted);
                    cursor = item.Id + 1;
                }
                if (events.Count > 0)
                {
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
                // The stream closes only after a pass that finds the job finished and nothing left
                // to send, so events queued just before completion still go out.
                if (job.IsFinished && events.Count == 0)
                {
                    break;
                }
                await Task.Delay(100, context.RequestAborted);
            }
        });
    }

    public static async Task<IResult> ListProbesAsync(
        AlreroClient client,
        INetOcdService netOcd,
        ILogger<NetOcdService> logger)
    {
        try
        {
            // The offline USB connection is always dropped before enumerating, but the release is
            // logged only when a connection was actually open.
            bool wasConnected = client.IsConnected;
            await client.DisconnectAsync();
            if (wasConnected)
            {
                logger.LogInformation("已释放脱机 USB 连接，开始枚举 CMSIS-DAP v2 调试器。");
            }
            return Results.Ok(netOcd.ListProbes());
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "CMSIS-DAP 调试器枚举失败。");
            return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// A null path gives 204 with no body, and any exception from the picker is reported as 501
    /// with its message.
    /// </summary>
    private static async Task<IResult> SelectHexFileAsync(SystemFilePicker picker, CancellationToken token)
    {
        try
        {
            string? path = await picker.SelectHexFileAsync(token);
            return path is null ? Results.NoContent() : Results.Ok(new { path, name = Path.GetFileName(path) });
        }
        catch (Exception ex)
        {
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status501NotImplemented);
        }
    }

    private static IResult CreateJob(FlashRequest request, FlashJobManager jobs, bool automatic)
    {
        string? validationError = request.Validate();
        if (validationError is not null)
        {
            return Results.BadRequest(new { message = validationError });
        }

        try
        {
            // The job receives the automatic flag from the route and an absolute firmware path,
            // and keeps the bare file name separately.
            FlashJob job = jobs.Start(request with
            {
                Automatic = automatic,
                FirmwarePath = Path.GetFullPath(request.FirmwarePath),
                FirmwareName = Path.GetFileName(request.FirmwarePath),
            });
            return Results.Accepted("/api/online/jobs/" + job.Id, job.Snapshot());
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException or IOException)
        {
            return Results.Conflict(new { message = ex.Message });
        }
    }
}
