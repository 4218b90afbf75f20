/*
 * Finds CMSIS-DAP probes through libusb and exchanges packets with a v2 probe over its bulk
 * endpoints. Enumerate uses a temporary context to walk the device list, classifying each device
 * from its descriptors and strings into v2 bulk or v1 HID records. An instance keeps only the
 * serial and packet size of the probe it is given. OpenAsync searches again by that serial in its
 * own context and claims the interface. ExchangeAsync then sends one OUT transfer and reads one IN
 * transfer per call, and Close releases the interface, handle and context in reverse order.
 */
using System.Runtime.InteropServices;
using System.Text;
using NetOcd.Abstractions;

namespace NetOcd.Api;

/// <summary>A CMSIS-DAP probe interface found by <see cref="CmsisDapUsbTransport.Enumerate"/>.</summary>
internal sealed record CmsisDapUsbProbe(
    NetOcdProbeInfo Info,
    ushort VendorId,
    ushort ProductId,
    int InterfaceNumber,
    byte EndpointOut,
    byte EndpointIn,
    int PacketSize)
{
    /// <summary>
    /// HID probes are listed, but OpenAsync accepts only a probe whose transport string is the bulk
    /// one.
    /// </summary>
    public bool IsBulk => Info.Transport == CmsisDapUsbTransport.BulkTransport;
}

/// <summary>
/// The CMSIS-DAP v2 transport: one bulk OUT transfer per request and one bulk IN transfer of a
/// whole packet per reply, over libusb.
/// </summary>
internal sealed class CmsisDapUsbTransport : IProbeTransport
{
    /// <summary>
    /// These strings are both the shown transport name and the key IsBulk compares against, so
    /// changing one changes what OpenAsync will open.
    /// </summary>
    public const string BulkTransport = "CMSIS-DAP v2 (bulk)";
    public const string HidTransport = "CMSIS-DAP v1 (HID)";
    /// <summary>
    /// Applies to each bulk transfer; a timeout yields a negative libusb status that Check turns
    /// into an IOException.
    /// </summary>
    private const int TransferTimeoutMs = 5000;
    private readonly string _serial;
    /// <summary>
    /// _context and _handle are zero while closed; OpenAsync and Close test them against zero.
    /// </summary>
    private nint _context;
    private nint _handle;
    /// <summary>
    /// Set by the first matching device in OpenAsync; its endpoints and interface number drive
    /// ExchangeAsync and Close.
    /// </summary>
    private CmsisDapUsbProbe? _probe;

    public CmsisDapUsbTransport(CmsisDapUsbProbe probe)
    {
        // Only the serial is kept from the enumerated record; endpoints and interface come from
        // the fresh search in OpenAsync.
        _serial = probe.Info.UniqueId;
        PacketSize = probe.PacketSize;
    }

    public int PacketSize { get; }

    /// <summary>Finds the v2 probe with this serial again in a fresh context, opens it and claims its interface.</summary>
    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An already open transport is left as it is, so a second call does nothing.
        if (_handle != 0)
        {
            return Task.CompletedTask;
        }

        // Each transport owns its own libusb context, which only Close frees.
        Check(Native.libusb_init(out _context), "libusb_init");
        try
        {
            // The device is opened while the list still holds it.
            var status = 0;
            // The first bulk probe whose serial matches wins; later matches are skipped, even when
            // that first open failed.
            EnumerateIn(_context, (device, probe) =>
            {
                if (_probe is null && probe.IsBulk && probe.Info.UniqueId == _serial)
                {
                    _probe = probe;
                    status = Native.libusb_open(device, out _handle);
                }
            });
            // No bulk interface with this serial was found; the catch below frees the context.
            if (_probe is null)
            {
                throw new IOException($"The CMSIS-DAP v2 probe '{_serial}' is not connected.");
            }

            // Open and claim failures also reach the catch, which undoes whichever steps
            // succeeded.
            Check(status, "libusb_open");
            Check(Native.libusb_claim_interface(_handle, _probe.InterfaceNumber), "libusb_claim_interface");
        }
        catch
        {
            Close();
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the request, reads one whole packet, and copies as much of it as the response buffer
    /// holds; returns the number of bytes copied.
    /// </summary>
    public Task<int> ExchangeAsync(ReadOnlyMemory<byte> request, Memory<byte> response, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_handle == 0 || _probe is null)
        {
            throw new InvalidOperationException("The CMSIS-DAP USB transport is not open.");
        }

        // The request is copied into a managed array because the native call takes byte[]; it goes
        // out as one transfer with no splitting at PacketSize.
        var payload = request.ToArray();
        Check(Native.libusb_bulk_transfer(_handle, _probe.EndpointOut, payload, payload.Length, out _, TransferTimeoutMs),
            "CMSIS-DAP bulk OUT");
        // A whole packet is always requested. For example, with PacketSize 512, a 512-byte reply
        // and a 64-byte response buffer, 64 bytes are copied and 64 is returned.
        var packet = new byte[PacketSize];
        Check(Native.libusb_bulk_transfer(_handle, _probe.EndpointIn, packet, packet.Length, out var received, TransferTimeoutMs),
            "CMSIS-DAP bulk IN");
        var count = Math.Min(received, response.Length);
        packet.AsSpan(0, count).CopyTo(response.Span);
        return Task.FromResult(count);
    }

