/*
 * Keeps a Bluetooth RFCOMM link to a paired phone and exchanges newline-terminated JSON packets
 * over it, reconnecting in a loop with a growing delay. Connect and Disconnect bump a generation
 * counter, and each run loop, cleanup and pending command compares its captured value so a
 * superseded run stops touching the shared socket, writer and session fields. A run sends hello
 * and waits for the phone's hello before it answers ping or accepts commands. SendState numbers
 * each state and records when it was sent, so a command is accepted only if it cites a recent
 * state. All writes go through Send, which drops a packet rather than queue it when another write
 * is in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Evrinor
{
    internal sealed class BluetoothLink : IDisposable
    {
        public event Action<string> StatusChanged;
        public event Action RemoteStopped;
        public bool Connected { get; private set; }
        public string SessionId { get; private set; }
        public string PhoneName = "";

        readonly MediaController media;
        StreamSocket socket;
        DataWriter writer;
        CancellationTokenSource cancel;
        /// <summary>
        /// Send tries this single slot with a zero wait, so a concurrent write is skipped, not
        /// queued.
        /// </summary>
        readonly SemaphoreSlim sendGate = new SemaphoreSlim(1, 1);
        readonly Stopwatch clock = Stopwatch.StartNew();
        long sequence;
        /// <summary>
        /// Maps each state sequence number to the clock time it was sent; SendState keeps only the
        /// newest seven.
        /// </summary>
        readonly Dictionary<long, long> sentStates = new Dictionary<long, long>();
        /// <summary>
        /// Clock time of the last valid phone packet; SendState stays silent once this is more than
        /// 12000 ms old.
        /// </summary>
        long lastPhoneAt;
        /// <summary>
        /// Runs and commands capture this value and only act on shared fields while it still
        /// matches.
        /// </summary>
        int generation;
        /// <summary>
        /// Holds 0 or 1; set by CompareExchange so only one command runs at a time, and cleared in
        /// ProcessCommand's finally.
        /// </summary>
        int commandBusy;
        public BluetoothLink(MediaController media) { this.media = media; }

        void Status(string text)
        {
            Action<string> handler = StatusChanged;
            if (handler != null) handler(text);
        }

        public static async Task<List<PhoneChoice>> Phones()
        {
            DeviceInformationCollection devices = await WinAsync.Wait(DeviceInformation.FindAllAsync(
                BluetoothDevice.GetDeviceSelectorFromPairingState(true)));
            List<PhoneChoice> result = new List<PhoneChoice>();
            foreach (DeviceInformation info in devices)
                result.Add(new PhoneChoice { Id = info.Id, Name = info.Name });
            return result;
        }

        public void Connect(PhoneChoice phone)
        {
            // Cancels any earlier run and bumps generation first, so the value taken below differs
            // from every older run's.
            Disconnect(false);
            PhoneName = phone.Name;
            cancel = new CancellationTokenSource();
            Run(phone, ++generation, cancel.Token);
        }

        async void Run(PhoneChoice phone, int generationToken, CancellationToken stop)
        {
            int attempt = 0;
            while (!stop.IsCancellationRequested && generationToken == generation)
            {
                BluetoothDevice device = null;
                RfcommDeviceService service = null;
                StreamSocket candidate = null;
                DataReader reader = null;
                DataWriter writer = null;
                try
                {
                    Status(attempt == 0 ? "휴대폰 상태 연결 중…" : "휴대폰 연결을 기다리는 중…");
                    device = await WinAsync.Wait(BluetoothDevice.FromIdAsync(phone.Id), stop, 15000);
                    if (device == null) throw new IOException("Windows Bluetooth 설정에서 휴대폰을 먼저 페어링해 주세요.");
                    var services = await WinAsync.Wait(device.GetRfcommServicesForIdAsync(
                        RfcommServiceId.FromUuid(Guid.Parse(Product.ServiceUuid)),
                        BluetoothCacheMode.Uncached), stop, 15000);
                    if (services.Services.Count == 0) throw new IOException("휴대폰 유메로 0.2.18 이상에서 PC 상태 연동을 켜 주세요.");
                    service = services.Services[0];
                    candidate = new StreamSocket();
                    await WinAsync.Wait(candidate.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName,
                        SocketProtectionLevel.BluetoothEncryptionWithAuthentication), stop, 15000);
                    // A cancelled or superseded attempt leaves before publishing the socket;
                    // finally still disposes it.
                    if (stop.IsCancellationRequested || generationToken != generation) break;
                    // The field is published for Send, while the local copy lets finally dispose
                    // exactly this writer.
                    socket = candidate; this.writer = writer = new DataWriter(candidate.OutputStream);
                    reader = new DataReader(candidate.InputStream);
                    // Partial lets LoadAsync return as soon as some bytes arrive, up to 2048.
                    reader.InputStreamOptions = InputStreamOptions.Partial;
                    SessionId = Guid.NewGuid().ToString("N"); sequence = 0; sentStates.Clear();
                    // Resets the silence clock so SendState's 12000 ms check starts fresh for this
                    // session.
                    lastPhoneAt = clock.ElapsedMilliseconds;
                    await Send(new { type = "hello", protocol = Product.Protocol, session = SessionId, version = Product.Version, pc = Environment.MachineName }, stop);

                    // Stays false until the phone answers hello; ping and command packets are
                    // ignored until then.
                    bool paired = false;
                    CommandGate gate = new CommandGate(() => clock.ElapsedMilliseconds);
                    List<byte> lineBytes = new List<byte>();
                    while (!stop.IsCancellationRequested && generationToken == generation)
                    {
                        // A count of 0 means the stream ended, so the loop exits into cleanup and
                        // a retry.
                        uint count = await WinAsync.Wait(reader.LoadAsync(2048), stop, 12000);
                        if (count == 0) break;
                        byte[] bytes = new byte[count];
                        reader.ReadBytes(bytes);
                        foreach (byte b in bytes)
                        {
                            // Bytes build up until a newline (10); a line reaching 16 KiB throws
                            // and ends the connection.
                            if (b != 10) { if (lineBytes.Count >= 16 * 1024) throw new InvalidDataException("휴대폰 메시지가 너무 큽니다."); lineBytes.Add(b); continue; }
                            // The decoder is set to throw on invalid UTF-8, which drops the link
                            // with the generic status.
                            string line = new UTF8Encoding(false, true).GetString(lineBytes.ToArray()); lineBytes.Clear();
                            Dictionary<string, object> packet = Json.Decode(line);
                            // Every packet must carry protocol 1 and this connection's session,
                            // otherwise the link is dropped.
                            if (Json.Number(packet, "protocol") != Product.Protocol || Json.Text(packet, "session") != SessionId)
                                throw new InvalidDataException("앱 버전 또는 연결 세션을 확인해 주세요.");
                            lastPhoneAt = clock.ElapsedMilliseconds;
                            string kind = Json.Text(packet, "type");
                            if (kind == "hello")
                            {
                                // Resetting attempt makes the next reconnect wait start at its
                                // shortest, 4500 ms.
                                paired = true; Connected = true; attempt = 0;
                                Status("PC 상태 연동됨 · " + PhoneName);
                                await SendState(media.Current);
                            }
                            else if (kind == "ping" && paired)
                            {
                                await Send(new { type = "pong", protocol = Product.Protocol, session = SessionId }, stop);
                            }
                            else if (kind == "bye")
                            {
                                Action remote = RemoteStopped; if (remote != null) remote();
                                Status("휴대폰에서 상태 연동을 종료했습니다.");
                                // Returning skips the reconnect delay and ends the loop for good;
                                // finally still cleans up.
                                return;
                            }
                            else if (kind == "command" && paired)
                            {
                                long seen = Json.Number(packet, "seenSequence");
                                long sentAt;
                                // The cited state must still be among the last seven and sent no
                                // more than 3500 ms ago. The busy flag is taken last, so a refused
                                // command never leaves it set with nothing to clear it.
                                if (sentStates.TryGetValue(seen, out sentAt) && clock.ElapsedMilliseconds - sentAt <= 3500 &&
                                    gate.Accept(packet, SessionId) && Interlocked.CompareExchange(ref commandBusy, 1, 0) == 0)
                                {
                                    // Not awaited, so reading continues while the command runs.
                                    ProcessCommand(packet, generationToken, stop);
                                }
                                else await Send(new { type = "ack", protocol = Product.Protocol, session = SessionId,
                                    id = Json.Number(packet, "id"), ok = false, message = "늦어진 입력이나 연속 입력을 취소했습니다." }, stop);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { if (!stop.IsCancellationRequested) Status(ex is IOException || ex is InvalidDataException ? ex.Message : "연결 대기 · 휴대폰 앱과 Bluetooth를 확인해 주세요."); }
                finally
                {
                    // Shared fields are cleared only if no newer Connect has taken them over.
                    if (generationToken == generation) { Connected = false; this.writer = null; socket = null; SessionId = null; sentStates.Clear(); }
                    // Errors while detaching or disposing are ignored so the remaining cleanup
                    // still runs.
                    if (reader != null) { try { reader.DetachStream(); reader.Dispose(); } catch {} }
                    if (writer != null) { try { writer.DetachStream(); writer.Dispose(); } catch {} }
                    if (candidate != null) candidate.Dispose();
                    if (service != null) service.Dispose();
                    if (device != null) device.Dispose();
                }
                attempt++;
                // Wait grows by 1500 ms per failure: attempt 1 waits 4500 ms, attempt 8 reaches
                // the 15000 ms cap.
                try { await Task.Delay(Math.Min(15000, 3000 + attempt * 1500), stop); } catch (OperationCanceledException) { break; }
            }
        }

        async void ProcessCommand(Dictionary<string, object> packet, int generationToken, CancellationToken stop)
        {
            bool ok = false;
            // After the awaited command, the generation check stops an ack from going out on a
            // newer session.
            try { ok = await media.Command(Json.Text(packet, "command")); if (generationToken != generation) return; await Send(new { type = "ack", protocol = Product.Protocol, session = SessionId, id = Json.Number(packet, "id"), ok = ok, message = ok ? "" : "이 플레이어가 해당 조작을 지원하지 않거나 사용 중입니다." }, stop);
              // A refreshed state follows the ack, giving the phone a new sequence number to cite.
              await SendState(await media.Refresh()); }
            catch {}
            finally { Interlocked.Exchange(ref commandBusy, 0); }
        }

        public async Task SendState(MediaState state)
        {
            // Nothing is sent while disconnected, without a cancel source, or after 12000 ms of
            // phone silence.
            if (!Connected || cancel == null || clock.ElapsedMilliseconds - lastPhoneAt > 12000) return;
            // Keys are copied before removal because a dictionary can't change while it is
            // enumerated. With number 10, entries below 4 go, leaving 4 through 10.
            long number = ++sequence; sentStates[number] = clock.ElapsedMilliseconds; foreach (long old in new List<long>(sentStates.Keys)) if (old < number - 6) sentStates.Remove(old);
            await Send(state.Wire(SessionId, number), cancel.Token);
        }

        async Task Send(object packet, CancellationToken stop)
        {
            // WaitAsync(0) returns false at once if another write holds the gate, and the packet
            // is dropped.
            if (writer == null) return; if (!await sendGate.WaitAsync(0)) return;
            // The writer is read again inside the gate because Disconnect may have cleared it; the
            // newline ends the frame.
            try { DataWriter target = writer; if (target == null) return; target.WriteBytes(Encoding.UTF8.GetBytes(Json.Encode(packet) + "\n")); await WinAsync.Wait(target.StoreAsync(), stop, 2500); }
            finally { sendGate.Release(); }
        }

        public void Disconnect(bool announce = true)
        {
            // Bumping generation makes running loops and pending commands stand down.
            ++generation; Connected = false;
            if (cancel != null) { cancel.Cancel(); cancel.Dispose(); cancel = null; }
            if (socket != null) { socket.Dispose(); socket = null; }
            // The writer is only unlinked here; the run's finally disposes its own copy.
            writer = null; SessionId = null;
            if (announce) Status("상태 연동 안 됨");
        }
        public void Dispose() { Disconnect(false); }
    }
}
