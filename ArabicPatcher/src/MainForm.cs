/*
 * Runs a borderless, DPI-scaled window that drives a PatchEngine through finding the game,
 * checking it, installing and restoring. Every long task goes through Run, which sets busy and
 * runs the work on a background thread. It then marshals back through Ui to clear busy, call
 * ShowState with the result and run an optional completion action. ShowState stores the GameState
 * and rewrites the status card, and UpdateButtons derives every button's enabled state and label
 * from state, busy, scanning and deepScanFailed. The game folder is shared through engine.GameDir,
 * which is set by the startup lookup, the deep scan or Browse.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ArabicPatcher
{
    public class MainForm : Form
    {
        private readonly GameConfig cfg;
        /// <summary>
        /// The engine holds GameDir, which every check, install, restore and help link reads, so
        /// whichever step sets it decides the folder for all later actions.
        /// </summary>
        private readonly PatchEngine engine;

        // --- geometry (scaled) ---
        private int W, H;
        /// <summary>
        /// S is the screen DPI divided by 96, so at 144 DPI it is 1.5 and a 620-unit width becomes
        /// 930 pixels.
        /// </summary>
        private float S;

        private Card pathCard, statusCard;
        private TextLine pathText, statusTitle, statusMsg, stepText, pctText;
        private Dot dot;
        private ProgressLine bar;
        private FlatButton btnInstall, btnCheck, btnRestore, btnBrowse;

        /// <summary>
        /// busy is true from the start of Run until its result is handled on the UI thread.
        /// scanning is true only during a deep scan and keeps the Check button usable as a stop
        /// button.
        /// </summary>
        private bool busy, scanning;
        /// <summary>
        /// Written on the UI thread and polled from the scan thread through a lambda, hence
        /// volatile.
        /// </summary>
        private volatile bool cancelScan;
        /// <summary>
        /// Set only when a full scan ends without a result and was not stopped; Browse clears it.
        /// It switches the NotFound message and the Check button label.
        /// </summary>
        private bool deepScanFailed;
        /// <summary>
        /// Starts as NotFound, so Install and Restore stay disabled until a check has run.
        /// </summary>
        private GameState state = GameState.NotFound;
        /// <summary>
        /// Together with lastPct, lets Report skip updates that would repaint the same text.
        /// </summary>
        private string lastStep;

        /// <summary>
        /// Native calls used for dragging and window styling; their results are ignored.
        /// </summary>
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

        // Positions are measured from the window's RIGHT edge so the same
        // numbers work whether Windows runs right-to-left (Arabic) or left-to-right.
        private int X(int fromRight, int width) { return W - (int)(fromRight * S) - (int)(width * S); }
        /// <summary>
        /// P scales a 96-DPI design value and truncates it: at S 1.25, P(20) is 25. X(24, 300) with
        /// S 1 and W 620 gives 296, so the 300-wide box ends 24 pixels from the right edge.
        /// </summary>
        private int P(int v) { return (int)(v * S); }

        public MainForm(GameConfig c)
        {
            cfg = c;
            engine = new PatchEngine(c);
            // The factor is read once, before any size is set, and copied into Theme.Scale so
            // Theme fonts use the same value; W and H depend on it.
            using (var g = CreateGraphics()) S = Theme.Scale = g.DpiX / 96f;
            W = P(620); H = P(470);

            Text = "تعريب " + cfg.Name;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            // Sizes are already scaled by hand through P, so automatic scaling is turned off to
            // keep them from being scaled again.
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.F(10f);
            // If the executable's icon cannot be read, the default icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Build must come after W and H are known, because every position is derived from
            // them.
            Build();
        }

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x20000; cp.Style |= 0x20000; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Applied once the handle exists; a failed or unsupported call is ignored so the
            // window still opens.
            try { int attr = 2; DwmSetWindowAttribute(Handle, 33, ref attr, 4); } catch { }
        }

        /// <summary>
        /// Wired to MouseDown on the form, the brand and the title. Only left-button presses reach
        /// the native calls, and any failure there is ignored.
        /// </summary>
        private void Drag(object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            try { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } catch { }
        }

        /// <summary>
        /// Gives the label the background of its parent, card or window, so text drawn on a card
        /// does not show a box in the window colour. The label is added to the parent before it is
        /// returned.
        /// </summary>
        private TextLine Line(Control parent, string text, Font f, Color col, Rectangle r, TextFormatFlags flags)
        {
            var l = new TextLine { Text = text, Font = f, Color = col, Bounds = r, Flags = flags,
                                   BackColor = parent is Card ? Theme.Card : Theme.Bg };
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Lays out every control in scaled units, with right-anchored items placed through X and
        /// left-anchored ones through P. It ends with a searching status and a button refresh for
        /// the starting NotFound state.
        /// </summary>
        private void Build()
        {
            MouseDown += Drag;

            // brand + title bar
            var brand = Line(this,
                TestScan ? "ألعاب بالعربي — نسخة اختبار البحث" : "ألعاب بالعربي", Theme.F(9.5f, true), Theme.Accent,
                new Rectangle(X(24, 300), P(18), P(300), P(22)),
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.NoPadding);
            var title = Line(this, "تعريب " + cfg.Name, Theme.F(19f, true), Theme.Text,
                new Rectangle(X(22, 440), P(40), P(440), P(44)),
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Only the window, brand and title start a drag; the cards and buttons do not.
            brand.MouseDown += Drag; title.MouseDown += Drag;

            var closeB = new TitleButton { IsClose = true, Bounds = new Rectangle(P(12), P(12), P(34), P(34)) };
            var minB = new TitleButton { Bounds = new Rectangle(P(50), P(12), P(34), P(34)) };
            closeB.Click += (s, e) => Close();
            minB.Click += (s, e) => WindowState = FormWindowState.Minimized;
            Controls.Add(closeB); Controls.Add(minB);

            // Cards span the width minus a 20-unit margin on each side: with W 620, cardW is 580.
            // Positions inside a card are measured from cardW.
            int cardW = W - P(40);

            // --- path card ---
            pathCard = new Card { Bounds = new Rectangle(P(20), P(98), cardW, P(80)) };
            Controls.Add(pathCard);
            Line(pathCard, "مكان اللعبة", Theme.F(9f), Theme.Muted,
                new Rectangle(cardW - P(18) - P(200), P(13), P(200), P(20)),
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.NoPadding);
            // The left 130 units are left free for the Browse button, which spans 16 to 116.
            pathText = Line(pathCard, "جارٍ البحث عن اللعبة…", Theme.F(10f), Theme.Text,
                new Rectangle(P(130), P(38), cardW - P(148), P(26)),
                TextFormatFlags.PathEllipsis | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            btnBrowse = new FlatButton { Text = "تغيير", Font = Theme.F(10f),
                Bounds = new Rectangle(P(16), P(20), P(100), P(40)), BackColor = Theme.Card };
            btnBrowse.Click += (s, e) => Browse();
            pathCard.Controls.Add(btnBrowse);

            // --- status card ---
            statusCard = new Card { Bounds = new Rectangle(P(20), P(190), cardW, P(156)) };
            Controls.Add(statusCard);
            // The dot sits 18 units in from the card's right edge. statusTitle takes 32 more off
            // its width so the text clears the dot.
            dot = new Dot { Bounds = new Rectangle(cardW - P(18) - P(22), P(22), P(22), P(22)), BackColor = Theme.Card };
            statusCard.Controls.Add(dot);
            statusTitle = Line(statusCard, "", Theme.F(13f, true), Theme.Text,
                new Rectangle(P(18), P(16), cardW - P(36) - P(32), P(34)),
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            statusMsg = Line(statusCard, "", Theme.F(10f), Theme.Muted,
                new Rectangle(P(18), P(54), cardW - P(36), P(48)),
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);

            // The bar, step and percent lines show only when SetStatus asks for them or when
            // Report runs.
            bar = new ProgressLine { Bounds = new Rectangle(P(18), P(112), cardW - P(36), P(8)) };
            statusCard.Controls.Add(bar);
            stepText = Line(statusCard, "", Theme.F(9f), Theme.Muted,
                new Rectangle(P(80), P(126), cardW - P(98), P(20)),
                TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            pctText = Line(statusCard, "", Theme.F(9f, true), Theme.Text,
                new Rectangle(P(18), P(126), P(60), P(20)), TextFormatFlags.NoPadding);

            // --- buttons ---
            btnInstall = new FlatButton { Primary = true, Text = "تعريب اللعبة", Font = Theme.F(11.5f, true),
                Bounds = new Rectangle(X(20, 220), P(362), P(220), P(50)) };
            btnCheck = new FlatButton { Text = "فحص", Font = Theme.F(11f),
                Bounds = new Rectangle(X(252, 130), P(362), P(130), P(50)) };
            btnRestore = new FlatButton { Text = "إرجاع الأصل", Font = Theme.F(11f),
                Bounds = new Rectangle(P(20), P(362), P(150), P(50)) };
            btnInstall.Click += (s, e) => DoInstall();
            btnCheck.Click += (s, e) => DoCheck(true);
            btnRestore.Click += (s, e) => DoRestore();
            Controls.Add(btnInstall); Controls.Add(btnCheck); Controls.Add(btnRestore);

            Line(this, "تعريب مُراجَع ومُجرَّب داخل اللعبة", Theme.F(9f), Theme.Muted,
                new Rectangle(X(22, 180), P(436), P(180), P(20)),
                TextFormatFlags.Right | TextFormatFlags.RightToLeft | TextFormatFlags.NoPadding);

            // The help link is centred; hover swaps the colour and repaints. A click passes the
            // current GameDir, which may still be null.
            var help = Line(this, "طريقة إرجاع الملفات الأصلية", Theme.F(9.5f, true), Theme.Accent,
                new Rectangle((W - P(210)) / 2, P(434), P(210), P(24)),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.RightToLeft | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            help.Cursor = Cursors.Hand;
            help.MouseEnter += (s, e) => { help.Color = Theme.AccentHover; help.Invalidate(); };
            help.MouseLeave += (s, e) => { help.Color = Theme.Accent; help.Invalidate(); };
            help.Click += (s, e) => LauncherHelp.Show(this, engine.GameDir);

            Line(this, "الإصدار " + cfg.Version, Theme.F(9f), Theme.Muted,
                new Rectangle(P(22), P(436), P(150), P(20)), TextFormatFlags.RightToLeft | TextFormatFlags.NoPadding);

            SetStatus(Theme.Muted, "جارٍ البحث عن اللعبة…", "", false);
            UpdateButtons();
        }

        /// <summary>
        /// W-1 and H-1 keep the one-pixel border inside the client area; the second line separates
        /// the footer row at 426.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Theme.Border))
            {
                e.Graphics.DrawRectangle(p, 0, 0, W - 1, H - 1);
                e.Graphics.DrawLine(p, P(20), P(426), W - P(20), P(426));
            }
        }

        /// <summary>
        /// The first lookup starts only after the window is shown, so the window appears at once
        /// while the search runs on a worker thread.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Look only in the usual places at first (fast). A full disc scan can
            // take minutes, so it is started from the screen when it is needed.
            Run(() =>
            {
                // In the test build the lookup is skipped, which forces the not-found path.
                string dir = TestScan ? null : GameLocator.Find(cfg);
                engine.GameDir = dir;
                Ui(() => { SetPath(dir); });
                return dir == null ? GameState.NotFound : engine.Check(new StepProgress(Report));
            }, null);
        }

        /// <summary>
        /// A close during a deep scan goes ahead and only raises cancelScan; the scan thread is a
        /// background thread. Other busy work blocks closes the user starts, while closes for other
        /// reasons go ahead.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (scanning) { cancelScan = true; }
            else if (busy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Msg("الرجاء الانتظار حتى تنتهي العملية الحالية.", MessageBoxIcon.Information);
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// A null folder shows a muted not-found line in right-to-left layout. A real path drops
        /// the right-to-left flag and uses PathEllipsis, so a long path is shortened in the middle.
        /// </summary>
        private void SetPath(string d)
        {
            pathText.Text = d ?? "لم يتم العثور على اللعبة تلقائياً";
            pathText.Color = d == null ? Theme.Muted : Theme.Text;
            pathText.Flags = d == null
                ? (TextFormatFlags.RightToLeft | TextFormatFlags.SingleLine | TextFormatFlags.Right | TextFormatFlags.NoPadding)
                : (TextFormatFlags.PathEllipsis | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            pathText.Invalidate();
        }

        /// <summary>
        /// The bar fill turns green only when the colour is Theme.Ok. Bar value, step and percent
        /// are not reset here, so callers that show the bar set them.
        /// </summary>
        private void SetStatus(Color c, string title, string msg, bool showBar)
        {
            dot.Color = c; dot.Invalidate();
            statusTitle.Text = title;
            statusMsg.Text = msg;
            bar.Visible = stepText.Visible = pctText.Visible = showBar;
            bar.Fill = c == Theme.Ok ? Theme.Ok : Theme.Accent;
        }

        /// <summary>
        /// Called on the UI thread with each result. When the game process is running, its warning
        /// replaces every status except NotFound.
        /// </summary>
        private void ShowState(GameState s)
        {
            state = s;
            string running = engine.GameDir != null ? engine.RunningProcess() : null;

            switch (s)
            {
                case GameState.NotFound:
                    if (deepScanFailed)
                        SetStatus(Theme.Bad, "اللعبة غير موجودة في جهازك",
                            "بحثنا في كل الأقراص ولم نجد اللعبة. تأكد أنها مثبّتة، أو اضغط «تغيير» وحدد مكانها بنفسك.", false);
                    else
                        SetStatus(Theme.Bad, "لم نجد اللعبة في أماكنها المعتادة",
                            "اضغط «بحث في الجهاز» ليبحث البرنامج في كل الأقراص، أو اضغط «تغيير» وحدد مكانها بنفسك.", false);
                    break;
                case GameState.StoreProtected:
                    SetStatus(Theme.Warn, "نسخة متجر مايكروسوفت غير مدعومة",
                        "هذه النسخة من Game Pass أو متجر مايكروسوفت محمية من ويندوز ولا تسمح بتعديل ملفاتها. " +
                        "التعريب يعمل مع نسخة: " + cfg.Platforms, false);
                    break;
                case GameState.Original:
                    // Only AddMode without RegionMode promises that the original files stay
                    // untouched; every other mode promises a backup.
                    SetStatus(Theme.Info, "اللعبة أصلية وجاهزة للتعريب",
                        (engine.AddMode && !engine.RegionMode)
                            ? "اضغط «تعريب اللعبة» للبدء. التعريب لا يعدّل ملفات اللعبة الأصلية، ويمكنك إزالته في أي وقت."
                            : "اضغط «تعريب اللعبة» للبدء. سنحفظ نسخة احتياطية من الملفات الأصلية قبل أي تعديل.", false);
                    break;
                case GameState.Arabic:
                    SetStatus(Theme.Ok, "اللعبة معرّبة", "التعريب مركّب ويعمل. يمكنك إرجاع اللعبة الأصلية في أي وقت.", false);
                    break;
                case GameState.Update:
                    // AppendPending chooses between the extra-content message and the
                    // older-version message.
                    if (engine.AppendPending)
                        SetStatus(Theme.Info, "يتوفر تحديث للتعريب", "وجدنا عندك محتوى إضافياً للعبة غير معرّب. اضغط «تعريب اللعبة» لتعريبه.", false);
                    else
                        SetStatus(Theme.Info, "يتوفر تحديث للتعريب", "لديك نسخة أقدم من التعريب. اضغط «تعريب اللعبة» لتركيب النسخة الجديدة.", false);
                    break;
                case GameState.Mixed:
                    SetStatus(Theme.Warn, "التعريب غير مكتمل", "بعض ملفات التعريب غير مركّبة. اضغط «تعريب اللعبة» لإكمال التركيب.", false);
                    break;
                case GameState.Mismatch:
                    if (GameLocator.IsXbox(engine.GameDir))
                        SetStatus(Theme.Warn, "نسخة Xbox غير مدعومة",
                            "نسخة Xbox و Game Pass تختلف عن النسخة التي صُنع لها التعريب. " +
                            "التعريب يعمل مع نسخة: " + cfg.Platforms, false);
                    else
                        SetStatus(Theme.Warn, "نسخة اللعبة لا تطابق هذا التعريب",
                            "ربما تم تحديث اللعبة. تابع موقعنا للحصول على نسخة محدّثة من التعريب.", false);
                    break;
            }
            // Overwrites the status just set, because install and restore both refuse to run while
            // the game is open.
            if (running != null && s != GameState.NotFound)
                SetStatus(Theme.Warn, "اللعبة مفتوحة الآن", "أغلق اللعبة ثم اضغط «فحص».", false);

            UpdateButtons();
        }

        private void UpdateButtons()
        {
            bool haveGame = engine.GameDir != null;
            // Restoring is possible whenever something of ours is actually
            // installed, whatever the version says — a missing record must
            // never strand the patch.
            btnInstall.Enabled = !busy && haveGame &&
                                 (state == GameState.Original || state == GameState.Mixed || state == GameState.Update);
            btnRestore.Enabled = !busy && haveGame &&
                                 (state == GameState.Arabic || state == GameState.Mixed || state == GameState.Update ||
                                    (state == GameState.Mismatch && engine.RegionMode && engine.OursPresent));
            // Check stays enabled during a scan because it is then the stop button. Its label
            // reads stop while scanning, deep-scan for NotFound before any failed scan, and check
            // otherwise.
            btnCheck.Enabled = !busy || scanning;
            btnCheck.Text = scanning ? "إيقاف البحث" : (state == GameState.NotFound && !deepScanFailed ? "بحث في الجهاز" : "فحص");
            btnBrowse.Enabled = !busy;
            btnInstall.Text = state == GameState.Arabic ? "اللعبة معرّبة ✓" : "تعريب اللعبة";
        }

        /// <summary>
        /// -1 guarantees the first report of each run paints; Run resets it.
        /// </summary>
        private int lastPct = -1;

        /// <summary>
        /// Runs on worker threads with f as a fraction from 0 to 1: 0.456 rounds to 46. Duplicate
        /// reports are dropped before anything is queued to the UI thread.
        /// </summary>
        private void Report(string step, double f)
        {
            // Only repaint when the visible number or step actually changes.
            int pct = (int)Math.Round(f * 100);
            if (pct == lastPct && step == lastStep) return;
            lastPct = pct; lastStep = step;

            Ui(() =>
            {
                bar.Visible = stepText.Visible = pctText.Visible = true;
                bar.Value = f;
                stepText.Text = step;
                pctText.Text = pct + "٪";
            });
        }

        /// <summary>
        /// BeginInvoke queues the action without waiting, so the worker carries on; on the UI
        /// thread the action runs inline.
        /// </summary>
        private void Ui(Action a)
        {
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        /// <summary>
        /// Only one task runs at a time because busy disables the action buttons. done runs after
        /// ShowState, so its status text replaces the one ShowState set.
        /// </summary>
        private void Run(Func<GameState> work, Action<GameState> done)
        {
            busy = true;
            lastPct = -1;
            UpdateButtons();
            var t = new Thread(() =>
            {
                try
                {
                    GameState r = work();
                    Ui(() =>
                    {
                        busy = false;
                        ShowState(r);
                        if (done != null) done(r);
                    });
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and the state is rechecked. A UserError
                    // message is shown as is, any other exception with a generic prefix, and a
                    // UserError with LauncherHelp also opens the help.
                    Ui(() =>
                    {
                        busy = false;
                        engine.Log("error: " + ex);
                        ShowState(SafeCheckState());
                        Msg(ex is UserError ? ex.Message : ("حدث خطأ غير متوقع:\n" + ex.Message), MessageBoxIcon.Error);
                        UserError ue = ex as UserError;
                        if (ue != null && ue.LauncherHelp)
                            LauncherHelp.Show(this, engine.GameDir);
                    });
                }
            });
            // A background thread does not keep the process alive once the window has closed.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Rechecks without progress; if the check itself throws, the last known state is kept.
        /// </summary>
        private GameState SafeCheckState()
        {
            try { return engine.GameDir == null ? GameState.NotFound : engine.Check(null); }
            catch { return state; }
        }

        private void Msg(string text, MessageBoxIcon icon)
        {
            MessageBox.Show(this, text, "تعريب " + cfg.Name, MessageBoxButtons.OK, icon,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }

        // Test build: on when the assembly carries a "testscan.flag" resource.
        static readonly bool TestScan = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("testscan.flag") != null;

        /// <summary>
        /// The same button stops a running scan, starts the first deep scan, or runs a plain check.
        /// research is false when a folder was just chosen, so no lookup is tried.
        /// </summary>
        private void DoCheck(bool research)
        {
            if (scanning) { cancelScan = true; return; }

            // Nowhere found in the usual places yet: this is where the disc
            // scan starts, not before — it can take minutes.
            if (research && state == GameState.NotFound && !deepScanFailed)
            {
                DoDeepScan();
                return;
            }

            Run(() =>
            {
                // After a failed deep scan, a check with no folder tries the quick lookup once
                // more before giving up.
                if (engine.GameDir == null && research)
                {
                    string f = GameLocator.Find(cfg);
                    engine.GameDir = f;
                    Ui(() => { SetPath(f); });
                    if (f == null) return GameState.NotFound;
                }
                return engine.Check(new StepProgress(Report));
            }, null);
        }

        /// <summary>
        /// scanning is set before Run so Run's button refresh already shows the stop label. The
        /// quick lookup runs first; the deep scan polls cancelScan and reports progress through
        /// Report.
        /// </summary>
        private void DoDeepScan()
        {
            cancelScan = false;
            scanning = true;
            SetStatus(Theme.Info, "جارٍ البحث عن اللعبة في جهازك",
                "قد يستغرق البحث دقيقة أو دقيقتين حسب حجم الأقراص. يمكنك إيقافه في أي وقت.", true);
            // Clears leftovers from an earlier run, because SetStatus does not.
            bar.Value = 0; stepText.Text = ""; pctText.Text = "";

            Run(() =>
            {
                string found = TestScan ? null : GameLocator.Find(cfg);
                if (found == null)
                {
                    found = GameLocator.DeepScan(cfg, () => cancelScan, (step, f) => Report(step, f));
                }
                // Read before queueing to the UI so the decision uses the value at the moment the
                // scan ended. Only a scan that finished without a result and was not stopped marks
                // deepScanFailed, so a stopped scan can be started again. The buttons are refreshed
                // at once, so the stop button is not left usable while the follow-up check runs.
                bool stopped = cancelScan;
                Ui(() => { scanning = false; if (found == null && !stopped) deepScanFailed = true; UpdateButtons(); });

                engine.GameDir = found;
                Ui(() => { SetPath(found); });
                if (found == null) return GameState.NotFound;
                // Only a found folder is remembered.
                GameLocator.Remember(cfg, found);
                return engine.Check(new StepProgress(Report));
            }, null);
            UpdateButtons();
        }

        /// <summary>
        /// The running-game check is done on the UI thread before the work starts. Install
        /// returning without throwing counts as Arabic, and done then replaces the status with the
        /// success note and a full bar.
        /// </summary>
        private void DoInstall()
        {
            if (engine.RunningProcess() != null)
            {
                Msg("اللعبة مفتوحة الآن. أغلق اللعبة ثم حاول مرة أخرى.", MessageBoxIcon.Warning);
                return;
            }
            Run(() => { engine.Install(new StepProgress(Report)); return GameState.Arabic; },
                _ =>
                {
                    SetStatus(Theme.Ok, "تم التعريب بنجاح", cfg.DoneNote, true);
                    bar.Value = 1; stepText.Text = "اكتمل التركيب وتم التحقق من الملفات"; pctText.Text = "100٪";
                });
        }

        /// <summary>
        /// Mirrors DoInstall: a restore that does not throw is reported as Original, followed by a
        /// full bar.
        /// </summary>
        private void DoRestore()
        {
            if (engine.RunningProcess() != null)
            {
                Msg("اللعبة مفتوحة الآن. أغلق اللعبة ثم حاول مرة أخرى.", MessageBoxIcon.Warning);
                return;
            }
            Run(() => { engine.Restore(new StepProgress(Report)); return GameState.Original; },
                _ =>
                {
                    SetStatus(Theme.Info, "تمت إعادة اللعبة الأصلية", "عادت ملفات اللعبة كما كانت. يمكنك تعريبها مرة أخرى في أي وقت.", true);
                    bar.Value = 1; stepText.Text = "تم التحقق من الملفات الأصلية"; pctText.Text = "100٪";
                });
        }

        /// <summary>
        /// Normalize turns the chosen folder into the game folder or null when it is not
        /// recognised. An accepted folder clears deepScanFailed, is remembered, and is checked with
        /// DoCheck(false), so no search runs.
        /// </summary>
        private void Browse()
        {
            using (var d = new FolderBrowserDialog())
            {
                d.Description = "اختر مجلد لعبة " + cfg.Name;
                d.ShowNewFolderButton = false;
                if (engine.GameDir != null) d.SelectedPath = engine.GameDir;
                if (d.ShowDialog(this) != DialogResult.OK) return;

                string dir = GameLocator.Normalize(cfg, d.SelectedPath);
                if (dir == null)
                {
                    Msg("هذا المجلد لا يحتوي على لعبة " + cfg.Name + ".\nاختر المجلد الرئيسي للعبة.", MessageBoxIcon.Warning);
                    return;
                }
                engine.GameDir = dir;
                SetPath(dir);
                deepScanFailed = false;
                GameLocator.Remember(cfg, dir);
                DoCheck(false);
            }
        }
    }
}
