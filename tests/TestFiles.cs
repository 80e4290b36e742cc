using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MisaTro.Tests;

/// <summary>Writes tqbf/tqpk files with the rule BloomFile.Contains and PackedMetadata.Lookup read.</summary>
internal static class DbFiles
{
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    public static byte[] Md5(string text) => MD5.HashData(Encoding.UTF8.GetBytes(text));

    public static string Hex(string text) => Convert.ToHexString(Md5(text)).ToLowerInvariant();

    /// <summary>SHA-1 of the MD5 gives the two seeds; probe i sets bit (h1 + i*h2) mod bits, LSB first.</summary>
    public static void Bloom(string path, params byte[][] md5s)
    {
        const ulong bits = 4096;
        const int k = 5;
        var file = new byte[32 + bits / 8];
        Encoding.ASCII.GetBytes("TQBF").CopyTo(file, 0);
        BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(8), (ulong)md5s.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(16), bits);
        file[24] = k;
        foreach (var md5 in md5s)
        {
            var sha = SHA1.HashData(md5);
            uint h1 = BinaryPrimitives.ReadUInt32LittleEndian(sha);
            uint h2 = Math.Max(1u, BinaryPrimitives.ReadUInt32LittleEndian(sha.AsSpan(4)));
            for (int i = 0; i < k; i++)
            {
                var pos = (h1 + (ulong)i * h2) % bits;
                file[32 + pos / 8] |= (byte)(1 << (int)(pos % 8));
            }
        }
        File.WriteAllBytes(path, file);
    }

    /// <summary>Rows of the whole MD5 and a 2-byte family id, sorted by MD5, then the name table.</summary>
    public static void Metadata(string path, string[] names, params (byte[] Md5, ushort Family)[] rows)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("TQPK"));
        w.Write(1u);
        w.Write((ulong)rows.Length);
        w.Write((ulong)names.Length);
        w.Write(new byte[] { 16, 2, 0, 0, 0, 0, 0, 0 });
        foreach (var (md5, family) in rows.OrderBy(r => Convert.ToHexString(r.Md5), StringComparer.Ordinal))
        {
            w.Write(md5);
            w.Write(family);
        }
        w.Write(names.Length);
        foreach (var name in names)
        {
            var bytes = Encoding.UTF8.GetBytes(name);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }
    }

    /// <summary>A new folder holding one file for each of the given contents.</summary>
    public static string Folder(params string[] contents)
    {
        var dir = Directory.CreateTempSubdirectory("misatro-").FullName;
        for (int i = 0; i < contents.Length; i++) File.WriteAllText(Path.Combine(dir, "f" + i), contents[i]);
        return dir;
    }
}

/// <summary>A real HTTP listener on 127.0.0.1 that answers CloudConfirm's GET with the body set for
/// the MD5 at the end of the path, and 404 for any other.</summary>
internal sealed class CloudServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly Dictionary<string, string> Replies = new();
    public int Requests;
    public string BaseUrl { get; }

    public CloudServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            Interlocked.Increment(ref Requests);
            if (Replies.TryGetValue(ctx.Request.Url!.AbsolutePath.Split('/')[^1], out var body))
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
            else
                ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public string WriteConfig(string path, bool enabled)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(new { Enabled = enabled, BaseUrl }));
        return path;
    }

    public void Dispose() => _listener.Close();
}
