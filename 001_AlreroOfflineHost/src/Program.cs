/*
 * Registers the device library, one shared libusb transport and a client built on that same
 * instance as singletons, adds online programming, then runs the web host.
 */
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Services.Online;
using Alrero.Offline.Host.Services.Usb;
using Alrero.Offline.Host.Usb;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<DeviceLibrary>();
builder.Services.AddSingleton(_ => new LibUsbAlreroTransport());
builder.Services.AddSingleton(provider => new AlreroClient(provider.GetRequiredService<LibUsbAlreroTransport>()));
builder.Services.AddOnlineProgramming();

WebApplication app = builder.Build();
app.MapOnlineProgramming();
app.Run();
