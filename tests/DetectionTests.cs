/*
 * Exercises the detection layer against small database files that DbFiles builds in a per-instance
 * temp folder. It covers MisaTroDetector's lookups across the daily, weekly and archive filters
 * plus family metadata, and its input and file-format checks. It also covers Whitelist parsing of
 * an MD5 list and CloudConfirm against a local CloudServer whose replies are keyed by the hash at
 * the end of the request path.
 */
using System.Text;
using MisaTro.Detection;
using Xunit;

namespace MisaTro.Tests;

public class MisaTroDetectorTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("misatro-db-").FullName;

    private string P(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Daily gets the caller's hashes, weekly only "listed file", and archive none. Metadata family
    /// ids index the names array, so id 1 is Trojan.Listed and no row uses id 0.
    /// </summary>
    private MisaTroDetector Open(params byte[][] daily)
    {
        DbFiles.Bloom(P("daily"), daily);
        DbFiles.Bloom(P("weekly"), DbFiles.Md5("listed file"));
        DbFiles.Bloom(P("archive"));
        DbFiles.Metadata(P("meta"), new[] { "Unused", "Trojan.Listed", "Worm.A", "Worm.B" },
            (DbFiles.Md5("a"), 2), (DbFiles.Md5("listed file"), 1), (DbFiles.Md5("b"), 3));
        return new MisaTroDetector(P("daily"), P("weekly"), P("archive"), P("meta"));
    }

    [Fact]
    public void ListedGenericAndUnlistedHashes()
    {
        using var det = Open(DbFiles.Md5("listed file"), DbFiles.Md5("a"), DbFiles.Md5("b"), DbFiles.Md5("generic"));
        var file = P("sample");
        File.WriteAllText(file, "listed file");

        var listed = det.CheckFile(file);
        Assert.Equal(Verdict.Malicious, listed.Verdict);
        Assert.Equal(DbFiles.Hex("listed file"), listed.Md5Hex);
        Assert.Equal("Trojan.Listed", listed.Family);
        // "listed file" is in the daily and weekly filters but not the empty archive, so exactly
        // those two sources come back, in that order.
        Assert.Equal(new[] { "daily", "weekly" }, listed.Sources);
        Assert.Equal("Worm.A", det.Check(DbFiles.Md5("a")).Family);
        Assert.Equal("Worm.B", det.CheckHex(DbFiles.Hex("b")).Family);

        // "generic" is in the daily filter but has no metadata row, so it is still malicious and
        // falls back to the Generic family.
        var generic = det.Check(DbFiles.Md5("generic"));
        Assert.Equal((Verdict.Malicious, "Generic"), (generic.Verdict, generic.Family));
        Assert.Equal(new[] { "daily" }, generic.Sources);

        // A hash in no filter is Clean, with an empty, non-null source list.
        var clean = det.Check(DbFiles.Md5("unlisted"));
        Assert.Equal(Verdict.Clean, clean.Verdict);
        Assert.Empty(clean.Sources!);
    }

    [Fact]
    public void BadInputAndBadFilesThrow()
    {
        using (var det = Open())
        {
            // Eight hex digits and 15 bytes both fall short of a 16-byte MD5, and each is rejected
            // as an argument error.
            Assert.Throws<ArgumentException>(() => det.CheckHex("44d88612"));
            Assert.Throws<ArgumentException>(() => det.Check(new byte[15]));
        }
        // The using block has already disposed the first detector. The daily file is now 64 zero
        // bytes without the TQBF header that Bloom writes, so construction fails.
        File.WriteAllBytes(P("daily"), new byte[64]);
        Assert.Throws<InvalidDataException>(() => new MisaTroDetector(P("daily"), P("weekly"), P("archive"), P("meta")));
    }
}

public class WhitelistTests
{
    [Fact]
    public void Md5ListKeeps32CharLinesIgnoringCaseAndBom()
    {
        var path = Path.GetTempFileName();
        // Encoding.UTF8 writes a BOM of its own, so the reader is left with the second one.
        File.WriteAllText(path, "\uFEFF" + DbFiles.Hex("a") + "\nshort\n " + DbFiles.Hex("b").ToUpperInvariant() + " \n"
            + DbFiles.Hex("c") + "0\n", Encoding.UTF8);
        var wl = new Whitelist(path, null!);

        // The BOM-prefixed line is kept, while "short" and the 33-character hash-plus-"0" line are
        // dropped, giving 2.
        Assert.Equal(2, wl.Md5Count);
        Assert.True(wl.IsKnownGoodMd5(DbFiles.Hex("a")));
        // The padded upper-case entry matches a lower-case query after trimming.
        Assert.True(wl.IsKnownGoodMd5(DbFiles.Hex("b")));
        Assert.False(wl.IsTrustedSigned(path));
    }
}

public class CloudConfirmTests
{
    [Fact]
    public void VerdictFamilyAndStatusDecideTheAnswer()
    {
        using var server = new CloudServer();
        server.Replies["aa"] = "{\"verdict\":\"malicious\",\"family\":\"Fam.A\"}";
        server.Replies["bb"] = "{\"verdict\":\"BAD\",\"family\":\"Fam.B\"}";
        server.Replies["cc"] = "{\"verdict\":\"clean\",\"family\":\"Fam.C\"}";
        var cloud = new CloudConfirm(server.WriteConfig(Path.GetTempFileName(), true));

        Assert.Equal((true, "Fam.A"), cloud.Confirm("aa"));
        // A verdict of "BAD" also counts as malware, and the family is passed through.
        Assert.Equal((true, "Fam.B"), cloud.Confirm("bb"));
        Assert.False(cloud.Confirm("cc")!.Value.Malware);
        // "dd" has no reply, so the server's 404 yields null rather than a clean answer.
        Assert.Null(cloud.Confirm("dd"));
    }

    [Fact]
    public void DisabledSendsNoRequest()
    {
        using var server = new CloudServer();
        server.Replies["aa"] = "{\"verdict\":\"malicious\"}";
        var cloud = new CloudConfirm(server.WriteConfig(Path.GetTempFileName(), false));

        Assert.Null(cloud.Confirm("aa"));
        // With Enabled false, Confirm returns null and the listener's counter stays at zero, so no
        // request was sent.
        Assert.Equal(0, server.Requests);
    }
}
