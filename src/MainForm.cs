/*
 * Hosts the app's web interface in a WebView2 inside a window that hides to the tray instead of
 * closing, and bridges that page to a VpnCore instance. Core events can arrive on other threads,
 * so Ui marshals them to the UI thread. From there they reach the page through Exec, either as a
 * full state snapshot (PushSnapshot) or as a single event (Emit). The page answers with JSON
 * messages, and OnWebMessage dispatches them on their cmd field. StartWeb runs once, on first
 * show, and sets _ready only after the bridge script and handlers are installed, so Exec drops
 * every script until then. Slow core work runs on thread-pool tasks that return through Ui, and a
 * file watcher and a timer feed pending logins and server refreshes into the same path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace DalreLix;

/// <summary>Main window: a WebView2 that loads the web-app, plus tray icon and native bridge.</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Home already carries query parameters, so callers append further ones with "&amp;", as the
    /// dl parameter for deep-link logins.
    /// </summary>
    public static readonly string Home = "https://vpnapp.example/app/?native=1&os=windows";
    /// <summary>
    /// IsOurs compares this host case-insensitively; only https URLs on it may navigate inside the
    /// view or send bridge messages.
    /// </summary>
    public const string Host = "vpnapp.example";

    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed form.
    /// </summary>
    public static MainForm? Instance { get; private set; }
    public VpnCore Core { get; }

    private readonly WebView2 _web;
    private readonly NotifyIcon _tray = new();
    /// <summary>
    /// Ticks on the UI thread once a second; OnCoreEvent enables it only while Core.Running, and
    /// PushStats sends nothing while the window is hidden.
    /// </summary>
    private readonly System.Windows.Forms.Timer _stats = new() { Interval = 1000 };
    /// <summary>
    /// Held in a field so the thread-pool timer stays referenced for the life of the form.
    /// </summary>
    private readonly System.Threading.Timer _refresh;
    private readonly Icon _iconOn = AppInfo.LoadIcon(true);
    private readonly Icon _iconOff = AppInfo.LoadIcon(false);
    /// <summary>
    /// Assigned in SetupTray, which the constructor calls, hence the null-forgiving initializer.
    /// </summary>
    private ToolStripMenuItem _miToggle = null!;
    /// <summary>
    /// False for an autostart launch; SetVisibleCore keeps the window hidden until ShowFromTray
    /// sets it.
    /// </summary>
    private bool _allowShow;
    /// <summary>
    /// Set only by ExitApp, so OnFormClosing can tell a real exit from a close-to-tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set at the end of StartWeb; gates Exec, page toasts in Notify, and OpenPendingLogin.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Lets StartWeb run once, although OnShown and every ShowFromTray call it.
    /// </summary>
    private bool _webStarted;
    /// <summary>
    /// Limits the close-to-tray balloon to the first hide of each run.
    /// </summary>
    private bool _trayHint;
    /// <summary>
    /// Result of the last WindowFx.Apply; picks the form background and is reported to the page.
    /// </summary>
    private bool _glass;
    /// <summary>
    /// Covers the web view until the first navigation completes or WebView2 start-up fails.
    /// </summary>
    private readonly Panel _splash;
    /// <summary>
    /// Stays null when the watcher could not be created.
    /// </summary>
    private FileSystemWatcher? _dlWatch;

    public MainForm(bool autostart, bool connectNow = false)
    {
        Instance = this;
        _allowShow = !autostart;

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "DalreLix";
        Icon = _iconOn;
        BackColor = WindowFx.Brand;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1040, 680);
        MinimumSize = new Size(760, 560);

        // The web view is added first and the splash later, then brought to the front so it
        // overlays the view.
        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = WindowFx.Brand };
        Controls.Add(_web);

        _splash = new Panel { Dock = DockStyle.Fill, BackColor = WindowFx.Brand };
        var logo = new PictureBox
        {
            Size = new Size(120, 120), SizeMode = PictureBoxSizeMode.Zoom,
            Image = AppInfo.LoadBitmap(), BackColor = Color.Transparent,
        };
        var title = new Label
        {
            Text = "DalreLix", AutoSize = true, ForeColor = Color.White,
            BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold),
        };
        _splash.Controls.Add(logo);
        _splash.Controls.Add(title);
        _splash.Resize += (_, _) =>
        {
            // Centers the logo a little above the middle; for a 1040×680 client area the logo
            // lands at (460, 230) and the title at y = 350 + 18 = 368.
            logo.Location = new Point((_splash.ClientSize.Width - logo.Width) / 2,
                _splash.ClientSize.Height / 2 - logo.Height + 10);
            title.Location = new Point((_splash.ClientSize.Width - title.Width) / 2, logo.Bottom + 18);
        };
        Controls.Add(_splash);
        _splash.BringToFront();
        ResumeLayout(false);

        // Core is null until here, which is why ApplyBackdrop reads it through a null-conditional.
        Core = new VpnCore();
        // Core callbacks may fire on worker threads, so both are routed through Ui.
        Core.Changed += ev => Ui(() => OnCoreEvent(ev));
        Core.TokenChanged += t => Ui(() => PushToken(t));

        SetupTray();

        _stats.Tick += (_, _) => PushStats();
        // Runs on a thread-pool thread, first after one minute and then every 20 minutes. Any
        // stored server list (UpdateSub sets LastUpdate each time) triggers a push to the page.
        _refresh = new System.Threading.Timer(_ =>
        {
            try
            {
                var before = Core.State.LastUpdate;
                Core.RefreshIfDue();
                if (Core.State.LastUpdate != before) Ui(PushSnapshot);
            }
            catch (Exception ex) { Log.Write("refresh: " + ex.Message); }
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(20));

        // Shut the core down when the Windows session ends.
        SystemEvents.SessionEnding += (_, _) => Core.Shutdown();

        // Connects at start-up only with a subscription, and then either on request or for an
        // autostart launch with AutoStart enabled; it runs on the thread pool so the constructor
        // does not block.
        if (Core.HasSub && (connectNow || (autostart && Core.State.AutoStart)))
            _ = Task.Run(Core.Connect);
        // With TunMode on, the autostart entry is rewritten only from an elevated process;
        // otherwise it is refreshed on every launch that has AutoStart enabled.
        if (Core.State.AutoStart && (Elevation.IsAdmin || !Core.State.TunMode))
            AutoStart.Set(true, Core.State.TunMode);

        // Import a pending login the moment its file appears instead of waiting for the next app start.
        try
        {
            // The folder must exist before a FileSystemWatcher can be created on it.
            Directory.CreateDirectory(Paths.Data);
            // Watches only the pending-login file name inside the data folder.
            _dlWatch = new FileSystemWatcher(Paths.Data, Path.GetFileName(Paths.PendingLogin))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            };
            // Watcher events arrive on a thread-pool thread, so BeginInvoke moves the work to the
            // UI thread; failures such as a missing or disposed handle are swallowed.
            FileSystemEventHandler fired = (_, _) => { try { BeginInvoke(OpenPendingLogin); } catch { } };
            _dlWatch.Created += fired;
            _dlWatch.Changed += fired;
            // Renamed uses a different delegate type, so it needs its own handler; it catches a
            // file that is written under another name and then renamed into place.
            _dlWatch.Renamed += (_, _) => { try { BeginInvoke(OpenPendingLogin); } catch { } };
            _dlWatch.EnableRaisingEvents = true;
        }
        catch (Exception ex) { Log.Write("deeplink watch: " + ex.Message); }
    }

    /// <summary>Hand a new login to the web-app and bring the window up.</summary>
    private void OpenPendingLogin()
    {
        // Until the page is ready StartWeb takes the pending login itself when it opens Home, so the
        // file is left for it and only the window is brought up.
        if (!_ready) { if (File.Exists(Paths.PendingLogin)) ShowFromTray(); return; }
        // A null result means nothing is pending, and then the window stays as it is.
        string? dl = DeepLink.Take();
        if (dl == null) return;
        ShowFromTray();
        // The value from DeepLink.Take is appended to Home as the dl parameter, with no encoding
        // added here.
        try { _web.CoreWebView2?.Navigate(Home + "&dl=" + dl); } catch { }
    }

    protected override void SetVisibleCore(bool value)
    {
        // While showing is not allowed, every show request becomes a hide, but a handle is still
        // created so BeginInvoke and Ui work for a window that was never shown.
        if (!_allowShow)
        {
            value = false;
            if (!IsHandleCreated) CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    // ---- window look (Windows 11: dark title bar + glass backdrop) ----

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyBackdrop();
    }

    private void ApplyBackdrop()
    {
        // Can run before the handle exists when called from SetBackdrop or a restore; the next
        // OnHandleCreated applies it then.
        if (!IsHandleCreated) return;
        // Core may still be null when the handle is created during construction.
        _glass = WindowFx.Apply(Handle, Core?.State.Backdrop);
        BackColor = _glass ? Color.Black : WindowFx.Brand;   // black shows through the glass panels
        // Transparent lets the glass backdrop show through the page; the setter is guarded so a
        // failure is only logged.
        try { _web.DefaultBackgroundColor = _glass ? Color.Transparent : WindowFx.Brand; }
        catch (Exception ex) { Log.Write("web background: " + ex.Message); }
        // Repaints child controls too, so the new background is visible at once.
        Invalidate(true);
    }

    // ---- bridge: core events → page ----

    private void PushToken(string token)
    {
        // The snapshot is pushed even when the token is empty, and then nothing else happens.
        PushSnapshot();
        if (string.IsNullOrEmpty(token)) return;
        // adopt it in the page: if it changes, the page reloads.
        string tok = System.Text.Json.JsonSerializer.Serialize(token);
        // The page reloads only when the stored token differs, so pushing the same token again
        // does not cause repeated reloads.
        Exec($"try{{if(localStorage.getItem('sc_tok')!=={tok}){{localStorage.setItem('sc_tok',{tok});location.reload();}}}}catch(e){{}}");
    }

    private void LinkTelegram()
    {
        // LinkCode runs off the UI thread, and its result comes back through Ui.
        Task.Run(() =>
        {
            var (code, url, err) = Core.LinkCode();
            Ui(() =>
            {
                // On error only a notice is shown and nothing is opened.
                if (err != null) { Notify(err, true); return; }
                // Without a URL the balloon with the code is still shown, so the code can be sent
                // by hand.
                if (!string.IsNullOrEmpty(url)) OpenExternal(url);
                _tray.ShowBalloonTip(8000, "Связать с Telegram",
                    "Открыл бота. Если не открылся — отправь ему: /link " + code + " (код действует 10 минут)",
                    ToolTipIcon.None);
            });
        });
    }

    private void SetAutoMode(bool on)
    {
        // Turning auto mode on is just selecting the reserved auto id.
        if (on)
        {
            Core.Select(VpnCore.AutoGuid);
            return;
        }
        // Turning it off keeps the server in use while connected, or else the stored selection.
        string keep = Core.Running && !string.IsNullOrEmpty(Core.ActiveGuid)
            ? Core.ActiveGuid : Core.State.Selected;
        // Falls back to the first listed server when the kept id is not in the list; with an empty
        // list nothing is selected.
        if (!Core.State.Servers.Any(x => x.Guid == keep))
            keep = Core.State.Servers.FirstOrDefault()?.Guid;
        if (keep != null) Core.Select(keep);
    }

    // ---- bridge: backup ----

    /// <summary>Saves the settings to a password-encrypted backup file.</summary>
    private void BackupSave()
    {
        // Brings the window up first so the dialogs below have a visible owner.
        ShowFromTray();
        if (!Core.HasSub)
        {
            MessageBox.Show(this, "Сохранять пока нечего — сначала войди в DalreLix.",
                "Резервная копия", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        string? path;
        using (var dlg = new SaveFileDialog
        {
            Title = "Сохранить копию настроек DalreLix",
            Filter = "Резервная копия DalreLix (*.scbackup)|*.scbackup",
            DefaultExt = "scbackup", AddExtension = true, OverwritePrompt = true,
            FileName = "DalreLix-" + DateTime.Now.ToString("yyyy-MM-dd") + ".scbackup",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The path is read before the dialog is disposed at the end of the using block.
            path = dlg.FileName;
        }
        string? pass;
        using (var ask = new PasswordDialog("Пароль для копии",
            "Придумай пароль. Копия зашифрована: без пароля её не открыть. Мы пароль не храним и не сможем подсказать.",
            true))
        {
            if (ask.ShowDialog(this) != DialogResult.OK) return;
            pass = ask.Password;
        }
        // State is serialized on the UI thread; only encryption and file writing move to the
        // worker.
        string json = Backup.ToJson(Core.State);
        Task.Run(() =>
        {
            try
            {
                byte[] data = Backup.Seal(json, pass);
                // The data is written to a .tmp file and then moved over the target, so an
                // existing file at the path is replaced only after a complete write.
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, data);
                File.Move(tmp, path, true);
                Log.Write("backup: копия сохранена");
                Ui(() => Notify("✅ Копия сохранена: " + Path.GetFileName(path), false));
            }
            catch (Exception ex)
            {
                Log.Write("backup save: " + ex.Message);
                // Errors are logged and reported; Notify picks a page toast or a warning balloon.
                Ui(() => Notify("Не удалось сохранить копию: " + ex.Message, true));
            }
        });
    }

    private void BackupRestore()
    {
        ShowFromTray();
        byte[] data;
        using (var dlg = new OpenFileDialog
        {
            Title = "Восстановить настройки DalreLix",
            Filter = "Резервная копия DalreLix (*.scbackup)|*.scbackup",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Files over 4,000,000 bytes are rejected before being read into memory and
                // reported with the same message as a non-backup file.
                if (new FileInfo(dlg.FileName).Length > 4000000L)
                    throw new InvalidDataException("Это не резервная копия DalreLix");
                data = File.ReadAllBytes(dlg.FileName);
            }
            catch (Exception ex)
            {
                // Size and read failures are shown in a message box, and the restore stops.
                MessageBox.Show(this, ex.Message, "Резервная копия", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
        }
        string? pass;
        using (var ask = new PasswordDialog("Восстановление из копии",
            "Введи пароль, который задавал при сохранении копии.", false))
        {
            if (ask.ShowDialog(this) != DialogResult.OK) return;
            pass = ask.Password;
        }
        Task.Run(() =>
        {
            Backup.Data info;
            // Opening and parsing run on the worker; a CryptographicException means the password
            // was wrong or the data was damaged, and any other failure shows its own message.
            try { info = Backup.FromJson(Backup.Open(data, pass)); }
            catch (System.Security.Cryptography.CryptographicException)
            {
                Ui(() => Notify("Неверный пароль или файл копии повреждён", true));
                return;
            }
            catch (Exception ex) { Ui(() => Notify(ex.Message, true)); return; }
            JsonObject st = Core.RestoreBackup(info);
            // A missing or false "ok" in RestoreBackup's result selects the second message, which
            // says the server list will refresh later.
            bool fresh = st["ok"]?.GetValue<bool>() ?? false;
            Ui(() =>
            {
                // Restored settings can change AutoStart, TunMode and the backdrop, so the
                // autostart entry and the window look are reapplied on the UI thread.
                AutoStart.Set(Core.State.AutoStart, Core.State.TunMode);
                ApplyBackdrop();   // the window look comes over with the copy
                PushSnapshot();
                Notify(fresh
                    ? "✅ Настройки восстановлены, список серверов обновлён"
                    : "✅ Настройки восстановлены. Список серверов обновится, когда появится связь", false);
            });
        });
    }

    // ---- minimize to tray on close; exit only via tray menu ----

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The size is fitted before the web view starts.
        FitToScreen();
        StartWeb();
    }

    /// <summary>The page is 1040×680 logical — on small screens the window
    /// would be clipped by the taskbar.</summary>
    private void FitToScreen()
    {
        try
        {
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // With a 1024×728 working area and a 1040×680 window, w = 984 and h = 680, so the
            // window becomes 984×680 and is centered; a 1366×728 area leaves it unchanged.
            int w = Math.Min(Width, wa.Width - 40), h = Math.Min(Height, wa.Height - 40);
            if (w != Width || h != Height)
            {
                // Never shrinks below 640×480, even if that exceeds the working area minus the
                // 40-pixel margin.
                Size = new Size(Math.Max(w, 640), Math.Max(h, 480));
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
            }
        }
        catch { }
    }

    public void ShowFromTray()
    {
        // Must be set before Show, or SetVisibleCore would turn the show into a hide.
        _allowShow = true;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        // Only the first call starts the web view; later calls return at once.
        StartWeb();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close outside ExitApp is turned into a hide; other close reasons go through.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting)
        {
            e.Cancel = true;
            Hide();
            if (!_trayHint)
            {
                _trayHint = true;
                _tray.ShowBalloonTip(4000, "DalreLix",
                    Core.Running
                        ? "VPN продолжает работать. Приложение в трее — значок со снежинкой у часов."
                        : "Приложение свернулось в трей — значок со снежинкой у часов.",
                    ToolTipIcon.None);
            }
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Runs for every close that is not cancelled.
        Core.Shutdown();
        _tray.Visible = false;
        base.OnFormClosed(e);
    }

    private void ExitApp()
    {
        // Set first so OnFormClosing lets the close from Application.Exit through.
        _exiting = true;
        Core.Shutdown();
        // Hiding the icon before exit removes it from the notification area.
        _tray.Visible = false;
        Log.Write("Exit");
        Application.Exit();
    }

    private void Ui(Action a)
    {
        try
        {
            // Actions are dropped when there is no handle or the form is disposed.
            if (!IsHandleCreated || IsDisposed) return;
            // From another thread the action is queued and not awaited; on the UI thread it runs
            // inline. Exceptions from either path are swallowed.
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }
        catch { }
    }

    // ---- tray ----

    private void SetupTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Открыть DalreLix", null, (_, _) => ShowFromTray());
        // Reads Core.Running on the thread pool at click time, so the toggle acts on the current
        // state whatever the label showed.
        _miToggle = new ToolStripMenuItem("Подключить VPN", null, (_, _) => _ = Task.Run(() =>
        {
            if (Core.Running) Core.Disconnect();
            else Core.Connect();
        }));
        menu.Items.Add(_miToggle);
        var miLink = new ToolStripMenuItem("🔗 Связать с Telegram…", null,
            (_, _) => LinkTelegram()) { Visible = false };
        menu.Items.Add(miLink);
        // Each Opening handler refreshes its items every time the menu opens; this item shows only
        // when the account has app_only set to true.
        menu.Opening += (_, _) =>
            miLink.Visible = Core.Account?["app_only"]?.GetValue<bool>() == true;
        var miAuto = new ToolStripMenuItem("⚡\uFE0F Северное Сияние — автовыбор сервера")
        {
            CheckOnClick = false,
        };
        miAuto.Click += (_, _) =>
        {
            // The new value is taken from the current state on the UI thread before the work moves
            // to the pool.
            bool on = !Core.State.AutoSelect;
            Task.Run(() => { SetAutoMode(on); Ui(PushSnapshot); });
        };
        menu.Items.Add(miAuto);
        menu.Opening += (_, _) =>
        {
            miAuto.Checked = Core.State.AutoSelect;
            // Auto-selection is offered only with more than one server and while the core is not
            // busy.
            miAuto.Enabled = Core.State.Servers.Count > 1 && !Core.Busy;
        };
        menu.Items.Add(new ToolStripSeparator());
        // window look: Mica / Acrylic / off (Windows 11 only)
        var fx = new ToolStripMenuItem("Оформление окна") { Visible = WindowFx.Supported };
        foreach (var (id, label) in new[]
        {
            (WindowFx.Mica, "Mica — матовое стекло"),
            (WindowFx.Acrylic, "Acrylic — прозрачное стекло"),
            (WindowFx.Off, "Без эффекта")
        })
        {
            var mi = new ToolStripMenuItem(label) { Tag = id };
            // Each iteration's id is captured separately, so every item sets its own mode.
            mi.Click += (_, _) => SetBackdrop(id);
            fx.DropDownItems.Add(mi);
        }
        fx.DropDownOpening += (_, _) =>
        {
            string cur = WindowFx.Normalize(Core.State.Backdrop);
            foreach (ToolStripItem i in fx.DropDownItems)
                if (i is ToolStripMenuItem m) m.Checked = (string)m.Tag! == cur;
        };
        menu.Items.Add(fx);
        var backup = new ToolStripMenuItem("Резервная копия");
        backup.DropDownItems.Add("Сохранить копию настроек…", null, (_, _) => BackupSave());
        backup.DropDownItems.Add("Восстановить из копии…", null, (_, _) => BackupRestore());
        menu.Items.Add(backup);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => ExitApp());
        menu.Opening += (_, _) =>
        {
            _miToggle.Text = Core.Running ? "Отключить VPN" : "Подключить VPN";
            // The toggle needs a subscription or a stored auth token, and is disabled while the
            // core is busy.
            _miToggle.Enabled = (Core.HasSub || !string.IsNullOrEmpty(Core.State.AuthToken)) && !Core.Busy;
        };
        _tray.ContextMenuStrip = menu;
        // A left click opens the window; the context menu handles the right click.
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(); };
        // Sets the initial icon and tooltip before the icon becomes visible.
        UpdateTray();
        _tray.Visible = true;
    }

    private void UpdateTray()
    {
        _tray.Icon = Core.Running ? _iconOn : _iconOff;
        _tray.Text = Core.Running ? "DalreLix — защищено" : "DalreLix — VPN выключен";
    }

    private void Notify(string text, bool error = false)
    {
        // Uses a page toast only when the page is ready and the window is visible; otherwise a
        // balloon, with a warning icon for errors.
        if (_ready && Visible)
            Emit(new JsonObject { ["type"] = "toast", ["text"] = text });
        else
            _tray.ShowBalloonTip(4000, "DalreLix", text, error ? ToolTipIcon.Warning : ToolTipIcon.None);
    }

    // ---- WebView2 ----

    private async void StartWeb()
    {
        if (_webStarted) return;
        // Set before the first await, so calls made while initialization is pending return at
        // once.
        _webStarted = true;
        try
        {
            // The browser profile lives in Paths.WebData.
            var env = await CoreWebView2Environment.CreateAsync(null, Paths.WebData);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // The splash is hidden so the message box is not left over a blank splash after this
            // return.
            HideSplash();
            Log.Write("WebView2 runtime not found");
            if (MessageBox.Show(this,
                    "Для работы DalreLix нужен компонент Microsoft Edge WebView2.\n\n" +
                    "Открыть страницу загрузки?", "DalreLix",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            return;
        }
        catch (Exception ex)
        {
            HideSplash();
            Log.Write("WebView2 init: " + ex);
            MessageBox.Show(this, "Не удалось запустить интерфейс: " + ex.Message, "DalreLix",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // No account on this PC yet → register one before building the bridge,
        // so the page opens already signed in.
        if (Core.NeedsAutoRegister)
        {
            // A failed registration is only logged, and the page opens without an account.
            try { await Task.Run(Core.AutoRegister); }
            catch (Exception ex) { Log.Write("auth: " + ex.Message); }
        }

        var cw = _web.CoreWebView2;
        var s = cw.Settings;
        // Appends app and Windows markers with the version to the user agent of every request.
        s.UserAgent += " DalreLixApp/" + AppInfo.Version + " DalreLixWin/" + AppInfo.Version;
        s.AreDefaultContextMenusEnabled = false;
        // Developer tools are enabled only when the process was started with --devtools.
        s.AreDevToolsEnabled = Environment.GetCommandLineArgs().Contains("--devtools");
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;

        // The bridge script runs in every new document before its own scripts; its initial
        // snapshot is fixed now, and later changes arrive through PushSnapshot.
        await cw.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript());
        cw.WebMessageReceived += OnWebMessage;
        cw.NavigationStarting += OnNavigationStarting;
        cw.NavigationCompleted += OnNavigationCompleted;
        // New-window requests never open inside the app; OpenExternal then applies its scheme
        // check.
        cw.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        cw.ProcessFailed += (_, e) =>
        {
            Log.Write("WebView process failed: " + e.ProcessFailedKind);
            // After a browser process failure the page is reloaded, and any error is ignored.
            try { cw.Reload(); } catch { }
        };

        // Set before navigating so the PushSnapshot in OnNavigationCompleted and any
        // OpenPendingLogin call reach the page.
        _ready = true;
        // A pending deep-link login is handed to the page right away.
        string? dl = DeepLink.Take();
        cw.Navigate(dl != null ? Home + "&dl=" + dl : Home);
    }

    /// <summary>Seeds the page with the core state before the first render.</summary>
    private string BridgeScript()
    {
        var init = Snapshot();
        init["version"] = AppInfo.Version;
        init["deviceId"] = Core.DeviceId;
        // The resource's __INIT__ placeholder is replaced with the snapshot as a JSON literal.
        return AppInfo.ResourceText("Bridge.js").Replace("__INIT__", init.ToJsonString());
    }

    /// <summary>
    /// Null, relative or http URLs fail; any port on the host passes.
    /// </summary>
    private static bool IsOurs(string? uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
           u.Scheme == Uri.UriSchemeHttps &&
           u.Host.Equals(Host, StringComparison.OrdinalIgnoreCase);

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        string uri = e.Uri ?? "";
        // data: and about: URLs also stay inside the view; everything else is cancelled and passed
        // to OpenExternal, which opens only http, https and tg links.
        if (IsOurs(uri) || uri.StartsWith("data:") || uri.StartsWith("about:")) return;
        e.Cancel = true;               // other links leave the app and open in the browser
        OpenExternal(uri);
    }

    private void HideSplash()
    {
        // The pattern also handles a null splash; focus moves to the web view once it is hidden.
        if (_splash is { Visible: true })
        {
            _splash.Visible = false;
            _web.Focus();
        }
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        HideSplash();
        // A cancelled navigation, for example one replaced by a newer navigation, is not treated
        // as a failure.
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            Log.Write("page load failed: " + e.WebErrorStatus);
            // Shows the bundled offline page, with Home substituted for __HOME__.
            try { _web.CoreWebView2.NavigateToString(AppInfo.ResourceText("Offline.html").Replace("__HOME__", Home)); }
            catch { }
            return;
        }
        PushSnapshot();
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!IsOurs(e.Source)) return;     // never trust a bridge call from another origin
        string msg;
        // Non-string messages make TryGetWebMessageAsString throw and are ignored, as is text that
        // is not JSON.
        try { msg = e.TryGetWebMessageAsString(); } catch { return; }
        JsonNode? n; try { n = JsonNode.Parse(msg); } catch { return; }
        // A missing cmd becomes an empty string, which, like any unknown command, matches no case.
        string cmd = n?["cmd"]?.GetValue<string>() ?? "";
        var args = n?["args"] as JsonArray;
        switch (cmd)
        {
            case "setSub":
            {
                string url = A(0);
                Task.Run(() =>
                {
                    var r = Core.UpdateSub(url);
                    // Pushes the snapshot before the UpdateSub result so the page already has the
                    // new list when it handles the result.
                    Ui(() => { PushSnapshot(); Emit(r); });
                });
                break;
            }
            case "connect":
                // In TunMode without elevation, an elevated copy is started with --connect and
                // this one exits; if that launch fails, an error state is sent.
                if (Core.State.TunMode && !Elevation.IsAdmin)
                {
                    if (Elevation.Relaunch("--connect")) { ExitApp(); break; }
                    Emit(new JsonObject { ["type"] = "state", ["state"] = "error",
                        ["error"] = "Для режима «Весь компьютер» нужно разрешение Windows. " +
                                    "Нажми «Да» в окне или выключи режим в Профиле" });
                    break;
                }
                Task.Run(Core.Connect);
                break;
            case "tunMode":
            {
                // A returns JSON text for non-string values, so both a JSON true and the string
                // "true" turn this on.
                bool on = A(0) == "true";
                // Read before the change so a running connection can be rebuilt in the new mode
                // afterwards.
                bool was = Core.Running;
                Core.State.TunMode = on;
                Core.State.Save();
                if (on && !Elevation.IsAdmin)
                {
                    // The elevated copy is asked to connect only if a connection was running.
                    if (Elevation.Relaunch(was ? "--connect" : ""))
                    { ExitApp(); break; }
                    // If elevation fails, the saved mode is reverted.
                    Core.State.TunMode = false; Core.State.Save();
                    Emit(new JsonObject { ["type"] = "toast", ["text"] = "Без разрешения Windows режим «Весь компьютер» не включить" });
                    PushSnapshot();
                    break;
                }
                // The autostart entry is rewritten for the new mode only from an elevated process.
                if (Elevation.IsAdmin) AutoStart.Set(Core.State.AutoStart, on);
                PushSnapshot();
                Emit(new JsonObject { ["type"] = "toast",
                    ["text"] = on ? "✅ Весь компьютер идёт через VPN" : "Режим «Весь компьютер» выключен" });
                if (was) Task.Run(Core.Reconnect);
                break;
            }
            case "disconnect":
                Task.Run(Core.Disconnect);
                break;
            case "select":
            {
                string guid = A(0);
                Task.Run(() => { Core.Select(guid); Ui(PushSnapshot); });
                break;
            }
            case "open":
                OpenExternal(A(0));
                break;
            case "autoStart":
            {
                bool on = A(0) == "true";
                // The autostart entry is written before the setting is saved.
                AutoStart.Set(on, Core.State.TunMode);
                Core.State.AutoStart = on;
                Core.State.Save();
                PushSnapshot();
                break;
            }
            case "advanced":
                try
                {
                    string zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "DalreLix-logs.zip");
                    // Any earlier archive on the desktop is replaced.
                    if (File.Exists(zip)) File.Delete(zip);
                    using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                        foreach (string f in Directory.GetFiles(Paths.Logs))
                        {
                            // ReadWrite sharing lets files that another handle still has open for
                            // writing be copied.
                            using var src = new FileStream(f, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite);
                            using var dst = z.CreateEntry(Path.GetFileName(f)).Open();
                            src.CopyTo(dst);
                        }
                    // Opens Explorer with the archive selected.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + zip + "\"")
                        { UseShellExecute = true });
                    Emit(new JsonObject { ["type"] = "toast",
                        ["text"] = "Журнал сохранён на рабочий стол: DalreLix-logs.zip — отправь его в поддержку" });
                }
                catch
                {
                    // On any failure the logs folder itself is opened instead, and no toast is
                    // sent.
                    try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Paths.Logs + "\"")
                        { UseShellExecute = true }); } catch { }
                }
                break;
            case "installUpdate":
            {
                // Read on the UI thread before the update task starts.
                bool reconnect = Core.Running;
                Task.Run(async () =>
                {
                    // Each progress value is forwarded to the page as pct through Ui.
                    string? err = await Updater.Install(reconnect, p =>
                        Ui(() => Emit(new JsonObject { ["type"] = "update", ["stage"] = "download", ["pct"] = p })));
                    Ui(() =>
                    {
                        if (err != null)
                            Emit(new JsonObject { ["type"] = "update", ["stage"] = "error", ["text"] = err });
                        else
                        {
                            // After a successful Install the page is told installation started,
                            // and the app exits.
                            Emit(new JsonObject { ["type"] = "update", ["stage"] = "install" });
                            ExitApp();
                        }
                    });
                });
                break;
            }
            case "authToken":
                Core.AdoptToken(A(0));
                break;
            case "linkTelegram":
                // BeginInvoke queues these to run after the message handler returns, so the modal
                // dialogs of the backup commands do not open inside it.
                BeginInvoke(LinkTelegram);
                break;
            case "autoMode":
            {
                bool on = A(0) == "true";
                Task.Run(() => { SetAutoMode(on); Ui(PushSnapshot); });
                break;
            }
            case "backdrop":
                SetBackdrop(A(0));
                break;
            case "backupSave":
                BeginInvoke(BackupSave);
                break;
            case "backupRestore":
                BeginInvoke(BackupRestore);
                break;
            case "reload":
                // Reloads Home without any dl parameter.
                try { _web.CoreWebView2.Navigate(Home); } catch { }
                break;
        }
        // Returns "" for a missing or null argument, the text of a string, and JSON text for other
        // values, e.g. true → "true", 5 → "5".
        string A(int i) => args != null && args.Count > i && args[i] != null
            ? (args[i] is JsonValue jv && jv.TryGetValue<string>(out string? s) ? s! : args[i]!.ToJsonString())
            : "";
    }

    private void SetBackdrop(string mode)
    {
        // The mode is normalized before it is saved, so it matches what the snapshot and menu
        // compare against.
        Core.State.Backdrop = WindowFx.Normalize(mode);
        Core.State.Save();
        ApplyBackdrop();
        PushSnapshot();
        // _glass, already updated by ApplyBackdrop, tells whether the effect took hold.
        Log.Write("backdrop: " + Core.State.Backdrop + (_glass ? " (включён)" : " (не поддерживается — обычное окно)"));
    }

    private void OnCoreEvent(JsonObject ev)
    {
        // Account events are forwarded without touching the tray, stats timer or snapshot.
        if (ev["type"]?.GetValue<string>() == "account")
        {
            // open the plans page when the subscription has expired
            if (ev["state"]?.GetValue<string>() == "expired" && _ready && Visible)
                Exec("try{go('plans')}catch(e){}");
            Emit(ev);
            return;
        }
        UpdateTray();
        // The stats timer runs only while connected.
        _stats.Enabled = Core.Running;
        PushSnapshot();
        Emit(ev);
        // A balloon is shown only when the window is hidden, since the page cannot show the error
        // then.
        if (ev["state"]?.GetValue<string>() == "error" && !Visible)
            _tray.ShowBalloonTip(4000, "DalreLix", ev["error"]?.GetValue<string>() ?? "Ошибка подключения", ToolTipIcon.Warning);
    }

    private JsonObject Snapshot()
    {
        var arr = new JsonArray();
        // Auto mode counts only with more than one server; with AutoSelect on and one server, no
        // auto entry is listed and that server can show as selected.
        bool autoOn = Core.State.AutoSelect && Core.State.Servers.Count > 1;
        if (Core.State.Servers.Count > 1)
        {
            // While connected, the auto entry's name includes the active server's name.
            var cur = Core.Running ? Core.State.Servers.FirstOrDefault(x => x.Guid == Core.ActiveGuid) : null;
            arr.Add(new JsonObject
            {
                ["guid"] = VpnCore.AutoGuid,
                ["name"] = autoOn && cur != null ? "⚡\uFE0F Северное Сияние → " + cur.Name : VpnCore.AutoName,
                ["selected"] = autoOn,
                ["auto"] = true,
            });
        }
        foreach (var s in Core.State.Servers)
            arr.Add(new JsonObject
            {
                ["guid"] = s.Guid,
                ["name"] = s.Name,
                ["selected"] = !autoOn && s.Guid == Core.State.Selected,
                ["active"] = Core.Running && s.Guid == Core.ActiveGuid,
                ["ping"] = Core.PingOf(s.Guid),
            });
        return new JsonObject
        {
            ["running"] = Core.Running,
            ["hasSub"] = Core.HasSub,
            ["subUrl"] = Core.State.SubUrl ?? "",
            ["servers"] = arr,
            ["autoStart"] = Core.State.AutoStart,
            ["tun"] = Core.State.TunMode,
            ["tunActive"] = Core.TunActive,
            ["auto"] = Core.State.AutoSelect,
            ["appToken"] = Core.State.AuthToken ?? "",
            ["account"] = Core.Account?["state"]?.GetValue<string>() ?? "",
            ["activeGuid"] = Core.Running ? Core.ActiveGuid : "",
            ["admin"] = Elevation.IsAdmin,
            ["glass"] = _glass,
            ["backdrop"] = WindowFx.Normalize(Core.State.Backdrop),
            ["backdropSupported"] = WindowFx.Supported,
            ["stats"] = StatsJson(),
        };
    }

    private JsonObject StatsJson()
    {
        var (rx, tx) = VpnCore.Traffic();
        // "now" is Unix milliseconds, sent alongside Core.Since.
        return new JsonObject { ["rx"] = rx, ["tx"] = tx, ["since"] = Core.Since,
            ["now"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    }

    /// <summary>
    /// Guarded so nothing happens until the page defines window.__scSnap.
    /// </summary>
    private void PushSnapshot() => Exec("window.__scSnap&&window.__scSnap(" + Snapshot().ToJsonString() + ")");

    private void PushStats()
    {
        // Sends a partial snapshot with only stats, and only while the window is visible.
        if (!Visible) return;
        Exec("window.__scSnap&&window.__scSnap(" + new JsonObject { ["stats"] = StatsJson() }.ToJsonString() + ")");
    }

    private void Emit(JsonObject ev) => Exec("window.scNative&&window.scNative(" + ev.ToJsonString() + ")");

    private void Exec(string js)
    {
        // Scripts are dropped until StartWeb finishes; the script result is not awaited, and
        // errors are ignored.
        if (!_ready || _web.CoreWebView2 == null) return;
        try { _web.CoreWebView2.ExecuteScriptAsync(js); } catch { }
    }

    private static void OpenExternal(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
        // Only http, https and tg links are opened; other schemes, such as file:, are dropped.
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp && u.Scheme != "tg") return;
        // The shell opens the parsed absolute URI with its default handler, and a failure is only
        // logged.
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("open: " + ex.Message); }
    }
}
