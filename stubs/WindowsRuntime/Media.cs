// Stands in for the Windows Runtime on machines without it: the PC's media sessions, over
// media.json. The file is read again on every call and each change is written back to it, so a
// player can be watched and changed from outside while the program runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Windows.Foundation;

namespace Windows.Media
{
    public enum MediaPlaybackAutoRepeatMode { None = 0, Track = 1, List = 2 }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed = 0, Opened = 1, Changing = 2, Stopped = 3, Playing = 4, Paused = 5 }

    /// <summary>
    /// media.json: "current" names the current session's app; each of "sessions" has app, status,
    /// repeat and shuffle (absent when unknown), position and duration in seconds, the enabled
    /// "controls", and "tracks" (title, artist) with the index of the one that plays in "track".
    /// </summary>
    static class PlayersFile
    {
        static readonly object gate = new object();
        static Dictionary<string, object> Read() => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(StubFiles.Path("media.json")));
        static IEnumerable<Dictionary<string, object>> Sessions(Dictionary<string, object> file) => ((object[])file["sessions"]).Cast<Dictionary<string, object>>();
        static Dictionary<string, object> Find(Dictionary<string, object> file, string app) => Sessions(file).First(s => (string)s["app"] == app);
        public static IEnumerable<string> Apps(Dictionary<string, object> file) => Sessions(file).Select(s => (string)s["app"]);
        public static T Use<T>(Func<Dictionary<string, object>, T> read) { lock (gate) return read(Read()); }
        public static T Session<T>(string app, Func<Dictionary<string, object>, T> read) => Use(file => read(Find(file, app)));
        public static bool Enabled(Dictionary<string, object> session, string control) => session.TryGetValue("controls", out var c) && ((object[])c).Contains(control);
        /// <summary>Answers false and changes nothing when the file disables the control.</summary>
        public static bool Change(string app, string control, Action<Dictionary<string, object>> change)
        {
            lock (gate)
            {
                var file = Read(); var session = Find(file, app);
                if (!Enabled(session, control)) return false;
                change(session); File.WriteAllText(StubFiles.Path("media.json"), new JavaScriptSerializer().Serialize(file));
                return true;
            }
        }
    }

    /// <summary>
    /// Unlike the Windows class, this stub raises no SessionsChanged or CurrentSessionChanged
    /// events, so a change to media.json is seen only on the next call.
    /// </summary>
    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => AsyncInfo.Run(() => new GlobalSystemMediaTransportControlsSessionManager());
        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() => PlayersFile.Use(file => PlayersFile.Apps(file).Select(app => new GlobalSystemMediaTransportControlsSession(app)).ToList());
        /// <summary>The session of the app that "current" names; null when it names none that runs.</summary>
        public GlobalSystemMediaTransportControlsSession GetCurrentSession() => PlayersFile.Use(file =>
            file.TryGetValue("current", out var app) && PlayersFile.Apps(file).Contains(app as string) ? new GlobalSystemMediaTransportControlsSession((string)app) : null);
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        internal GlobalSystemMediaTransportControlsSession(string app) { SourceAppUserModelId = app; }
        public string SourceAppUserModelId { get; }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => PlayersFile.Session(SourceAppUserModelId, s => new GlobalSystemMediaTransportControlsSessionPlaybackInfo
        {
            Controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls
            {
                IsPlayEnabled = PlayersFile.Enabled(s, "play"), IsPauseEnabled = PlayersFile.Enabled(s, "pause"), IsPlayPauseToggleEnabled = PlayersFile.Enabled(s, "playPause"),
                IsPreviousEnabled = PlayersFile.Enabled(s, "previous"), IsNextEnabled = PlayersFile.Enabled(s, "next"), IsRepeatEnabled = PlayersFile.Enabled(s, "repeat"), IsShuffleEnabled = PlayersFile.Enabled(s, "shuffle"),
            },
            PlaybackStatus = (GlobalSystemMediaTransportControlsSessionPlaybackStatus)Enum.Parse(typeof(GlobalSystemMediaTransportControlsSessionPlaybackStatus), (string)s["status"], true),
            AutoRepeatMode = s.TryGetValue("repeat", out var repeat) && repeat is string mode ? (MediaPlaybackAutoRepeatMode)Enum.Parse(typeof(MediaPlaybackAutoRepeatMode), mode, true) : (MediaPlaybackAutoRepeatMode?)null,
            IsShuffleActive = s.TryGetValue("shuffle", out var shuffle) ? shuffle as bool? : null,
        });

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() => AsyncInfo.Run(() => PlayersFile.Session(SourceAppUserModelId, s =>
        {
            var track = (Dictionary<string, object>)((object[])s["tracks"])[Convert.ToInt32(s["track"])];
            return new GlobalSystemMediaTransportControlsSessionMediaProperties { Title = (string)track["title"], Artist = (string)track["artist"] };
        }));

        /// <summary>
        /// StartTime is fixed at zero in this stub, and Position is the file's value as it is read.
        /// Windows reports the player's own start time, and a position as of LastUpdatedTime, which
        /// this stub does not provide.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() => PlayersFile.Session(SourceAppUserModelId, s =>
            new GlobalSystemMediaTransportControlsSessionTimelineProperties { Position = TimeSpan.FromSeconds(Convert.ToDouble(s["position"])), StartTime = TimeSpan.Zero, EndTime = TimeSpan.FromSeconds(Convert.ToDouble(s["duration"])) });

        IAsyncOperation<bool> Try(string control, Action<Dictionary<string, object>> change) => AsyncInfo.Run(() => PlayersFile.Change(SourceAppUserModelId, control, change));
        public IAsyncOperation<bool> TryTogglePlayPauseAsync() => Try("playPause", s => s["status"] = (string)s["status"] == "Playing" ? "Paused" : "Playing");
        public IAsyncOperation<bool> TryPlayAsync() => Try("play", s => s["status"] = "Playing");
        public IAsyncOperation<bool> TryPauseAsync() => Try("pause", s => s["status"] = "Paused");
        /// <summary>Moves through the track list, wrapping at either end, and starts the track from 0.</summary>
        public IAsyncOperation<bool> TrySkipNextAsync() => Try("next", s => Skip(s, 1));
        public IAsyncOperation<bool> TrySkipPreviousAsync() => Try("previous", s => Skip(s, -1));
        static void Skip(Dictionary<string, object> s, int step) { var count = ((object[])s["tracks"]).Length; s["track"] = (Convert.ToInt32(s["track"]) + step + count) % count; s["position"] = 0; }
        public IAsyncOperation<bool> TryChangeShuffleActiveAsync(bool requestedShuffleState) => Try("shuffle", s => s["shuffle"] = requestedShuffleState);
        public IAsyncOperation<bool> TryChangeAutoRepeatModeAsync(MediaPlaybackAutoRepeatMode requestedAutoRepeatMode) => Try("repeat", s => s["repeat"] = requestedAutoRepeatMode.ToString());
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; internal set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
        public MediaPlaybackAutoRepeatMode? AutoRepeatMode { get; internal set; }
        public bool? IsShuffleActive { get; internal set; }
    }

    /// <summary>
    /// Only seven of the Windows class's flags exist here; the Windows class also has stop, record,
    /// rewind, fast-forward, channel, playback-rate and position flags.
    /// </summary>
    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
    {
        public bool IsPlayEnabled { get; internal set; }
        public bool IsPauseEnabled { get; internal set; }
        public bool IsPlayPauseToggleEnabled { get; internal set; }
        public bool IsPreviousEnabled { get; internal set; }
        public bool IsNextEnabled { get; internal set; }
        public bool IsRepeatEnabled { get; internal set; }
        public bool IsShuffleEnabled { get; internal set; }
    }

    /// <summary>
    /// Only Title and Artist exist in this stub; the Windows class also gives album, genre,
    /// subtitle, thumbnail and track-number properties.
    /// </summary>
    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan Position { get; internal set; }
        public TimeSpan StartTime { get; internal set; }
        public TimeSpan EndTime { get; internal set; }
    }
}
