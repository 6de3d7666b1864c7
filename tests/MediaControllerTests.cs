/*
 * These tests run MediaController against a fresh copy of the sample media.json. Sample.Folder
 * points WINRT_STUB_DIR at the copy. Refresh fills Players and returns the chosen session's state.
 * Command edits the session in that file, and Sample.Player reads it back.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evrinor;
using Xunit;

/// <summary>MediaController over the stand-in's media file.</summary>
public class MediaControllerTests
{
    [Fact]
    public async Task RefreshReportsAndCommandsChangeThePlayer()
    {
        var dir = Sample.Folder(); var media = new MediaController();
        var state = await media.Refresh();
        Assert.Equal(new[] { "Spotify.exe", "Chrome" }, media.Players.Select(p => p.Id));
        // Selected is not set here, so the state describes the Spotify.exe session.
        Assert.Equal(("새벽 산책", "Spotify", "playing", "list", false), (state.Title, state.Source, state.Playback, state.Repeat, state.Shuffle));
        Assert.True(state.CanPlay && state.CanNext && state.CanRepeat && state.CanShuffle);
        Assert.True(await media.Command("next"));
        Assert.True(await media.Command("playPause"));
        Assert.True(await media.Command("repeat"));
        var player = Sample.Player(dir, "Spotify.exe");
        // After next, playPause and repeat, the file holds track 1, status Paused and repeat
        // Track, where Refresh had reported playing and list.
        Assert.Equal((1, "Paused", "Track"), ((int)player["track"], (string)player["status"], (string)player["repeat"]));
        // A control that the file disables answers false and changes nothing.
        var file = Path.Combine(dir, "media.json"); File.WriteAllText(file, File.ReadAllText(file).Replace("\"next\",", ""));
        // No second Refresh runs, so Command itself sees the control removed from the file,
        // refuses it, and leaves the track at 1.
        Assert.False(await media.Command("next"));
        Assert.Equal(1, (int)Sample.Player(dir, "Spotify.exe")["track"]);
    }

    [Fact]
    public async Task UnknownRepeatAndShuffleCannotBeChanged()
    {
        Sample.Folder(); var media = new MediaController { Selected = "Chrome" };
        var state = await media.Refresh();
        // Chrome's session has no repeat or shuffle value, so both read as null and neither
        // control can be used.
        Assert.Equal(("코딩 강의 12화", "paused", null, null), (state.Title, state.Playback, state.Repeat, state.Shuffle));
        Assert.False(state.CanRepeat || state.CanShuffle);
        Assert.False(await media.Command("shuffle"));
        Assert.False(await media.Command("repeat"));
    }
}
