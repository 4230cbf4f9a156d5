using System.Net;
using System.Net.Sockets;
using System.Text;
using KeyFloat.Win.Services;

namespace KeyFloat.Tests;

public sealed class UpdateServiceTests
{
    [Fact]
    public async Task NewerManifestOffersItsDownload()
    {
        var result = await CheckAgainst("""{"version":"2.1.0","downloadUrl":"https://example.com/KeyFloat-2.1.0.exe"}""");

        Assert.True(result.IsUpdateAvailable);
        Assert.Equal(new Version(2, 1, 0), result.LatestVersion);
        Assert.Equal("https://example.com/KeyFloat-2.1.0.exe", result.DownloadUri.AbsoluteUri);
    }

    [Fact]
    public async Task SameVersionIsNoUpdate()
    {
        var result = await CheckAgainst("""{"version":"1.0.0","downloadUrl":"https://example.com/KeyFloat.exe"}""");

        Assert.False(result.IsUpdateAvailable);
    }

    [Fact]
    public async Task ManifestWithoutVersionIsRefused()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            CheckAgainst("""{"downloadUrl":"https://example.com/KeyFloat.exe"}"""));
    }

    private static async Task<UpdateCheckResult> CheckAgainst(string manifest)
    {
        // Binding to port 0 lets the OS pick a free loopback port. Disposing the socket releases
        // that port for HttpListener.
        var port = FreeLoopbackPort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server is started before the check and answers exactly one request. Awaiting it
        // afterwards surfaces any server-side exception in the test.
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(manifest);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var result = await new UpdateService($"http://127.0.0.1:{port}/latest.json").CheckAsync();
        await serving;
        return result;
    }

    private static int FreeLoopbackPort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
