using System.Net;
using System.Text;
using SqlPerfMonitor.Core;
using Monitor = SqlPerfMonitor.Core.Monitor;

namespace SqlPerfMonitor;

/// <summary>The start: serves the JSON API (Api.Handle) and Monitor.Broadcast on 127.0.0.1.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
#if WINDOWS_DESKTOP
        // The help routes (Api) show their About and license windows on this Application's dispatcher.
        var ui = new Thread(() => new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown }.Run()) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
#endif
        var listener = Serve(port);
        Console.WriteLine($"Serving http://127.0.0.1:{port}/api/ (config {AppConfig.ConfigFile})");
        Monitor.Start();
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        Monitor.Stop();
        listener.Stop();
        return 0;
    }

    /// <summary>Starts the listener and answers each request on the thread pool.</summary>
    public static HttpListener Serve(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Answer(ctx));
            }
        });
        return listener;
    }

    static async Task Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            // The raw target keeps its escapes: Api unescapes each matched segment itself.
            var path = req.RawUrl!.Split('?')[0];
            if (req.HttpMethod == "GET" && path == "/api/events") { await Events(res); return; }
            string? body = null;
            if (req.HasEntityBody) { using var r = new StreamReader(req.InputStream, Encoding.UTF8); body = await r.ReadToEndAsync(); }
            var answer = path.StartsWith("/api/")
                ? await Api.Handle(req.HttpMethod, path, body)
                : new Api.Response(404, Json.Serialize(new { error = $"Cannot {req.HttpMethod} {path}" }));
            var bytes = Encoding.UTF8.GetBytes(answer.Json);
            res.StatusCode = answer.Status;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            await res.OutputStream.WriteAsync(bytes);
        }
        catch { }
        finally { try { res.Close(); } catch { } }
    }

    /// <summary>Server-sent events: one "event: name / data: json" block for each Monitor.Broadcast.</summary>
    static async Task Events(HttpListenerResponse res)
    {
        res.ContentType = "text/event-stream";
        res.SendChunked = true;
        var gone = new TaskCompletionSource();
        var gate = new SemaphoreSlim(1);
        async void Send(string evt, object? data)
        {
            await gate.WaitAsync();
            try
            {
                var bytes = Encoding.UTF8.GetBytes($"event: {evt}\ndata: {Json.Serialize(data ?? new { })}\n\n");
                await res.OutputStream.WriteAsync(bytes);
                await res.OutputStream.FlushAsync();
            }
            catch { gone.TrySetResult(); }
            finally { gate.Release(); }
        }
        Monitor.Broadcast += Send;
        try { await gone.Task; }
        finally { Monitor.Broadcast -= Send; }
    }
}
