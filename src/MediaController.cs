/*
 * Reads the system media sessions and turns the chosen one into a MediaState snapshot and a list
 * of players, and sends transport commands to that same session. Refresh and Command share one
 * semaphore that is taken without waiting, so they never run at the same time; whichever call
 * finds it busy gives up at once. Players and Current are rebuilt by each successful Refresh.
 * Command needs the session manager that Refresh creates, so nothing can be sent until Refresh has
 * run once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Windows.Media.Control;

namespace Evrinor
{
    sealed class PlayerChoice
    {
        public string Id;
        public string Name;
        public override string ToString(){ return Name; }
    }
    sealed class MediaController
    {
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1,1);
        GlobalSystemMediaTransportControlsSessionManager manager;
        public string Selected = "";
        public MediaState Current = new MediaState();
        public List<PlayerChoice> Players = new List<PlayerChoice>();

        /// <summary>
        /// Matches by substring on the lowercased app id, first hit wins; for example an id
        /// containing "msedge" gives "Microsoft Edge". Unknown ids are returned unchanged, and a
        /// null id gives the fallback name.
        /// </summary>
        public static string Friendly(string id)
        {
            string v=(id??"").ToLowerInvariant();
            if(v.Contains("chrome"))return "Google Chrome";
            if(v.Contains("msedge"))return "Microsoft Edge";
            if(v.Contains("spotify"))return "Spotify";
            if(v.Contains("firefox"))return "Firefox";
            if(v.Contains("vlc"))return "VLC";
            if(v.Contains("zune")||v.Contains("mediaplayer"))return "Windows 미디어 플레이어";
            return id??"플레이어";
        }
        /// <summary>
        /// Returns null until Refresh has created the manager. An empty Selected follows the
        /// system's current session; otherwise it looks for an exact id match and returns null once
        /// that player has closed.
        /// </summary>
        GlobalSystemMediaTransportControlsSession Session()
        {
            if(manager==null)return null;
            if(String.IsNullOrEmpty(Selected))return manager.GetCurrentSession();
            return manager.GetSessions().FirstOrDefault(s=>s.SourceAppUserModelId==Selected);
        }
        public async Task<MediaState> Refresh()
        {
            // A zero timeout means an overlapping call returns the last snapshot instead of
            // queuing behind the running one.
            if(!await gate.WaitAsync(0))return Current;
            try
            {
                if(manager==null)manager=await WinAsync.Wait(GlobalSystemMediaTransportControlsSessionManager.RequestAsync());
                // Several sessions can share one app id, so grouping keeps only the first of each
                // and the player list has no duplicate ids.
                Players=manager.GetSessions().Select(s=>new PlayerChoice{Id=s.SourceAppUserModelId,Name=Friendly(s.SourceAppUserModelId)}).GroupBy(s=>s.Id).Select(g=>g.First()).ToList();
                var s=Session();
                if(s==null){Current=new MediaState();return Current;}
                var info=s.GetPlaybackInfo();
                var c=info.Controls;
                // A limit of 4000 is passed to WinAsync.Wait so a player that is slow to report
                // metadata cannot hold the gate indefinitely.
                var props=await WinAsync.Wait(s.TryGetMediaPropertiesAsync(),CancellationToken.None,4000);
                var timeline=s.GetTimelineProperties();
                // Repeat and Shuffle stay null when the player does not expose them. CanPlay
                // accepts either a toggle or the one action that fits the current status. Duration
                // is clamped at zero when EndTime is earlier than StartTime.
                Current=new MediaState{Available=true,Source=Friendly(s.SourceAppUserModelId),Title=props.Title,Artist=props.Artist,
                    Playback=info.PlaybackStatus.ToString().ToLowerInvariant(),
                    Repeat=c.IsRepeatEnabled&&info.AutoRepeatMode!=null?info.AutoRepeatMode.Value.ToString().ToLowerInvariant():null,
                    Shuffle=c.IsShuffleEnabled?info.IsShuffleActive:(bool?)null,
                    CanPlay=c.IsPlayPauseToggleEnabled||(info.PlaybackStatus==GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing?c.IsPauseEnabled:c.IsPlayEnabled),
                    CanPrevious=c.IsPreviousEnabled,CanNext=c.IsNextEnabled,
                    CanRepeat=c.IsRepeatEnabled&&info.AutoRepeatMode!=null,CanShuffle=c.IsShuffleEnabled,
                    Position=(long)timeline.Position.TotalSeconds,Duration=Math.Max(0,(long)(timeline.EndTime-timeline.StartTime).TotalSeconds)};
                Current.CanRepeat=c.IsRepeatEnabled && Current.Repeat!=null;
                // Shuffle is only controllable when its current value is known, because Command
                // needs that value to invert it.
                Current.CanShuffle=Current.CanShuffle && Current.Shuffle!=null;
            }catch{Current=new MediaState();}
            finally{gate.Release();}
            return Current;
        }
        public async Task<bool> Command(string name)
        {
            // Returns false immediately while a Refresh or another command holds the gate, so a
            // command sent during a refresh is dropped, not delayed.
            if(!await gate.WaitAsync(0))return false;
            try
            {
                var s=Session();
                if(s==null)return false;
                var info=s.GetPlaybackInfo();
                var c=info.Controls;
                switch(name)
                {
                    case "previous":
                        return c.IsPreviousEnabled&&await WinAsync.Wait(s.TrySkipPreviousAsync(),CancellationToken.None,2500);
                    case "next":
                        return c.IsNextEnabled&&await WinAsync.Wait(s.TrySkipNextAsync(),CancellationToken.None,2500);
                    case "playPause":
                        if(c.IsPlayPauseToggleEnabled)return await WinAsync.Wait(s.TryTogglePlayPauseAsync(),CancellationToken.None,2500);
                        // Without a toggle, the current status picks pause or play, and each
                        // requires its own control to be enabled.
                        if(info.PlaybackStatus==GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)return c.IsPauseEnabled&&await WinAsync.Wait(s.TryPauseAsync(),CancellationToken.None,2500);
                        return c.IsPlayEnabled&&await WinAsync.Wait(s.TryPlayAsync(),CancellationToken.None,2500);
                    case "shuffle":
                        return c.IsShuffleEnabled&&info.IsShuffleActive!=null&&await WinAsync.Wait(s.TryChangeShuffleActiveAsync(!info.IsShuffleActive.Value),CancellationToken.None,2500);
                    case "repeat":
                        if(!c.IsRepeatEnabled||info.AutoRepeatMode==null)return false;
                        var modes=new[]{Windows.Media.MediaPlaybackAutoRepeatMode.None,Windows.Media.MediaPlaybackAutoRepeatMode.List,Windows.Media.MediaPlaybackAutoRepeatMode.Track};
                        // Cycles None, List, Track. For example, Track is at index 2, and
                        // (2+1+3)%3 = 0 gives None; a mode outside the array gives -1, which also
                        // leads to None.
                        var next=modes[(Array.IndexOf(modes,info.AutoRepeatMode.Value)+1+modes.Length)%modes.Length];
                        return await WinAsync.Wait(s.TryChangeAutoRepeatModeAsync(next),CancellationToken.None,2500);
                    default:return false;
                }
            }catch{return false;}
            finally{gate.Release();}
        }
    }
}
