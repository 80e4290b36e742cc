/*
 * Drives ScanController through Dispatch calls and the JSON events it posts back. It uses
 * database, whitelist and cloud files that ControllerFixture writes once per test class beside the
 * test binary. Run gathers the posted events on a blocking queue as they arrive through the
 * callback, and stops at the first ready, done or cancelled event after the call. Each test then
 * checks the threat events, the counters on the final event and, for a path scan, the log files.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MisaTro.Av.Sciter;
using MisaTro.Av.Ui;
using Xunit;

namespace MisaTro.Tests;

/// <summary>Puts a db/ and defs/ beside the test binary, where ScanController looks first: EICAR with
/// its family, and three Generic hashes, one whitelisted and two that the cloud answers.</summary>
public sealed class ControllerFixture : IDisposable
{
    /// <summary>
    /// The listener starts in the constructor and its port goes into defs/cloud.json, so it must
    /// live as long as the fixture.
    /// </summary>
    private readonly CloudServer _cloud = new();

    public ControllerFixture()
    {
        var db = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "db")).FullName;
        var defs = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "defs")).FullName;
        var eicar = DbFiles.Md5(DbFiles.Eicar);
        // All four hashes go into the daily filter. Only EICAR gets a metadata row, so the three
        // plain strings are Generic hits.
        DbFiles.Bloom(Path.Combine(db, "misatro_daily.bloom"), eicar,
            DbFiles.Md5("whitelisted"), DbFiles.Md5("cloud clean"), DbFiles.Md5("cloud bad"));
        DbFiles.Bloom(Path.Combine(db, "misatro_weekly.bloom"), eicar);
        DbFiles.Bloom(Path.Combine(db, "misatro_archive.bloom"));
        DbFiles.Metadata(Path.Combine(db, "metadata_packed_5m.bin"), new[] { "EICAR-Test-File" }, (eicar, 0));
        // Only "whitelisted" is listed, so ready reports one whitelist MD5.
        File.WriteAllText(Path.Combine(defs, "whitelist-md5.txt"), DbFiles.Hex("whitelisted") + "\n");
        _cloud.Replies[DbFiles.Hex("cloud clean")] = "{\"verdict\":\"clean\"}";
        _cloud.Replies[DbFiles.Hex("cloud bad")] = "{\"verdict\":\"malicious\",\"family\":\"Cloud.Fam\"}";
        // Enabled is true, so cloud checks run and ready reports cloudOn.
        _cloud.WriteConfig(Path.Combine(defs, "cloud.json"), true);
    }

    public void Dispose() => _cloud.Dispose();
}

public class ScanControllerTests : IClassFixture<ControllerFixture>
{
    private static string Evt(JsonElement e) => e.GetProperty("evt").GetString()!;

    /// <summary>
    /// Single also asserts that exactly one event of that kind was posted.
    /// </summary>
    private static int Count(List<JsonElement> events, string evt, string name) =>
        events.Single(e => Evt(e) == evt).GetProperty(name).GetInt32();

    /// <summary>Waits for the engine's ready event, makes the call and returns the events up to the
    /// next ready, done or cancelled.</summary>
    private static List<JsonElement> Run(bool cancelOnProgress, string method, params string[] args)
    {
        var queue = new BlockingCollection<JsonElement>();
        // Declared null first so the callback can reach the controller it is passed to, which the
        // cancel-on-progress path needs.
        ScanController? ctrl = null;
        ctrl = new ScanController(json =>
        {
            // Clone detaches the element from its JsonDocument, which is not kept.
            var e = JsonDocument.Parse(json).RootElement.Clone();
            // Cancel is dispatched from inside the callback, before the progress event itself is
            // queued.
            if (cancelOnProgress && Evt(e) == "progress") ctrl!.Dispatch("cancel", Array.Empty<string>());
            queue.Add(e);
        });
        var events = new List<JsonElement>();
        JsonElement Next()
        {
            Assert.True(queue.TryTake(out var e, TimeSpan.FromSeconds(30)), "no event within 30 s");
            events.Add(e);
            return e;
        }
        // The controller posts ready on its own after construction. That event is checked, then
        // cleared so the list holds only the call's events.
        Assert.Equal("ready", Evt(Next()));
        events.Clear();
        // Dispatch returns an empty string for these calls, and results arrive only as events.
        Assert.Equal("", ctrl.Dispatch(method, args));
        // For uiready the terminal event is the new ready itself, so that test gets a one-event
        // list.
        while (Evt(Next()) is not ("ready" or "done" or "cancelled")) { }
        return events;
    }

    [Fact]
    public void UiReadyPostsReadyWithDbCounts()
    {
        var ready = Run(false, "uiready").Single();
        // 5 is the 4 + 1 + 0 hashes written into the daily, weekly and archive filters.
        Assert.Equal(5, ready.GetProperty("items").GetInt64());
        Assert.Equal(1, ready.GetProperty("metaFamilies").GetInt64());
        Assert.Equal(1, ready.GetProperty("wlMd5").GetInt32());
        Assert.True(ready.GetProperty("cloudOn").GetBoolean());
    }

    [Fact]
    public void ScanPathReportsThreatCountsAndLogs()
    {
        var dir = DbFiles.Folder(DbFiles.Eicar, "a clean file");
        var events = Run(false, "scanpath", dir);

        Assert.Equal(dir, events.Single(e => Evt(e) == "scan-start").GetProperty("roots")[0].GetString());
        var threat = events.Single(e => Evt(e) == "threat");
        Assert.Equal("EICAR-Test-File", threat.GetProperty("family").GetString());
        Assert.Equal("44d88612fea8a8f36de82e1278abb02f", threat.GetProperty("md5").GetString());
        // Of the two files, EICAR is infected and the other is clean.
        Assert.Equal((2, 1, 1), (Count(events, "done", "scanned"), Count(events, "done", "clean"), Count(events, "done", "infected")));
        // Both logs are matched only by containing the scanned folder's path.
        Assert.Contains(File.ReadLines(Path.Combine(Logger.LogDir, "detections.jsonl")), l => l.Contains(dir));
        Assert.Contains(File.ReadLines(Path.Combine(Logger.LogDir, "scan-history.jsonl")), l => l.Contains(dir));
    }

    [Fact]
    public void WhitelistedGenericHitCountsClean()
    {
        var events = Run(false, "scanpath", DbFiles.Folder("whitelisted"));

        Assert.DoesNotContain(events, e => Evt(e) == "threat");
        // The whitelist overrules the Generic hit, and the file is counted both as whitelisted and
        // as clean.
        Assert.Equal((1, 1, 0), (Count(events, "done", "whitelisted"), Count(events, "done", "clean"), Count(events, "done", "infected")));
    }

    [Fact]
    public void CloudDropsCleanGenericHitAndNamesConfirmedOne()
    {
        var events = Run(false, "scanpath", DbFiles.Folder("cloud clean", "cloud bad"));

        var threat = events.Single(e => Evt(e) == "threat");
        Assert.Equal(DbFiles.Hex("cloud bad"), threat.GetProperty("md5").GetString());
        Assert.Equal("Cloud.Fam", threat.GetProperty("family").GetString());
        // The cloud's clean answer counts under whitelisted, and its malicious answer supplies
        // Cloud.Fam where Generic would otherwise apply.
        Assert.Equal((1, 1), (Count(events, "done", "whitelisted"), Count(events, "done", "infected")));
    }

    [Fact]
    public void CancelDuringScanPostsCancelled()
    {
        var events = Run(true, "scanpath", DbFiles.Folder("one", "two"));

        // Cancelling on the first progress event stops a two-file scan after one file, and
        // cancelled comes in place of done.
        Assert.Equal(1, Count(events, "cancelled", "scanned"));
        Assert.DoesNotContain(events, e => Evt(e) == "done");
    }

    [Fact]
    public void MissingPathPostsDoneWithZeros()
    {
        var events = Run(false, "scanpath", Path.Combine(Path.GetTempPath(), "misatro-missing", "none"));

        // A root that does not exist is left out of roots and adds no error, so done reports all
        // zeros.
        Assert.Empty(events.Single(e => Evt(e) == "scan-start").GetProperty("roots").EnumerateArray());
        Assert.Equal((0, 0, 0), (Count(events, "done", "scanned"), Count(events, "done", "clean"), Count(events, "done", "errors")));
    }
}
