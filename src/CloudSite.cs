/*
 * Serves the chart-shot gallery over HTTP on a loopback port, so the browser can load index.html
 * and its images from CloudShots.Root. UrlOrNull starts a single HttpListener on demand under a
 * lock, stores it in shared static fields and runs Serve on the thread pool. Later calls reuse the
 * listener while it is still listening. Serve hands each request to Write, which returns PNG files
 * from the shots folder and the generated page for every other path.
 */
using System.Net;
using System.Net.Sockets;

namespace LorlaLor.Companion;

internal static class CloudSite
{
    /// <summary>
    /// Guards _listener and _port, so concurrent callers start at most one listener.
    /// </summary>
    private static readonly object Gate = new();
    private static HttpListener? _listener;
    private static int _port;

    // Falls back to the disk page when no loopback listener can be started.
    public static string? UrlOrNull()
    {
        lock (Gate)
        {
            // Reuses the running listener. A stopped one falls through, and a new listener is
            // started on a fresh port.
            if (_listener is { IsListening: true }) return "http://127.0.0.1:" + _port + "/";
            try
            {
                var port = FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                _listener = listener;
                _port = port;
                _ = Task.Run(() => Serve(listener));
                return "http://127.0.0.1:" + port + "/";
            }
            catch (Exception ex) when (ex is HttpListenerException or SocketException or InvalidOperationException) { return null; }
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick an unused loopback port. The port is read back and
        // the probe stopped, so HttpListener can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Handles one request at a time. The loop ends when the listener stops or is disposed. A
    /// failure on one request aborts that response, so the loop keeps serving.
    /// </summary>
    private static async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }
            try { Write(context); }
            catch (Exception ex) when (ex is IOException or HttpListenerException or InvalidOperationException) { context.Response.Abort(); }
        }
    }

    private static void Write(HttpListenerContext context)
    {
        var path = context.Request.Url?.AbsolutePath ?? "/";
        if (path.Equals("/shots", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/shots/", StringComparison.OrdinalIgnoreCase))
        {
            // GetFileName keeps only the last segment, so /shots/a/b.png looks for b.png. The
            // full-path prefix check below also rejects names that resolve outside the folder.
            var name = Path.GetFileName(path);
            var file = Path.Combine(CloudShots.Root, "shots", name);
            var root = Path.GetFullPath(Path.Combine(CloudShots.Root, "shots"));
            var full = Path.GetFullPath(file);
            // A non-PNG name, a path outside the shots folder or a missing file gets a 404.
            if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            var png = File.ReadAllBytes(full);
            context.Response.ContentType = "image/png";
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.ContentLength64 = png.Length;
            context.Response.OutputStream.Write(png, 0, png.Length);
            context.Response.Close();
            return;
        }

        // Every other path, including /, returns the page that WritePage last wrote.
        var disk = Path.Combine(CloudShots.Root, "index.html");
        if (!File.Exists(disk))
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }

        var html = File.ReadAllBytes(disk);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers["Cache-Control"] = "no-store";
        context.Response.ContentLength64 = html.Length;
        context.Response.OutputStream.Write(html, 0, html.Length);
        context.Response.Close();
    }
}
