/*
 * These tests check that Updater.Download keeps a file only when its content matches the release's
 * hash and size. The helper serves one HTTP response on a loopback port the system chooses. The
 * release's Sha256 and Bytes describe the expected bytes, while the server may send different
 * ones. A matching body is saved as EVRINOR-PC-Setup-<version>.exe under DataDirectory/updates. A
 * body with one flipped bit, or with one extra byte, throws InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Evrinor;
using Xunit;

/// <summary>Updater.Download against a loopback server that answers one request with the given body.</summary>
public class UpdaterTests
{
    static async Task<string> Download(string version, byte[] body, byte[] expected, bool declareLength)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync(); var stream = client.GetStream();
            // Request lines are read up to the blank line that ends the headers, so the reply goes
            // out only after the whole request has arrived.
            var reader = new StreamReader(stream); while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            // Without Content-Length, the body ends only when the connection closes.
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n" + (declareLength ? "Content-Length: " + body.Length + "\r\n" : "") + "\r\n");
            await stream.WriteAsync(head, 0, head.Length); await stream.WriteAsync(body, 0, body.Length);
        });
        // The hash is lowercase hex with the dashes removed.
        string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(expected)).Replace("-", "").ToLowerInvariant();
        var release = new UpdateRelease { Version = version, Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/downloads/setup.exe", Sha256 = hash, Bytes = expected.Length };
        // The finally block awaits the server task, so its errors surface and the listener stops
        // even when Download throws.
        try { return await Updater.Download(release); } finally { await serve; listener.Stop(); }
    }

    [Fact]
    public async Task DownloadKeepsOnlyAVerifiedFile()
    {
        // Seed 7 gives the same 4096 random bytes on every run.
        var body = new byte[4096]; new Random(7).NextBytes(body);
        var updates = Path.Combine(Product.DataDirectory, "updates");
        var path = await Download("9.0.1", body, body, true);
        Assert.Equal(Path.Combine(updates, "EVRINOR-PC-Setup-9.0.1.exe"), path);
        Assert.Equal(body, File.ReadAllBytes(path));
        var other = (byte[])body.Clone(); other[0] ^= 1;
        await Assert.ThrowsAsync<InvalidDataException>(() => Download("9.0.2", other, body, true));
        // The server sends 4097 bytes against the declared 4096, and no length header gives this
        // away, so the size can only be found by reading the body.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download("9.0.3", body.Concat(new byte[1]).ToArray(), body, false));
        // After both failures, the verified 9.0.1 file is still the only one in the folder.
        Assert.Equal(new[] { path }, Directory.GetFiles(updates));
    }
}
