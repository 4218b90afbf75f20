/*
 * Opens one USB device by a fixed vendor and product id through libusb, claims interface 0, and
 * moves bytes over a pair of bulk endpoints. Every public operation first takes a single-slot
 * semaphore, so connect, check, write, read and disconnect never overlap, and the NoLock helpers
 * assume their caller already holds it. The shared state is the libusb context and device handle.
 * ConnectAsync sets both, and CloseConnectionNoLock clears both on an explicit disconnect, a
 * failed claim, a vanished device or a no-device transfer status. Each transfer is passed to the
 * optional traffic log before its status is checked.
 */
using System.Runtime.InteropServices;

namespace Alrero.Offline.Host.Usb;

public sealed class LibUsbAlreroTransport(UsbTrafficLog? trafficLog = null) : IAlreroTransport, IAsyncDisposable
{
    /// <summary>
    /// Capacity 1 makes this an awaitable mutual-exclusion lock around every libusb call that uses
    /// _handle or _context.
    /// </summary>
    private readonly SemaphoreSlim _ioLock = new(1, 1);
    /// <summary>
    /// Both native pointers are zero while disconnected; IsConnected looks only at _handle.
    /// </summary>
    private nint _context;
    private nint _handle;
    public const ushort VendorId = 0x2e3c;
    public const ushort ProductId = 0x5740;
    public const int InterfaceNumber = 0;
    public const byte EndpointOut = 0x03;
    /// <summary>
    /// Bit 7 of a USB endpoint address marks the IN direction, so 0x83 is the IN counterpart of OUT
    /// endpoint 0x03, both being endpoint number 3.
    /// </summary>
    public const byte EndpointIn = 0x83;

    public bool IsConnected => _handle != IntPtr.Zero;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            // A second call while already connected returns without opening the device again.
            if (IsConnected)
                return;

            var initStatus = Native.libusb_init(out _context);
            if (initStatus != 0)
                throw new IOException($"libusb_init failed: {initStatus}");

            _handle = Native.libusb_open_device_with_vid_pid(_context, VendorId, ProductId);
            if (_handle == IntPtr.Zero)
            {
                // The open failed, so the context created just above is released and zeroed,
                // keeping both fields in the disconnected state.
                Native.libusb_exit(_context);
                _context = IntPtr.Zero;
                throw new IOException(
                    $"Alrero USB device {VendorId:X4}:{ProductId:X4} was not found or cannot be opened.");
            }

