/*
 * Holds the shared plumbing for the media companion: product constants and data paths,
 * size-bounded JSON helpers, polling waits for Windows Runtime async operations, stored connection
 * settings, the outgoing state packet and the filter for incoming commands. Incoming text passes
 * through Json.Decode and then CommandGate.Accept, which reads its fields with the Json accessors.
 * Outgoing state goes from MediaState.Wire to Json.Encode. Settings and Product use the same data
 * directory. CommandGate keeps the last command id and the last accept time between calls, so its
 * filtering only holds when one instance sees every packet of a session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Foundation;
namespace Evrinor {
    internal static class Product {
        public const string Version = "0.1.1";
        public const string Site = "https://files.example";
        public const string ServiceUuid = "af446de2-e264-413d-8d69-3831ae03b55d";
        public const int Protocol = 1;
        /// <summary>
        /// Everything the program stores lives under this folder, including settings.json and its
        /// temporary file, and ExePath below is derived from it.
        /// </summary>
        public static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRINOR", "PC");
        public static string ExePath { get { return Path.Combine(DataDirectory, "EVRINOR-PC.exe"); } }
    }
    internal static class Json {
        public static string Encode(object value) { return new JavaScriptSerializer { MaxJsonLength = 32768 }.Serialize(value); }
        public static Dictionary<string, object> Decode(string value) {
            // The size check counts UTF-8 bytes before any parsing, so oversized input is refused
            // without building objects.
            if (value == null || Encoding.UTF8.GetByteCount(value) > 16384) throw new InvalidDataException("메시지 크기 초과");
            // A top-level array or scalar makes the cast null and is rejected like malformed text.
            var item = new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 8 }.DeserializeObject(value) as Dictionary<string, object>;
            if (item == null) throw new InvalidDataException("메시지 형식 오류");
            return item;
        }
        public static string Text(IDictionary<string, object> data, string key, string fallback = "") { object x; return data.TryGetValue(key, out x) && x is string ? (string)x : fallback; }
        /// <summary>
        /// Accepts any value whose invariant string form parses as a long, so 7 or "7" gives 7,
        /// while 1.5, true or a missing key gives the fallback.
        /// </summary>
        public static long Number(IDictionary<string, object> data, string key, long fallback = 0) { object x; long n; return data.TryGetValue(key, out x) && x != null && long.TryParse(Convert.ToString(x, CultureInfo.InvariantCulture), out n) ? n : fallback; }
        public static bool Flag(IDictionary<string, object> data, string key) { object x; return data.TryGetValue(key, out x) && x is bool && (bool)x; }
    }
    internal static class WinAsync {
        public static async Task<T> Wait<T>(IAsyncOperation<T> operation, CancellationToken token, int timeout = 15000) {
            var clock = Stopwatch.StartNew();
            // Polls every 35 ms instead of awaiting. A cancelled token raises
            // OperationCanceledException, and otherwise running past timeout milliseconds raises
            // TimeoutException.
            try { while (operation.Status == AsyncStatus.Started) { if (token.IsCancellationRequested || clock.ElapsedMilliseconds > timeout) { operation.Cancel(); token.ThrowIfCancellationRequested(); throw new TimeoutException("Windows 응답 시간이 초과되었습니다."); } await Task.Delay(35, token); } return operation.GetResults(); }
            finally { try { if (operation.Status == AsyncStatus.Started) operation.Cancel(); operation.Close(); } catch {} }
        }
        public static Task<T> Wait<T>(IAsyncOperation<T> operation) { return Wait(operation, CancellationToken.None); }
        public static async Task Wait(IAsyncAction operation, CancellationToken token, int timeout = 15000) {
            var clock = Stopwatch.StartNew();
            try { while (operation.Status == AsyncStatus.Started) { if (token.IsCancellationRequested || clock.ElapsedMilliseconds > timeout) { operation.Cancel(); token.ThrowIfCancellationRequested(); throw new TimeoutException("Windows 연결 응답이 없습니다."); } await Task.Delay(35, token); } operation.GetResults(); }
            finally { try { if (operation.Status == AsyncStatus.Started) operation.Cancel(); operation.Close(); } catch {} }
        }
    }
    internal sealed class Settings {
        public string DeviceId = "";
        public string DeviceName = "";
        public string Player = "";
        public bool AutoConnect;
        /// <summary>
        /// A missing, oversized or malformed file, or any other read error, yields default
        /// settings. Absent keys fall back to empty strings and false.
        /// </summary>
        public static Settings Load() { try { var o = Json.Decode(File.ReadAllText(Path.Combine(Product.DataDirectory, "settings.json"))); return new Settings { DeviceId = Json.Text(o, "deviceId"), DeviceName = Json.Text(o, "deviceName"), Player = Json.Text(o, "player"), AutoConnect = Json.Flag(o, "autoConnect") }; } catch { return new Settings(); } }
        /// <summary>
        /// Writes a temporary file first and then swaps it in, so a failed write leaves the
        /// previous settings.json intact.
        /// </summary>
        public void Save() { Directory.CreateDirectory(Product.DataDirectory); var file = Path.Combine(Product.DataDirectory, "settings.json"); var tmp = file + ".tmp"; File.WriteAllText(tmp, Json.Encode(new { deviceId = DeviceId, deviceName = DeviceName, player = Player, autoConnect = AutoConnect }), new UTF8Encoding(false)); if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file); }
    }
    internal sealed class MediaState {
        public bool Available, CanPlay, CanPrevious, CanNext, CanRepeat, CanShuffle;
        public string Source = "", Title = "", Artist = "", Playback = "unknown", Repeat;
        public bool? Shuffle;
        public long Position, Duration;
        /// <summary>
        /// Repeat and Shuffle go out as null when they are unset.
        /// </summary>
        public Dictionary<string, object> Wire(string session, long sequence) {
            return new Dictionary<string, object> { {"type","state"}, {"protocol",Product.Protocol}, {"session",session}, {"sequence",sequence},
                {"available",Available}, {"source",Source}, {"title",Limit(Title,256)}, {"artist",Limit(Artist,128)}, {"playback",Playback},
                {"repeat",Repeat}, {"shuffle",Shuffle}, {"canPlay",CanPlay}, {"canPrevious",CanPrevious}, {"canNext",CanNext}, {"canRepeat",CanRepeat},
                {"canShuffle",CanShuffle}, {"position",Position}, {"duration",Duration} };
        }
        static string Limit(string text, int max) { return (text ?? "").Length <= max ? text ?? "" : text.Substring(0, max); }
    }
    internal sealed class CommandGate {
        /// <summary>
        /// lastAt starts far in the past so the first command is not throttled. The supplied
        /// clock's units give the 350 gap its meaning.
        /// </summary>
        long lastId = 0; long lastAt = -10000; readonly Func<long> clock;
        public CommandGate(Func<long> clock) { this.clock = clock; }
        public bool Accept(Dictionary<string, object> packet, string session) {
            var id = Json.Number(packet, "id");
            // A missing id reads as 0 and is always refused, because lastId starts at 0 and only
            // grows.
            if (Json.Text(packet, "type") != "command" || Json.Number(packet, "protocol") != Product.Protocol || Json.Text(packet, "session") != session || id <= lastId) return false;
            // The id is used up before the command name and rate checks. So if id 5 carries an
            // unknown command or arrives too soon, a later packet with id 5 is still refused.
            lastId = id;
            var command = Json.Text(packet, "command");
            if (!new[] { "playPause", "previous", "next", "repeat", "shuffle" }.Contains(command)) return false;
            // Accepted commands must be at least 350 clock units apart. A command at 1200 after
            // one accepted at 1000 is refused and leaves lastAt at 1000.
            var now = clock(); if (now - lastAt < 350) return false; lastAt = now; return true;
        }
    }
    internal static class Integrity {
        /// <summary>
        /// Returns the lowercase hex digest of the file's contents, 64 characters long, streamed
        /// rather than read into memory whole.
        /// </summary>
        public static string Sha256(string file) {
            using (SHA256 h = SHA256.Create()) using (var stream = File.OpenRead(file))
                return BitConverter.ToString(h.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
