// Stand-in for the report service: the server that the game's bug report (src/BugReport.cs) posts to, and
// sends its saved reports to on the next launch. It listens on this machine at the port given, keeps each
// report's body as a file of its own in the folder given, and answers 200 when the body is a JSON object,
// 400 otherwise. Runs until stopped (Ctrl+C):
//     dotnet run --project stubs/ReportServer -- <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;

public sealed class ReportServer : IDisposable
{
    readonly HttpListener http = new HttpListener();
    readonly string folder;
    int count;

    /// <summary>Starts serving at once, on a background thread, until disposed.</summary>
    public ReportServer(int port, string folder)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
        http.Prefixes.Add("http://localhost:" + port + "/");
        http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = http.GetContext(); } catch { return; }
            var body = new MemoryStream();
            c.Request.InputStream.CopyTo(body);
            bool ok = c.Request.HttpMethod == "POST" && IsObject(body.ToArray());
            string name = null;
            if (ok)
            {
                // Ticks first, so the names sort by arrival; the count keeps two in one tick apart.
                name = "report-" + DateTime.UtcNow.Ticks + "-" + ++count + ".json";
                File.WriteAllBytes(Path.Combine(folder, name), body.ToArray());
            }
            c.Response.StatusCode = ok ? 200 : 400;
            c.Response.Close();
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " -> " + (ok ? "200 " + name : "400"));
        }
    }

    static bool IsObject(byte[] body)
    {
        try { using (var d = JsonDocument.Parse(body)) return d.RootElement.ValueKind == JsonValueKind.Object; }
        catch (JsonException) { return false; }
    }

    public void Dispose() { try { http.Close(); } catch { } }

    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: ReportServer <port> <folder>");
            return 2;
        }
        new ReportServer(port, args[1]);
        Console.WriteLine("Report service stand-in on http://localhost:" + port + "/, reports go to " + Path.GetFullPath(args[1]));
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
