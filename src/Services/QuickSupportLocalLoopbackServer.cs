using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Web;
using Microsoft.Win32;

namespace RemoteSupport.App.Services;

/// <summary>
/// Takes a quick-support link handed over by a second instance (App.OnStartup) as
/// <c>POST http://127.0.0.1:47832/quick-support/start?requestId=&amp;secret=&amp;name=[&amp;note=]</c>
/// and passes it to the handler, whose text is the reply. The request must carry the app's
/// <c>X-FenveBex-QuickSupport: 1</c> header and, if it has an Origin, the portal's.
/// </summary>
public sealed class QuickSupportLocalLoopbackServer : IDisposable
{
    public const int DefaultPort = 47832;

    public const string UriScheme = "fenvebex-remote";

    private const string PortalOrigin = "https://support-portal.example";
    private const int MaximumRequestHeadBytes = 16 * 1024;

    private readonly Func<string, string, string, string, Task<string>> _handler;
    private readonly int _port;
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;

    public QuickSupportLocalLoopbackServer(
        Func<string, string, string, string, Task<string>> handler,
        int port = DefaultPort)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _port = port;
    }

    /// <summary>
    /// Registers <c>fenvebex-remote://</c> links for the current user so that they start this
    /// executable with the link as its argument.
    /// </summary>
    public static void RegisterUriSchemeBestEffort()
    {
        try
        {
            var executablePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return;
            }

            using var schemeKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + UriScheme);
            schemeKey.SetValue(string.Empty, "URL:" + UriScheme);
            schemeKey.SetValue("URL Protocol", string.Empty);
            using var commandKey = schemeKey.CreateSubKey(@"shell\open\command");
            commandKey.SetValue(string.Empty, $"\"{executablePath}\" \"%1\"");
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException or PlatformNotSupportedException)
        {
            AgentDiagnosticsLog.WriteException("QuickSupportUriScheme", exception);
        }
    }

    /// <summary>
    /// Another program holding the port leaves this instance without the hand-over.
    /// </summary>
    public void StartBestEffort()
    {
        if (_listener is not null || _stop.IsCancellationRequested)
        {
            return;
        }

        try
        {
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            _listener = listener;
            _ = AcceptLoopAsync(listener, _stop.Token);
        }
        catch (SocketException exception)
        {
            AgentDiagnosticsLog.WriteException("QuickSupportLoopback", exception, $"127.0.0.1:{_port}");
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _ = HandleClientAsync(client, cancellationToken);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                var stream = client.GetStream();
                var head = await ReadRequestHeadAsync(stream, timeout.Token).ConfigureAwait(false);
                var (status, body) = head is null
                    ? (HttpStatusCode.BadRequest, string.Empty)
                    : await RespondAsync(head).ConfigureAwait(false);
                var bodyBytes = Encoding.UTF8.GetBytes(body);
                var response = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(int)status} {status}\r\n" +
                    "Content-Type: text/plain; charset=utf-8\r\n" +
                    $"Content-Length: {bodyBytes.Length}\r\n" +
                    "Connection: close\r\n\r\n");
                await stream.WriteAsync(response, timeout.Token).ConfigureAwait(false);
                await stream.WriteAsync(bodyBytes, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
            {
                // The caller went away or took too long.
            }
        }
    }

    private async Task<(HttpStatusCode Status, string Body)> RespondAsync(string head)
    {
        var lines = head.Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !Uri.TryCreate(new Uri("http://127.0.0.1/"), requestLine[1], out var target))
        {
            return (HttpStatusCode.BadRequest, string.Empty);
        }

        if (target.AbsolutePath != "/quick-support/start")
        {
            return (HttpStatusCode.NotFound, string.Empty);
        }

        if (requestLine[0] != "POST")
        {
            return (HttpStatusCode.MethodNotAllowed, string.Empty);
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var separator = line.IndexOf(':');
            if (separator > 0)
            {
                headers[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }

        if (!headers.TryGetValue("X-FenveBex-QuickSupport", out var marker) || marker != "1" ||
            (headers.TryGetValue("Origin", out var origin) && !string.Equals(origin, PortalOrigin, StringComparison.OrdinalIgnoreCase)))
        {
            return (HttpStatusCode.Forbidden, string.Empty);
        }

        var query = HttpUtility.ParseQueryString(target.Query);
        try
        {
            var reply = await _handler(
                query["requestId"] ?? string.Empty,
                query["secret"] ?? string.Empty,
                query["name"] ?? string.Empty,
                query["note"] ?? string.Empty).ConfigureAwait(false);
            return (HttpStatusCode.OK, reply);
        }
        catch (Exception exception)
        {
            AgentDiagnosticsLog.WriteException("QuickSupportLoopback", exception);
            return (HttpStatusCode.InternalServerError, string.Empty);
        }
    }

    /// <summary>
    /// Reads up to the blank line that ends the headers; the request has no body that matters.
    /// </summary>
    private static async Task<string?> ReadRequestHeadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[MaximumRequestHeadBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }

            length += read;
            var end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
            if (end >= 0)
            {
                return Encoding.ASCII.GetString(buffer, 0, end);
            }
        }

        return null;
    }
}
