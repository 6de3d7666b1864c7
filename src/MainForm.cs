/*
 * Builds the main window of the tray utility: cards for the paired phone, the current media player
 * with its control buttons, and startup and update settings. A 1.5-second timer drives Tick, which
 * reads state from MediaController, redraws the labels and button enablement, rebuilds the player
 * list when needed and pushes the state to the phone through BluetoothLink. Settings are loaded
 * once and saved whenever the chosen player, phone or auto-connect flag changes. Closing the
 * window only hides it; Exit is the one path that stops the timer, disposes the link and tray icon
 * and really closes. Preview mode skips the tray, timer and registry writes so RenderPreview can
 * capture a still image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Evrinor;

internal sealed class MainForm : Form
{
    readonly Color ink = Color.FromArgb(28,49,47), muted = Color.FromArgb(106,123,119), teal = Color.FromArgb(20,113,98);
    readonly MediaController media = new();
    readonly BluetoothLink link;
    readonly Settings settings = Settings.Load();
    readonly NotifyIcon tray = new();
    readonly System.Windows.Forms.Timer timer = new() { Interval = 1500 };
    ComboBox phones = null!, players = null!;
    Label connection = null!, title = null!, artist = null!, playback = null!, repeat = null!, shuffle = null!, hint = null!, update = null!;
    Button connect = null!, playButton = null!, previousButton = null!, nextButton = null!, repeatButton = null!, shuffleButton = null!, updateButton = null!;
    CheckBox startup = null!;
    /// <summary>
    /// ticking stops Tick from overlapping when timer ticks and button clicks arrive during a
    /// pending await; closing makes Exit run once and lets FormClosing through; loadingPlayers
    /// stops programmatic list rebuilds from counting as a user choice; preview turns off tray,
    /// timer and startup writes.
    /// </summary>
    bool ticking, closing, loadingPlayers, preview;
    /// <summary>
    /// Last result of Updater.Check; once it holds a version above Product.Version the update button installs
    /// instead of checking again.
    /// </summary>
    UpdateRelease? release;
    Icon appIcon = null!;

    public MainForm(bool preview = false)
    {
        SuspendLayout();
        this.preview = preview;
        link = new BluetoothLink(media);
        // The saved player is restored before any refresh, so the first Tick already targets it.
        media.Selected = settings.Player;
        Text = "유메로 EVRINOR · PC";
        ClientSize = new Size(568, 768); MinimumSize = new Size(520, 500);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; AutoScroll = true;
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(243,246,243); ForeColor = ink;
        // Automatic scaling is off because ScaleForDpi rescales the layout itself; all coordinates
        // below are 96-DPI pixels.
        Font = new Font("맑은 고딕", 10f); AutoScaleMode = AutoScaleMode.None;
        appIcon = LoadIcon(); Icon = appIcon;
        // BuildUi must run before ScaleForDpi, since scaling walks the controls that exist at that
        // moment and anything added later would stay unscaled.
        BuildUi(); ScaleForDpi(); ResumeLayout(true);
        // If the window is taller than the working area minus 36 px, AutoScrollMinSize is pinned
        // to the full client size so the content scrolls, and the window is then shrunk; on a 720
        // px working area the height becomes 684.
        Load += (_, _) => { var area = Screen.FromControl(this).WorkingArea; if (Height > area.Height - 36) { AutoScrollMinSize = ClientSize; Height = area.Height - 36; } };
        // Link events may be raised off the UI thread, so every label update goes through OnUi.
        link.StatusChanged += s => OnUi(() => connection.Text = s);
        // When the phone ends sharing, AutoConnect is cleared and saved so the next launch does
        // not reconnect.
        link.RemoteStopped += () => OnUi(() => { settings.AutoConnect = false; settings.Save(); connect.Text = "상태 연동 시작"; });
        // Closing hides the form to the tray unless Exit has set closing or this is a preview.
        FormClosing += (_, e) => { if (!closing && !preview) { e.Cancel = true; Hide(); } };
        timer.Tick += async (_, _) => await Tick();
        // On first show: load phones, refresh once, start the timer, reconnect to the saved device
        // from its stored id and name without waiting for it to appear in the list, then check for
        // updates silently.
        if (!preview) { BuildTray(); Shown += async (_, _) => { await LoadPhones(); await Tick(); timer.Start(); if (settings.AutoConnect && !string.IsNullOrEmpty(settings.DeviceId)) BeginConnect(new PhoneChoice { Id = settings.DeviceId, Name = settings.DeviceName }); await CheckUpdate(false); }; }
    }

    /// <summary>
    /// Reads the desktop DPI and, unless the factor is within 1% of 1, scales every control and the
    /// client size by DPI/96; at 144 DPI the factor is 1.5, so the 568×768 client becomes 852×1152.
    /// </summary>
    void ScaleForDpi()
    {
        float factor;
        using (var g = Graphics.FromHwnd(IntPtr.Zero)) factor = g.DpiX / 96f;
        if (Math.Abs(factor - 1f) < .01f) return;
        ScaleChildren(this, factor);
        ClientSize = new Size((int)Math.Ceiling(ClientSize.Width * factor), (int)Math.Ceiling(ClientSize.Height * factor));
    }
    /// <summary>
    /// Walks the control tree depth-first, rounding positions but rounding sizes up so nothing ends
    /// up smaller than its scaled layout; AutoSize controls keep the size they compute themselves.
    /// </summary>
    static void ScaleChildren(Control root, float factor)
    {
        foreach (Control child in root.Controls)
        {
            var b = child.Bounds; child.Location = new Point((int)Math.Round(b.X * factor), (int)Math.Round(b.Y * factor));
            if (!child.AutoSize) child.Size = new Size((int)Math.Ceiling(b.Width * factor), (int)Math.Ceiling(b.Height * factor));
            ScaleChildren(child, factor);
        }
    }
    /// <summary>
    /// Uses the embedded icon resource when present, otherwise a clone of the stock application
    /// icon.
    /// </summary>
    static Icon LoadIcon() => typeof(MainForm).Assembly.GetManifestResourceStream("evrinor.ico") is { } s ? new Icon(s) : (Icon)SystemIcons.Application.Clone();
    /// <summary>
    /// Creates a fixed-size transparent label in the shared font; AutoEllipsis cuts long titles and
    /// artists with an ellipsis instead of letting them overflow.
    /// </summary>
    Label TextLabel(Control parent, string text, int x, int y, int w, int h, float size = 10, bool bold = false)
    {
        var l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = new Font("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = ink, BackColor = Color.Transparent, AutoEllipsis = true };
        parent.Controls.Add(l); return l;
    }
    /// <summary>
    /// Primary buttons get a teal fill with no border; the others are white with a 1 px light
    /// border.
    /// </summary>
    Button Button(Control parent, string text, int x, int y, int w, int h, bool primary = false)
    {
        var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), FlatStyle = FlatStyle.Flat, BackColor = primary ? teal : Color.White, ForeColor = primary ? Color.White : ink, Cursor = Cursors.Hand, Font = new Font("맑은 고딕", 10, FontStyle.Bold) };
        b.FlatAppearance.BorderColor = Color.FromArgb(210,223,216); b.FlatAppearance.BorderSize = primary ? 0 : 1; parent.Controls.Add(b); return b;
    }
    /// <summary>
    /// Cards are 520 px wide at x 24, leaving 24 px margins inside the 568 px client.
    /// </summary>
    Panel Card(int y, int height) { var p = new Panel { Location = new Point(24, y), Size = new Size(520, height), BackColor = Color.White }; Controls.Add(p); return p; }
    /// <summary>
    /// Lays out all controls in 96-DPI pixels and wires their handlers.
    /// </summary>
    void BuildUi()
    {
        if (typeof(MainForm).Assembly.GetManifestResourceStream("evrinor.png") is { } iconStream) { var img = Image.FromStream(iconStream); Controls.Add(new PictureBox { Image = img, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(24,24), Size = new Size(64,64) }); }
        TextLabel(this, "EVRINOR", 100, 26, 300, 38, 23, true); TextLabel(this, "휴대폰과 PC를 잇는 작은 리모컨", 102, 66, 400, 24).ForeColor = muted;
        var device = Card(110, 159); TextLabel(device, "휴대폰 연결", 18, 15, 450, 25, 12, true);
        phones = new ComboBox { Location = new Point(18, 50), Size = new Size(350, 31), DropDownStyle = ComboBoxStyle.DropDownList }; device.Controls.Add(phones);
        var refresh = Button(device, "새로고침", 378, 48, 122, 32); refresh.Click += async (_, _) => await LoadPhones();
        connection = TextLabel(device, "상태 연동 안 됨", 18, 92, 315, 26); connection.ForeColor = muted;
        // The button toggles on settings.AutoConnect rather than on the live link: when it is set,
        // it clears, saves and disconnects; otherwise it connects the selected phone, or asks for
        // pairing when no phone is listed.
        connect = Button(device, "상태 연동 시작", 344, 91, 156, 40, true); connect.Click += (_, _) => { if (settings.AutoConnect) { settings.AutoConnect=false; settings.Save(); link.Disconnect(true); connect.Text="상태 연동 시작"; } else if (phones.SelectedItem is PhoneChoice phone) BeginConnect(phone); else hint.Text = "Windows Bluetooth 설정에서 휴대폰을 먼저 페어링해 주세요."; };
        TextLabel(device, "휴대폰 유메로 설정에서 ‘PC 상태 연동’을 켜 주세요.", 18, 126, 315, 20, 8).ForeColor = muted;
        var card = Card(283, 245); TextLabel(card, "지금 재생", 18, 15, 130, 28, 12, true);
        // The entry with an empty Id lets Windows choose the session; RefreshPlayers leaves it out
        // when comparing lists.
        players = new ComboBox { Location = new Point(182, 15), Size = new Size(318,30), DropDownStyle = ComboBoxStyle.DropDownList }; card.Controls.Add(players); players.Items.Add(new PlayerChoice { Id = "", Name = "Windows가 선택한 플레이어" }); players.SelectedIndex = 0;
        players.SelectedIndexChanged += async (_, _) => { if (loadingPlayers) return; media.Selected = (players.SelectedItem as PlayerChoice)?.Id ?? ""; settings.Player = media.Selected; settings.Save(); await Tick(); };
        title = TextLabel(card, "영상이나 음악을 재생해 주세요", 18, 65, 480, 36, 16, true); artist = TextLabel(card, "지원하는 플레이어의 실제 상태가 여기에 표시됩니다.", 20, 106, 475, 26); artist.ForeColor = muted;
        playback = TextLabel(card, "대기 중", 20,144,150,26,10,true); repeat=TextLabel(card,"반복 · 확인 불가",174,144,170,26); shuffle=TextLabel(card,"랜덤 · 확인 불가",347,144,160,26);
        previousButton=Button(card,"이전",18,185,81,39); playButton=Button(card,"재생 / 정지",106,185,136,39,true); nextButton=Button(card,"다음",249,185,81,39); repeatButton=Button(card,"반복",340,185,76,39); shuffleButton=Button(card,"랜덤",424,185,76,39);
        previousButton.Click += async (_,_) => await Command("previous"); playButton.Click += async (_,_) => await Command("playPause"); nextButton.Click += async (_,_) => await Command("next"); repeatButton.Click += async (_,_) => await Command("repeat"); shuffleButton.Click += async (_,_) => await Command("shuffle");
        var settingsCard = Card(542, 120);
        startup = new CheckBox { Text = "Windows 시작 시 유메로 실행", AutoSize = true, Location = new Point(18, 18) }; settingsCard.Controls.Add(startup);
        // The box starts checked if a value exists under the current user's Run key; its handler
        // is attached afterwards, so this initial set writes nothing.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) startup.Checked = key?.GetValue("EVRINOR-PC") is not null;
        // Registers the quoted executable path with --tray, or removes the value; any registry
        // failure only shows a hint.
        startup.CheckedChanged += (_, _) => { if (preview) return; try { using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!; if (startup.Checked) key.SetValue("EVRINOR-PC", $"\"{Application.ExecutablePath}\" --tray"); else key.DeleteValue("EVRINOR-PC", false); } catch { hint.Text = "시작 프로그램 설정을 저장하지 못했습니다."; } };
        update = TextLabel(settingsCard, "버전 " + Product.Version, 18, 60, 315, 25, 9); update.ForeColor = muted;
        updateButton = Button(settingsCard, "업데이트 확인", 342, 52, 158, 38); updateButton.Click += async (_,_) => { if (release is not null && new Version(release.Version) > new Version(Product.Version)) await InstallUpdate(); else await CheckUpdate(true); };
        hint = TextLabel(this, "창을 닫아도 오른쪽 아래 알림 영역에서 계속 실행됩니다.", 25, 678, 517, 44, 9); hint.ForeColor = muted;
        var help = Button(this, "설치·연결 안내", 25, 727, 155, 30); help.Click += (_,_) => Updater.OpenSite();
        // Opens the Windows Bluetooth settings page through the shell.
        var bt = Button(this, "Bluetooth 설정", 191, 727, 155, 30); bt.Click += (_,_) => Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true });
        var quit = Button(this, "유메로 종료", 389, 727, 155, 30); quit.Click += (_,_) => Exit();
    }
    void BuildTray()
    {
        // The tray's disconnect item repeats the off branch of the connect button.
        var menu = new ContextMenuStrip(); menu.Items.Add("유메로 열기", null, (_,_) => ShowWindow()); menu.Items.Add("상태 연동 해제", null, (_,_) => { settings.AutoConnect=false; settings.Save(); link.Disconnect(true); connect.Text="상태 연동 시작"; }); menu.Items.Add("다운로드 페이지", null, (_,_) => Updater.OpenSite()); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("유메로 종료", null, (_,_) => Exit());
        tray.Icon = appIcon; tray.Text = "EVRINOR · PC 리모컨"; tray.ContextMenuStrip = menu; tray.Visible = true; tray.MouseClick += (_,e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
    }
    /// <summary>
    /// Shows the window, restores it from minimized and brings it to the front.
    /// </summary>
    void ShowWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// Does nothing once the form is disposed; from another thread the action is posted with
    /// BeginInvoke and runs later, not inline.
    /// </summary>
    void OnUi(Action action) { if (IsDisposed) return; if (InvokeRequired) BeginInvoke(action); else action(); }
    /// <summary>
    /// Fills the phone list from BluetoothLink.Phones, reselecting the saved device by id,
    /// otherwise the first entry; an empty list or a failure only sets the hint.
    /// </summary>
    async Task LoadPhones()
    {
        try
        {
            var items = await BluetoothLink.Phones();
            phones.Items.Clear(); foreach (var p in items) phones.Items.Add(p);
            var configured = items.FirstOrDefault(p => p.Id == settings.DeviceId);
            if (configured is not null) phones.SelectedItem = configured; else if (items.Count > 0) phones.SelectedIndex = 0; else hint.Text = "Windows Bluetooth 설정에서 휴대폰을 추가한 뒤 새로고침해 주세요.";
        }
        catch { hint.Text = "Bluetooth 장치 목록을 읽지 못했습니다. Windows 설정을 확인해 주세요."; }
    }
    /// <summary>
    /// Stores the phone and AutoConnect before connecting so a restart reconnects to the same
    /// device, then flips the button label.
    /// </summary>
    void BeginConnect(PhoneChoice phone)
    {
        settings.DeviceId = phone.Id; settings.DeviceName = phone.Name; settings.AutoConnect = true; settings.Save(); connect.Text = "상태 연동 해제"; link.Connect(phone);
    }
    /// <summary>
    /// Sends a named command to the media controller, shows a hint on a false result, and refreshes
    /// at once so the labels reflect the change without waiting for the timer.
    /// </summary>
    async Task Command(string command)
    {
        var ok = await media.Command(command); if (!ok) hint.Text = "선택한 플레이어에서 해당 조작을 지원하지 않거나 사용 중입니다.";
        await Tick();
    }
    /// <summary>
    /// One refresh cycle: read state, show it, sync the player list, send it to the phone. A call
    /// made while another is running or after Exit returns at once; any exception is dropped and
    /// the next tick tries again.
    /// </summary>
    async Task Tick()
    {
        if (ticking || closing) return;
        ticking = true;
        try
        {
            var state = await media.Refresh();
            Display(state);
            RefreshPlayers();
            await link.SendState(state);
        }
        catch { }
        finally { ticking = false; }
    }
    /// <summary>
    /// Rebuilds the player combo only when the ordered session ids or the waiting entry change, e.g. "a|b"
    /// against a shown "a|b" returns early. During the rebuild loadingPlayers is set so the
    /// selection handler does not save or refresh, and the previous choice is reselected, falling
    /// back to the Windows entry.
    /// </summary>
    void RefreshPlayers()
    {
        var old = media.Selected;
        var waiting = old != "" && !media.Players.Any(p => p.Id == old);
        var identity = string.Join("|", media.Players.Select(p => p.Id).Concat(waiting ? new[] { old + " · 대기 중" } : new string[0]));
        var visible = string.Join("|", players.Items.Cast<PlayerChoice>().Where(p => p.Id != "").Select(p => p.Name.EndsWith(" · 대기 중") ? p.Id + " · 대기 중" : p.Id));
        if (identity == visible) return;
        loadingPlayers = true;
        try
        {
            players.Items.Clear();
            players.Items.Add(new PlayerChoice { Id = "", Name = "Windows가 선택한 플레이어" });
            foreach (var item in media.Players) players.Items.Add(item);
            // A saved player with no live session is kept as a waiting entry so the user's choice
            // is not lost while that app is closed.
            if (waiting) players.Items.Add(new PlayerChoice { Id = old, Name = MediaController.Friendly(old) + " · 대기 중" });
            players.SelectedItem = players.Items.Cast<PlayerChoice>().FirstOrDefault(p => p.Id == old) ?? players.Items[0];
        }
        finally { loadingPlayers = false; }
    }
    /// <summary>
    /// Maps a MediaState to text: unknown repeat values and a null Shuffle show as not available,
    /// and each control button is enabled only when the state says the command is possible.
    /// </summary>
    void Display(MediaState state)
    {
        title.Text = state.Available ? string.IsNullOrWhiteSpace(state.Title) ? "재생 정보를 제공하지 않는 콘텐츠" : state.Title : "영상이나 음악을 재생해 주세요";
        artist.Text = state.Available ? $"{state.Source}{(string.IsNullOrWhiteSpace(state.Artist) ? "" : " · " + state.Artist)}" : "지원하는 플레이어의 실제 상태가 여기에 표시됩니다.";
        playback.Text = state.Playback == "playing" ? "● 재생 중" : state.Playback == "paused" ? "Ⅱ 일시정지" : state.Available ? "재생 대기" : "대기 중";
        playback.ForeColor = state.Playback == "playing" ? teal : muted;
        repeat.Text = "반복 · " + (state.Repeat == "none" ? "꺼짐" : state.Repeat == "list" ? "전체" : state.Repeat == "track" ? "한 곡" : "확인 불가");
        shuffle.Text = "랜덤 · " + (state.Shuffle.HasValue ? state.Shuffle.Value ? "켜짐" : "꺼짐" : "확인 불가");
        playButton.Enabled = state.CanPlay; previousButton.Enabled = state.CanPrevious; nextButton.Enabled = state.CanNext; repeatButton.Enabled = state.CanRepeat; shuffleButton.Enabled = state.CanShuffle;
    }
    /// <summary>
    /// Fetches the latest release and compares it with Product.Version using Version; the manual flag decides
    /// whether results also go to the hint line. The button stays disabled for the duration so
    /// checks cannot overlap.
    /// </summary>
    async Task CheckUpdate(bool manual)
    {
        updateButton.Enabled = false;
        try
        {
            release = await Updater.Check();
            if (new Version(release.Version) > new Version(Product.Version)) { update.Text = "새 버전 " + release.Version + " 사용 가능"; updateButton.Text = "업데이트 설치"; }
            else { update.Text = "최신 버전 · " + Product.Version; if (manual) hint.Text = "현재 최신 버전을 사용하고 있습니다."; }
        }
        catch { update.Text = "버전 " + Product.Version + " · 업데이트 확인 대기"; if (manual) hint.Text = "업데이트 서버에 연결하지 못했습니다. 잠시 뒤 다시 확인해 주세요."; }
        finally { updateButton.Enabled = true; }
    }
    /// <summary>
    /// After the user confirms the release notes, downloads the installer, starts it with --update
    /// through the shell and exits so the running executable can be replaced; errors show their
    /// message and re-enable the button.
    /// </summary>
    async Task InstallUpdate()
    {
        if (MessageBox.Show(this, "유메로 " + release.Version + " 설치 파일을 받아 업데이트하겠습니까?\n\n" + release.Notes, "유메로 업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes) return;
        updateButton.Enabled = false;
        try { update.Text = "업데이트 파일 다운로드·검증 중…"; var path = await Updater.Download(release); var start = new ProcessStartInfo(path, "--update") { UseShellExecute = true }; Process.Start(start); Exit(); }
        catch (Exception ex) { hint.Text = ex.Message; updateButton.Enabled = true; }
    }
    /// <summary>
    /// Runs once: stops the timer before disposing the link so no tick sends on a disposed link,
    /// removes the tray icon, then closes; closing being set lets FormClosing through.
    /// </summary>
    public void Exit()
    {
        if (closing) return; closing = true;
        timer.Stop(); link.Dispose(); tray.Visible = false; tray.Dispose(); Close();
    }
    /// <summary>
    /// Shows fixed sample state, pumps messages once so the form paints, draws the whole window
    /// including its frame into a PNG, then closes; closing is set first so the hide-on-close
    /// handler does not intercept.
    /// </summary>
    public void RenderPreview(string file){ Display(new MediaState { Available=true, Source="플레이어 미리보기", Title="휴대폰에서 이어지는 PC 조작", Artist="EVRINOR · 화면 예시", Playback="playing", Repeat="list", Shuffle=false, CanPlay=true, CanNext=true, CanPrevious=true, CanRepeat=true, CanShuffle=true }); connection.Text="상태 연동 화면 예시"; Show(); Application.DoEvents(); using var b = new Bitmap(Width, Height); DrawToBitmap(b, new Rectangle(0,0,Width,Height)); b.Save(file, ImageFormat.Png); closing=true; Close(); }
}
