using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SynoNia.Tests;

/// <summary>
/// Plays a server on 127.0.0.1: each request is answered by the handler with a status and a JSON
/// body, and recorded as (method, path and query, authorization, body).
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<(string Method, string Path, string? Authorization, string Body)> Requests { get; } = [];
    public string Address { get; }

    public LocalServer(Func<string, string, (int Status, string Json)> handle)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Address = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Address + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var path = context.Request.Url!.PathAndQuery;
                lock (Requests) Requests.Add((context.Request.HttpMethod, path, context.Request.Headers["Authorization"], body));
                var (status, json) = handle(path, body);
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
