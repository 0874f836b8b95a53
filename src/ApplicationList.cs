/*
 * Lists the programs that have a visible, titled window on the X display. It opens a display
 * connection, takes the top-level windows, and skips any that are not viewable or have no title.
 * For each remaining window, it asks the X resource extension which process owns it. The first
 * window found per process decides that entry's title and handle, and later windows of the same
 * process are dropped. Name and executable path come from the process itself, and the result is
 * ordered by SortBy. The connection is closed on every path, and an unreachable display yields an
 * empty list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AppStat;

/// <summary>
/// The running applications: one for each process that shows a window on the X display.
/// </summary>
public class ApplicationList
{
    /// <summary>
    /// Xlib's map_state value for a mapped window whose ancestors are all mapped too.
    /// </summary>
    private const int IsViewable = 2;
    /// <summary>
    /// Mask bit that asks XRes for a client's process id, and that marks such ids in its reply.
    /// </summary>
    private const uint XResClientPidMask = 2;

    public ApplicationListSort SortBy { get; set; } = ApplicationListSort.NameAscending;

    public List<ApplicationDetail> GetRunningApplications()
    {
        // A null name makes Xlib use the DISPLAY environment variable.
        var display = XOpenDisplay(null);
        if (display == IntPtr.Zero) return [];

        try
        {
            var applications = new Dictionary<uint, ApplicationDetail>();
            foreach (var window in GetTopLevelWindows(display))
            {
                // A zero status means the attributes could not be read, so the window is skipped
                // like an unviewable one.
                if (XGetWindowAttributes(display, window, out var attributes) == 0 || attributes.MapState != IsViewable) continue;

                // An empty or missing _NET_WM_NAME falls back to WM_NAME, because GetPropertyBytes
                // returns null for zero items.
                var title = GetText(display, window, "_NET_WM_NAME") ?? GetText(display, window, "WM_NAME");
                if (string.IsNullOrEmpty(title)) continue;

                var processId = GetProcessId(display, window);
                // Zero means the owner could not be resolved; a process with several windows keeps
                // only the first one listed.
                if (processId == 0 || applications.ContainsKey(processId)) continue;

                try
                {
                    // Only strings and numbers are copied out, so the process handle can be
                    // disposed at once.
                    using var process = Process.GetProcessById((int)processId);
                    applications[processId] = new ApplicationDetail
                    {
                        ProcessId = processId,
                        ProcessName = process.ProcessName,
                        ExecutablePath = process.MainModule?.FileName ?? "",
                        WindowTitle = title,
                        WindowHandle = window,
                    };
                }
                catch (ArgumentException)
                {
                    // The process exited after its window was found.
                }
            }

            // ToList runs the sort here, while the display is still open.
            return Sort(applications.Values).ToList();
        }
        finally
        {
            // Runs on success and on any exception, so the connection is never left open.
            XCloseDisplay(display);
        }
    }

    /// <summary>
    /// Names compare case-insensitively in the current culture, and NameAscending or any unlisted
    /// value falls to the last arm.
    /// </summary>
    private IEnumerable<ApplicationDetail> Sort(IEnumerable<ApplicationDetail> applications) => SortBy switch
    {
        ApplicationListSort.NameDescending => applications.OrderByDescending(a => a.ProcessName, StringComparer.CurrentCultureIgnoreCase),
        ApplicationListSort.ProcessIdAscending => applications.OrderBy(a => a.ProcessId),
        ApplicationListSort.ProcessIdDescending => applications.OrderByDescending(a => a.ProcessId),
        _ => applications.OrderBy(a => a.ProcessName, StringComparer.CurrentCultureIgnoreCase),
    };

    /// <summary>
    /// The window manager's client list where one runs; otherwise the root window's children,
    /// which are then the applications' own windows rather than a window manager's frames.
    /// </summary>
    private static ulong[] GetTopLevelWindows(IntPtr display)
    {
        var root = XDefaultRootWindow(display);
        var clients = GetProperty(display, root, "_NET_CLIENT_LIST");
        // A missing or empty client list falls through to the root window's children.
        if (clients is { Length: > 0 }) return clients;

        // A zero status means the tree could not be read, and an empty array is returned.
        if (XQueryTree(display, root, out _, out _, out var children, out var count) == 0) return [];
        var windows = new ulong[count];
        // Window ids arrive as C longs, 8 bytes each on 64-bit Linux, so child i starts at byte i
        // × 8.
        for (var i = 0; i < count; i++) windows[i] = (ulong)Marshal.ReadInt64(children, i * sizeof(long));
        // The Xlib-owned list is freed only after every id has been copied out.
        XFree(children);
        return windows;
    }

    /// <summary>
    /// The owning process of the window's client, as the X server knows it.
    /// </summary>
    private static uint GetProcessId(IntPtr display, ulong window)
    {
        // One spec asks for the process id of the client that created this window.
        var spec = new XResClientIdSpec { Client = window, Mask = XResClientPidMask };
        // A nonzero status is a failed request, reported as 0 just like an unknown owner.
        if (XResQueryClientIds(display, 1, ref spec, out var count, out var ids) != 0) return 0;

        try
        {
            for (var i = 0; i < count; i++)
            {
                // The reply is an array of value structs, so entry i starts i struct sizes past
                // the start.
                var id = ids + i * Marshal.SizeOf<XResClientIdValue>();
                if (Marshal.PtrToStructure<XResClientIdValue>(id).Spec.Mask == XResClientPidMask)
                {
                    var pid = XResGetClientPid(id);
                    // Entries whose id cannot be given as a positive process id are passed over.
                    if (pid > 0) return (uint)pid;
                }
            }
            return 0;
        }
        finally
        {
            // The reply array is released whether a process id was found or not.
            XResClientIdsDestroy(count, ids);
        }
    }

    private static string? GetText(IntPtr display, ulong window, string name)
    {
        var bytes = GetPropertyBytes(display, window, name, out _);
        // Both title properties are decoded as UTF-8, and trailing NUL characters are removed.
        return bytes == null ? null : Encoding.UTF8.GetString(bytes).TrimEnd('\0');
    }

    private static ulong[]? GetProperty(IntPtr display, ulong window, string name)
    {
        var bytes = GetPropertyBytes(display, window, name, out var format);
        // Xlib hands 32-bit items back as longs.
        return bytes == null || format != 32 ? null : MemoryMarshal.Cast<byte, ulong>(bytes).ToArray();
    }

    /// <summary>
    /// Reads one window property as raw bytes, with its item format, or returns null when the
    /// property is absent or empty.
    /// </summary>
    private static byte[]? GetPropertyBytes(IntPtr display, ulong window, string name, out int format)
    {
        var atom = XInternAtom(display, name, true);
        format = 0;
        // With onlyIfExists true, an atom the server has never interned comes back as 0, so no
        // window can carry it and nothing is created.
        if (atom == 0) return null;

        // The length is counted in 32-bit units, so this huge value asks for the whole property in
        // one call; type 0 accepts any property type.
        if (XGetWindowProperty(display, window, atom, 0, long.MaxValue / 4, false, 0, out _, out format, out var items, out _, out var data) != 0)
            return null;

        try
        {
            if (data == IntPtr.Zero || items == 0) return null;
            // Format 8 gives 1 byte per item, 16 gives 2, and 32 gives 8 because Xlib stores those
            // items as longs; 3 format-32 items copy 24 bytes.
            var itemSize = format == 32 ? sizeof(long) : format / 8;
            var bytes = new byte[(int)items * itemSize];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            // Freed in finally, so the early return for empty data still releases Xlib's buffer.
            if (data != IntPtr.Zero) XFree(data);
        }
    }

    /// <summary>
    /// Fields follow Xlib's XWindowAttributes in order, with C long and unsigned long as 64-bit
    /// values, so MapState lands at the right offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        public int X, Y, Width, Height, BorderWidth, Depth;
        public IntPtr Visual;
        public ulong Root;
        public int Class, BitGravity, WinGravity, BackingStore;
        public ulong BackingPlanes, BackingPixel;
        public int SaveUnder;
        public ulong Colormap;
        public int MapInstalled, MapState;
        public long AllEventMasks, YourEventMask, DoNotPropagateMask;
        public int OverrideRedirect;
        public IntPtr Screen;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XResClientIdSpec
    {
        public ulong Client;
        public uint Mask;
    }

    /// <summary>
    /// One reply entry: the kind of id, the byte length of its value, and a pointer to the value
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XResClientIdValue
    {
        public XResClientIdSpec Spec;
        public long Length;
        public IntPtr Value;
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string? name);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern ulong XDefaultRootWindow(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern int XQueryTree(IntPtr display, ulong window, out ulong root, out ulong parent, out IntPtr children, out uint count);

    [DllImport("libX11.so.6")]
    private static extern int XGetWindowAttributes(IntPtr display, ulong window, out XWindowAttributes attributes);

    /// <summary>
    /// onlyIfExists is marshalled as a 4-byte C Bool.
    /// </summary>
    [DllImport("libX11.so.6")]
    private static extern ulong XInternAtom(IntPtr display, string name, [MarshalAs(UnmanagedType.Bool)] bool onlyIfExists);

    [DllImport("libX11.so.6")]
    private static extern int XGetWindowProperty(IntPtr display, ulong window, ulong property, long offset, long length,
        [MarshalAs(UnmanagedType.Bool)] bool delete, ulong type, out ulong actualType, out int actualFormat,
        out ulong items, out ulong bytesAfter, out IntPtr data);

    [DllImport("libX11.so.6")]
    private static extern int XFree(IntPtr data);

    /// <summary>
    /// Both the spec count and the returned count are C longs.
    /// </summary>
    [DllImport("libXRes.so.1")]
    private static extern int XResQueryClientIds(IntPtr display, long specCount, ref XResClientIdSpec specs, out long count, out IntPtr ids);

    [DllImport("libXRes.so.1")]
    private static extern int XResGetClientPid(IntPtr value);

    [DllImport("libXRes.so.1")]
    private static extern void XResClientIdsDestroy(long count, IntPtr ids);
}
