// Sciter host (x64): create a window, load the HTML, answer tqcall:
// requests (SC_LOAD_DATA; uri at 16, requestId at 40) from ScanController,
// and run the Win32 loop.

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace MisaTro.Av.Sciter;

/// <summary>
/// Hosts one Sciter window: Run sets up the window and the message loop, OnSciterCallback hands
/// tqcall: requests to ScanController on the thread pool, and Push moves controller events back to
/// the window thread as script.
/// </summary>
internal static class SciterHost
{
    /// <summary>
    /// Set once by Run; Deliver and Push do nothing while it is still zero.
    /// </summary>
    private static nint _hwnd;

    // --- delegate shapes ---
    private delegate nint FnCreateWindow(uint flags, ref RECT frame, nint wdelegate, nint wdelegateParam, nint parent);
    /// <summary>
    /// Each delegate shape has to match the native entry that Run fetches by table index, because a
    /// mismatched signature corrupts the call.
    /// </summary>
    private delegate void FnSetCallback(nint hwnd, SciterCallback cb, nint cbParam);
    private delegate bool FnLoadFile(nint hwnd, [MarshalAs(UnmanagedType.LPWStr)] string filename);
    private delegate bool FnEval(nint hwnd, [MarshalAs(UnmanagedType.LPWStr)] string script, uint scriptLen, nint pRetVal);
    // SciterDataReady(hwnd, uri, data, dataLength, requestId)
    private delegate bool FnDataReadyAsync(nint hwnd, [MarshalAs(UnmanagedType.LPWStr)] string uri, nint data, uint dataLen, nint requestId);
    /// <summary>
    /// The return value is the reply to the notification; OnSciterCallback returns either 0 or
    /// LOAD_DELAYED.
    /// </summary>
    private delegate uint SciterCallback(nint pns, nint callbackParam);

