/*
 * Each test starts the built EVRINOR-PC.exe under mono with a mode flag and an output path. It
 * then checks for exit code 0 and reads the file: a self-test summary, a diagnosis count taken
 * over the sample files, or a PNG of the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

/// <summary>The built program's modes, each run as its own process under Mono.</summary>
public class ProgramTests
{
    static int Run(params string[] args)
    {
        // Every argument is wrapped in quotes, so a temporary path with spaces stays one argument.
        // The working directory is the test output folder, where the exe is run from.
        using var process = Process.Start(new ProcessStartInfo("mono", "EVRINOR-PC.exe \"" + string.Join("\" \"", args) + "\"") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        // The test fails if the process is still running after 60 seconds.
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    [Fact]
    public void SelfTestPassesAllChecks()
    {
        var output = Path.GetTempFileName();
        Assert.Equal(0, Run("--self-test", output));
        Assert.Contains("\"passed\":17,\"failed\":0", File.ReadAllText(output));
    }

    [Fact]
    public void DiagnoseCountsPlayersAndPhones()
    {
        // The child process inherits WINRT_STUB_DIR from this process, so its counts of two media
        // sessions and one paired device come from the fresh copies.
        Sample.Folder(); var output = Path.GetTempFileName();
        Assert.Equal(0, Run("--diagnose", output));
        var text = File.ReadAllText(output);
        Assert.Contains("\"mediaSessions\":2,\"mediaAvailable\":true,\"pairedDevices\":1", text);
    }

    [Fact]
    public void RenderPreviewWritesTheWindowAsPng()
    {
        var output = Path.GetTempFileName();
        Assert.Equal(0, Run("--render-preview", output));
        using var image = Image.FromFile(output);
        // On failure, the assertion message shows the actual image size.
        Assert.True(image.Width >= 568 && image.Height >= 768, image.Size.ToString());
    }
}
