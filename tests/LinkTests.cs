/*
 * Drives MediaController and BluetoothLink end to end, with the test itself acting as the phone.
 * It opens a loopback listener, writes its port into the sample phones.json in place of 47100, and
 * lets the link connect in. Both sides exchange one JSON object per UTF-8 line. Each packet the
 * test sends carries protocol 1 and the session id taken from the link's hello. The test walks
 * through hello, state, two commands and bye, and checks the player's move both through
 * Sample.Player and in the next state packet.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Evrinor;
using Xunit;

/// <summary>MediaController and BluetoothLink joined as MainForm joins them, the phone played by the test over loopback.</summary>
public class LinkTests
{
    [Fact]
    public async Task PhoneGetsStateAndDrivesThePlayer()
    {
        var dir = Sample.Folder();
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint on the
        // next line.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var phones = Path.Combine(dir, "phones.json");
        File.WriteAllText(phones, File.ReadAllText(phones).Replace("47100", ((IPEndPoint)listener.LocalEndpoint).Port.ToString()));
        // Refresh runs before the link is built, so Current already holds the sample player's
        // snapshot.
        var media = new MediaController(); await media.Refresh();
        using var link = new BluetoothLink(media);
        var stopped = new TaskCompletionSource<bool>(); link.RemoteStopped += () => stopped.TrySetResult(true);
        link.Connect((await BluetoothLink.Phones()).Single());

        using var client = await listener.AcceptTcpClientAsync(); var stream = client.GetStream();
        var reader = new StreamReader(stream, new UTF8Encoding(false));
        async Task<Dictionary<string, object>> Receive()
        {
            var line = reader.ReadLineAsync();
            // This waits at most ten seconds for a line. On a timeout WhenAny returns the delay
            // task instead, and Assert.Same fails the test.
            Assert.Same(line, await Task.WhenAny(line, Task.Delay(10000)));
            // A null line means the link closed the connection, and the final assertion relies on
            // that.
            return line.Result == null ? null : Json.Decode(line.Result);
        }
        string session = null;
        void Send(Dictionary<string, object> packet)
        {
            packet["protocol"] = 1; packet["session"] = session;
            var bytes = Encoding.UTF8.GetBytes(Json.Encode(packet) + "\n"); stream.Write(bytes, 0, bytes.Length);
        }

        var hello = await Receive(); session = Json.Text(hello, "session");
        Assert.Equal("hello", Json.Text(hello, "type"));
        Send(new Dictionary<string, object> { { "type", "hello" } });
        var state = await Receive();
        Assert.Equal(("state", "새벽 산책"), (Json.Text(state, "type"), Json.Text(state, "title")));

        // seenSequence copies the sequence of the state packet just received.
        Send(new Dictionary<string, object> { { "type", "command" }, { "id", 1 }, { "command", "next" }, { "seenSequence", Json.Number(state, "sequence") } });
        var ack = await Receive();
        Assert.Equal(("ack", 1L, true), (Json.Text(ack, "type"), Json.Number(ack, "id"), Json.Flag(ack, "ok")));
        Assert.Equal(1, (int)Sample.Player(dir, "Spotify.exe")["track"]);
        var fresh = await Receive();
        Assert.Equal(("state", "파도 소리"), (Json.Text(fresh, "type"), Json.Text(fresh, "title")));
        Assert.True(Json.Number(fresh, "sequence") > Json.Number(state, "sequence"));

        // Send drops a packet while another write is in flight, so the phone waits as a person would.
        await Task.Delay(500);
        Send(new Dictionary<string, object> { { "type", "command" }, { "id", 2 }, { "command", "next" }, { "seenSequence", 999 } });
        ack = await Receive();
        Assert.Equal((2L, false), (Json.Number(ack, "id"), Json.Flag(ack, "ok")));

        Send(new Dictionary<string, object> { { "type", "bye" } });
        // After bye the link raises RemoteStopped and closes its end, so the next read gives null.
        Assert.Same(stopped.Task, await Task.WhenAny(stopped.Task, Task.Delay(10000)));
        Assert.Null(await Receive());
    }
}
