using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GarleTec.Tests;

/// <summary>
/// A service on a free loopback port that answers each request with what the test gives for its
/// path, and keeps what Api sent.
/// </summary>
sealed class LocalService : IDisposable
{
    public record Request(string Method, string Path, string? Auth, string Body);

    readonly HttpListener listener = new();
    public readonly string Url;
    public readonly List<Request> Seen = new();

    /// <param name="answer">Status and body (a string, or bytes as they are) for a path.</param>
    public LocalService(Func<string, (int status, object body)> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var path = ctx.Request.Url!.AbsolutePath;
                lock (Seen) Seen.Add(new Request(ctx.Request.HttpMethod, path, ctx.Request.Headers["Authorization"], body));
                var (status, reply) = answer(path);
                var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes((string)reply);
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
    }

    public Api Api => new(Url + "/");

    public void Dispose() => listener.Close();
}
