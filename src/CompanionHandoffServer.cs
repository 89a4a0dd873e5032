/*
 * Runs a short-lived loopback HTTP listener through which a browser page can pass a token to the
 * app. Begin picks a free port, makes a random key, starts Serve on a background task and returns
 * a query string carrying both, for the caller to hand to the page. A second task stops the
 * listener after 12 minutes unless a newer session has already replaced it. Handle answers CORS
 * preflights, checks path, method, Origin and key, replies 200, then gives the trimmed token to
 * the callback and stops the listener, so one accepted post ends the session. Gate guards all
 * static state, and StopLocked expects its caller to hold it.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorlaLor.Companion;

/// <summary>
/// Local listener used to hand the web session's credential to the native app.
/// The browser posts it to 127.0.0.1 only, together with a one-time key.
/// </summary>
internal static class CompanionHandoffServer
{
    /// <summary>
    /// Guards every static field below; StopLocked runs only while this is held.
    /// </summary>
    private static readonly object Gate = new();
    private static HttpListener? _listener;
    /// <summary>
    /// Empty whenever no session is active; Handle compares against the key captured when Begin
    /// ran, not against this field.
    /// </summary>
    private static string _key = "";
    private static int _port;
    private static Action<string>? _onToken;
    /// <summary>
    /// Cancelled by StopLocked so the expiry task of a stopped session leaves through
    /// OperationCanceledException instead of stopping anything.
    /// </summary>
    private static CancellationTokenSource? _ttl;

    /// <summary>
    /// Returns null when the listener cannot start; otherwise a fragment such as
    /// cc_port=51234&amp;cc_key= followed by 32 hex digits, which come from 16 random bytes.
    /// </summary>
    public static string? Begin(Action<string> onToken)
    {
        lock (Gate)
        {
            // Any earlier session is torn down first, so only one listener and one key are live at
            // a time.
            StopLocked();
            try
            {
                var port = FreePort();
                var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                _listener = listener;
                _port = port;
                _key = key;
                _onToken = onToken;
                _ttl = new CancellationTokenSource();
                // Captured locally so the expiry task waits on this session's source even after
                // the field is replaced.
                var ttl = _ttl;
                _ = Task.Run(() => Serve(listener, key, onToken));
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromMinutes(12), ttl.Token);
                        lock (Gate)
                        {
                            // If another Begin has run since, this listener is no longer current
                            // and the newer session is left alone.
                            if (ReferenceEquals(_listener, listener)) StopLocked();
                        }
                    }
                    catch (OperationCanceledException) { }
                });
                // Hex digits need no escaping, so EscapeDataString leaves the key as it is.
                return "cc_port=" + port + "&cc_key=" + Uri.EscapeDataString(key);
            }
            catch (Exception ex) when (ex is HttpListenerException or SocketException or InvalidOperationException)
            {
                // Resets shared state so a failed Begin leaves no half-started session recorded.
                StopLocked();
                return null;
            }
        }
    }

    public static void Stop()
    {
        lock (Gate) StopLocked();
    }

    private static void StopLocked()
    {
        try
        {
            // Cancelling wakes the pending 12-minute delay before the source is disposed; a source
            // that is already disposed is tolerated.
            _ttl?.Cancel();
            _ttl?.Dispose();
        }
        catch (ObjectDisposedException) { }
        _ttl = null;
        _onToken = null;
        _key = "";
        try
        {
            if (_listener?.IsListening == true) _listener.Stop();
            _listener?.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { }
        _listener = null;
        _port = 0;
    }

    /// <summary>
    /// Binding to port 0 makes the OS assign an unused loopback port, which is read back and
    /// released for HttpListener to claim.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task Serve(HttpListener listener, string expectedKey, Action<string> onToken)
    {
        // Ends once StopLocked stops the listener: GetContextAsync then throws and the loop
        // breaks.
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            // A failing request is answered with 400 so one bad request does not end the loop.
            try
            {
                await Handle(context, expectedKey, onToken);
            }
            catch (Exception ex) when (ex is IOException or HttpListenerException or InvalidOperationException or JsonException)
            {
                // The response may already be closed at this point, so any failure while writing
                // the 400 is ignored.
                try
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order, each closing the response with its own status: preflight 204,
    /// wrong path 404, non-POST 405, disallowed Origin 403, wrong key or blank token 401.
    /// </summary>
    private static async Task Handle(HttpListenerContext context, string expectedKey, Action<string> onToken)
    {
        // CORS headers are added before any branch so that preflight and error replies carry them
        // as well.
        WriteCors(context.Response, context.Request);
        var path = context.Request.Url?.AbsolutePath ?? "/";

        if (context.Request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = 204;
            context.Response.Close();
            return;
        }
        if (!path.Equals("/handoff", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.StatusCode = 405;
            context.Response.Close();
            return;
        }
        if (!OriginAllowed(context.Request))
        {
            context.Response.StatusCode = 403;
            context.Response.Close();
            return;
        }

        string body;
        using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            body = await reader.ReadToEndAsync();

        // A blank body becomes an empty object and so reaches the 401 branch; malformed JSON
        // throws JsonException, which Serve answers with 400.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        // A key or token that is not a JSON string makes GetString throw
        // InvalidOperationException, which Serve also turns into a 400.
        var key = doc.RootElement.TryGetProperty("key", out var keyElement) ? keyElement.GetString() ?? "" : "";
        var token = doc.RootElement.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() ?? "" : "";
        // The key is compared in constant time over its UTF-8 bytes.
        if (!FixedTimeEquals(key, expectedKey) || string.IsNullOrWhiteSpace(token))
        {
            context.Response.StatusCode = 401;
            context.Response.Close();
            return;
        }

        var ok = System.Text.Encoding.UTF8.GetBytes("{\"ok\":true}");
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = ok.Length;
        await context.Response.OutputStream.WriteAsync(ok);
        context.Response.Close();

        // The callback runs on the background task after the response is closed; Stop then ends
        // the session, so a second post with the same key finds no listener.
        onToken(token.Trim());
        Stop();
    }

    /// <summary>
    /// The request's Origin is echoed only when OriginAllowed accepts it, and Vary marks the reply
    /// as depending on Origin.
    /// </summary>
    private static void WriteCors(HttpListenerResponse response, HttpListenerRequest request)
    {
        var origin = request.Headers["Origin"] ?? "";
        if (OriginAllowed(request))
        {
            response.Headers["Access-Control-Allow-Origin"] = origin;
            response.Headers["Vary"] = "Origin";
        }
        response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        response.Headers["Access-Control-Max-Age"] = "600";
    }

    /// <summary>
    /// A missing or blank Origin is accepted; otherwise it must parse as an absolute URI whose host
    /// matches a fixed list of names or suffixes, compared case-insensitively. Scheme and port are
    /// not checked.
    /// </summary>
    private static bool OriginAllowed(HttpListenerRequest request)
    {
        var origin = request.Headers["Origin"] ?? "";
        if (string.IsNullOrWhiteSpace(origin)) return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        var host = uri.Host;
        return host.Equals("lorlalor.example", StringComparison.OrdinalIgnoreCase)
            || host.Equals("desk.example", StringComparison.OrdinalIgnoreCase)
            || host.Equals("www.desk.example", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".desk.example", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".pages.dev", StringComparison.OrdinalIgnoreCase)
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FixedTimeEquals returns false when the lengths differ, so a key of the wrong length fails at
    /// once.
    /// </summary>
    private static bool FixedTimeEquals(string a, string b)
    {
        var left = System.Text.Encoding.UTF8.GetBytes(a ?? "");
        var right = System.Text.Encoding.UTF8.GetBytes(b ?? "");
        return CryptographicOperations.FixedTimeEquals(left, right);
    }
}
