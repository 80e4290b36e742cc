// Scanner orchestration for the Sciter UI, with the verifier pipeline
// (whitelist, cloud). Pushes JSON to the UI via Dispatch(...) return /
// Push(json) events.

using System.Diagnostics;
using System.Text.Json;
using MisaTro.Detection;
using MisaTro.Av.Ui;

namespace MisaTro.Av.Sciter;

/// <summary>
/// Loads the engine in the background, turns UI calls into scans, and reports everything back as
/// camelCase JSON events through the push callback; Dispatch itself only ever hands back an empty
/// reply.
/// </summary>
public sealed class ScanController
{
    private readonly Action<string> _push;
    /// <summary>
    /// _det, _wl and _cloud stay null until Load succeeds; StartScan checks _det, so no scan can
    /// run before then.
    /// </summary>
    private MisaTroDetector? _det;
    private Whitelist? _wl;
    private CloudConfirm? _cloud;
    /// <summary>
    /// Holds the last ready or engine-error event so a uiready request can re-send it to a page
    /// that was not listening when Load posted it.
    /// </summary>
    private object? _status;
    /// <summary>
    /// Belongs to the scan currently running; swapping in a new source cancels that scan.
    /// </summary>
    private CancellationTokenSource? _cts;

    private readonly JsonSerializerOptions _json =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public ScanController(Action<string> push)
    {
        _push = push;
        // Load runs on the thread pool so the constructor returns at once; scan requests that
        // arrive before it finishes get an engine-error event.
        _ = Task.Run(Load);
    }

    private void Post(object o)
    {
        // Guard: a push failure (window closed mid-call) must not take down
        // the app via an unobserved task exception.
        try { _push(JsonSerializer.Serialize(o, _json)); } catch { }
    }

    private void Load()
    {
        try
        {
            // ResolveDb throws FileNotFoundException when a database file is missing, which lands
            // in the catch below and becomes an engine-error status; the defs files are optional
            // and may be passed as null.
            _det = new MisaTroDetector(
                ResolveDb("misatro_daily.bloom"),
                ResolveDb("misatro_weekly.bloom"),
                ResolveDb("misatro_archive.bloom"),
                ResolveDb("metadata_packed_5m.bin"));
            _wl = new Whitelist(ResolveDefs("whitelist-md5.txt"), ResolveDefs("trusted-vendors.txt"));
            _cloud = new CloudConfirm(ResolveDefs("cloud.json"));
            _status = new
            {
                evt = "ready",
                items = _det.TotalItems,
                metaFamilies = _det.MetadataFamilies,
                logDir = Logger.LogDir,
                wlMd5 = _wl.Md5Count,
                wlVendors = _wl.VendorCount,
                cloudOn = _cloud.Enabled,
            };
            Logger.App($"[sciter] engine ready (v2): {_det.TotalItems:N0} hashes " +
                       $"(D {_det.DailyItems:N0}/W {_det.WeeklyItems:N0}/A {_det.ArchiveItems:N0}); " +
                       $"metadata {_det.MetadataRows:N0} rows/{_det.MetadataFamilies:N0} families; " +
                       $"whitelist md5={_wl.Md5Count:N0}, vendors={_wl.VendorCount:N0}; " +
                       $"cloud={(_cloud.Enabled ? "ON" : "off")}");
        }
        catch (Exception e)
        {
            _status = new { evt = "engine-error", message = e.Message };
            Logger.App("[sciter] ENGINE LOAD FAILED: " + e.Message);
        }
        // Posted whether loading worked or failed; if the page has not set up its push handler
        // yet, the uiready request re-sends this same object.
        Post(_status);
    }

