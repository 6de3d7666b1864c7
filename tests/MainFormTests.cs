/*
 * Runs MainForm on its own STA thread with a message loop, as Windows Forms requires, and reaches
 * it from the test thread only through Invoke. On runs a call on the UI thread and returns its
 * result. Until polls a condition there every 100 ms and fails after ten seconds. The test finds
 * controls by type and text across the whole control tree. It switches the player to Chrome,
 * presses the next button, toggles the startup box against the registry Run key, and then closes
 * and exits the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Evrinor;
using Microsoft.Win32;
using Xunit;

/// <summary>The window's jobs, through MainForm as Program creates it, on a UI thread of its own.</summary>
public class MainFormTests
{
    /// <summary>
    /// Depth-first list of every descendant, each control ahead of its children; the root itself is
    /// left out.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void WindowShowsAndDrivesThePlayer()
    {
        var dir = Sample.Folder();
        MainForm form = null; var shown = new ManualResetEventSlim();
        var ui = new Thread(() => { form = new MainForm(false); form.Shown += (_, _) => shown.Set(); Application.Run(form); });
        ui.SetApartmentState(ApartmentState.STA); ui.Start();
        Assert.True(shown.Wait(30000));
        // Invoke blocks until the delegate has run on the UI thread and hands back its return
        // value.
        T On<T>(Func<T> action) => (T)form.Invoke(action);
        void Until(Func<bool> condition) { for (var clock = DateTime.Now; !On(condition); Thread.Sleep(100)) Assert.True(DateTime.Now - clock < TimeSpan.FromSeconds(10)); }
        bool Shows(string text) => All(form).Any(c => c is Label && c.Text == text);

        Until(() => Shows("새벽 산책"));
        var players = On(() => All(form).OfType<ComboBox>().Single(c => c.Items[0] is PlayerChoice));
        On(() => players.SelectedItem = players.Items.Cast<PlayerChoice>().Single(p => p.Id == "Chrome"));
        Until(() => Shows("코딩 강의 12화"));
        Assert.Contains("\"player\":\"Chrome\"", File.ReadAllText(Path.Combine(Product.DataDirectory, "settings.json")));

        // A press that meets the timer's refresh is dropped with a hint; then it is pressed again.
        var hint = On(() => All(form).OfType<Label>().Single(c => c.Text.StartsWith("창을 닫아도")));
        var next = On(() => All(form).OfType<Button>().Single(c => c.Text == "다음"));
        // Presses at most three times and stops once Chrome's track reaches 1. Each press waits
        // until either the track has moved or the hint label shows text.
        for (var press = 0; press < 3 && (int)Sample.Player(dir, "Chrome")["track"] == 0; press++)
        { On(() => { hint.Text = ""; next.PerformClick(); return 0; }); Until(() => (int)Sample.Player(dir, "Chrome")["track"] == 1 || hint.Text != ""); }
        Assert.Equal(1, (int)Sample.Player(dir, "Chrome")["track"]);
        Until(() => Shows("코딩 강의 13화"));

        var startup = On(() => All(form).OfType<CheckBox>().Single());
        object RunValue() { using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return key?.GetValue("EVRINOR-PC"); }
        On(() => startup.Checked = true);
        Assert.EndsWith("\" --tray", (string)RunValue());
        On(() => startup.Checked = false);
        Assert.Null(RunValue());

        On(() => { form.Close(); return 0; });
        // Close only hides the window: it is neither visible nor disposed, and the UI thread keeps
        // running until Exit lets Join succeed.
        Assert.False(On(() => form.Visible || form.IsDisposed));
        On(() => { form.Exit(); return 0; });
        Assert.True(ui.Join(10000));
    }
}
