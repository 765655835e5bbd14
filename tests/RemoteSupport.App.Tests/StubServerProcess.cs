using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RemoteSupport.App.Tests;

/// <summary>
/// Starts the stand-in server of stubs/ on a free loopback port for one test, and stops it.
/// </summary>
public sealed class StubServerProcess : IDisposable
{
    public const string OperatorKey = "test-operator-key";

    private readonly Process _process;

    private StubServerProcess(Process process, int port)
    {
        _process = process;
        Port = port;
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    public Uri BaseUri { get; }

    public static async Task<StubServerProcess> StartAsync(params string[] arguments)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "README.md")) || !Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))
                ?? throw new InvalidOperationException("The repository root was not found.");
        }

        var dll = Path.Combine(root, "stubs", "StubServer", "bin", "Debug", "net10.0", "StubServer.dll");
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var info = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { dll, "--urls", $"http://127.0.0.1:{port}", "--operator-key", OperatorKey },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            arguments.ToList().ForEach(info.ArgumentList.Add);
            var process = Process.Start(info) ?? throw new InvalidOperationException("The stub server did not start.");
            process.OutputDataReceived += static (_, _) => { };
            process.ErrorDataReceived += static (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var server = new StubServerProcess(process, port);
            for (var attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    return server;
                }
                catch (SocketException) when (!process.HasExited)
                {
                    await Task.Delay(100);
                }
            }

            server.Dispose();
            throw new InvalidOperationException("The stub server did not listen in time.");
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(5000);
        }

        _process.Dispose();
    }
}
