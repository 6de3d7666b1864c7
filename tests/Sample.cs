using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evrinor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The Windows Runtime stand-in's sample files, copied for one test.</summary>
static class Sample
{
    /// <summary>Copies media.json and phones.json into a new temporary folder and points the stand-in at it.</summary>
    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        foreach (var name in new[] { "media.json", "phones.json" }) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(dir, name));
        Environment.SetEnvironmentVariable("WINRT_STUB_DIR", dir);
        return dir;
    }
    /// <summary>One player's entry in the folder's media.json, as it stands now.</summary>
    public static Dictionary<string, object> Player(string dir, string app) =>
        ((object[])Json.Decode(File.ReadAllText(Path.Combine(dir, "media.json")))["sessions"]).Cast<Dictionary<string, object>>().First(s => (string)s["app"] == app);
}
