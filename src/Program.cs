/*
 * Starts the Sciter-hosted UI with web/index.htm from beside the app, or from three folders up
 * when absent, and returns its exit code. Any startup exception is written to sciter-crash.log and
 * gives exit code 99.
 */
using System;
using System.IO;
using MisaTro.Av.Sciter;

static class Program
{
    [STAThread]
    static int Main()
    {
        try
        {
            string page = Path.Combine(AppContext.BaseDirectory, "web", "index.htm");
            if (!File.Exists(page)) page = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "web", "index.htm"));
            return SciterHost.Run(page);
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "sciter-crash.log"), ex.ToString()); } catch { }
            return 99;
        }
    }
}