    // SciterAPI() returns a table; entry(index) = *(nint*)(impl+8+index*8)
    [DllImport("sciter.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SciterAPI();

    // --- native pieces ---
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string? path);

    /// <summary>
    /// Field order and types follow the Win32 MSG layout, because GetMessage fills this struct
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MSG
    { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int x, y; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int left, top, right, bottom; }

    [DllImport("user32.dll")] private static extern bool GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool SetWindowText(nint hwnd, string text);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool UpdateWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint action, uint uiParam, ref RECT pvParam, uint winIni);
    private const uint SPI_GETWORKAREA = 0x0030;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hwnd, string text, string caption, uint type);

    private const uint SC_LOAD_DATA = 1;   // SCITER_NOTIFICATION: pre-download, asks us for data
    private const uint LOAD_DELAYED = 2;   // SC_LOAD_DATA reply: data follows via SciterDataReady
    private const uint WM_APP_PUSH = 0x8000 + 1; // WM_APP + 1: queued pushes wait for the window thread

    /// <summary>
    /// Appends a timestamped line to sciter-diag.log beside the executable; any I/O failure is
    /// ignored so diagnostics never stop startup.
    /// </summary>
    private static void Diag(string s)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "sciter-diag.log");
            File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss.fff}  {s}\r\n");
        }
        catch { }
    }

    private static FnEval? _eval;
    /// <summary>
    /// Scripts pushed from any thread wait here until the window thread drains them on WM_APP_PUSH.
    /// </summary>
    private static readonly ConcurrentQueue<string> _pushes = new();
    private static FnDataReadyAsync? _dataReadyAsync;
    private static SciterCallback? _cbKeepAlive; // keep the delegate alive (GC + native handoff)
    /// <summary>
    /// Created in Run once the window exists; RunCall returns an empty body while it is still null.
    /// </summary>
    private static ScanController? _ctrl;

    private static uint OnSciterCallback(nint pns, nint param)
    {
        try
        {
            // The notification's code sits at offset 0; anything other than SC_LOAD_DATA returns 0
            // so Sciter handles it on its own.
            int code = Marshal.ReadInt32(pns, 0);
            if (code != SC_LOAD_DATA) return 0;
            nint uriPtr = Marshal.ReadIntPtr(pns, 16);
            string? uri = uriPtr == IntPtr.Zero ? null : Marshal.PtrToStringUni(uriPtr);
            if (string.IsNullOrEmpty(uri) || uri.IndexOf("tqcall:", StringComparison.OrdinalIgnoreCase) < 0)
                return 0; // main.htm etc — let Sciter load from disk

            // Fixed offset = requestId.
            nint requestId = Marshal.ReadIntPtr(pns, 40);

            // The controller call runs on the thread pool so the window thread returns at once;
            // the reply arrives later through Deliver, carrying the same requestId.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                RunCall(uri, requestId);
            });
            return LOAD_DELAYED; // we'll deliver via SciterDataReady
        }
        catch { return 0; }
    }

    private static void RunCall(string uri, nint requestId)
    {
        // Every call (including uiready) goes through the controller; it
        // returns the JSON body to deliver to the requesting XHR.
        string body = "";
        try
        {
            ParseTqCall(uri, out var method, out var args);
            body = _ctrl?.Dispatch(method, args) ?? "";
        }
        catch (Exception ex) { body = "{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}"; }
        Deliver(uri, requestId, body);
    }

    // Deliver via SciterDataReady(uri, data, len, requestId) from the
    // worker thread.
    private static void Deliver(string uri, nint requestId, string body)
    {
        try
        {
            if (_dataReadyAsync == null || _hwnd == IntPtr.Zero) return;
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            // At least one byte is allocated so the pointer is a real allocation even for an empty
            // body, while the length passed stays 0; the buffer is freed right after the native
            // call returns.
            nint buf = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
            try
            {
                if (bytes.Length > 0) Marshal.Copy(bytes, 0, buf, bytes.Length);
                _dataReadyAsync(_hwnd, uri, buf, (uint)bytes.Length, requestId);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { /* never let a delivery fault an uninstrumented native app */ }
    }

    private static void ParseTqCall(string uri, out string method, out string[] args)
    {
        // These defaults give an empty method and no args, which Dispatch answers with an empty
        // reply.
        method = ""; args = Array.Empty<string>();
        int i = uri.IndexOf("tqcall:", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return;
        string rest = uri[(i + "tqcall:".Length)..];
        int q = rest.IndexOf('?');
        // Example: tqcall:scanPath?args=%5B%22D%3A%5C%5Cx%22%5D gives method scanPath, which
        // Dispatch lowercases, and after unescaping to ["D:\\x"] a single arg D:\x.
        method = (q < 0 ? rest : rest[..q]).Trim();
        if (q >= 0)
        {
            var query = rest[(q + 1)..];
            int ia = query.IndexOf("args=", StringComparison.OrdinalIgnoreCase);
            if (ia >= 0)
            {
                // Everything from args= to the end of the query is read as the JSON array, so args
                // has to be the last parameter.
                var aj = query[(ia + "args=".Length)..];
                try { aj = Uri.UnescapeDataString(aj); } catch { /* keep raw */ }
                try
                {
                    using var doc = JsonDocument.Parse(aj);
                    var list = new List<string>();
                    foreach (var el in doc.RootElement.EnumerateArray())
                        list.Add(el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "") : el.ToString());
                    args = list.ToArray();
                }
                catch { /* malformed — leave args empty */ }
            }
        }
    }

    // --- main ---
    public static int Run(string htmlPath)
    {
        Diag("Run start; html=" + htmlPath + " exists=" + System.IO.File.Exists(htmlPath));
        // Pointing the DLL search path at the executable's folder lets the sciter.dll import below
        // be found there.
        try { SetDllDirectory(AppContext.BaseDirectory); } catch { }
        var api = SciterAPI();
        Diag("SciterAPI = 0x" + api.ToString("X"));
        // Exit codes are 1 when there is no API table, 2 when window creation fails, 3 when the
        // page fails to load, and 0 once the message loop ends.
        if (api == IntPtr.Zero) { MsgBox("sciter.dll not loaded (SciterAPI == null)."); return 1; }

        // Indexes pick entries in the API table through Get; on x64, index 30 reads the pointer at
        // offset 8 + 30 × 8 = 248.
        var createWindow = Get<FnCreateWindow>(api, 30);
        var loadFile = Get<FnLoadFile>(api, 6);
        var setCallback = Get<FnSetCallback>(api, 8);
        _eval = Get<FnEval>(api, 17);
        _dataReadyAsync = Get<FnDataReadyAsync>(api, 3);

        const uint WindowFlags = 0x2 | 0x4 | 0x10 | 0x80 | 0x200 | 0x400; // titlebar|resizeable|controls|main|enable_debug|owns_vm
        // Scale the default size by the system DPI.
        double scale = 1.0;
        // DPI values outside 72–480 keep the scale at 1.0; 144 DPI gives a scale of 1.5 and a 1680
        // × 1110 window.
        try { uint d = GetDpiForSystem(); if (d >= 72 && d <= 480) scale = d / 96.0; } catch { }
        int w = (int)(1120 * scale), h = (int)(740 * scale);
        var frame = new RECT { left = 120, top = 70, right = 120 + w, bottom = 70 + h };
        try
        {
            RECT work = default;
            if (SystemParametersInfo(SPI_GETWORKAREA, 0, ref work, 0) && work.right > work.left && work.bottom > work.top)
            {
                int wa = work.right - work.left, ha = work.bottom - work.top;
                // The window is capped at 94% of the work area and centred in it; a 1920 × 1040
                // work area keeps w at 1680, caps h at 977, and places the window at x = 120, y =
                // 31 from the work area's corner.
                w = Math.Min(w, (int)(wa * 0.94)); h = Math.Min(h, (int)(ha * 0.94));
                int x = work.left + (wa - w) / 2, y = work.top + (ha - h) / 2;
                frame = new RECT { left = x, top = y, right = x + w, bottom = y + h };
            }
        }
        catch { }
        _hwnd = createWindow(WindowFlags, ref frame, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        Diag("createWindow -> hwnd=0x" + _hwnd.ToString("X") + $" frame={frame.left},{frame.top},{frame.right},{frame.bottom}");
        if (_hwnd == IntPtr.Zero) { MsgBox("SciterCreateWindow failed."); return 2; }
        SetWindowText(_hwnd, "MisaTro AV — In-House (Sciter)");

        // Created only now, because its pushes need _hwnd, and before the page loads, so the
        // page's first tqcall: finds a controller.
        _ctrl = new ScanController(json => Push(json));

        // tqcall: requests land in SC_LOAD_DATA (every XHR)
        _cbKeepAlive = OnSciterCallback;
        setCallback(_hwnd, _cbKeepAlive, IntPtr.Zero);

        // Has to come after setCallback, so the page's first requests reach OnSciterCallback.
        bool ok = loadFile(_hwnd, htmlPath);
        Diag("loadFile -> " + ok);
        if (!ok) { MsgBox("SciterLoadFile failed:\n" + htmlPath); return 3; }

        ShowWindow(_hwnd, 1);
        UpdateWindow(_hwnd);
        Diag("entering message loop");

        int msgCount = 0;
        // With no window filter, GetMessage also picks up WM_APP_PUSH; it returns false on
        // WM_QUIT, which ends Run.
        while (GetMessage(out var m, IntPtr.Zero, 0, 0))
        {
            if (msgCount++ < 3) Diag("msg #" + msgCount + " = 0x" + m.message.ToString("X"));
            if (m.message == WM_APP_PUSH)
            {
                // Pushed scripts are evaluated here, on the thread that owns the window's script VM.
                while (_pushes.TryDequeue(out var script)) _eval!(_hwnd, script, (uint)script.Length, IntPtr.Zero);
                // Push messages are consumed here and never dispatched; one message drains every
                // queued script, so later ones may find the queue empty.
                continue;
            }
            TranslateMessage(ref m);
            DispatchMessage(ref m);
        }
        Diag("loop exited after " + msgCount + " messages");
        return 0;
    }

    private static void Push(string json)
    {
        try
        {
            // Empty JSON, or a window not created yet, drops the event.
            if (_hwnd == IntPtr.Zero || _eval == null || string.IsNullOrEmpty(json)) return;
            string script = "window.__tqPush && window.__tqPush(" + json + ")";
            // Pushes come from worker threads, so the script is queued for the window thread's
            // loop. __tqPush is guarded so events sent before the page defines it are dropped quietly.
            _pushes.Enqueue(script);
            // Posting wakes the loop in Run even while it is blocked in GetMessage.
            PostMessage(_hwnd, WM_APP_PUSH, IntPtr.Zero, IntPtr.Zero);
        }
        catch { /* never let a push fault an uninstrumented native app */ }
    }

    /// <summary>
    /// The table is read as consecutive pointers after an 8-byte header, so entry index sits at 8 +
    /// index × the pointer size.
    /// </summary>
    private static T Get<T>(nint api, int index) where T : class =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(api, 8 + index * nint.Size));

    /// <summary>
    /// Shown without an owner window, since it is used when no window exists; any failure is
    /// ignored.
    /// </summary>
    private static void MsgBox(string t) { try { MessageBox(IntPtr.Zero, t, "MisaTro AV (Sciter)", 0); } catch { } }
}