            // Lets libusb detach a kernel driver bound to the interface when it is claimed; the
            // return value is ignored.
            Native.libusb_set_auto_detach_kernel_driver(_handle, 1);
            var claimStatus = Native.libusb_claim_interface(_handle, InterfaceNumber);
            if (claimStatus != 0)
            {
                // The interface was never claimed, so the handle is closed and the context exited
                // without a release call.
                CloseConnectionNoLock(releaseInterface: false);
                throw new IOException($"libusb_claim_interface({InterfaceNumber}) failed: {claimStatus}");
            }
        }
        finally
        {
            _ioLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        await _ioLock.WaitAsync();
        try
        {
            CloseConnectionNoLock(releaseInterface: true);
        }
        finally
        {
            _ioLock.Release();
        }
    }

    public async Task<bool> CheckConnectionAsync(CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            if (!IsConnected)
                return false;

            // Presence is tested by looking for this handle's device pointer among the devices
            // libusb enumerates right now; a non-negative result is the list length.
            var device = Native.libusb_get_device(_handle);
            var result = Native.libusb_get_device_list(_context, out var list);
            if (result < 0)
                throw new IOException($"libusb_get_device_list failed: {result}");

            var found = false;
            try
            {
                for (var i = 0; i < result; i++)
                {
                    // The list is an array of device pointers, so entry i sits at byte offset i
                    // times the pointer size, with checked guarding that multiplication.
                    if (Marshal.ReadIntPtr(list, checked(i * IntPtr.Size)) != device)
                        continue;

                    found = true;
                    break;
                }
            }
            finally
            {
                // Frees the list and unreferences its devices from the finally, so the list is
                // freed even if the scan throws.
                Native.libusb_free_device_list(list, 1);
            }

            // A device that is no longer listed counts as unplugged: the connection is torn down
            // without releasing the interface, and later calls see IsConnected as false.
            if (!found)
                CloseConnectionNoLock(releaseInterface: false);

            return found;
        }
        finally
        {
            _ioLock.Release();
        }
    }

    public async Task WriteAsync(ReadOnlyMemory<byte> data, int timeoutMs, CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            EnsureConnected();
            // The native call takes a byte[], so the caller's memory is copied into a fresh array.
            var payload = data.ToArray();
            var status = Native.libusb_bulk_transfer(_handle, EndpointOut, payload, payload.Length,
                out var transferred, checked((uint)timeoutMs));
            // Logs only the bytes actually sent, clamped to the array bounds. Logging comes before
            // the status checks, so failed transfers are recorded too.
            trafficLog?.Record(EndpointOut, payload.AsSpan(0, Math.Clamp(transferred, 0, payload.Length)), payload.Length, status);
            // A no-device status closes the connection before throwing, so the caller must connect
            // again.
            ThrowIfDisconnectedNoLock(status, "OUT");
            if (status != 0)
                throw new IOException($"USB bulk OUT failed: {status}");
            // Even with status 0, sending fewer bytes than requested is reported as an error.
            if (transferred != payload.Length)
                throw new IOException($"USB bulk OUT short transfer: {transferred}/{payload.Length}");
        }
        finally
        {
            _ioLock.Release();
        }
    }

    public async Task<int> ReadAsync(Memory<byte> buffer, int timeoutMs, CancellationToken cancellationToken = default)
    {
        await _ioLock.WaitAsync(cancellationToken);
        try
        {
            EnsureConnected();
            // The buffer length sets the maximum read size; libusb fills a fresh array that is
            // copied out afterward.
            var temporary = new byte[buffer.Length];
            var status = Native.libusb_bulk_transfer(_handle, EndpointIn, temporary, temporary.Length,
                out var transferred, checked((uint)timeoutMs));
            trafficLog?.Record(EndpointIn, temporary.AsSpan(0, Math.Clamp(transferred, 0, temporary.Length)), temporary.Length, status);
            ThrowIfDisconnectedNoLock(status, "IN");
            // A timeout is not an error here: the method returns however many bytes arrived, which
            // may be 0.
            if (status != 0 && status != Native.LibUsbErrorTimeout)
                throw new IOException($"USB bulk IN failed: {status}");
            // Only the received prefix is copied, so bytes of buffer past transferred keep their
            // old contents.
            temporary.AsSpan(0, transferred).CopyTo(buffer.Span);
            return transferred;
        }
        finally
        {
            _ioLock.Release();
        }
    }

    private void EnsureConnected()
    {
        if (!IsConnected)
            throw new InvalidOperationException("Alrero USB device is not connected.");
    }

    /// <summary>
    /// Handles only the no-device status (-4); any other status returns so the caller can apply its
    /// own checks.
    /// </summary>
    private void ThrowIfDisconnectedNoLock(int result, string direction)
    {
        if (result != Native.LibUsbErrorNoDevice)
            return;
        CloseConnectionNoLock(releaseInterface: false);
        throw new IOException($"Alrero USB device disconnected during bulk {direction} transfer (libusb {result}).");
    }

    /// <summary>
    /// Zeroes both fields before freeing the native objects, and does nothing if already closed.
    /// Callers pass releaseInterface false when the interface was never claimed or the device is
    /// gone. The caller must hold _ioLock.
    /// </summary>
    private void CloseConnectionNoLock(bool releaseInterface)
    {
        var handle = _handle;
        var context = _context;
        _handle = IntPtr.Zero;
        _context = IntPtr.Zero;
        if (handle != IntPtr.Zero)
        {
            if (releaseInterface)
                _ = Native.libusb_release_interface(handle, InterfaceNumber);
            Native.libusb_close(handle);
        }
        if (context != IntPtr.Zero)
            Native.libusb_exit(context);
    }

    /// <summary>
    /// The semaphore is disposed only after DisconnectAsync has taken and released it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _ioLock.Dispose();
    }

    private static class Native
    {
        public const int LibUsbErrorTimeout = -7;
        public const int LibUsbErrorNoDevice = -4;
        private const string LibraryName = "libusb-1.0";

        static Native()
        {
            // The static constructor runs before the first call to any import below, so the
            // resolver is in place for every native call.
            NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
        }

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_init(out nint context);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_exit(nint context);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint libusb_open_device_with_vid_pid(nint context, ushort vendorId, ushort productId);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_claim_interface(nint handle, int interfaceNumber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_release_interface(nint handle, int interfaceNumber);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_set_auto_detach_kernel_driver(nint handle, int enable);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint libusb_get_device(nint handle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint libusb_get_device_list(nint context, out nint list);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_free_device_list(nint list, int unrefDevices);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int libusb_bulk_transfer(nint handle, byte endpoint, byte[] data, int length,
            out int transferred, uint timeout);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void libusb_close(nint handle);

        private static IntPtr Resolve(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Returning zero for other library names leaves them to the runtime's default probing.
            if (libraryName != LibraryName)
                return IntPtr.Zero;
            // On macOS and Linux the versioned file name is tried before the unversioned one, e.g.
            // libusb-1.0.so.0 before libusb-1.0.so.
            var candidates = OperatingSystem.IsWindows() ? new[] { "libusb-1.0.dll" } : OperatingSystem.IsMacOS() ? new[] { "libusb-1.0.0.dylib", "libusb-1.0.dylib" } : new[] { "libusb-1.0.so.0", "libusb-1.0.so" };
            foreach (var candidate in candidates)
                if (NativeLibrary.TryLoad(candidate, assembly, searchPath, out var handle))
                    return handle;
            // If no candidate loads, the runtime falls back to its default lookup for libusb-1.0.
            return IntPtr.Zero;
        }
    }
}
