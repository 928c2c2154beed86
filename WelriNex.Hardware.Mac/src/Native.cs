/*
 * Reads macOS hardware figures through native calls into CoreFoundation, IOKit and libSystem.
 * ReadTemperatures builds a matching dictionary, asks an IOHID event system client for the
 * services that match it, and pairs each service's Product string with the temperature event it
 * reports. ReadCpuTicks gets per-CPU tick counters from host_processor_info, turns them into busy
 * and total counts, and then frees the buffer the kernel returned. ReadUsedMemory fetches 64-bit
 * VM statistics and converts a sum of page counts to bytes. The three readers share only the
 * constants and imports, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WelriNex.Hardware.Mac;

[SupportedOSPlatform("macos")]
internal static partial class Native
{
    const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    const string LibSystem = "/usr/lib/libSystem.dylib";
    const uint Utf8 = 0x08000100;
    const int CFNumberSInt32Type = 3;
    const int TemperatureEvent = 15;
    const int TemperatureField = 15 << 16;
    const int ProcessorCpuLoadInfo = 2;
    const int HostVmInfo64 = 4;

    [LibraryImport(CoreFoundation)]
    private static partial nint CFStringCreateWithCString(nint alloc, [MarshalAs(UnmanagedType.LPUTF8Str)] string str, uint encoding);
    [LibraryImport(CoreFoundation)]
    private static partial nint CFNumberCreate(nint alloc, int type, ref int value);
    [LibraryImport(CoreFoundation)]
    private static unsafe partial nint CFDictionaryCreate(nint alloc, nint* keys, nint* values, nint count, nint keyCallbacks, nint valueCallbacks);
    [LibraryImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static unsafe partial bool CFStringGetCString(nint str, byte* buffer, nint size, uint encoding);
    [LibraryImport(CoreFoundation)]
    private static partial nint CFArrayGetCount(nint array);
    [LibraryImport(CoreFoundation)]
    private static partial nint CFArrayGetValueAtIndex(nint array, nint index);
    [LibraryImport(CoreFoundation)]
    internal static partial void CFRelease(nint obj);

    [LibraryImport(IOKit)]
    private static partial nint IOHIDEventSystemClientCreate(nint allocator);
    [LibraryImport(IOKit)]
    private static partial int IOHIDEventSystemClientSetMatching(nint client, nint matching);
    [LibraryImport(IOKit)]
    private static partial nint IOHIDEventSystemClientCopyServices(nint client);
    [LibraryImport(IOKit)]
    private static partial nint IOHIDServiceClientCopyProperty(nint service, nint key);
    [LibraryImport(IOKit)]
    private static partial nint IOHIDServiceClientCopyEvent(nint service, long type, int options, long timestamp);
    [LibraryImport(IOKit)]
    private static partial double IOHIDEventGetFloatValue(nint hidEvent, int field);

    [LibraryImport(LibSystem)]
    private static partial uint mach_host_self();
    [LibraryImport(LibSystem)]
    private static partial int host_processor_info(uint host, int flavor, out uint processorCount, out nint info, out uint infoCount);
    [LibraryImport(LibSystem)]
    private static unsafe partial int host_statistics64(uint host, int flavor, VmStatistics64* info, ref uint count);
    [LibraryImport(LibSystem)]
    private static partial int vm_deallocate(uint task, nint address, nuint size);

    /// <summary>
    /// Every CoreFoundation object this method creates is released in the finally block, whichever
    /// return is taken. This includes the keys and values, which the dictionary keeps its own
    /// references to through the kCFType callbacks.
    /// </summary>
    internal static unsafe List<(string Name, double Celsius)> ReadTemperatures()
    {
        var results = new List<(string, double)>();
        var cf = NativeLibrary.Load(CoreFoundation);
        // These callback symbols are exported data, not functions, so GetExport returns the
        // address of each callbacks structure, which is what CFDictionaryCreate expects.
        var keyCallbacks = NativeLibrary.GetExport(cf, "kCFTypeDictionaryKeyCallBacks");
        var valueCallbacks = NativeLibrary.GetExport(cf, "kCFTypeDictionaryValueCallBacks");
        int page = 0xff00;
        int usage = 5;
        nint* keys = stackalloc nint[2], values = stackalloc nint[2];
        keys[0] = CFString("PrimaryUsagePage"); keys[1] = CFString("PrimaryUsage");
        values[0] = CFNumberCreate(nint.Zero, CFNumberSInt32Type, ref page);
        values[1] = CFNumberCreate(nint.Zero, CFNumberSInt32Type, ref usage);
        var matching = CFDictionaryCreate(nint.Zero, keys, values, 2, keyCallbacks, valueCallbacks);
        var product = CFString("Product");
        var client = IOHIDEventSystemClientCreate(nint.Zero);
        nint services = nint.Zero;
        try
        {
            // Returning here still runs the finally block, so the matching dictionary, the Product
            // key and the dictionary's keys and values are released.
            if (client == nint.Zero) return results;
            IOHIDEventSystemClientSetMatching(client, matching);
            services = IOHIDEventSystemClientCopyServices(client);
            if (services == nint.Zero) return results;
            for (nint i = 0, count = CFArrayGetCount(services); i < count; i++)
            {
                // The service comes from a Get call and is not owned here, so it is not released.
                // The copied name and event are owned, and each is released right after use.
                var service = CFArrayGetValueAtIndex(services, i);
                var nameRef = IOHIDServiceClientCopyProperty(service, product);
                var name = ToString(nameRef);
                if (nameRef != nint.Zero) CFRelease(nameRef);
                var ev = IOHIDServiceClientCopyEvent(service, TemperatureEvent, 0, 0);
                if (ev == nint.Zero) continue;
                var value = IOHIDEventGetFloatValue(ev, TemperatureField);
                CFRelease(ev);
                // Services whose name could not be read are dropped, as are readings outside the
                // open range 0 to 150. For example, 45.5 is kept, while 0 and 150 are both
                // dropped.
                if (name is not null && value is > 0 and < 150) results.Add((name, value));
            }
            return results;
        }
        finally
        {
            if (services != nint.Zero) CFRelease(services);
            if (client != nint.Zero) CFRelease(client);
            CFRelease(matching); CFRelease(product);
            for (int i = 0; i < 2; i++)
            {
                CFRelease(keys[i]);
                CFRelease(values[i]);
            }
        }
    }

    static nint CFString(string s) => CFStringCreateWithCString(nint.Zero, s, Utf8);
    /// <summary>
    /// Returns null for a zero handle, or when CFStringGetCString fails, for instance because the
    /// text plus its terminator does not fit in 256 bytes. Otherwise it decodes the bytes up to the
    /// first zero. "CPU" fills bytes 0 to 2, so IndexOf finds the terminator at 3 and three bytes
    /// are decoded.
    /// </summary>
    static unsafe string? ToString(nint cfString)
    {
        if (cfString == nint.Zero) return null;
        byte* buffer = stackalloc byte[256];
        if (!CFStringGetCString(cfString, buffer, 256, Utf8)) return null;
        return System.Text.Encoding.UTF8.GetString(buffer, new ReadOnlySpan<byte>(buffer, 256).IndexOf((byte)0));
    }
    // Ticks per CPU: user(0), system(1), idle(2), nice(3).
    internal static unsafe (ulong Load, ulong Total)[] ReadCpuTicks()
    {
        // A non-zero kernel return yields an empty array and skips the finally, since no buffer
        // was handed out. On success, info holds four uints per CPU and count is the total number
        // of uints.
        if (host_processor_info(mach_host_self(), ProcessorCpuLoadInfo, out var cpuCount, out var info, out var count) != 0) return [];
        try
        {
            var result = new (ulong Load, ulong Total)[(int)cpuCount];
            var ticks = (uint*)info;
            for (int i = 0; i < (int)cpuCount; i++)
            {
                var user = (ulong)ticks[i * 4]; var system = (ulong)ticks[i * 4 + 1];
                var idle = (ulong)ticks[i * 4 + 2]; var nice = (ulong)ticks[i * 4 + 3];
                // Load leaves out idle time. With user 100, system 50, idle 800 and nice 10, the
                // pair is (160, 960). These are cumulative counters, so usage comes from the
                // difference between two samples.
                result[i] = (user + system + nice, user + system + idle + nice);
            }
            return result;
        }
        finally
        {
            // mach_task_self_ is a global variable in libSystem rather than a function, so its
            // value is read from the export's address. count is measured in uints, so the size in
            // bytes is count times 4.
            var taskSelf = (uint)Marshal.ReadInt32(NativeLibrary.GetExport(NativeLibrary.Load(LibSystem), "mach_task_self_"));
            vm_deallocate(taskSelf, info, count * sizeof(uint));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct VmStatistics64
    {
        /// <summary>
        /// host_statistics64 fills this struct in place, so the field order, the types and the
        /// sequential layout must match the kernel's record.
        /// </summary>
        public uint FreeCount, ActiveCount, InactiveCount, WireCount;
        public ulong ZeroFillCount, Reactivations, Pageins, Pageouts, Faults, CowFaults, Lookups, Hits, Purges;
        public uint PurgeableCount, SpeculativeCount;
        public ulong Decompressions, Compressions, Swapins, Swapouts;
        public uint CompressorPageCount, ThrottledCount, ExternalPageCount, InternalPageCount;
        public ulong TotalUncompressedPagesInCompressor;
    }
    // Activity-monitor style: internal + wired + compressor, excluding the cache.
    internal static unsafe ulong? ReadUsedMemory()
    {
        VmStatistics64 stats = default;
        // The count passed in and out is measured in 32-bit words, not bytes.
        uint count = (uint)(sizeof(VmStatistics64) / 4);
        if (host_statistics64(mach_host_self(), HostVmInfo64, &stats, ref count) != 0) return null;
        // Returns null on failure. With internal 1000, purgeable 100, wired 500 and compressor 200
        // pages, and a 16384-byte page, the result is 1600 × 16384 = 26,214,400 bytes.
        return (stats.InternalPageCount - (ulong)stats.PurgeableCount + stats.WireCount + stats.CompressorPageCount) * (ulong)Environment.SystemPageSize;
    }
}