    // Sync functions return the JSON reply; push events go out via _push.
    // Every method returns "" (an empty reply).
    public string Dispatch(string method, string[] args)
    {
        switch (method.ToLowerInvariant())
        {
            case "uiready":  // UI finished loading — (re)send the status event
                if (_status != null) Post(_status);
                return "";
            case "scanpreset":
            {
                // With no argument the preset is quick, and any preset other than "full" also ends
                // up as quick in ResolveRoots.
                string preset = args.Length > 0 ? args[0] : "quick";
                StartScan(null, preset);
                return "";
            }
            case "scanpath":
                // A request without a path is ignored.
                if (args.Length > 0) StartScan(args[0], null);
                return "";
            case "cancel":
                // Only signals the token; the scan loop notices it before its next file and posts
                // a cancelled event.
                _cts?.Cancel();
                return "";
            case "openlocation":
            {
                string? path = args.Length > 0 ? args[0] : null;
                OpenLocation(path);
                return "";
            }
            default:
                return "";
        }
    }

    private void StartScan(string? path, string? preset)
    {
        if (_det is null) { Post(new { evt = "engine-error", message = "Engine not loaded yet." }); return; }
        // The swap is atomic, so of two requests at once each cancels the scan it replaces.
        var cts = new CancellationTokenSource();
        // The new source is installed before the old one is cancelled, so a cancel request
        // arriving afterwards always reaches the newest scan.
        Interlocked.Exchange(ref _cts, cts)?.Cancel();
        var ct = cts.Token;

        // Resolve roots synchronously before async dispatch.
        var roots = ResolveRoots(path, preset);
        // The scan runs on the thread pool so Dispatch returns immediately.
        _ = Task.Run(() => RunScan(roots, ct));
    }

    private static List<string> ResolveRoots(string? path, string? preset)
    {
        string FolderPath(Environment.SpecialFolder s) => Environment.GetFolderPath(s);
        var r = new List<string>();
        // An explicit path wins over any preset; if it names no existing file or folder, the list
        // comes back empty and the scan reports zero files at once.
        if (!string.IsNullOrWhiteSpace(path))
        {
            if (Directory.Exists(path) || File.Exists(path)) r.Add(path);
            return r;
        }
        if (preset == "full")
        {
            // Uses the root of the drive that holds the system directory, e.g. C:\Windows\system32
            // gives C:\; the literal is only a fallback when no root can be taken.
            var drv = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            Add(drv, r);
        }
        else // quick: Downloads + Desktop + Temp
        {
            // Add leaves out folders that don't exist, so a missing Downloads folder just shortens
            // the list.
            Add(Path.Combine(FolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), r);
            Add(FolderPath(Environment.SpecialFolder.Desktop), r);
            Add(Path.GetTempPath(), r);
        }
        return r;
    }

