/*
 * Identifies which processes hold open handles to HID haptics and mouse collections. Run picks
 * collections from the local HidSharp device list by top-level usage and turns each device path
 * into a kernel object name through ResolveObjectName and QueryName. It then calls ScanOnce
 * repeatedly for the requested number of seconds. Each sweep snapshots the system handle table,
 * duplicates other processes' handles into this process and compares their names with the target
 * names. Hits build up in a dictionary keyed by label that lasts across sweeps, and Run prints it
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using HidSharp;

/// <summary>
/// Finds which process owns the HID collections backing our haptics.
///
/// The whole premise of the WinRT backend is "behaves like the Microsoft driver".
/// If upstream really delegates to the driver, we should see a DIFFERENT process
/// (typically an audio/telephony service) holding the haptics collection while our
/// process holds the mouse one. That is the single most decisive check available
/// without the upstream source.
///
/// Method: resolve each collection's device path to an NT object name, then walk
/// the system handle table and duplicate-and-name every handle we can open.
/// </summary>
internal static class HandleFinder
{
    /// <summary>
    /// Information-class and access values passed to the native calls below; GENERIC_NONE requests
    /// no read or write rights, so opening a device only yields a handle whose name is then
    /// queried.
    /// </summary>
    const int SystemExtendedHandleInformation = 64;
    const int ObjectNameInformation = 1;
    const uint PROCESS_DUP_HANDLE = 0x0040;
    const uint DUPLICATE_SAME_ACCESS = 0x2;
    const uint GENERIC_NONE = 0;
    const uint FILE_SHARE_RW = 0x3;
    const uint OPEN_EXISTING = 3;

    [DllImport("ntdll.dll")]
    static extern int NtQuerySystemInformation(int cls, IntPtr buf, int len, out int ret);
    [DllImport("ntdll.dll")]
    static extern int NtQueryObject(IntPtr handle, int cls, IntPtr buf, int len, out int ret);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFileW(string path, uint access, uint share, IntPtr sa,
                                     uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DuplicateHandle(IntPtr srcProc, IntPtr srcHandle, IntPtr dstProc,
                                       out IntPtr dstHandle, uint access, bool inherit, uint options);
    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// Mirrors one entry of the extended handle table; ScanOnce steps through entries at this
    /// struct's marshalled size, so field order and widths must match the native layout. Only
    /// UniqueProcessId, HandleValue and GrantedAccess are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEM_HANDLE_ENTRY
    {
        public IntPtr Object;
        public IntPtr UniqueProcessId;
        public IntPtr HandleValue;
        public uint GrantedAccess;
        public ushort CreatorBackTraceIndex;
        public ushort ObjectTypeIndex;
        public uint HandleAttributes;
        public uint Reserved;
    }

    /// <summary>
    /// With seconds at zero or less no sweep runs, and every target reports no holder.
    /// </summary>
    public static void Run(int seconds)
    {
        if (!OperatingSystem.IsWindows()) { Console.WriteLine("Windows only."); return; }

        Console.WriteLine("=== HID collection handle owner finder ===\n");

        // Collections we care about: ours, plus the mouse one purely as a control
        // (we KNOW mouse input flows through win32k, so its holder is informative).
        var targets = new List<(string Label, string Path, string Kernel)>();
        foreach (var dev in DeviceList.Local.GetHidDevices())
        {
            string label;
            // A device whose report descriptor cannot be read or parsed is skipped by the catch
            // below, as is any collection that is neither haptics nor mouse.
            try
            {
                uint usage = 0;
                var rd = dev.GetReportDescriptor();
                // The break leaves only the inner loop, so usage ends as the first usage of the
                // last device item; the upper 16 bits are the page and the lower 16 the id, e.g.
                // 0x00010002 gives page 0x01, id 0x02, the mouse case.
                foreach (var item in rd.DeviceItems)
                    foreach (uint u in item.Usages.GetAllValues()) { usage = u; break; }
                int page = (int)(usage >> 16), id = (int)(usage & 0xFFFF);

                if (page == 0x0E) label = "HAPTICS (the question)";
                else if (page == 0x01 && id == 0x02) label = "Mouse (control — must have an owner)";
                else continue;
            }
            catch { continue; }

            string devicePath = dev.DevicePath;
            // May be null; the target is still listed, but ScanOnce skips it when matching.
            string kernel = ResolveObjectName(devicePath);
            targets.Add((label, devicePath, kernel));

            Console.WriteLine(label);
            Console.WriteLine("  device path : " + devicePath);
            Console.WriteLine("  kernel name : " + (kernel ?? "<could not resolve>"));
            Console.WriteLine();
        }

        if (targets.Count == 0) { Console.WriteLine("No target collections found."); return; }

        // Only aborts when every name failed; a mix of resolved and unresolved targets still
        // scans.
        if (targets.All(t => t.Kernel == null))
        {
            Console.WriteLine("Could not resolve any kernel object name — cannot scan.");
            return;
        }

        Console.WriteLine("Procmon tip: filter on the kernel name above (Path contains the \\Device\\... value).\n");
        Console.WriteLine($"Scanning the system handle table for {seconds}s.");
        Console.WriteLine("=> Trigger haptics repeatedly NOW (winrt backend) so a transient handle can be caught.");
        Console.WriteLine("   (Run as Administrator, otherwise most processes cannot be inspected.)\n");

        // Keyed by label, so two collections with the same label share one result set; the sets
        // last across sweeps, so a short-lived holder seen once is kept.
        var found = new Dictionary<string, HashSet<string>>();
        foreach (var t in targets) found[t.Label] = new HashSet<string>();

        var sw = Stopwatch.StartNew();
        int sweeps = 0;
        // Sweeps run back to back with no pause, and time is checked only between sweeps, so the
        // last sweep may run past the limit.
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            ScanOnce(targets, found);
            sweeps++;
        }

        Console.WriteLine($"\n=== Result after {sweeps} sweep(s) ===");
        foreach (var t in targets)
        {
            Console.WriteLine("\n" + t.Label);
            var set = found[t.Label];
            if (set.Count == 0)
                Console.WriteLine("  no holder observed");
            else foreach (var s in set.OrderBy(x => x)) Console.WriteLine("  " + s);
        }

        Console.WriteLine("\r\nReading the result:\r\n" +
                          "  mouse has an owner + haptics has none  -> the haptics handle is transient\r\n" +
                          "     (opened only for the duration of the write). Use Process Monitor with the\r\n" +
                          "     kernel name above to catch the CreateFile/WriteFile events.\r\n" +
                          "  neither has an owner                   -> not elevated, or the scan failed.\r\n" +
                          "  haptics has an owner                   -> that process is the HID client\r\n" +
                          "     that the WinRT stack ultimately drives.");
    }

    static string ResolveObjectName(string devicePath)
    {
        IntPtr h = CreateFileW(devicePath, GENERIC_NONE, FILE_SHARE_RW,
                               IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        // Both a zero handle and INVALID_HANDLE_VALUE (-1) count as failure; on success the handle
        // is closed in finally even if the query throws.
        if (h == IntPtr.Zero || h == new IntPtr(-1)) return null;
        try { return QueryName(h); }
        finally { CloseHandle(h); }
    }

    static string QueryName(IntPtr handle)
    {
        // Fixed 4 KiB buffer with no retry: if NtQueryObject returns any non-zero status, such as
        // for a name that does not fit, the method returns null.
        int size = 0x1000;
        IntPtr buf = Marshal.AllocHGlobal(size);
        try
        {
            int status = NtQueryObject(handle, ObjectNameInformation, buf, size, out _);
            if (status != 0) return null;
            // OBJECT_NAME_INFORMATION: UNICODE_STRING { ushort Length; ushort MaxLength; IntPtr Buffer; }
            ushort len = (ushort)Marshal.ReadInt16(buf, 0);
            IntPtr strPtr = Marshal.ReadIntPtr(buf, 8); // aligned padding then buffer ptr
            if (len == 0 || strPtr == IntPtr.Zero) return null;
            // Length counts bytes, not characters, so a Length of 40 yields a 20-character string.
            return Marshal.PtrToStringUni(strPtr, len / 2);
        }
        catch { return null; }
        finally { Marshal.FreeHGlobal(buf); }
    }

    static void ScanOnce(List<(string Label, string Path, string Kernel)> targets,
                         Dictionary<string, HashSet<string>> found)
    {
        // Starts at 1 MiB; on a length mismatch the size becomes the larger of double or the
        // reported need plus 64 KiB, e.g. 1 MiB with ret of 3 MiB grows to 3 MiB + 64 KiB. The
        // sweep is abandoned once the size passes 128 MiB.
        int size = 1 << 20;
        IntPtr ptr = IntPtr.Zero;
        try
        {
            do
            {
                ptr = Marshal.AllocHGlobal(size);
                int status = NtQuerySystemInformation(SystemExtendedHandleInformation, ptr, size, out int ret);
                if (status == 0) break;
                // Freed before the retry or early return, so the outer finally never frees a stale
                // pointer.
                Marshal.FreeHGlobal(ptr); ptr = IntPtr.Zero;
                if (status != unchecked((int)0xC0000004)) return; // STATUS_INFO_LENGTH_MISMATCH
                size = Math.Max(size * 2, ret + 0x10000);
                if (size > (128 << 20)) return;
            } while (true);

            // The handle count is a pointer-sized value at the start of the buffer, read here as a
            // long.
            long count = Marshal.ReadIntPtr(ptr).ToInt64();
            int entrySize = Marshal.SizeOf<SYSTEM_HANDLE_ENTRY>();
            // SYSTEM_HANDLE_INFORMATION_EX: NumberOfHandles(8) + Reserved(8) + Handles[]
            IntPtr handlesBase = ptr + (IntPtr.Size * 2);

            int selfPid = Environment.ProcessId;
            // Process handles are reused across many handle entries — open once per PID.
            var procCache = new Dictionary<int, IntPtr>();
            try
            {
            for (long i = 0; i < count; i++)
            {
                var e = Marshal.PtrToStructure<SYSTEM_HANDLE_ENTRY>(handlesBase + (int)(i * entrySize));
                int pid = e.UniqueProcessId.ToInt32();
                // Skips this process's own handles, including the duplicates it creates during the
                // sweep, and pids 0 to 4.
                if (pid == selfPid || pid <= 4) continue;
                if (e.GrantedAccess == 0x0012019F || e.GrantedAccess == 0x00120189 ||
                    e.GrantedAccess == 0x0012019B) continue; // common no-query masks

                // A failed OpenProcess is cached as zero, so a process that cannot be opened is
                // tried only once per sweep; the cache is rebuilt on each sweep and closed in the
                // finally below.
                if (!procCache.TryGetValue(pid, out IntPtr hProc))
                {
                    hProc = OpenProcess(PROCESS_DUP_HANDLE, false, pid);
                    procCache[pid] = hProc;
                }
                if (hProc == IntPtr.Zero) continue;

                // Duplicating into this process is what lets QueryName read the name; the continue
                // statements inside the try still pass through the finally that closes dup.
                if (!DuplicateHandle(hProc, e.HandleValue, GetCurrentProcess(), out IntPtr dup,
                                     0, false, DUPLICATE_SAME_ACCESS)) continue;
                try
                {
                    string name = QueryName(dup);
                    if (name == null) continue;
                    foreach (var t in targets)
                    {
                        if (t.Kernel == null) continue;
                        // Names are compared without regard to case against each target that
                        // resolved.
                        if (string.Equals(name, t.Kernel, StringComparison.OrdinalIgnoreCase))
                        {
                            string pname;
                            // The process may have exited since the snapshot, in which case "?" is
                            // recorded.
                            try { pname = Process.GetProcessById(pid).ProcessName; }
                            catch { pname = "?"; }
                            string line = $"pid {pid}  {pname}  (access 0x{e.GrantedAccess:X8})";
                            // Add returns false for a line already recorded, so each pid, name and
                            // access combination prints once across all sweeps.
                            if (found[t.Label].Add(line))
                                Console.WriteLine("  [hit] " + t.Label + " -> " + line);
                        }
                    }
                }
                finally { CloseHandle(dup); }
            }
            }
            finally
            {
                // Entries cached as zero are skipped; every opened process handle is closed before
                // the sweep ends.
                foreach (var hp in procCache.Values)
                    if (hp != IntPtr.Zero) CloseHandle(hp);
            }
        }
        catch (Exception ex) { Console.WriteLine("scan error: " + ex.Message); }
        finally { if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr); }
    }
}
