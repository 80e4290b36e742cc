using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace MisaTro.Tests;

public class ProgramTests
{
    /// <summary>Runs stubs/start.sh as the README does, with the drive setting on a folder that holds
    /// the EICAR file, and types the page's calls into it.</summary>
    [Fact]
    public void StartCommandAnswersThePagesCalls()
    {
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        var drive = DbFiles.Folder(DbFiles.Eicar);
        var psi = new ProcessStartInfo("bash", Path.Combine(root, "stubs", "start.sh"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        psi.Environment["MISATRO_DRIVE"] = drive;
        using var p = Process.Start(psi)!;
        // Events and replies come from several threads, so each is taken from the lines read so far.
        var lines = new List<string>();
        string Until(string text)
        {
            string? line;
            while ((line = lines.Find(l => l.Contains(text))) == null)
            {
                var read = p.StandardOutput.ReadLineAsync();
                Assert.True(read.Wait(TimeSpan.FromSeconds(120)), "nothing came for " + text);
                lines.Add(read.Result ?? throw new EndOfStreamException("no " + text));
                // Events must be evaluated on the window's thread, which the stand-in checks.
                Assert.DoesNotContain("eval refused", lines[^1]);
            }
            lines.Remove(line);
            return line;
        }
        string Call(string method, params string[] args) =>
            $"tqcall:{method}?args={Uri.EscapeDataString(JsonSerializer.Serialize(args))}";
        try
        {
            p.StandardInput.WriteLine("tqcall:uiready");
            Assert.Contains("\"cloudOn\":true", Until("{\"evt\":\"ready\""));
            Until("reply tqcall:uiready");

            p.StandardInput.WriteLine(Call("scanpath", drive));
            Assert.Contains("\"family\":\"EICAR-Test-File\"", Until("{\"evt\":\"threat\""));
            Assert.Contains("\"infected\":1", Until("{\"evt\":\"done\""));

            p.StandardInput.WriteLine(Call("openlocation", Path.Combine(drive, "f0")));
            Until("explorer.exe /select," + Path.Combine(drive, "f0"));

            p.StandardInput.WriteLine(Call("scanpreset", "full"));
            Assert.Contains("\"path\":\"C:\\\\/f0\"", Until("{\"evt\":\"threat\""));
            Until("{\"evt\":\"done\"");

            p.StandardInput.Close();
            Assert.True(p.WaitForExit(30_000));
            Assert.Equal(0, p.ExitCode);
        }
        finally
        {
            if (!p.HasExited) p.Kill(entireProcessTree: true);
        }
    }
}
