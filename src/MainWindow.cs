/*
 * Builds and runs the main window of a Windows VPN client. The user pastes an access link, and the
 * window fetches a subscription feed of server nodes, stores the link through AccessStore, and
 * starts or stops a ConnectionSession on the chosen node with either full-tunnel or per-service
 * routing. Every asynchronous action captures the generation counter and drops its result if Stop,
 * Connect, RestoreAccess or closing the window has moved it on in the meantime. ControlsBusy is
 * the one place that recomputes which controls are enabled, and it then refreshes the mode hint
 * and the status texts. A one-second timer watches for expiry, a dropped connection and the
 * sixty-second feed refresh; in preview mode no store or session exists and SetPreviewState fakes
 * each screen state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace Lansavel {
    /// <summary>
    /// The async handlers are started from WinForms events, so their continuations resume on the UI
    /// thread and can touch controls and these fields directly without locking.
    /// </summary>
    public sealed class MainWindow : Form {
        /// <summary>
        /// The system password character masks the access link, so a pasted or restored link is
        /// never shown as readable text.
        /// </summary>
        private readonly TextBox link = new TextBox {
            UseSystemPasswordChar = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(10, 25, 40),
            ForeColor = Theme.Text
        };
        private readonly Button import = new LansavelButton { Text = "Добавить" };
        private readonly DarkComboBox nodes = new DarkComboBox();
        private readonly Button connect = new LansavelButton { Text = "Подключиться", Primary = true, Enabled = false, Font = new Font("Segoe UI", 14F, FontStyle.Bold) };
        private readonly Button stop = new LansavelButton { Text = "Отключиться", Enabled = false, Font = new Font("Segoe UI", 14F, FontStyle.Bold) };
        private readonly Label expiry = Theme.Label("Добавьте доступ, чтобы выбрать сервер", 9F, Theme.Muted);
        private readonly Label state = Theme.Label("Скопируйте ссылку из личного кабинета и добавьте её ниже.", 10F, Theme.Muted);
        private readonly Label headline = Theme.Label("Добавьте доступ", 22F, Theme.Text, true);
        private readonly Label statusBadge = Theme.Label("●  НЕ ПОДКЛЮЧЕНО", 9F, Theme.Muted, true);
        private readonly Label accessHint = Theme.Label("Ссылка из кабинета account.example", 9F, Theme.Muted);
        private readonly Label routeLabel = Theme.Label("ПОЛНЫЙ ТУННЕЛЬ", 8F, Theme.Accent, true);
        private readonly Label footer = Theme.Label("Доступ хранится зашифрованным на этом компьютере.\nОтключение и закрытие приложения его не удаляют.", 9F, Theme.Muted);
        private readonly Button settings = new LansavelButton { Text = "Настройки подключения  +" };
        private readonly Button paste = new LansavelButton { Text = "Вставить" };
        private readonly TableLayoutPanel body = Stack();
        private readonly SurfaceCard advanced = new SurfaceCard();
        private readonly TableLayoutPanel options = Stack();
        /// <summary>
        /// Maps each RoutingCatalog service Id to its switch; the same Id is kept in the switch's
        /// Tag so RoutingChanged can read it back from the sender.
        /// </summary>
        private readonly Dictionary<string, ToggleSwitch> serviceSwitches = new Dictionary<string, ToggleSwitch>();
        /// <summary>
        /// Outside preview this is loaded from storage and saved again on every change; in preview
        /// it stays a default instance and is never saved.
        /// </summary>
        private RoutingSelection routing = new RoutingSelection();
        /// <summary>
        /// Guard for RoutingChanged, which sets switch states itself and so raises CheckedChanged
        /// again on the other switches.
        /// </summary>
        private bool settingRouting;
        /// <summary>
        /// When true, accessStore and session stay null and every action handler returns before
        /// touching them.
        /// </summary>
        private readonly bool preview;
        private bool previewConnected;
        /// <summary>
        /// Set by Failure and cleared by Stop and by each new Connect; selects the attention
        /// wording in UpdateVisualState.
        /// </summary>
        private bool failed;
        /// <summary>
        /// True only when the current link is known to be in AccessStore; LoadFeed, RestoreAccess
        /// and ClearAccess keep it in step with source.
        /// </summary>
        private bool accessSaved;
        private readonly ToggleSwitch fullTunnel = new ToggleSwitch { Text = "Весь интернет", Checked = true };
        private readonly Label modeHelp = Theme.Label("", 9F, Theme.Muted);
        private readonly AccessStore accessStore;

        private readonly Button clear = new LansavelButton { Text = "Удалить доступ" };
        private readonly Button copyProxy = new LansavelButton { Text = "Копировать SOCKS5", Enabled = false };
        /// <summary>
        /// Drives Timer_Tick once a second; it is started only outside preview and disposed when
        /// the form closes.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        private Feed feed;
        /// <summary>
        /// The link that last produced a feed or was read from storage; Connect and
        /// RefreshConnected fetch from this value, not from the text box.
        /// </summary>
        private string source;
        private ConnectionSession session;
        private bool busy;
        /// <summary>
        /// Incremented by Stop, Connect, RestoreAccess and form closing; each async operation keeps
        /// a copy and drops its result when the copies differ.
        /// </summary>
        private int generation;
        /// <summary>
        /// The node the running session uses; RefreshConnected looks for it in each new feed, and
        /// Stop clears it.
        /// </summary>
        private Node activeNode;
        /// <summary>
        /// UTC time of the next feed check while connected; set to sixty seconds after each
        /// successful connect or refresh.
        /// </summary>
        private DateTimeOffset nextRefresh;

        public MainWindow() : this(false) { }

        /// <summary>
        /// The whole layout is built in code. The store, routing and session are created before the
        /// routing switches, because the switches take their initial state from routing.
        /// </summary>
        public MainWindow(bool preview) {
            this.preview = preview;
            if (!preview) {
                accessStore = new AccessStore();
                routing = RoutingSelection.Load();
                session = CreateSession(routing);
            }
            Text = "Нырни · 0.5";
            // If the icon cannot be extracted, the failure is ignored and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Font = new Font("Segoe UI", 10F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(640, 850);
            MinimumSize = new Size(460, 500);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Background;

            // The body is docked to the top inside an auto-scrolling panel, so the cards can be
            // scrolled when the window is shorter than the content.
            var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background, Padding = new Padding(22) };
            body.Dock = DockStyle.Top; body.AutoSize = true; scroller.Controls.Add(body); Controls.Add(scroller);

            var top = Stack(); top.Margin = new Padding(0, 0, 0, 18);
            var name = Theme.Label("Нырни", 27F, Theme.Text, true);
            Add(top, name);
            Add(top, Theme.Label("Ваш маршрут в интернет  ·  WINDOWS / 0.5", 9F, Theme.Muted));
            Add(body, top);

            var hero = Stack();
            Add(hero, statusBadge);
            Add(hero, headline);
            Add(hero, state);
            var buttons = new Panel { Height = 52, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
            // Connect and stop fill the same panel on top of each other; UpdateVisualState keeps
            // exactly one of them visible.
            foreach (var button in new[] { connect, stop }) { button.Dock = DockStyle.Fill; buttons.Controls.Add(button); }
            stop.Visible = false;
            Add(hero, buttons);
            Add(body, Card(hero, true));
            var routingPanel = Stack();
            Add(routingPanel, Theme.Label("Что подключать через Нырни", 12F, Theme.Text, true));
            fullTunnel.Checked = routing.Full; Add(routingPanel, fullTunnel);
            Add(routingPanel, Theme.Label("Весь трафик идёт через VPN", 9F, Theme.Muted));
            // Two equal columns hold the service switches, filled left to right and then down.
            var modeGrid = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty, BackColor = Theme.Surface };
            modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); modeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var serviceIndex = 0;
            foreach (var service in RoutingCatalog.Services) {
                var toggle = new ToggleSwitch { Text = service.Name, Checked = routing.Services.Contains(service.Id), Tag = service.Id };
                serviceSwitches.Add(service.Id, toggle);
                toggle.Margin = new Padding(0, 4, 14, 4);
                // Index 0 goes to column 0 row 0, index 1 to column 1 row 0, and index 2 to column
                // 0 row 1; a row style is added only when an even index starts a new row.
                var row = serviceIndex / 2;
                if (serviceIndex % 2 == 0) modeGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                modeGrid.Controls.Add(toggle, serviceIndex % 2, row);
                serviceIndex++;
                // The sender is always one of the ToggleSwitch instances subscribed here, so the
                // cast holds.
                toggle.CheckedChanged += (sender, e) => RoutingChanged((ToggleSwitch)sender);
            }
            Add(routingPanel, modeGrid);
            Add(routingPanel, modeHelp);
            var serverPanel = Stack();
            Add(serverPanel, Theme.Label("СЕРВЕР", 8F, Theme.Muted, true));
            Add(serverPanel, routeLabel);
            nodes.Dock = DockStyle.Fill; nodes.Margin = new Padding(0, 4, 0, 8); Add(serverPanel, nodes);
            Add(serverPanel, expiry);
            var access = Stack();
            Add(access, Theme.Label("Ваш доступ", 12F, Theme.Text, true));
            Add(access, accessHint);
            var linkRow = new Panel { Height = 38, BackColor = link.BackColor, Padding = new Padding(10, 8, 10, 6), Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 6) };
            link.Dock = DockStyle.Fill;
            linkRow.Controls.Add(link);
            Add(access, linkRow);
            var grid = new TableLayoutPanel {
                AutoSize = true,
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            paste.Height = 40; import.Height = 40;
            paste.Dock = DockStyle.Fill; import.Dock = DockStyle.Fill;
            paste.Margin = new Padding(0, 0, 4, 0); import.Margin = new Padding(4, 0, 0, 0);
            // Cards are stacked in the order access, routing, server, then the collapsible
            // settings card and the footer.
            grid.Controls.Add(paste, 0, 0); grid.Controls.Add(import, 1, 0); Add(access, grid); Add(body, Card(access, false));
            Add(body, Card(routingPanel, false));
            Add(body, Card(serverPanel, false));
            var accessSettings = Stack();
            accessSettings.BackColor = Theme.Surface;
            options.BackColor = Theme.Surface;
            settings.Height = 40; Add(accessSettings, settings);
            Add(accessSettings, options);
            clear.Height = 40; Add(options, clear);
            copyProxy.Height = 40; Add(options, copyProxy);
            options.Visible = false;
            advanced.AutoSize = true;
            advanced.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            advanced.Padding = new Padding(16);
            advanced.Dock = DockStyle.Fill; advanced.Controls.Add(accessSettings);
            Add(body, advanced);
            Add(body, footer);
            // The settings button toggles the options panel. Its caption is rewritten by
            // SetOptionsVisible, so the initial Text is replaced before the window is shown.
            settings.Click += delegate { SetOptionsVisible(!options.Visible); };
            paste.Click += delegate {
                if (preview) return;
                // Clipboard access can throw, for example when another process holds the
                // clipboard; the user is then asked to paste with Ctrl+V instead.
                try { if (Clipboard.ContainsText()) { link.Text = Clipboard.GetText().Trim(); link.Focus(); } }
                catch { state.Text = "Не удалось прочитать буфер обмена. Вставьте ссылку сочетанием Ctrl+V."; }
            };
            import.Click += async delegate { if (!preview) await LoadFeed(); };
            link.KeyDown += async (sender, e) => {
                // Enter starts a load only when the import button is enabled, so it cannot start a
                // load while busy or connected; the key press is suppressed so the text box does
                // not process it.
                if (e.KeyCode == Keys.Return && !preview && import.Enabled) { e.SuppressKeyPress = true; await LoadFeed(); }
            };
            connect.Click += async delegate { if (!preview) await Connect(); };
            // Stop leaves the stored access in place; only the clear button removes it.
            stop.Click += delegate { if (!preview) Stop("Отключено. Доступ сохранён; можно подключиться снова."); };
            fullTunnel.CheckedChanged += delegate { RoutingChanged(fullTunnel); };
            clear.Click += delegate {
                // The user must confirm with OK in the dialog; any other answer leaves the access
                // untouched.
                if (preview || MessageBox.Show(this, "Подключение остановится. Для следующего подключения понадобится ссылка из кабинета.",
                    "Удалить доступ?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                ClearAccess();
            };
            // The copied URL points at the local SOCKS port of the running session. The socks5h
            // scheme tells clients to resolve host names through the proxy.
            copyProxy.Click += delegate { if (!preview && session.Running) Clipboard.SetText("socks5h://127.0.0.1:" + session.Port); };
            link.AccessibleName = "Ссылка доступа"; paste.AccessibleName = "Вставить ссылку из буфера обмена";
            nodes.AccessibleName = "Сервер подключения";
            // Run after every control exists, so the settings caption, the mode hint and all
            // enabled states are consistent before the first paint.
            SetOptionsVisible(false); UpdateMode(); ControlsBusy(false);

            if (!preview) {
                // The timer and the restore of saved access are wired only outside preview,
                // because both need the store and the session.
                timer.Tick += async delegate { await Timer_Tick(); }; Shown += async delegate { await RestoreAccess(); }; timer.Start();
            }
            FormClosed += delegate {
                // Bumping generation makes every pending async continuation discard its result
                // once the form is closing.
                generation++; timer.Dispose();
                if (!preview) { accessStore.CancelPending(); session.Dispose(); }
                // The in-memory feed, link and node are dropped so the access link does not
                // outlive the window in these fields.
                feed = null; source = null; activeNode = null; link.Clear();
            };
        }

        /// <summary>
        /// Shrinks the window to fit the monitor's working area and centres it before the base call
        /// raises Shown.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            if (!preview) {
                var screen = Screen.FromControl(this).WorkingArea;
                // Each side is the working area minus 24 pixels, but never below 320. Example: a
                // 1280×600 area gives 1256×576; the minimum size 460×500 stays, and a taller
                // window is cut to 576 pixels high.
                var safeSize = new Size(Math.Max(320, screen.Width - 24), Math.Max(320, screen.Height - 24));
                MinimumSize = new Size(Math.Min(MinimumSize.Width, safeSize.Width), Math.Min(MinimumSize.Height, safeSize.Height));
                Size = new Size(Math.Min(Width, safeSize.Width), Math.Min(Height, safeSize.Height));
                Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + (screen.Height - Height) / 2);
            }
            // base.OnShown raises the Shown event, so RestoreAccess starts only after the size and
            // position are set.
            base.OnShown(e);
        }

        /// <summary>
        /// Returns a single-column auto-sizing table; Add appends controls to it as rows.
        /// </summary>
        private static TableLayoutPanel Stack() {
            var table = new TableLayoutPanel {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                Margin = Padding.Empty,
                BackColor = Theme.Background
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return table;
        }

        /// <summary>
        /// Appends the control as a new last row. The post-increment of RowCount gives that row's
        /// index, which is 0 for an empty table.
        /// </summary>
        private static void Add(TableLayoutPanel table, Control control) {
            control.Dock = DockStyle.Fill;
            // Labels size to their text and get a small vertical margin so stacked texts don't
            // touch.
            if (control is Label) {
                ((Label)control).AutoSize = true;
                control.Margin = new Padding(0, 3, 0, 5);
            }
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(control, 0, table.RowCount++);
        }

        /// <summary>
        /// Wraps a stack in a bordered card and repaints the stack with the card colour so the two
        /// match; hero selects the accent outline.
        /// </summary>
        private static SurfaceCard Card(TableLayoutPanel content, bool hero) {
            content.BackColor = Theme.Surface;
            var card = new SurfaceCard {
                Hero = hero,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(18),
                Margin = new Padding(0, 0, 0, 14)
            };
            card.Controls.Add(content);
            return card;
        }

        /// <summary>
        /// The body's layout is redone at once, because showing or hiding the options changes the
        /// auto-sized height of the settings card.
        /// </summary>
        private void SetOptionsVisible(bool visible) {
            options.Visible = visible;
            settings.Text = visible ? "Доступ и настройки  −" : "Доступ и настройки  +";
            body.PerformLayout();
        }

        /// <summary>
        /// Any exception goes to Failure, and the finally block refreshes the hint and enabled
        /// states whether or not the change succeeded.
        /// </summary>
        private void RoutingChanged(ToggleSwitch toggle) {
            if (settingRouting) return;
            settingRouting = true;
            try {
                // The full-tunnel switch is keyed as "full"; a service switch is keyed by the Id
                // kept in its Tag.
                routing.Set(ReferenceEquals(toggle, fullTunnel) ? "full" : (string)toggle.Tag, toggle.Checked);
                fullTunnel.Checked = routing.Full;
                // Every switch is re-read from routing, so the screen shows whatever Set settled
                // on and not just the one that was clicked. The guard above stops these
                // assignments from recursing.
                foreach (var pair in serviceSwitches) pair.Value.Checked = routing.Services.Contains(pair.Key);
                // The session is rebuilt because CreateSession fixes its routing when it is made.
                // Switches are disabled while busy or connected, so the rebuild happens only while
                // idle.
                if (!preview) { session.Dispose(); session = CreateSession(routing); routing.Save(); }
                UpdateMode(); ControlsBusy(false);
            } catch (Exception error) { Failure(error); }
            finally { settingRouting = false; UpdateMode(); ControlsBusy(false); }
        }

        /// <summary>
        /// Supported values are "empty", "settings", "connected", "error" and "connecting". Any
        /// value other than "empty" creates a synthetic feed with one node that expires 24 days
        /// from now.
        /// </summary>
        public void SetPreviewState(string value) {
            if (!preview) throw new InvalidOperationException("Preview mode required.");
            feed = value == "empty" ? null : new Feed {
                Expires = DateTimeOffset.Now.AddDays(24),
                Nodes = new List<Node> { new Node { Name = "Нидерланды · основной" } }
            };
            nodes.Items.Clear();
            if (feed != null) ShowFeed(null);
            else expiry.Text = "Добавьте доступ, чтобы выбрать сервер";
            accessSaved = feed != null;
            SetOptionsVisible(value == "settings");
            previewConnected = value == "connected"; failed = value == "error";
            state.Text = previewConnected ? "Интернет приложений идёт через Нырни. Соединение с сервером проверено."
                : failed ? "Не удалось связаться с сервером. Проверьте интернет и попробуйте ещё раз."
                : feed == null ? "Скопируйте ссылку из личного кабинета и добавьте её ниже."
                : "Доступ сохранён. Выберите сервер и нажмите «Подключиться».";
            link.Text = feed == null ? "" : "Синтетический доступ для предпросмотра";
            ControlsBusy(value == "connecting");
        }

        /// <summary>
        /// The status badge and headline follow a fixed priority: connected, then busy, then
        /// failed, then no feed, then ready to connect.
        /// </summary>
        private void UpdateVisualState() {
            var running = preview ? previewConnected : session.Running;
            statusBadge.Text = running ? "●  ПОДКЛЮЧЕНО" : busy ? "●  ПРОВЕРЯЕМ СОЕДИНЕНИЕ" : failed ? "●  НУЖНО ВНИМАНИЕ" : "●  НЕ ПОДКЛЮЧЕНО";
            statusBadge.ForeColor = running ? Theme.Accent : failed ? Color.FromArgb(255, 184, 140) : Theme.Muted;
            headline.Text = running ? "Вы в сети с Нырни" : busy ? "Ещё немного…" : failed ? "Попробуем ещё раз" : feed == null ? "Добавьте доступ" : "Готовы нырнуть?";
            // An expired feed overrides the idle texts only; a running or busy state keeps its own
            // wording.
            if (!running && !busy && feed != null && feed.Expires <= DateTimeOffset.UtcNow) { statusBadge.Text = "●  СРОК ИСТЁК"; headline.Text = "Продлите доступ"; }
            stop.Visible = running || busy;
            connect.Visible = !stop.Visible;
            stop.Text = running ? "Отключиться" : busy ? "Отменить" : "Отключиться";
            import.Text = feed == null ? "Добавить" : "Обновить";
            accessHint.Text = accessSaved ? "Доступ сохранён · ссылка скрыта" : feed != null ? "Доступ загружен · сохранение не подтверждено" : "Ссылка из кабинета account.example";
            routeLabel.Text = fullTunnel.Checked ? "ВЕСЬ ИНТЕРНЕТ" : "ВЫБРАННЫЕ СЕРВИСЫ";
        }

        /// <summary>
        /// A copy of the selection is taken, so later edits to the routing field cannot change a
        /// session that already exists.
        /// </summary>
        private static ConnectionSession CreateSession(RoutingSelection selection) {
            var snapshot = selection.Copy();
            // In full-tunnel mode the probe is VerifySystemTunnel; otherwise only the exit address
            // seen through the local SOCKS port is checked.
            return new ConnectionSession(() => new FullTunnelProcess(snapshot),
                snapshot.Full ? (Func<int, CancellationToken, Task<string>>)VerifySystemTunnel : SocksProbe.ExitAddress);
        }

        /// <summary>
        /// Fetches the exit address twice, first through the SOCKS port and then over the normal
        /// system route. When the full tunnel carries all traffic both are equal; a mismatch raises
        /// a SafeError tagged tun_exit_mismatch.
        /// </summary>
        internal static async Task<string> VerifySystemTunnel(int port, CancellationToken token) {
            var proxied = await SocksProbe.ExitAddress(port, token);
            var system = await FullTunnelProcess.SystemExitAddress(token);
            if (system != proxied) throw new SafeError("Полный туннель не подтверждён: адрес выхода не совпал. Подключение остановлено.", "tun_exit_mismatch");
            return system;
        }

        /// <summary>
        /// Resets the connect caption and builds the hint from the routing state, adding a note
        /// that the choice can only be changed after disconnecting.
        /// </summary>
        private void UpdateMode() {
            connect.Text = "Подключиться";
            var running = preview ? previewConnected : session.Running;
            modeHelp.Text = !routing.HasSelection ? "Выберите весь интернет или хотя бы один сервис."
                : routing.Full ? "Все приложения используют VPN."
                : "Выбранные сервисы и DNS идут через VPN, остальное — напрямую.";
            if (running || busy) modeHelp.Text += " Чтобы изменить выбор, сначала отключитесь.";
        }

        /// <summary>
        /// Returns true only when the process already runs as administrator. Otherwise it checks
        /// the core executable and other tunnels, saves the link, starts an elevated copy of the
        /// application and closes this window, and returns false in every such case.
        /// </summary>
        private bool EnsureTunnelPermission() {
            var administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (administrator) return true;
            try {
                FullTunnelProcess.VerifyInstallation(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "xray.exe"));
                FullTunnelProcess.CheckOtherTunnels();
                // Записать текущий доступ и скрыть ссылку — до запроса прав и до закрытия обычного окна.
                if (source == null || !accessStore.Save(source, accessStore.Ticket())) throw new SafeError("Не удалось сохранить доступ перед запросом прав Windows.");
                // The runas verb with shell execute asks Windows for elevation for the new
                // process.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) {
                    UseShellExecute = true, Verb = "runas", WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
                Close();
            } catch (Win32Exception) {
                state.Text = "Разрешение Windows не выдано. Туннель не включён; нажмите «Подключиться», чтобы повторить.";
            } catch (Exception error) { Failure(error); }
            return false;
        }

        /// <summary>
        /// Starts when the window is shown: the stored link is read on a pool thread and, if one is
        /// found, put into the text box and loaded.
        /// </summary>
        private async Task RestoreAccess() {
            Func<string> readAccess = ReadAccess;
            int generation;
            // A new generation makes any older pending operation drop its result in favour of this
            // restore.
            this.generation++;
            generation = this.generation;
            ControlsBusy(true); state.Text = "Открываем сохранённый доступ…";
            try {
                // The store is read off the UI thread; the check below drops the value if the
                // window closed or another action started meanwhile.
                var value = await Task.Run(readAccess);
                if (IsDisposed || generation != this.generation) return;
                if (value == null) { state.Text = "Скопируйте ссылку из личного кабинета и добавьте её ниже."; return; }
                // LoadFeed calls Stop, which moves generation on again, so this method's finally
                // skips ControlsBusy and LoadFeed's own finally resets the controls.
                source = value; accessSaved = true; link.Text = value; await LoadFeed();
            } catch (Exception error) { if (!IsDisposed && generation == this.generation) Failure(error); }
            finally { if (!IsDisposed && generation == this.generation) ControlsBusy(false); }
        }

        /// <summary>
        /// Stops any connection and pending save first, then forgets every in-memory trace of the
        /// access before removing the stored copy.
        /// </summary>
        private void ClearAccess() {
            Stop("Доступ удалён с компьютера."); feed = null; source = null; activeNode = null; accessSaved = false; link.Clear(); nodes.Items.Clear();
            expiry.Text = "Подписка не загружена";
            // When removal fails, the message replaces Stop's text; the in-memory state is already
            // cleared either way.
            try { accessStore.Clear(); } catch { state.Text = "Подключение остановлено, но удалить сохранённый доступ не удалось. Повторите удаление."; }
            ControlsBusy(false);
        }

        private string ReadAccess() { return accessStore.Read(); }

        /// <summary>
        /// Stop runs first, so any session and pending save are ended and generation is advanced
        /// before the fetch starts.
        /// </summary>
        private async Task LoadFeed() {
            int generation;
            long writeTicket;
            Stop("Загрузка подписки…"); feed = null; nodes.Items.Clear(); expiry.Text = "Подписка не загружена"; ControlsBusy(true);
            generation = this.generation;
            // The ticket is taken before the network fetch. Stop, through CancelPending, makes older
            // tickets invalid, so a save that finishes after cancellation does not write an
            // outdated link.
            writeTicket = accessStore.Ticket();
            try {
                // The typed or pasted text, not source, is fetched; source changes only after the
                // fetch succeeds.
                var candidate = link.Text.Trim();
                var loaded = await Subscriptions.Fetch(candidate);
                if (IsDisposed || generation != this.generation) return;
                var saved = false;
                // A SafeError from the store counts as not saved; the feed is still shown, with a
                // warning.
                try { saved = await Task.Run(delegate { return accessStore.Save(candidate, writeTicket); }); }
                catch (SafeError) { }
                if (IsDisposed || generation != this.generation) return;
                // Успешный вызов доказывает сохранение; старый поток не может вернуть accessSaved=false.
                accessSaved = saved || (accessSaved && source == candidate); source = candidate; feed = loaded; ShowFeed(null);
                state.Text = saved ? "Доступ сохранён. Нажмите «Подключиться», когда будете готовы." : "Доступ загружен, но сохранить его не удалось. После закрытия приложения потребуется ссылка.";
            } catch (Exception error) {
                if (!IsDisposed && generation == this.generation) {
                    // On failure the text box goes back to the last working link, so the next load
                    // starts from a known value.
                    if (source != null) link.Text = source; Failure(error);
                }
            } finally { if (!IsDisposed && generation == this.generation) ControlsBusy(false); }
        }

        /// <summary>
        /// Returns without action unless a node is selected, a link is loaded, routing selects
        /// something and the process has administrator rights.
        /// </summary>
        private async Task Connect() {
            if (nodes.SelectedIndex < 0 || source == null || !routing.HasSelection || !EnsureTunnelPermission()) return;
            var selected = (Node)nodes.SelectedItem;
            // A new generation cancels older pending results; failed is cleared so the busy texts
            // show.
            generation++; int connectGeneration = generation; failed = false; ControlsBusy(true); state.Text = "Проверяем доступ и соединение с сервером…";
            try {
                // The feed is fetched again so the connection uses current nodes and expiry, not
                // the copy loaded earlier.
                var newest = await Subscriptions.Fetch(source);
                if (IsDisposed || connectGeneration != generation) return;
                feed = newest;
                // The chosen node is matched by its connection fields; when the new feed lacks it,
                // the first node is used.
                var node = feed.Nodes.Find(delegate(Node item) { return SameNode(item, selected); }) ?? feed.Nodes[0];
                ShowFeed(node);
                await session.Connect(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "xray.exe"), feed, node);
                if (IsDisposed || connectGeneration != generation) return;
                activeNode = node; nextRefresh = DateTimeOffset.UtcNow.AddSeconds(60);
                state.Text = fullTunnel.Checked ? "Интернет приложений идёт через Нырни. Соединение проверено. Адрес выхода: " + session.ExitIp + "."
                    : "Выбранные сервисы используют Нырни; остальные — обычную сеть. Связь с VPN-сервером проверена.";
            } catch (Exception error) {
                // Only a failure of the current attempt stops the session; a stale failure is
                // ignored.
                if (!IsDisposed && connectGeneration == generation) { session.Stop(); Failure(error); }
            }
            finally { if (!IsDisposed && connectGeneration == generation) ControlsBusy(false); }
        }

        /// <summary>
        /// Expiry is checked before the busy test, so it stops the session even while another
        /// action runs.
        /// </summary>
        private async Task Timer_Tick() {
            if (session.StopIfExpired(DateTimeOffset.UtcNow) || (feed != null && feed.Expires <= DateTimeOffset.UtcNow)) { Stop("Подписка истекла. Обновите её после продления."); return; }
            if (busy) return;
            // While idle, stop is enabled only if the last ControlsBusy saw a running session. If
            // the session is no longer running now, it ended on its own.
            if (stop.Enabled && !session.Running) { Stop("Подключение завершилось. Нажмите «Подключиться», чтобы повторить."); return; }
            // While connected, the feed is checked at most once every sixty seconds.
            if (session.Running && DateTimeOffset.UtcNow >= nextRefresh) await RefreshConnected();
        }

        /// <summary>
        /// Refreshes the feed while connected. If the active node is gone from the new feed or the
        /// fetch fails, the connection is stopped.
        /// </summary>
        private async Task RefreshConnected() {
            // No new generation is taken, so a Stop or Connect during the fetch makes this refresh
            // drop its result.
            int refreshGeneration = generation;
            ControlsBusy(true);
            try {
                var latest = await Subscriptions.Fetch(source);
                if (IsDisposed || refreshGeneration != generation) return;
                feed = latest;
                Node active = feed.Nodes.Find(delegate(Node item) { return SameNode(item, activeNode); });
                ShowFeed(active);
                if (active == null) { Stop("Состав узлов изменён. Выберите сервер и подключитесь заново."); return; }
                // The session gets the new expiry, which is what StopIfExpired checks later in
                // Timer_Tick.
                session.UpdateExpiry(feed);
                nextRefresh = DateTimeOffset.UtcNow.AddSeconds(60);
            } catch (Exception error) { if (!IsDisposed && refreshGeneration == generation) { Stop("Проверка подписки не прошла; подключение остановлено."); Failure(error); } }
            finally { if (!IsDisposed && refreshGeneration == generation) ControlsBusy(false); }
        }

        /// <summary>
        /// busy is stored here and read by UpdateMode and UpdateVisualState, both of which are
        /// called at the end.
        /// </summary>
        private void ControlsBusy(bool value) {
            var running = preview ? previewConnected : session.Running;
            busy = value; import.Enabled = !value && !running;
            // Connect needs an idle window, a routing choice and an unexpired feed, and no running
            // session.
            connect.Enabled = !value && routing.HasSelection && feed != null && feed.Expires > DateTimeOffset.UtcNow && !running;
            nodes.Enabled = !value && !running && feed != null;
            // Stop stays enabled while busy, so it also cancels a load or connect in progress.
            stop.Enabled = value || running;
            link.Enabled = !value && !running; paste.Enabled = link.Enabled; clear.Enabled = !value && (source != null || feed != null);
            // In preview the copy button follows the fake connected state; otherwise it waits
            // until the session reports an exit address.
            copyProxy.Enabled = !value && running && (preview || session.ExitIp != null);
            fullTunnel.Enabled = !value && !running; foreach (var toggle in serviceSwitches.Values) toggle.Enabled = fullTunnel.Enabled;
            UpdateMode(); UpdateVisualState();
        }

        /// <summary>
        /// The generation bump makes pending fetches, saves and connects drop their results;
        /// CancelPending invalidates older save tickets.
        /// </summary>
        private void Stop(string message) {
            generation++;
            accessStore.CancelPending(); session.Stop(); activeNode = null; failed = false; state.Text = message; ControlsBusy(false);
        }
        private void Failure(Exception error) {
            failed = true;
            // Only SafeError messages are shown as written; any other exception gets one generic
            // message.
            state.Text = error is SafeError ? error.Message : "Не удалось выполнить действие. Проверьте сеть и файлы приложения.";
            UpdateVisualState();
        }
        /// <summary>
        /// Nodes match only when all six connection fields are equal; null on either side never
        /// matches.
        /// </summary>
        private static bool SameNode(Node a, Node b) {
            return a != null && b != null && a.Host == b.Host && a.Port == b.Port && a.Id == b.Id && a.Key == b.Key && a.Sni == b.Sni && a.ShortId == b.ShortId;
        }
        /// <summary>
        /// Refills the selector from the feed and selects the given node, or the first node when
        /// none is given.
        /// </summary>
        private void ShowFeed(Node choice) {
            nodes.Items.Clear(); foreach (var item in feed.Nodes) nodes.Items.Add(item);
            nodes.SelectedItem = choice ?? feed.Nodes[0];
            // Shows the expiry in local time as day.month.year hours:minutes.
            expiry.Text = "Действует до " + feed.Expires.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }
    }

    /// <summary>
    /// Shared colours and a label factory used throughout the window.
    /// </summary>
    public static class Theme {
        public static readonly Color Background = Color.FromArgb(6, 17, 29);
        public static readonly Color Surface = Color.FromArgb(15, 33, 52);
        public static readonly Color Text = Color.FromArgb(236, 243, 250);
        public static readonly Color Muted = Color.FromArgb(138, 160, 184);
        public static readonly Color Accent = Color.FromArgb(52, 204, 226);

        /// <summary>
        /// Labels are transparent, so they take the colour of the card or page behind them.
        /// </summary>
        public static Label Label(string text, float size, Color color, bool bold = false) {
            return new Label {
                Text = text,
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = color,
                Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular)
            };
        }
    }

    public sealed class LansavelButton : Button {
        private bool primary;

        public LansavelButton() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
            // Setting Primary here applies the default dark fill and text colours to every new
            // button.
            Primary = false;
        }

        /// <summary>
        /// The primary button is filled with the accent colour; the others sit on a dark fill.
        /// </summary>
        public bool Primary {
            get { return primary; }
            set {
                primary = value;
                // A primary button uses the accent fill with background-coloured text; all others
                // use a dark blue fill with the normal text colour.
                BackColor = value ? Theme.Accent : Color.FromArgb(26, 50, 76);
                ForeColor = value ? Theme.Background : Theme.Text;
            }
        }
    }

    public sealed class DarkComboBox : ComboBox {
        public DarkComboBox() {
            // DropDownList style allows only picking from the list, so no server name can be
            // typed.
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            BackColor = Color.FromArgb(10, 25, 40);
            ForeColor = Theme.Text;
        }
    }

    public sealed class SurfaceCard : Panel {
        private bool hero;

        /// <summary>
        /// Double buffering reduces flicker when the border is redrawn on resize.
        /// </summary>
        public SurfaceCard() { BackColor = Theme.Surface; DoubleBuffered = true; }

        /// <summary>
        /// The hero card is outlined in the accent colour.
        /// </summary>
        public bool Hero {
            get { return hero; }
            set { hero = value; Invalidate(); }
        }

        /// <summary>
        /// The border is drawn after the base paint so it sits on top of the fill; the hero card
        /// uses a 2-pixel accent pen and the others a 1-pixel dark one.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var pen = new Pen(hero ? Theme.Accent : Color.FromArgb(30, 56, 84), hero ? 2F : 1F))
                e.Graphics.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
        }
    }

    /// <summary>
    /// A check box styled as a flat control; the accent colour is set as its checked background.
    /// </summary>
    public sealed class ToggleSwitch : CheckBox {
        public ToggleSwitch() {
            AutoSize = true;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.CheckedBackColor = Theme.Accent;
            ForeColor = Theme.Text;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }
    }
}