    private void RunScan(List<string> roots, CancellationToken ct)
    {
        // Cannot be null here, because StartScan returned early while _det was null and only Load
        // sets it.
        var det = _det!;
        var opt = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        // Every counted file ends in exactly one of clean or infected, so scanned equals clean
        // plus infected; files whose CheckFile throws count as errors and not as scanned, and
        // whitelisted is part of clean.
        int scanned = 0, clean = 0, infected = 0, errors = 0, whitelisted = 0;
        var t0 = Environment.TickCount64;
        // Because this starts at zero, the first file always sends a progress event.
        long lastProg = 0;

        Post(new { evt = "scan-start", roots });
        Logger.App("[sciter] scan start: " + string.Join(" ; ", roots));

        foreach (var root in roots)
        {
            IEnumerable<string> files;
            // A root that cannot be enumerated is skipped without counting an error.
            try { files = Directory.EnumerateFiles(root, "*", opt); }
            catch { continue; }

            foreach (var f in files)
            {
                // Checked once per file, so cancellation takes effect only between files; a
                // cancelled scan posts no done event and writes no run log.
                if (ct.IsCancellationRequested)
                {
                    Post(new { evt = "cancelled", scanned });
                    Logger.App($"[sciter] scan cancelled after {scanned:N0}");
                    return;
                }

                DetectionResult r;
                try { r = det.CheckFile(f); }
                catch { errors++; continue; }
                scanned++;

                if (r.Verdict == Verdict.Malicious)
                {
                    // Hits with no family name are treated as Generic, and only those go through
                    // the whitelist and cloud checks; hits with a named family are reported as
                    // they are.
                    var family = string.IsNullOrEmpty(r.Family) ? "Generic" : r.Family;
                    var isGeneric = family == "Generic";
                    bool dropped = false;
                    if (isGeneric && _wl != null &&
                        (_wl.IsKnownGoodMd5(r.Md5Hex) || _wl.IsTrustedSigned(f)))
                    {
                        whitelisted++; clean++;
                        dropped = true;
                    }
                    // The cloud is asked only when the whitelist did not clear the file: a null
                    // answer leaves the Generic hit standing, a not-malware answer clears it, and
                    // a malware answer keeps it under the cloud's family name.
                    if (!dropped && isGeneric && _cloud != null && _cloud.Enabled)
                    {
                        var cf = _cloud.Confirm(r.Md5Hex);
                        if (cf != null)
                        {
                            if (!cf.Value.Malware) { whitelisted++; clean++; dropped = true; }
                            else family = cf.Value.Family;
                        }
                    }

                    if (!dropped)
                    {
                        infected++;
                        Post(new { evt = "threat", path = f, family, md5 = r.Md5Hex });
                        Logger.Detection(JsonSerializer.Serialize(new
                        {
                            ts = Logger.Ts(),
                            verdict = "malicious",
                            family,
                            md5 = r.Md5Hex,
                            path = f,
                        }, _json));
                    }
                }
                else
                {
                    // Suspicious verdicts land here along with Clean ones and count as clean.
                    clean++;
                }

                var now = Environment.TickCount64;
                // Files that finish inside the window send no progress, so the last figures the UI
                // sees before the done event can lag behind the final counts.
                if (now - lastProg >= 120) // throttled ~8/s
                {
                    lastProg = now;
                    Post(new { evt = "progress", scanned, infected, current = f });
                }
            }
        }

        // TickCount64 is in milliseconds, so 12,345 ms becomes 12.345 s and is sent rounded to
        // 12.3.
        var elapsed = (Environment.TickCount64 - t0) / 1000.0;
        Post(new { evt = "done", scanned, clean, infected, errors, whitelisted, seconds = Math.Round(elapsed, 1) });
        Logger.ScanRun(JsonSerializer.Serialize(new
        {
            ts = Logger.Ts(),
            roots,
            scanned,
            clean,
            infected,
            whitelisted,
            errors,
            seconds = Math.Round(elapsed, 1),
        }, _json));
        Logger.App($"[sciter] scan done: {scanned:N0} files, {infected} malware, {whitelisted} whitelisted, {errors} errors, {elapsed:F1}s");
    }

    private static void OpenLocation(string? path)
    {
        try
        {
            // Only an existing file is opened; a folder or a missing path does nothing, and
            // failures to start Explorer are swallowed.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch { }
    }

    // --- resource resolution ---
    private static string ResolveDb(string name) =>
        Resolve(name, "db") ?? throw new FileNotFoundException($"Can't find {name} in a sibling db\\ folder");

    /// <summary>
    /// Unlike ResolveDb, a missing file gives null here instead of throwing.
    /// </summary>
    private static string? ResolveDefs(string name) => Resolve(name, "defs");

    private static string? Resolve(string name, string folder)
    {
        // Candidates are tried in order, relative to the executable's folder, and the first
        // existing file wins; with the app in C:\app\bin\x64\, the ../../db entry checks
        // C:\app\db\name.
        string[] prefixes = { folder, ".", $"../{folder}", $"../../{folder}", $"../../../{folder}", $"../../../../{folder}" };
        foreach (var p in prefixes)
        {
            var c = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, p, name));
            if (File.Exists(c)) return c;
        }
        return null;
    }

    /// <summary>
    /// Folders that don't exist are left out of the roots without any notice.
    /// </summary>
    private static void Add(string p, List<string> r) { if (Directory.Exists(p)) r.Add(p); }
}
