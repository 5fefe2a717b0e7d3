/*
 * Starts one of the stand-ins in stubs/ as its own process on a loopback port and stops it again.
 * The test project references each stub project, so its program lies beside the tests.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace GaldeRio.Tests;

/// <summary>
/// Starts a stub program with "dotnet", passing the chosen loopback URL through --urls followed by
/// any extra arguments. The constructor returns only once the port accepts a TCP connection.
/// Dispose kills the process tree and waits for it to exit.
/// </summary>
internal sealed class StubServer : IDisposable
{
    private readonly Process process;

    public StubServer(string name, params string[] arguments)
    {
        // Binding to port 0 lets the system pick a free loopback port. The listener is stopped
        // again so the stub can bind that port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{Port}";

        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(Url);
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        // The empty handlers keep draining the redirected output and error streams, so a full pipe
        // cannot block the stub.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect("127.0.0.1", Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }
    public string Url { get; }

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill(entireProcessTree: true);
        process.WaitForExit();
        process.Dispose();
    }
}
