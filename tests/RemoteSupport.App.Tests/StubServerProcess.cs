using System.Diagnostics;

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
        // Port 0: the server binds a free port itself and logs it, so no other process can take
        // the port between choosing and binding it.
        var info = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", "http://127.0.0.1:0", "--operator-key", OperatorKey },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        arguments.ToList().ForEach(info.ArgumentList.Add);
        var listening = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) =>
        {
            const string Marker = "Now listening on: http://127.0.0.1:";
            if (e.Data is null)
            {
                listening.TrySetException(new InvalidOperationException("The stub server exited before it listened."));
            }
            else if (e.Data.Contains(Marker, StringComparison.Ordinal))
            {
                listening.TrySetResult(int.Parse(e.Data[(e.Data.IndexOf(Marker, StringComparison.Ordinal) + Marker.Length)..].Trim()));
            }
        };
        process.ErrorDataReceived += static (_, _) => { };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            return new StubServerProcess(process, await listening.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        catch
        {
            new StubServerProcess(process, 0).Dispose();
            throw;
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