    /// <summary>
    /// Close zeroes its handles, so disposing twice does nothing more.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }

    /// <summary>Every CMSIS-DAP interface (v2 bulk or v1 HID) on USB.</summary>
    public static IReadOnlyList<CmsisDapUsbProbe> Enumerate()
    {
        // The records returned hold only descriptor data, no device pointers, so they stay usable
        // after libusb_exit.
        Check(Native.libusb_init(out var context), "libusb_init");
        try
        {
            return EnumerateIn(context, null);
        }
        finally
        {
            Native.libusb_exit(context);
        }
    }

    /// <summary>
    /// Frees in reverse order of OpenAsync: interface, then handle, then context.
    /// </summary>
    private void Close()
    {
        if (_handle != 0)
        {
            if (_probe is not null)
            {
                // A failed release is ignored so the handle and context are still freed.
                _ = Native.libusb_release_interface(_handle, _probe.InterfaceNumber);
            }
            Native.libusb_close(_handle);
            _handle = 0;
        }

        if (_context != 0)
        {
            Native.libusb_exit(_context);
            _context = 0;
        }
    }

    /// <summary>
    /// Classifies every device in the context, handing each probe and its device to visit while
    /// the device list is still held.
    /// </summary>
    private static List<CmsisDapUsbProbe> EnumerateIn(nint context, Action<nint, CmsisDapUsbProbe>? visit)
    {
        // A negative count is a libusb error code; otherwise it is the number of device pointers
        // in the list.
        var count = Native.libusb_get_device_list(context, out var list);
        if (count < 0)
        {
            throw new IOException($"libusb_get_device_list failed: {count}");
        }

        var probes = new List<CmsisDapUsbProbe>();
        try
        {
            for (var index = 0; index < count; index++)
            {
                // The list is an array of device pointers, read one pointer width apart.
                var device = Marshal.ReadIntPtr(list, index * IntPtr.Size);
                var probe = Classify(device);
                if (probe is not null)
                {
                    probes.Add(probe);
                    visit?.Invoke(device, probe);
                }
            }
        }
        finally
        {
            // Passing 1 drops the list's reference to each device, so no device pointer from it is
            // used afterwards.
            Native.libusb_free_device_list(list, 1);
        }

        return probes;
    }

    private static CmsisDapUsbProbe? Classify(nint device)
    {
        // The 18-byte USB device descriptor: idVendor at 8, idProduct at 10, and the manufacturer,
        // product and serial string indexes at 14, 15 and 16.
        var descriptor = new byte[18];
        // A device whose descriptors cannot be read is skipped rather than failing the whole
        // enumeration.
        if (Native.libusb_get_device_descriptor(device, descriptor) != 0 ||
            Native.libusb_get_active_config_descriptor(device, out var config) != 0)
        {
            return null;
        }

        // Candidates are found from the descriptors alone, so only devices that may be probes
        // are opened to read their strings.
        var candidates = new List<(byte Number, byte Class, byte StringIndex, byte Out, byte In, int PacketSize)>();
        try
        {
            // These offsets read libusb's config descriptor struct: bNumInterfaces at 4 and the
            // interface array pointer at 16.
            int interfaceCount = Marshal.ReadByte(config, 4);
            var interfaces = Marshal.ReadIntPtr(config, 16);
            for (var i = 0; i < interfaceCount; i++)
            {
                // Each interface entry is 16 bytes: the alternate-setting array pointer, then its
                // count at 8; an interface without settings is skipped.
                var usbInterface = interfaces + i * 16;
                var settings = Marshal.ReadIntPtr(usbInterface, 0);
                if (Marshal.ReadInt32(usbInterface, 8) < 1)
                {
                    continue;
                }

                // Only the first alternate setting is looked at.
                var number = Marshal.ReadByte(settings, 2);
                // Interface descriptor fields: the number is at 2, the endpoint count at 4, the
                // class at 5, the string index at 8 and the endpoint array at 16.
                int endpointCount = Marshal.ReadByte(settings, 4);
                var interfaceClass = Marshal.ReadByte(settings, 5);
                var stringIndex = Marshal.ReadByte(settings, 8);
                var endpoints = Marshal.ReadIntPtr(settings, 16);
                byte endpointOut = 0, endpointIn = 0;
                var packetSize = 0;
                for (var e = 0; e < endpointCount; e++)
                {
                    // Each endpoint entry is 32 bytes; attribute bits 0–1 equal to 2 mean bulk, so
                    // interrupt and control endpoints are skipped.
                    var endpoint = endpoints + e * 32;
                    var address = Marshal.ReadByte(endpoint, 2);
                    if ((Marshal.ReadByte(endpoint, 3) & 0x03) != 0x02)
                    {
                        continue;
                    }
                    // Bit 7 of the address marks IN: 0x81 is IN endpoint 1 and 0x01 is OUT
                    // endpoint 1. A later bulk endpoint overwrites an earlier one of the same
                    // direction.
                    if ((address & 0x80) != 0)
                    {
                        endpointIn = address;
                        // wMaxPacketSize of the IN endpoint becomes the size of each reply read.
                        packetSize = (ushort)Marshal.ReadInt16(endpoint, 4);
                    }
                    else
                    {
                        endpointOut = address;
                    }
                }

                // A v2 candidate needs vendor class 0xFF, a string to check and both bulk
                // endpoints; HID class 0x03 is kept with zero endpoints, since its interrupt
                // endpoints were skipped.
                var bulk = interfaceClass == 0xFF && stringIndex != 0 && endpointIn != 0 && endpointOut != 0;
                if (bulk || interfaceClass == 0x03)
                {
                    candidates.Add((number, interfaceClass, stringIndex, endpointOut, endpointIn, packetSize));
                }
            }
        }
        finally
        {
            Native.libusb_free_config_descriptor(config);
        }

        // Devices without candidates are never opened; one libusb cannot open is left out.
        if (candidates.Count == 0 || Native.libusb_open(device, out var handle) != 0)
        {
            return null;
        }

        try
        {
            // Read through the open handle, using the string indexes from the device descriptor.
            var vendor = ReadString(handle, descriptor[14]);
            var product = ReadString(handle, descriptor[15]);
            var serial = ReadString(handle, descriptor[16]);
            foreach (var candidate in candidates)
            {
                var name = ReadString(handle, candidate.StringIndex);
                // A bulk interface qualifies by its own string; a HID one qualifies by product and
                // interface string together. For example, product "X CMSIS-DAP" with an unnamed
                // interface gives HID. The first qualifying candidate is returned.
                string? transport = candidate.Class == 0xFF
                    ? name.Contains("CMSIS-DAP", StringComparison.Ordinal) ? BulkTransport : null
                    : (product + " " + name).Contains("CMSIS-DAP", StringComparison.Ordinal) ? HidTransport : null;
                if (transport is not null)
                {
                    return new CmsisDapUsbProbe(
                        new NetOcdProbeInfo(serial, vendor, product, transport),
                        BitConverter.ToUInt16(descriptor, 8),
                        BitConverter.ToUInt16(descriptor, 10),
                        candidate.Number,
                        candidate.Out,
                        candidate.In,
                        candidate.PacketSize);
                }
            }
            // None of the candidates named CMSIS-DAP, so the device is not a probe.
            return null;
        }
        finally
        {
            Native.libusb_close(handle);
        }
    }

    private static string ReadString(nint handle, byte index)
    {
        // Index 0 means there is no such string, so none is requested.
        if (index == 0)
        {
            return "";
        }

        var buffer = new byte[256];
        // A negative length is a libusb error, returned here as an empty string.
        var length = Native.libusb_get_string_descriptor_ascii(handle, index, buffer, buffer.Length);
        return length > 0 ? Encoding.ASCII.GetString(buffer, 0, length) : "";
    }

    /// <summary>
    /// Only negative statuses fail; zero and positive values pass.
    /// </summary>
    private static void Check(int status, string operation)
    {
        if (status < 0)
        {
            throw new IOException($"{operation} failed: libusb error {status}.");
        }
    }

    private static class Native
    {
        /// <summary>
        /// The name every DllImport uses; Resolve maps it to the platform's file.
        /// </summary>
        private const string LibraryName = "libusb-1.0";

        static Native()
        {
            // Registered once for this assembly before the first P/Invoke binds.
            NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
        }

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_init(out nint context);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_exit(nint context);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint libusb_get_device_list(nint context, out nint list);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_free_device_list(nint list, int unrefDevices);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_device_descriptor(nint device, byte[] descriptor);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_active_config_descriptor(nint device, out nint config);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_free_config_descriptor(nint config);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_open(nint device, out nint handle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_close(nint handle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_get_string_descriptor_ascii(nint handle, byte index, byte[] data, int length);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_claim_interface(nint handle, int interfaceNumber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_release_interface(nint handle, int interfaceNumber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_bulk_transfer(nint handle, byte endpoint, byte[] data, int length,
            out int transferred, uint timeout);

        /// <summary>
        /// Returning zero, for other names or when no candidate loads, hands the load back to the
        /// runtime's default search.
        /// </summary>
        private static IntPtr Resolve(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName != LibraryName)
                return IntPtr.Zero;
            // The versioned soname or dylib comes first, since many systems install only that
            // name without the development symlink.
            var candidates = OperatingSystem.IsWindows() ? new[] { "libusb-1.0.dll" } : OperatingSystem.IsMacOS() ? new[] { "libusb-1.0.0.dylib", "libusb-1.0.dylib" } : new[] { "libusb-1.0.so.0", "libusb-1.0.so" };
            // The first candidate that loads is used.
            foreach (var candidate in candidates)
                if (NativeLibrary.TryLoad(candidate, assembly, searchPath, out var handle))
                    return handle;
            return IntPtr.Zero;
        }
    }
}
