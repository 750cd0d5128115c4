/*
 * Runs the main window of a desktop tool that checks carrier bills against order folders, price
 * sheets or weights. The constructor builds the controls, shows license and monthly-quota state,
 * and restores per-carrier paths from AppSettings. A single or batch run checks its inputs,
 * consumes a trial run through LicenseGate and hands parameters to Loader.Analyzer through process
 * environment variables. Analyzer.Run then runs on a worker task, and its output comes back
 * through AppendLog, which parses tagged lines into progress, quota and spec data. OnRunFinished
 * runs back on the UI thread, books usage, reports the result and offers to import the spec
 * findings into specs.json.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolneRix.UI {
/// <summary>
/// One window owns the whole session: RunModal creates it, runs a message loop on it and reads
/// _lastExitCode once the loop ends. At most one analysis runs at a time, guarded by _running. All
/// shared state is read and written on the UI thread, except the worker task, which only reaches
/// the form through AppendLog, ClearRuntimeEnvVars and a BeginInvoke of OnRunFinished.
/// </summary>
internal sealed class MainForm : Form {

    /// <summary>
    /// Used as the window-title prefix, the header label text and the caption of several message
    /// boxes.
    /// </summary>
    private const string AppTitle     = "BillHawk 账单鹰眼";
    /// <summary>
    /// Shown beside the title in the header bar and written into the header of every exported log
    /// file.
    /// </summary>
    private const string VersionLabel = "v3.6.34";
    /// <summary>
    /// Current license state. It is replaced after every successful ConsumeRunIfTrial or
    /// reactivation, and FillLicenseInfo reads it for every enable or disable decision. A null
    /// value is handled the same way as an invalid license.
    /// </summary>
    private SolneRix.License.ValidationResult _lic;
    /// <summary>
    /// GetCurrentMode maps these three exclusive choices to the keys "price", "order" and "weight",
    /// which are passed to the analyzer and used for labels.
    /// </summary>
    private RadioButton rdoPrice, rdoOrder, rdoWeight;
    private ComboBox    cboCarrier;
    private TextBox     txtPriceFile, txtOrderDir, txtBillFile;
    private Button      btnBrowsePrice, btnBrowseOrder, btnBrowseBill;
    private Button      btnRecentPrice, btnRecentOrder, btnRecentBill;
    private Button      btnTemplate;
    private Panel       pnlPriceRow, pnlOrderRow, pnlBillRow;
    /// <summary>
    /// Y offset of the price-file row inside the settings card. OnModeChanged places the order and
    /// bill rows relative to this value, so they move up when the price row is hidden.
    /// </summary>
    private int         _fileRowBaseY;
    private Button      btnRun, btnBatch, btnCancel, btnExit, btnReactivate;
    private Button      btnOpenResult;
    private Button      btnSpecs, btnCarton, btnPackRules, btnCarriers, btnThresh, btnSpecialProvs, btnPrices;
    private Button      btnExportLog, btnClearLog, btnPauseLog;
    private Label       lblLastAnalysis;
    private RichTextBox txtLog;
    private Label       lblStatus;
    private ProgressBar prgBar;
    private Label       lblProgress;
    private Label       _lblEdition;

    private readonly ToolTip _tip = new ToolTip();
    /// <summary>
    /// Created fresh for each run and cancelled by OnCancel, by a second Esc press or by closing
    /// the form. OnRunFinished disposes it and sets it to null, which is how OnCancel knows no run
    /// is active.
    /// </summary>
    private CancellationTokenSource _cts;
    // The last recent-paths or template menu; each new one disposes it.
    private ContextMenuStrip _popupMenu;
    /// <summary>
    /// Set only by SetUIRunningState. It gates starting a run, dragging files, reactivation and
    /// closing the window.
    /// </summary>
    private volatile bool _running = false;
    /// <summary>
    /// When false, new log text is appended without moving the caret, so the user can read older
    /// lines while a run writes. The value is persisted in AppSettings.LogAutoScroll.
    /// </summary>
    private bool _logAutoScroll = true;

    // 等级 + 配额展示控件
    private Label _lblUsage; // 主界面：本月已比对/上限

    // 进度/状态跟踪
    private string _lastStage = "";

    // 一键清理相关
    private System.Windows.Forms.Timer _escResetTimer;
    /// <summary>
    /// Created lazily on the first buffered log line. Each enqueue restarts it, and FlushLogBuffer
    /// stops it, so it only ticks while unflushed lines exist.
    /// </summary>
    private System.Windows.Forms.Timer _logFlushTimer;
    /// <summary>
    /// Run output folder reported by the analyzer through a "[RUN_DIR] " line. It is cleared when a
    /// run starts and used by OnOpenResult, OnHistory and TryAutoOpenReport.
    /// </summary>
    private string _lastRunDir = "";
    /// <summary>
    /// Order count reported through "[ORDERS_USED] " during the run. OnRunFinished adds it to the
    /// monthly usage only when it is above zero.
    /// </summary>
    private int _ordersUsedThisRun = 0;
    /// <summary>
    /// Captured before a single run from UsageStore.HasCounted for the carrier and order folder.
    /// When true, OnRunFinished books no orders, so re-running the same folder in the same month is
    /// free.
    /// </summary>
    private bool _alreadyCounted = false;
    /// <summary>
    /// Distinguishes a batch run in OnRunFinished, where orders go to a combined usage bucket
    /// without marking any carrier and folder as counted. It is reset after every finish.
    /// </summary>
    private bool _isBatchRun = false;

    // 授权信息控件
    private Label _lblMachineId, _lblLicenseStatus, _lblExpiry, _lblDays;
    /// <summary>
    /// Trial and tier labels live in the hidden info panel; OnShowLicenseInfo copies their text
    /// into a message box.
    /// </summary>
    private Label _lblFeatures, _lblTier, _lblTrial;

    // 完成摘要 & 导入控件
    private List<string> _summaryLines = new List<string>();
    /// <summary>
    /// Aggregated from "[MISSING_SPEC]" lines and keyed by spec text. The value is {waybill count,
    /// estimated grams}: counts are summed, and the estimate is kept from the first line that gave
    /// one above zero.
    /// </summary>
    private Dictionary<string, int[]> _missingSpecs = new Dictionary<string, int[]>();
    /// <summary>
    /// Aggregated from "[DIFF_SPEC]" lines. The value is {waybill count, estimated grams, average
    /// difference in cents}; the cents come only from the first line seen for that spec.
    /// </summary>
    private Dictionary<string, int[]> _diffSpecs = new Dictionary<string, int[]>();
    /// <summary>
    /// The last non-empty mark reported for each spec key. It is kept apart from the int arrays
    /// because it is text.
    /// </summary>
    private Dictionary<string, string> _diffSpecMarks = new Dictionary<string, string>();
    /// <summary>
    /// True between the first and second Esc press while a run is active. A timer clears it after
    /// three seconds.
    /// </summary>
    private bool _escPending = false;

    // 日志批量刷新
    private Queue<string> _logBuf = new Queue<string>();

    // 退出码跟踪（避免闭包问题）
    private int _lastExitCode = 0;

    /// <summary>
    /// Holds the form colour saved when a drag enters. It stays Color.Empty until the first drag,
    /// so OnDragLeave and OnDragDrop restore nothing before then.
    /// </summary>
    private Color  _origFormBackColor;      // 保存原始背景色，供拖拽高亮恢复

    // 日志查找对话框（FindLog）
    private Form _logFindDlg;
    /// <summary>
    /// The search box of the single find dialog. FindInLog reads it, and it is reused while the
    /// dialog stays open.
    /// </summary>
    private TextBox _logFindTxt;

    // 主窗体公用色板统一来自 UI.BrandColors
    private static readonly Color BrandRed  = BrandColors.BrandRed;

    /// <summary>
    /// Variables one run sets for Loader.Analyzer, cleared by ClearRuntimeEnvVars after every run
    /// so they do not leak into the next one. NO_WAIT, EE_MAX_RUN_MIN and EE_MONTHLY_USED are not
    /// in this list and stay set between runs.
    /// </summary>
    private static readonly string[] RuntimeEnvVars = new string[] {
        "EE_MODE", "EE_CARRIER", "EE_BILL_FILE", "EE_ORDER_DIR", "EE_PRICE_FILE",
        "EE_SKIP_CARRIERS", "EE_QUICK_CHECK",
        "EE_BATCH", "EE_BATCH_COUNTED_CARRIERS"
    };

    // Win32：输入框占位文字
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    /// <summary>
    /// Win32 edit-control message that sets grey placeholder text. With wParam zero, the hint
    /// disappears while the box has focus.
    /// </summary>
    private const int EM_SETCUEBANNER = 0x1501;



    /// <summary>
    /// The order of these calls matters. BuildUi must create every control before anything touches
    /// them, and FillLicenseInfo must set the carrier list state before RestoreLastPaths picks a
    /// carrier and loads that carrier's paths.
    /// </summary>
    public MainForm(SolneRix.License.ValidationResult lic) {
        _lic = lic;
        BuildUi();
        // Read after BuildUi, because the pause button only exists from then on and its caption
        // must match the stored value.
        _logAutoScroll = AppSettings.Instance.LogAutoScroll;
        if (btnPauseLog != null) {
            btnPauseLog.Text = _logAutoScroll ? "⏸ 暂停" : "▶ 继续";
            btnPauseLog.ForeColor = _logAutoScroll ? BrandColors.TextLight : BrandColors.BrandRed;
        }
        FillLicenseInfo();
        // Setting the saved carrier index fires OnCarrierSelectionChanged, which saves and reloads
        // the paths. RestoreLastPaths then calls RestoreCarrierPaths again, so the result is the
        // same either way.
        RestoreLastPaths();
        RefreshSpecsCount();
        RefreshLastAnalysis();
        RefreshUsageDisplay();
        // 启动提示：settings.json / license.usage.json 异常回退后给用户一点反馈
        // —— 文件坏了被静默吃掉后用户根本不知道为什么配置丢了。
        if (!string.IsNullOrEmpty(AppSettings.Instance.LoadWarning)) {
            // The "[NOTICE] " prefix sends these lines through AppendLog's notice branch, so they
            // are also shown in the status bar.
            AppendLog("[NOTICE] " + AppSettings.Instance.LoadWarning);
        }
        if (!string.IsNullOrEmpty(License.UsageStore.LastLoadWarning)) {
            AppendLog("[NOTICE] " + License.UsageStore.LastLoadWarning);
        }
    }

    /// <summary>运行比对窗口，返回子进程退出码（避免闭包捕获问题）。</summary>
    public static int RunModal(License.ValidationResult lic) {
        // Application.Run makes this form the main window of a new message loop and returns when
        // it closes. The using block then disposes the form after its exit code has been read.
        using (var f = new MainForm(lic)) {
            Application.Run(f);
            // Holds the code of the last finished run, set in OnRunFinished. It stays 0 when the
            // user never ran an analysis.
            return f._lastExitCode;
        }
    }

    // =====================================================================
    // UI 构建
    // =====================================================================
    private void BuildUi() {
        // Every position below is an absolute pixel value computed from the client size at
        // construction time. Later window resizing is handled only through each control's Anchor
        // flags, so new controls need suitable anchors too.
        Text = AppTitle + " " + VersionLabel;
        Size = new Size(960, 660);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimumSize = new Size(820, 540);
        Font = new Font("Microsoft YaHei UI", 9.0F);
        BackColor = BrandColors.FormBg;
        // KeyPreview lets OnGlobalKeyDown see F5, F6, Esc, Ctrl+L and Ctrl+F before the focused
        // child control handles them.
        KeyPreview = true;
        KeyDown += OnGlobalKeyDown;
        TryLoadIcon();

        Color bgCard = Color.White;
        Color bgLine = BrandColors.SectionLine;
        Color txtDim = BrandColors.TextLight;

        int PAD_X = 20;
        // Width of the content column, with a 20-pixel margin on each side.
        int inner = this.ClientSize.Width - PAD_X * 2;

        const int COMPACT_TOP = 50;
        const int CARD_GAP = 10;

        // y is the running vertical cursor for stacking the top-level cards; each section adds its
        // height plus a gap.
        int y = 0;
        var pnlTop = new Panel {
            Location = new Point(0, 0),
            Size = new Size(this.ClientSize.Width, COMPACT_TOP),
            BackColor = BrandRed
        };
        pnlTop.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(pnlTop);

        var lblTitle = new Label {
            Text = AppTitle, Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(PAD_X, 12), AutoSize = true
        };
        pnlTop.Controls.Add(lblTitle);
        var lblVer = new Label {
            Text = VersionLabel, Font = new Font("Consolas", 9F),
            ForeColor = Color.FromArgb(255, 200, 160),
            Location = new Point(lblTitle.Right + 10, 20), AutoSize = true
        };
        pnlTop.Controls.Add(lblVer);
        _lblEdition = new Label {
            Text = "", Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(255, 220, 100),
            Location = new Point(lblVer.Right + 12, 18), AutoSize = true,
            Cursor = Cursors.Hand
        };
        _lblEdition.Click += OnEditionClick;
        pnlTop.Controls.Add(_lblEdition);

        // ---- 右上角按钮（从右往左排列，紧凑间距，不浪费标题栏空间）----
        const int PAD_RIGHT = 12;             // 距最右边缘
        const int GAP = 6;                 // 按钮之间间距
        const int BTN_H = 24;
        var btnFont = new Font("Microsoft YaHei UI", 8.5F);
        var btnBg = Color.FromArgb(40, 255, 255, 255);
        var btnBorder = Color.FromArgb(120, 255, 255, 255);

        // Title-bar buttons are placed right to left from this cursor. For example, a 944-pixel
        // bar puts the key button at 856, then 774, 692, 610 and 528, and the two 60-pixel buttons
        // at 462 and 396.
        int cur = pnlTop.Width - PAD_RIGHT;

        // 激活码 ---------------------------------
        int w1 = 76;  cur -= w1;
        btnReactivate = new Button { Text = "🔑 激活码", Location = new Point(cur, 13),
            Size = new Size(w1, BTN_H), Font = btnFont, BackColor = btnBg,
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
        btnReactivate.FlatAppearance.BorderColor = btnBorder; btnReactivate.FlatAppearance.BorderSize = 1;
        btnReactivate.Click += OnReactivate;
        btnReactivate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        pnlTop.Controls.Add(btnReactivate);

        // 说明 ------------------------------------
        int w2 = 76;  cur -= GAP + w2;
        var btnHelp = new Button { Text = "❓ 说明", Location = new Point(cur, 13),
            Size = new Size(w2, BTN_H), Font = btnFont, BackColor = btnBg,
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
        btnHelp.FlatAppearance.BorderColor = btnBorder; btnHelp.FlatAppearance.BorderSize = 1;
        btnHelp.Click += OnShowHelp; btnHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        pnlTop.Controls.Add(btnHelp);

        // 授权 ------------------------------------
        int w3 = 76;  cur -= GAP + w3;
        var btnLic = new Button { Text = "🔒 授权", Location = new Point(cur, 13),
            Size = new Size(w3, BTN_H), Font = btnFont, BackColor = btnBg,
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
        btnLic.FlatAppearance.BorderColor = btnBorder; btnLic.FlatAppearance.BorderSize = 1;
        btnLic.Click += OnShowLicenseInfo; btnLic.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        pnlTop.Controls.Add(btnLic);

        // 续费 ------------------------------------
        int w4 = 76;  cur -= GAP + w4;
        var btnPay = new Button { Text = "💰 续费", Location = new Point(cur, 13),
            Size = new Size(w4, BTN_H), Font = btnFont, BackColor = btnBg,
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
        btnPay.FlatAppearance.BorderColor = btnBorder; btnPay.FlatAppearance.BorderSize = 1;
        btnPay.Click += OnShowPayment; btnPay.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        pnlTop.Controls.Add(btnPay);

        // 客服 ------------------------------------
        int w5 = 76;  cur -= GAP + w5;
        var btnContact = new Button { Text = "💬 客服", Location = new Point(cur, 13),
            Size = new Size(w5, BTN_H), Font = btnFont, BackColor = btnBg,
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
        btnContact.FlatAppearance.BorderColor = btnBorder; btnContact.FlatAppearance.BorderSize = 1;
        btnContact.Click += OnShowContact; btnContact.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        pnlTop.Controls.Add(btnContact);

        // 历史 ------------------------------------
        int w6 = 60;  cur -= GAP + w6;
        var btnHist = new Button { Text = "📋 历史", Location = new Point(cur, 13),
            Size = new Size(w6, BTN_H), Font = btnFont, BackColor = btnBg,
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand };
        btnHist.FlatAppearance.BorderColor = btnBorder; btnHist.FlatAppearance.BorderSize = 1;
        btnHist.Click += OnHistory; btnHist.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        pnlTop.Controls.Add(btnHist);

        // 设置 ------------------------------------
        int w7 = 60;  cur -= GAP + w7;
        // The settings button comes from ButtonFactory rather than an inline initializer. Unlike
        // its neighbours it gets no Anchor here, so its anchoring is whatever the factory sets.
        var btnSettings = ButtonFactory.CreateTitleBarBtn("⚙ 设置", cur, 13, w7, BTN_H, btnFont);
        btnSettings.Click += OnSettings;
        pnlTop.Controls.Add(btnSettings);

        // 授权信息详情（不可见状态控件）
        y = COMPACT_TOP + 6;

        // Off-screen and invisible: these labels only hold the text that FillLicenseInfo writes
        // and OnShowLicenseInfo later shows in a dialog.
        var pnlInfo = new Panel { Visible = false, Location = new Point(-9999, 0), Size = new Size(700, 120) };
        Controls.Add(pnlInfo);

        // Info rows are 22 pixels apart, with two columns at x 14 and 390.
        int iy = 4;
        AddInfoRow(pnlInfo, "机器码：", 14, iy, out _lblMachineId);
        AddInfoRow(pnlInfo, "授权状态：", 390, iy, out _lblLicenseStatus); iy += 22;
        AddInfoRow(pnlInfo, "到期日期：", 14, iy, out _lblExpiry);
        AddInfoRow(pnlInfo, "剩余天数：", 390, iy, out _lblDays);     iy += 22;
        // The features, tier and trial values can be long, so their labels are widened to 610
        // pixels and each gets its own row.
        AddInfoRow(pnlInfo, "已授权快递：", 14, iy, out _lblFeatures); { _lblFeatures.Size = new Size(610, 20); iy += 22; }
        AddInfoRow(pnlInfo, "服务档次：", 14, iy, out _lblTier);      { _lblTier.Size = new Size(610, 20); iy += 22; }
        AddInfoRow(pnlInfo, "试用配额：", 14, iy, out _lblTrial);     { _lblTrial.Size = new Size(610, 20); }

        // ---- 比对设置 ----
        var settingsBox = new Panel {
            Location = new Point(PAD_X, y), Size = new Size(inner, 220),
            BackColor = bgCard
        };
        Controls.Add(settingsBox);
        // One-pixel top and bottom rules (y 0 and y 219) frame the 220-pixel settings card.
        settingsBox.Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(inner, 1), BackColor = bgLine });
        settingsBox.Controls.Add(new Panel { Location = new Point(0, 219), Size = new Size(inner, 1), BackColor = bgLine });
        settingsBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        // sy is the vertical cursor inside the settings card, separate from the window-level y.
        int sy = 10;
        var lblMode = new Label {
            Text = "① 分析模式", Location = new Point(14, sy + 3),
            AutoSize = true, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            ForeColor = BrandColors.TextMedium
        };
        settingsBox.Controls.Add(lblMode);
        rdoPrice = new RadioButton {
            Text = "价格比对分析", Location = new Point(108, sy), AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 9.5F), Checked = true
        };
        rdoPrice.CheckedChanged += OnModeChanged;
        settingsBox.Controls.Add(rdoPrice);
        rdoOrder = new RadioButton {
            Text = "订单数据比对", Location = new Point(260, sy), AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 9.5F)
        };
        rdoOrder.CheckedChanged += OnModeChanged;
        settingsBox.Controls.Add(rdoOrder);
        rdoWeight = new RadioButton {
            Text = "快递重量比对", Location = new Point(412, sy), AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 9.5F)
        };
        rdoWeight.CheckedChanged += OnModeChanged;
        settingsBox.Controls.Add(rdoWeight);

        sy += 34;
        var lblCarrier = new Label {
            Text = "② 快递公司", Location = new Point(14, sy + 4),
            AutoSize = true, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            ForeColor = BrandColors.TextMedium
        };
        settingsBox.Controls.Add(lblCarrier);
        cboCarrier = new ComboBox {
            Location = new Point(108, sy), Size = new Size(180, 26),
            Font = new Font("Microsoft YaHei UI", 9.5F),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Fills the list from AppSettings.AllCarriers. Index i here must match bit i of the
        // license FeatureBits, which FillLicenseInfo and DescribeFeatures rely on.
        foreach (var c in AppSettings.AllCarriers) cboCarrier.Items.Add(c);
        // The index is set before the handler below is attached, so this first selection does not
        // save settings or reload paths.
        cboCarrier.SelectedIndex = 0;
        cboCarrier.SelectedIndexChanged += OnCarrierSelectionChanged;
        settingsBox.Controls.Add(cboCarrier);

        // 配额显示（mode 行右侧）
        _lblUsage = new Label {
            Location = new Point(300, sy + 5), AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 8.5F),
            ForeColor = BrandColors.StatusAmber,
            Text = "",
            Cursor = Cursors.Hand
        };
        // Clicking the usage figure explains how the monthly order count is accumulated.
        _lblUsage.Click += OnUsageHelpClick;
        settingsBox.Controls.Add(_lblUsage);

        // 配置按钮（一行里，从右往左排列）
        btnSpecs = new Button {
            Text = "📋 商品重量", Location = new Point(inner - 100, sy - 1),
            Size = new Size(88, 28), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnSpecs.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnSpecs.FlatAppearance.BorderSize = 1;
        btnSpecs.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSpecs.Click += OnSpecs; settingsBox.Controls.Add(btnSpecs);

        // The config buttons step 96 pixels leftward from the card's right edge (inner-100, -196,
        // -292, -388), each 88 pixels wide.
        btnCarton = new Button {
            Text = "📦 纸箱重量", Location = new Point(inner - 196, sy - 1),
            Size = new Size(88, 28), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnCarton.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnCarton.FlatAppearance.BorderSize = 1;
        btnCarton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCarton.Click += OnCarton; settingsBox.Controls.Add(btnCarton);

        btnPackRules = new Button {
            Text = "🔄 包装换算", Location = new Point(inner - 292, sy - 1),
            Size = new Size(88, 28), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnPackRules.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnPackRules.FlatAppearance.BorderSize = 1;
        btnPackRules.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnPackRules.Click += OnPackRules; settingsBox.Controls.Add(btnPackRules);

        // Shares its slot with the pack-rules button and stays hidden, so only one control is
        // visible at that position.
        btnCarriers = new Button {
            Text = "🚚 承运商", Location = new Point(inner - 292, sy - 1),
            Size = new Size(88, 28), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnCarriers.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnCarriers.FlatAppearance.BorderSize = 1;
        btnCarriers.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCarriers.Click += OnCarriers; settingsBox.Controls.Add(btnCarriers);
        btnCarriers.Visible = false; // 暂时隐藏：保留功能

        // Also placed in the inner-292 slot and kept hidden.
        btnThresh = new Button {
            Text = "🎯 差异阈值", Location = new Point(inner - 292, sy - 1),
            Size = new Size(88, 28), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnThresh.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnThresh.FlatAppearance.BorderSize = 1;
        btnThresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnThresh.Click += OnThresh; settingsBox.Controls.Add(btnThresh);
        btnThresh.Visible = false; // 暂时隐藏：保留功能

        // custom_specialprovs 已被「商品重量」的省份价格字段替代，入口下线，旧档案保留
        btnSpecialProvs = new Button {
            Text = "🗺 重点省份", Location = new Point(inner - 388, sy - 1),
            Size = new Size(88, 28), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnSpecialProvs.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnSpecialProvs.FlatAppearance.BorderSize = 1;
        btnSpecialProvs.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSpecialProvs.Click += OnSpecialProvs; settingsBox.Controls.Add(btnSpecialProvs);
        btnSpecialProvs.Visible = false; // 已合并进「商品重量」的省份价格，保留功能代码

        // Shares the inner-388 slot with the hidden provinces button and is hidden too.
        btnPrices = new Button {
            Text = "💰 价格表", Location = new Point(inner - 388, sy - 1),
            Size = new Size(88, 28), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnPrices.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnPrices.FlatAppearance.BorderSize = 1;
        btnPrices.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnPrices.Click += OnPriceTable; settingsBox.Controls.Add(btnPrices);
        btnPrices.Visible = false; // 暂时隐藏：保留功能

        sy += 34;
        var lblFile = new Label {
            Text = "③ 上传数据", Location = new Point(14, sy + 4),
            AutoSize = true, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            ForeColor = BrandColors.TextMedium
        };
        settingsBox.Controls.Add(lblFile);

        sy += 26;
        pnlPriceRow = new Panel {
            Location = new Point(14, sy), Size = new Size(inner - 28, 28),
            BackColor = Color.Transparent
        };
        settingsBox.Controls.Add(pnlPriceRow);
        var lblPrice = new Label {
            Text = "价格表：", Location = new Point(0, 5),
            AutoSize = true, ForeColor = BrandColors.TextLight
        };
        pnlPriceRow.Controls.Add(lblPrice);
        // All three file rows use this width. With the constants below, each text box is rowW-167
        // pixels wide, the recent-paths button starts at rowW-94 and the browse button at rowW-68.
        int rowW = pnlPriceRow.Width;
        const int FILE_BTN_W = 68, RECENT_BTN_W = 22, ROW_GAP = 4;
        txtPriceFile = new TextBox {
            Location = new Point(65, 2), Size = new Size(rowW - 65 - FILE_BTN_W - RECENT_BTN_W - ROW_GAP - 8, 24),
            Font = new Font("Consolas", 9F), ReadOnly = false,
            BackColor = BrandColors.InputBg
        };
        txtPriceFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        pnlPriceRow.Controls.Add(txtPriceFile);
        btnRecentPrice = new Button {
            Text = "▼", Location = new Point(rowW - FILE_BTN_W - RECENT_BTN_W - ROW_GAP, 1),
            Size = new Size(RECENT_BTN_W, 26), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextHint,
            Font = new Font("Microsoft YaHei UI", 7F),
            Cursor = Cursors.Hand, UseVisualStyleBackColor = false
        };
        btnRecentPrice.FlatAppearance.BorderColor = BrandColors.BtnBorder;
        btnRecentPrice.FlatAppearance.BorderSize = 1;
        // The row type string selects which AppSettings recent list the popup shows and which text
        // box a chosen entry fills.
        btnRecentPrice.Click += (s, ev) => ShowRecentPaths(btnRecentPrice, "price");
        pnlPriceRow.Controls.Add(btnRecentPrice);
        btnBrowsePrice = new Button {
            Text = "浏览…", Location = new Point(rowW - FILE_BTN_W, 1),
            Size = new Size(FILE_BTN_W, 26), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            Cursor = Cursors.Hand
        };
        btnBrowsePrice.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnBrowsePrice.FlatAppearance.BorderColor = BrandColors.BtnBorder;
        btnBrowsePrice.FlatAppearance.BorderSize = 1;
        btnBrowsePrice.Click += (s, ev) => BrowseFile(txtPriceFile, "选择价格表 Excel");
        pnlPriceRow.Controls.Add(btnBrowsePrice);

        // 已处理订单 + 账单（跟随价格表面板的可见性动态切换位置）
        _fileRowBaseY = sy; // 价格表行原始 Y 坐标（模式切换时以此为基准动态计算）
        // Rows are 32 pixels apart. With sy at 104 for the price row, the order row starts at 136
        // and the bill row at 168 in price mode.
        sy += 32;
        pnlOrderRow = new Panel {
            Location = new Point(14, sy), Size = new Size(inner - 28, 28),
            BackColor = Color.Transparent
        };
        settingsBox.Controls.Add(pnlOrderRow);
        var lblOrder = new Label {
            Text = "商家订单：", Location = new Point(0, 5),
            AutoSize = true, ForeColor = BrandColors.TextLight
        };
        pnlOrderRow.Controls.Add(lblOrder);
        txtOrderDir = new TextBox {
            Location = new Point(65, 2), Size = new Size(rowW - 65 - FILE_BTN_W - RECENT_BTN_W - ROW_GAP - 8, 24),
            Font = new Font("Consolas", 9F), ReadOnly = false,
            BackColor = BrandColors.InputBg
        };
        txtOrderDir.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        pnlOrderRow.Controls.Add(txtOrderDir);
        btnRecentOrder = new Button {
            Text = "▼", Location = new Point(rowW - FILE_BTN_W - RECENT_BTN_W - ROW_GAP, 1),
            Size = new Size(RECENT_BTN_W, 26), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextHint,
            Font = new Font("Microsoft YaHei UI", 7F),
            Cursor = Cursors.Hand, UseVisualStyleBackColor = false
        };
        btnRecentOrder.FlatAppearance.BorderColor = BrandColors.BtnBorder;
        btnRecentOrder.FlatAppearance.BorderSize = 1;
        btnRecentOrder.Click += (s, ev) => ShowRecentPaths(btnRecentOrder, "order");
        pnlOrderRow.Controls.Add(btnRecentOrder);
        btnBrowseOrder = new Button {
            Text = "浏览…", Location = new Point(rowW - FILE_BTN_W, 1),
            Size = new Size(FILE_BTN_W, 26), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            Cursor = Cursors.Hand
        };
        btnBrowseOrder.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnBrowseOrder.FlatAppearance.BorderColor = BrandColors.BtnBorder;
        btnBrowseOrder.FlatAppearance.BorderSize = 1;
        // The order source is a folder, so this row uses the folder picker instead of BrowseFile.
        btnBrowseOrder.Click += OnBrowseOrderDir;
        pnlOrderRow.Controls.Add(btnBrowseOrder);

        sy += 32;
        pnlBillRow = new Panel {
            Location = new Point(14, sy), Size = new Size(inner - 28, 28),
            BackColor = Color.Transparent
        };
        settingsBox.Controls.Add(pnlBillRow);
        var lblBill = new Label {
            Text = "快递账单：", Location = new Point(0, 5),
            AutoSize = true, ForeColor = BrandColors.TextLight
        };
        pnlBillRow.Controls.Add(lblBill);
        txtBillFile = new TextBox {
            Location = new Point(65, 2), Size = new Size(rowW - 65 - FILE_BTN_W - RECENT_BTN_W - ROW_GAP - 8, 24),
            Font = new Font("Consolas", 9F), ReadOnly = false,
            BackColor = BrandColors.InputBg
        };
        txtBillFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        pnlBillRow.Controls.Add(txtBillFile);
        btnRecentBill = new Button {
            Text = "▼", Location = new Point(rowW - FILE_BTN_W - RECENT_BTN_W - ROW_GAP, 1),
            Size = new Size(RECENT_BTN_W, 26), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextHint,
            Font = new Font("Microsoft YaHei UI", 7F),
            Cursor = Cursors.Hand, UseVisualStyleBackColor = false
        };
        btnRecentBill.FlatAppearance.BorderColor = BrandColors.BtnBorder;
        btnRecentBill.FlatAppearance.BorderSize = 1;
        btnRecentBill.Click += (s, ev) => ShowRecentPaths(btnRecentBill, "bill");
        pnlBillRow.Controls.Add(btnRecentBill);
        btnBrowseBill = new Button {
            Text = "浏览…", Location = new Point(rowW - FILE_BTN_W, 1),
            Size = new Size(FILE_BTN_W, 26), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            Cursor = Cursors.Hand
        };
        btnBrowseBill.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnBrowseBill.FlatAppearance.BorderColor = BrandColors.BtnBorder;
        btnBrowseBill.FlatAppearance.BorderSize = 1;
        btnBrowseBill.Click += (s, ev) => BrowseFile(txtBillFile, "选择快递账单 Excel");
        pnlBillRow.Controls.Add(btnBrowseBill);

        // Advances past the 220-pixel settings card plus the 10-pixel gap; with y starting at 56,
        // the action row lands at 286.
        y += settingsBox.Height + CARD_GAP;

        // ---- 执行按钮行 ----
        var actionRow = new Panel {
            Location = new Point(PAD_X, y),
            Size = new Size(inner, 48),
            BackColor = Color.Transparent
        };
        actionRow.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(actionRow);

        // 单家承运商：紧凑横排
        btnRun = new Button {
            Text = "▶  开始价格比对",
            Location = new Point(0, 0),
            Size = new Size(200, 48),
            Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
            BackColor = BrandRed, ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnRun.FlatAppearance.BorderSize = 0;
        btnRun.Click += OnRun;
        actionRow.Controls.Add(btnRun);

        // 全部分析：批量跑所有承运商
        int BTN_W = 200, PAIR_GAP = 40;
        btnBatch = new Button {
            Text = "📦  全部分析",
            Location = new Point(BTN_W + PAIR_GAP, 0),
            Size = new Size(BTN_W, 48),
            Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
            BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnBatch.FlatAppearance.BorderSize = 0;
        btnBatch.Click += OnBatchRun;
        actionRow.Controls.Add(btnBatch);

        // 模板
        btnTemplate = new Button {
            Text = "📋  模板",
            Location = new Point(BTN_W + PAIR_GAP + BTN_W + PAIR_GAP, 0),
            Size = new Size(BTN_W, 48),
            Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
            BackColor = Color.FromArgb(149, 165, 166), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnTemplate.FlatAppearance.BorderSize = 0;
        btnTemplate.Click += OnTemplateClick;
        actionRow.Controls.Add(btnTemplate);

        // 取消
        btnCancel = new Button {
            Text = "✕  取消",
            Location = new Point(inner - BTN_W, 0),
            Size = new Size(BTN_W, 48),
            Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
            Enabled = false,
            BackColor = BrandColors.FormBg, ForeColor = BrandColors.BtnCancelFg,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false
        };
        btnCancel.FlatAppearance.BorderColor = BrandColors.BtnCancelBorder;
        btnCancel.FlatAppearance.BorderSize = 1;
        btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCancel.Click += OnCancel;
        actionRow.Controls.Add(btnCancel);

        // Clears the 48-pixel action row plus an 8-pixel gap before the log header.
        y += 56;

        // ---- 运行日志（标题 + 快捷按钮） ----
        var lblLog = new Label {
            Text = "📋 运行日志", Location = new Point(PAD_X, y + 2),
            AutoSize = true, ForeColor = BrandColors.TextLight,
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
        };
        Controls.Add(lblLog);

        btnExportLog = new Button {
            Text = "💾 导出日志", Location = new Point(PAD_X + 92, y),
            Size = new Size(80, 24), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextLight,
            Font = new Font("Microsoft YaHei UI", 8F), UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand
        };
        btnExportLog.FlatAppearance.BorderColor = BrandColors.BtnCancelBorder;
        btnExportLog.FlatAppearance.BorderSize = 1;
        btnExportLog.Click += OnExportLog;
        Controls.Add(btnExportLog);

        btnClearLog = new Button {
            Text = "🗑 清空", Location = new Point(PAD_X + 176, y),
            Size = new Size(80, 24), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextLight,
            Font = new Font("Microsoft YaHei UI", 8F), UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand
        };
        btnClearLog.FlatAppearance.BorderColor = BrandColors.BtnCancelBorder;
        btnClearLog.FlatAppearance.BorderSize = 1;
        // Clearing only empties the text box. Lines still queued in _logBuf appear on the next
        // flush.
        btnClearLog.Click += (s, ev) => { txtLog.Clear(); };
        Controls.Add(btnClearLog);

        btnPauseLog = new Button {
            Text = "⏸ 暂停", Location = new Point(PAD_X + 260, y),
            Size = new Size(80, 24), FlatStyle = FlatStyle.Flat,
            BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextLight,
            Font = new Font("Microsoft YaHei UI", 8F), UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand
        };
        btnPauseLog.FlatAppearance.BorderColor = BrandColors.BtnCancelBorder;
        btnPauseLog.FlatAppearance.BorderSize = 1;
        // The pause toggle only changes caret following, not logging. Its state is saved right
        // away so the next launch starts the same way.
        btnPauseLog.Click += (s, ev) => {
            _logAutoScroll = !_logAutoScroll;
            btnPauseLog.Text = _logAutoScroll ? "⏸ 暂停" : "▶ 继续";
            btnPauseLog.ForeColor = _logAutoScroll ? BrandColors.TextLight : BrandColors.BrandRed;
            AppSettings.Instance.LogAutoScroll = _logAutoScroll;
            AppSettings.Instance.Save();
        };
        Controls.Add(btnPauseLog);

        y += 26;

        // The log box takes the height left above a 76-pixel footer (progress bar, last-analysis
        // line, status row), but never less than 100 pixels.
        int logHeight = this.ClientSize.Height - y - 76;
        txtLog = new RichTextBox {
            Location = new Point(PAD_X, y), Size = new Size(inner, Math.Max(100, logHeight)),
            Multiline = true, ReadOnly = true, ScrollBars = RichTextBoxScrollBars.Both,
            WordWrap = false, Font = new Font("Consolas", 9.5F),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = BrandColors.LogBg,
            ForeColor = BrandColors.TextDark,
            DetectUrls = false
        };
        txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        var ctxMenu = new ContextMenuStrip();
        ctxMenu.Font = new Font("Microsoft YaHei UI", 9F);
        var miCopyLine = ctxMenu.Items.Add("复制选中");
        // Both copy items skip an empty selection or empty log, because Clipboard.SetText throws
        // on an empty string.
        miCopyLine.Click += (s, ev) => { if (txtLog.SelectedText.Length > 0) Clipboard.SetText(txtLog.SelectedText); };
        var miCopyAll = ctxMenu.Items.Add("复制全部日志");
        miCopyAll.Click += (s, ev) => { if (txtLog.TextLength > 0) Clipboard.SetText(txtLog.Text); };
        ctxMenu.Items.Add(new ToolStripSeparator());
        var miFind = ctxMenu.Items.Add("查找 (Ctrl+F)");
        miFind.Click += (s, ev) => ShowLogFindDialog();
        txtLog.ContextMenuStrip = ctxMenu;

        Controls.Add(txtLog);
        // ---- 进度条（窗口底部，日志框下方） ----
        int barY = txtLog.Bottom + 6;
        prgBar = new ProgressBar {
            Location = new Point(PAD_X, barY),
            Size = new Size(inner - 50, 14),
            Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100, Value = 0
        };
        Controls.Add(prgBar);
        prgBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        lblProgress = new Label {
            Location = new Point(PAD_X + inner - 42, prgBar.Top - 1),
            Size = new Size(42, 16), AutoSize = false,
            ForeColor = BrandColors.TextHint, Font = new Font("Consolas", 8.5F),
            Text = "", TextAlign = ContentAlignment.MiddleRight
        };
        Controls.Add(lblProgress);
        lblProgress.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

        // ---- 上次分析记录（进度条下方） ----
        lblLastAnalysis = new Label {
            Location = new Point(PAD_X + 4, prgBar.Bottom + 2), Size = new Size(inner + 14, 16),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            ForeColor = BrandColors.TextMuted, Font = new Font("Microsoft YaHei UI", 8F),
            Text = ""
        };
        lblLastAnalysis.Cursor = Cursors.Hand;
        lblLastAnalysis.Click += OnLastAnalysisClick;
        // A right click opens the newest HTML report anywhere under the last analysis folder, or
        // the folder itself if it has none. Any failure is ignored.
        lblLastAnalysis.MouseClick += (s, ev) => {
            if (ev.Button == MouseButtons.Right) {
                var folder = AppSettings.Instance.LastAnalysisFolder;
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                try {
                    var files = Directory.GetFiles(folder, "*.html", SearchOption.AllDirectories);
                    if (files.Length > 0) {
                        // Sorted newest first by last write time, so index 0 is the most recent
                        // report.
                        Array.Sort(files, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                        ShellOpen.Document(files[0]);
                    } else {
                        System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
                    }
                } catch {}
            }
        };
        Controls.Add(lblLastAnalysis);

        // Y of the footer row that holds the status text and the result, history and exit buttons.
        int statusY = lblLastAnalysis.Bottom + 4;

        lblStatus = new Label {
            Text = "✓  就绪",
            Location = new Point(PAD_X + 4, statusY + 5), Size = new Size(380, 22),
            ForeColor = BrandColors.StatusGreen, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold)
        };
        lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        Controls.Add(lblStatus);

        btnOpenResult = new Button {
            Text = "📂 打开结果目录",
            Location = new Point(inner + PAD_X - 380, statusY + 1),
            Size = new Size(130, 30), Font = new Font("Microsoft YaHei UI", 9F),
            FlatStyle = FlatStyle.Flat, BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnOpenResult.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnOpenResult.FlatAppearance.BorderSize = 1;
        btnOpenResult.Click += OnOpenResult; btnOpenResult.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        Controls.Add(btnOpenResult);

        // 历史记录按钮
        var btnHistory = new Button {
            Text = "📋 历史记录",
            Location = new Point(inner + PAD_X - 240, statusY + 1),
            Size = new Size(120, 30), Font = new Font("Microsoft YaHei UI", 9F),
            FlatStyle = FlatStyle.Flat, BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false, Cursor = Cursors.Hand
        };
        btnHistory.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnHistory.FlatAppearance.BorderSize = 1;
        btnHistory.Click += OnHistory; btnHistory.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        Controls.Add(btnHistory);

        btnExit = new Button {
            Text = "退出",
            Location = new Point(inner + PAD_X - 100, statusY + 1),
            Size = new Size(80, 30),
            FlatStyle = FlatStyle.Flat, BackColor = BrandColors.HeaderBg, ForeColor = BrandColors.TextMedium,
            UseVisualStyleBackColor = false
        };
        btnExit.FlatAppearance.BorderColor = BrandColors.BtnBorder; btnExit.FlatAppearance.BorderSize = 1;
        btnExit.Click += OnExit; btnExit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        Controls.Add(btnExit);

        // Win32 输入框占位文字（用 EM_SETCUEBANNER）
        txtPriceFile.TextAlign = HorizontalAlignment.Left;
        txtOrderDir.TextAlign = HorizontalAlignment.Left;
        txtBillFile.TextAlign = HorizontalAlignment.Left;
        // Reading Handle forces the native edit control to be created, so the placeholder message
        // reaches a real window even before the form is shown.
        SendMessage(txtPriceFile.Handle, EM_SETCUEBANNER, IntPtr.Zero, "点击“浏览”选择价格表 Excel");
        SendMessage(txtOrderDir.Handle, EM_SETCUEBANNER, IntPtr.Zero, "拖拽文件夹到此处 或 点击“浏览”选择");
        SendMessage(txtBillFile.Handle, EM_SETCUEBANNER, IntPtr.Zero, "拖拽账单文件到此处 或 点击“浏览”选择");

        // 文件路径 ToolTip：显示全路径，窄框场景下鼠标悬停看全部内容
        // 同时文件有效性实时着色：存在 → 白色背景
        txtPriceFile.TextChanged += (s, ev) => {
            // The tooltip repeats the full path, which is often cut off in the narrow box.
            // ValidatePathBox then colours the box by whether the path exists.
            _tip.SetToolTip(txtPriceFile, txtPriceFile.Text);
            ValidatePathBox(txtPriceFile, false);
        };
        txtOrderDir.TextChanged += (s, ev) => {
            _tip.SetToolTip(txtOrderDir, txtOrderDir.Text);
            ValidatePathBox(txtOrderDir, true);
        };
        txtBillFile.TextChanged += (s, ev) => {
            _tip.SetToolTip(txtBillFile, txtBillFile.Text);
            ValidatePathBox(txtBillFile, false);
        };

        // ---- 文件拖拽到窗体 ----
        this.AllowDrop = true;
        // Dropping files anywhere on the form fills the matching path box; see OnDragDrop for the
        // routing rules.
        this.DragEnter += this.OnDragEnter;
        this.DragDrop += this.OnDragDrop;
        this.DragLeave += this.OnDragLeave;

        // Lets the user confirm closing during a run and saves settings on the way out.
        FormClosing += OnFormClosing;
    }

    /// <summary>
    /// Writes the embedded help page to a fixed file in the temp folder and opens it with the
    /// shell. A missing resource shows a message instead of throwing.
    /// </summary>
    private void OnShowHelp(object sender, EventArgs e) {
        // 从资源文件导出使用说明 HTML 到临时目录并打开
        try {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream("Loader.help.html")) {
                if (stream == null) { MessageBox.Show("使用说明资源未找到", AppTitle); return; }
                // FileMode.Create overwrites the previous copy each time, so the page always
                // matches the running build's resource.
                string tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BillHawk_help.html");
                using (var fs = new System.IO.FileStream(tmpPath, System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
                    stream.CopyTo(fs);
                }
                ShellOpen.Document(tmpPath);
            }
        } catch (Exception ex) {
            MessageBox.Show("打开使用说明失败：" + ex.Message, AppTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------- 续费与购买 ----------
    private void OnShowPayment(object sender, EventArgs e) {
        // Builds a fixed-size purchase dialog in code: a header, four tier cards, payment steps, a
        // DPI-scaled QR image and a close button.
        using (var f = new Form()) {
            f.Text = "💰 续费 / 购买授权";
            f.Size = new Size(520, 680);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.BackColor = Color.FromArgb(255, 253, 246);

            // The client width drives all horizontal centring below.
            int w = f.ClientSize.Width;

            // ========== 红色标题区 ==========
            var headerPanel = new Panel {
                Location = new Point(0, 0), Size = new Size(w, 90),
                BackColor = BrandColors.BrandRedDark
            };
            f.Controls.Add(headerPanel);
            var lblTop = new Label {
                Text = "EXPRESS · EAGLE 快递鹰眼",
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(200, 255, 255, 255),
                Location = new Point(24, 12), AutoSize = true,
            };
            headerPanel.Controls.Add(lblTop);
            var lblSlogan = new Label {
                Text = "快递多收的钱，一笔都别想跑",
                Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(24, 42), AutoSize = true,
            };
            headerPanel.Controls.Add(lblSlogan);
            // 体验赠送角标
            var lblGift = new Label {
                Text = "1000\n单免费试",
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(192, 57, 43),
                BackColor = Color.FromArgb(255, 217, 107),
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(60, 44),
                Location = new Point(w - 72, 22),
            };
            headerPanel.Controls.Add(lblGift);

            // cY is the vertical cursor for the dialog content below the 90-pixel header.
            int cY = 100;

            // 副标题
            var lblSub = new Label {
                Text = "透明月费 · 包月不限次",
                Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold),
                ForeColor = Color.FromArgb(192, 57, 43),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, cY), Size = new Size(w, 30)
            };
            f.Controls.Add(lblSub);
            var lblSub2 = new Label {
                Text = "不抽成、不分润，省下来的全是你自己的",
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(136, 136, 136),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, cY + 30), Size = new Size(w, 20)
            };
            f.Controls.Add(lblSub2);
            cY += 36;

            // ========== 档次卡片（4 列） ==========
            var tiers = new string[][] {
                new string[] { "入门档", "≤ 5万单/月", "199", "3家承运商" },
                new string[] { "主流档", "5–10万单/月", "299", "不限次重算" },
                new string[] { "成长档", "10–15万单/月", "399", "不限承运商" },
                new string[] { "企业档", "≥ 15万单/月", "599", "多店合并报表" },
            };

            // Four cards share the width minus a 16 px margin on each side, for example a client
            // width of 504 gives 118 px cards.
            int cardWid = (w - 32) / 4;
            int cardHeight = 110;
            // The card data is fixed at four rows, so the loop bound and the tiers array must stay
            // in step.
            for (int i = 0; i < 4; i++) {
                int x = 16 + i * cardWid;
                // The second card is drawn highlighted, with a tinted background, a red border, a
                // top stripe and a small badge.
                bool isHot = (i == 1);
                var panel = new Panel {
                    Location = new Point(x, cY),
                    Size = new Size(cardWid, cardHeight),
                    BackColor = isHot
                        ? Color.FromArgb(255, 247, 245)
                        : Color.White,
                    BorderStyle = BorderStyle.None
                };
                // Draws a rounded two-pixel border by hand: four 90-degree arcs of radius 6 at the
                // corners and four straight edges between them, inset one pixel so the pen stays
                // inside the panel.
                panel.Paint += (s2, pe) => {
                    var p = (Panel)s2;
                    Color borderColor = isHot
                        ? Color.FromArgb(192, 57, 43)
                        : Color.FromArgb(240, 227, 214);
                    using (var pen = new Pen(borderColor, 2f)) {
                        int r = 6;
                        pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        // 用手动绘制的圆角矩形
                        pe.Graphics.DrawArc(pen, 1, 1, r * 2, r * 2, 180, 90);
                        pe.Graphics.DrawLine(pen, 1 + r, 1, p.Width - 2 - r, 1);
                        pe.Graphics.DrawArc(pen, p.Width - 2 - r * 2, 1, r * 2, r * 2, 270, 90);
                        pe.Graphics.DrawLine(pen, p.Width - 2, 1 + r, p.Width - 2, p.Height - 2 - r);
                        pe.Graphics.DrawArc(pen, p.Width - 2 - r * 2, p.Height - 2 - r * 2, r * 2, r * 2, 0, 90);
                        pe.Graphics.DrawLine(pen, 1 + r, p.Height - 2, p.Width - 2 - r, p.Height - 2);
                        pe.Graphics.DrawArc(pen, 1, p.Height - 2 - r * 2, r * 2, r * 2, 90, 90);
                        pe.Graphics.DrawLine(pen, 1, 1 + r, 1, p.Height - 2 - r);
                    }
                    // 热门顶部色条
                    if (isHot) {
                        using (var brush = new SolidBrush(Color.FromArgb(192, 57, 43))) {
                            var rect = new Rectangle(2, 2, p.Width - 4, 4);
                            pe.Graphics.FillRectangle(brush, rect);
                        }
                    }
                };
                // The card is added to the form before its labels, and each label's position is
                // relative to the card's own top-left corner.
                f.Controls.Add(panel);

                // 档次名 + 月单
                var lName = new Label {
                    Text = tiers[i][0],
                    Font = new Font("Microsoft YaHei UI", 8F),
                    ForeColor = Color.Gray,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(cardWid, 16),
                    Location = new Point(0, 14)
                };
                panel.Controls.Add(lName);

                var lRange = new Label {
                    Text = tiers[i][1],
                    Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(43, 43, 43),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(cardWid, 18),
                    Location = new Point(0, 30)
                };
                panel.Controls.Add(lRange);

                var lPrice = new Label {
                    Text = "¥" + tiers[i][2],
                    Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(192, 57, 43),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(cardWid, 32),
                    Location = new Point(0, 50)
                };
                panel.Controls.Add(lPrice);

                var lUnit = new Label {
                    Text = "/月",
                    Font = new Font("Microsoft YaHei UI", 8F),
                    ForeColor = Color.Gray,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(cardWid, 14),
                    Location = new Point(0, 80)
                };
                panel.Controls.Add(lUnit);

                var lFeat = new Label {
                    Text = tiers[i][3],
                    Font = new Font("Microsoft YaHei UI", 8F),
                    ForeColor = Color.FromArgb(85, 85, 85),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(cardWid, 16),
                    Location = new Point(0, 92)
                };
                panel.Controls.Add(lFeat);

                // 热门角标
                if (isHot) {
                    var lHot = new Label {
                        Text = "热门",
                        Font = new Font("Microsoft YaHei UI", 7.5F, FontStyle.Bold),
                        ForeColor = Color.White,
                        BackColor = Color.FromArgb(192, 57, 43),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Size = new Size(32, 16),
                        Location = new Point(cardWid - 36, 2)
                    };
                    panel.Controls.Add(lHot);
                }
            }
            // Moves below the card row with a 10-pixel gap.
            cY += cardHeight + 10;

            // ========== 支付说明 ==========
            var lblInstruct = new Label {
                Text = "扫码付款 → 发送截图 → 获取激活码",
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 55, 50),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, cY),
                Size = new Size(w, 24)
            };
            f.Controls.Add(lblInstruct);
            cY += 26;

            // ========== 二维码卡片 ==========
            int qrW = 200, qrPad = 12;
            // 缩放感知：通过 Graphics 计算 DPI 缩放因子
            try {
                // Scales the QR size by DPI over 96; for example 144 DPI turns 200 into 300. Any
                // failure keeps 200.
                using (var g = f.CreateGraphics()) {
                    if (g.DpiX > 96f) {
                        float scale = g.DpiX / 96f;
                        qrW = (int)(qrW * scale);
                    }
                }
            } catch { }
            // The panel adds 12 pixels of padding on every side of the image and is centred
            // horizontally.
            var qrPanel = new Panel {
                Location = new Point((w - qrW - qrPad * 2) / 2, cY),
                Size = new Size(qrW + qrPad * 2, qrW + qrPad * 2),
                BackColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            // Same hand-drawn rounded border as the tier cards, with a one-pixel pen and radius 8.
            qrPanel.Paint += (s2, pe) => {
                var p = (Panel)s2;
                using (var pen = new Pen(Color.FromArgb(230, 225, 218), 1f)) {
                    int r = 8;
                    pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    pe.Graphics.DrawArc(pen, 1, 1, r * 2, r * 2, 180, 90);
                    pe.Graphics.DrawLine(pen, 1 + r, 1, p.Width - 2 - r, 1);
                    pe.Graphics.DrawArc(pen, p.Width - 2 - r * 2, 1, r * 2, r * 2, 270, 90);
                    pe.Graphics.DrawLine(pen, p.Width - 2, 1 + r, p.Width - 2, p.Height - 2 - r);
                    pe.Graphics.DrawArc(pen, p.Width - 2 - r * 2, p.Height - 2 - r * 2, r * 2, r * 2, 0, 90);
                    pe.Graphics.DrawLine(pen, 1 + r, p.Height - 2, p.Width - 2 - r, p.Height - 2);
                    pe.Graphics.DrawArc(pen, 1, p.Height - 2 - r * 2, r * 2, r * 2, 90, 90);
                    pe.Graphics.DrawLine(pen, 1, 1 + r, 1, p.Height - 2 - r);
                }
            };
            f.Controls.Add(qrPanel);
            try {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                // A missing or unreadable image resource leaves the panel empty instead of failing
                // the dialog.
                using (var stream = asm.GetManifestResourceStream("Loader.qrcode_pay.png")) {
                    if (stream != null) {
                        // A copy, since an image read from a stream needs the stream, which the
                        // using block closes.
                        Image img;
                        using (var src = Image.FromStream(stream)) img = new Bitmap(src);
                        var pic = new PictureBox {
                            Image = img,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            Size = new Size(qrW, qrW),
                            Location = new Point(qrPad, qrPad),
                            BackColor = Color.Transparent
                        };
                        qrPanel.Controls.Add(pic);
                        // The copied bitmap is owned here, so it is disposed when the dialog
                        // closes.
                        f.FormClosed += (s2, ev2) => img.Dispose();
                    }
                }
            } catch { }
            // Moves past the padded QR panel plus 4 pixels.
            cY += qrW + qrPad * 2 + 4;

            var lblHint = new Label {
                Text = "💳 支付宝扫码付款，发送截图获取激活码",
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = BrandColors.TextLight,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, cY + 2),
                Size = new Size(w, 20)
            };
            f.Controls.Add(lblHint);

            cY += 28;
            // DialogResult.OK makes the button close the modal dialog without a Click handler; it
            // is also the AcceptButton, so Enter closes it.
            var btnClose = new Button {
                Text = "关闭", Size = new Size(160, 38),
                Location = new Point((w - 160) / 2, cY + 12),
                DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(192, 57, 43),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            f.Controls.Add(btnClose); f.AcceptButton = btnClose;
            // Shown modally; the using block disposes the form and its controls when ShowDialog
            // returns.
            f.ShowDialog(this);
        }
    }

    // ---------- 联系客服 ----------
    private void OnShowContact(object sender, EventArgs e) {
        // A fixed contact dialog: a name label, a location label, a 240-pixel QR image centred at
        // y 78, two hint labels and a close button placed from the image's bottom.
        using (var f = new Form()) {
            f.Text = "💬 联系客服";
            f.Size = new Size(400, 580);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.BackColor = Color.White;

            int w = f.ClientSize.Width;

            // 客服名称
            var lblName = new Label {
                Text = "客服~阿林",
                Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(43, 43, 43),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 15), Size = new Size(w, 30)
            };
            f.Controls.Add(lblName);

            var lblLoc = new Label {
                Text = "示例省 · 示例市",
                Font = new Font("Microsoft YaHei UI", 10F),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 48), Size = new Size(w, 22)
            };
            f.Controls.Add(lblLoc);

            // 二维码区域
            int qrSize = 240;
            // A missing resource leaves the space where the image would be empty; the labels below
            // keep their fixed offsets.
            try {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream("Loader.qrcode_contact.jpg")) {
                    if (stream != null) {
                        // A copy, since an image read from a stream needs the stream, which the
                        // using block closes.
                        Image img;
                        using (var src = Image.FromStream(stream)) img = new Bitmap(src);
                        var pic = new PictureBox {
                            Image = img,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            Size = new Size(qrSize, qrSize),
                            Location = new Point((w - qrSize) / 2, 78),
                            BorderStyle = BorderStyle.FixedSingle
                        };
                        f.Controls.Add(pic);
                        f.FormClosed += (s2, ev2) => img.Dispose();
                    }
                }
            } catch { }

            // 提示文案
            var lblQrTip = new Label {
                Text = "扫一扫上面的二维码图案，加我为好友",
                Font = new Font("Microsoft YaHei UI", 9.5F),
                ForeColor = BrandColors.TextLight,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 78 + qrSize + 8), Size = new Size(w, 22)
            };
            f.Controls.Add(lblQrTip);

            // 底部提示
            var lblTips = new Label {
                Text = "• 购买授权 / 获取激活码\n• 使用咨询 / 技术支持\n• 功能定制 / 问题反馈",
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = BrandColors.TextMedium,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 78 + qrSize + 34), Size = new Size(w, 56)
            };
            f.Controls.Add(lblTips);

            // DialogResult.OK and AcceptButton let both a click and Enter close the dialog.
            var btnClose = new Button {
                Text = "关闭", Size = new Size(120, 36),
                Location = new Point((w - 120) / 2, 78 + qrSize + 102),
                DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(192, 57, 43),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            f.Controls.Add(btnClose); f.AcceptButton = btnClose;
            f.ShowDialog(this);
        }
    }

    /// <summary>
    /// Rebuilds the license summary from the hidden info labels, so it shows whatever
    /// FillLicenseInfo wrote last.
    /// </summary>
    private void OnShowLicenseInfo(object sender, EventArgs e) {
        var sb = new StringBuilder();
        sb.AppendLine("机器码：" + _lblMachineId.Text);
        sb.AppendLine("授权状态：" + _lblLicenseStatus.Text);
        sb.AppendLine("到期日期：" + _lblExpiry.Text);
        sb.AppendLine("剩余天数：" + _lblDays.Text);
        sb.AppendLine("已授权快递：" + _lblFeatures.Text);
        sb.AppendLine("服务档次：" + _lblTier.Text);
        sb.AppendLine("试用配额：" + _lblTrial.Text);
        MessageBox.Show(this, sb.ToString(), "🔒 授权信息", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ---------- 授权状态辅助 ----------
    private void AddInfoRow(Control parent, string caption, int x, int y, out Label valueLabel) {
        // Adds an 82-pixel caption and a bold value label 84 pixels to its right. The value label
        // goes back to the caller through out so it can fill it later.
        var cap = new Label {
            Text = caption,
            Location = new Point(x, y),
            Size = new Size(82, 20),
            ForeColor = BrandColors.TextMuted,
            TextAlign = ContentAlignment.MiddleLeft
        };
        parent.Controls.Add(cap);
        valueLabel = new Label {
            Location = new Point(x + 84, y),
            Size = new Size(240, 20),
            Font = new Font("Consolas", 10F, FontStyle.Bold),
            ForeColor = BrandColors.TextDark,
            TextAlign = ContentAlignment.MiddleLeft
        };
        parent.Controls.Add(valueLabel);
    }

    /// <summary>
    /// Fills every license label and then applies three rules in order: disable runs when the trial
    /// is used up, disable almost everything when the license is invalid, and warn when a paid
    /// license has seven days or less left. It runs at startup and after every license change.
    /// </summary>
    private void FillLicenseInfo() {
        _lblMachineId.Text = License.MachineId.GetDisplay();
        // A valid license fills the status, edition, expiry, days, features, tier and trial
        // labels; the else branch sets each of them to a dash.
        if (_lic != null && _lic.Valid) {
            if (_lic.IsTrial) {
                _lblLicenseStatus.Text = "● 试用版";
                _lblLicenseStatus.ForeColor = BrandColors.StatusAmber;
                _lblEdition.Text = "【试用版】";
                _lblEdition.ForeColor = Color.FromArgb(255, 220, 100);
            } else {
                // The paid edition name comes from TierInfo.FromMaxOrders, so the tier is derived
                // from the order cap, not stored on its own.
                var tier = License.TierInfo.FromMaxOrders(_lic.MaxOrders);
                _lblLicenseStatus.Text = "● 已激活（正式版）";
                _lblLicenseStatus.ForeColor = BrandColors.StatusGreen;
                _lblEdition.Text = "【" + tier.Name + "】";
                _lblEdition.ForeColor = Color.FromArgb(255, 220, 100);
            }
            _lblExpiry.Text = _lic.ExpiryDate.ToString("yyyy-MM-dd");
            // Remaining days are coloured by threshold: 7 or fewer orange-red, 8 to 30 dark
            // orange, more than 30 green.
            int days = _lic.RemainingDays;
            _lblDays.Text = days.ToString() + " 天";
            if (days <= 7) _lblDays.ForeColor = Color.OrangeRed;
            else if (days <= 30) _lblDays.ForeColor = Color.DarkOrange;
            else _lblDays.ForeColor = BrandColors.StatusGreen;
            _lblFeatures.Text = DescribeFeatures(_lic.FeatureBits);
            // 档次显示
            if (_lic.IsTrial) {
                _lblTier.Text = "—（试用版）";
                _lblTier.ForeColor = BrandColors.StatusAmber;
            } else {
                var tier = License.TierInfo.FromMaxOrders(_lic.MaxOrders);
                _lblTier.Text = tier.Name + "  ·  " + tier.Description + "  ·  ¥" + tier.Price.ToString() + "/月";
                _lblTier.ForeColor = BrandColors.StatusGreen;
            }
            // 试用配额显示
            if (_lic.IsTrial) {
                var parts = new List<string>();
                // The used/total part appears only when a run cap exists; for example 3 used of 10
                // shows 10 total and 7 remaining. Math.Max keeps the remaining count from going
                // below zero.
                if (_lic.MaxRuns > 0) {
                    int remain = Math.Max(0, _lic.MaxRuns - _lic.RunsUsed);
                    parts.Add("已用 " + _lic.RunsUsed.ToString() + " / 总 " + _lic.MaxRuns.ToString() + " 次（剩余 " + remain.ToString() + "）");
                }
                if (_lic.MaxOrders > 0) {
                    parts.Add("本次订单上限 " + _lic.MaxOrders.ToString() + " 单");
                }
                // If neither a run cap nor an order cap is set, the trial shows no quota limits.
                _lblTrial.Text = parts.Count == 0 ? "无配额限制" : string.Join("    ·    ", parts.ToArray());
                _lblTrial.ForeColor = BrandColors.StatusAmber;
            } else {
                _lblTrial.Text = "—（正式版无限制）";
                _lblTrial.ForeColor = Color.Gray;
            }
        } else {
            _lblLicenseStatus.Text = "● 未激活";
            _lblLicenseStatus.ForeColor = Color.Red;
            _lblExpiry.Text = "—";
            _lblDays.Text = "—";
            _lblFeatures.Text = "—";
            _lblTier.Text = "—";
            _lblTrial.Text = "—";
            _lblEdition.Text = "【未激活】";
            _lblEdition.ForeColor = Color.FromArgb(255, 150, 150);
        }

        // 试用次数用完则禁用比对按钮（但保留激活码按钮可继续激活）
        if (_lic != null && _lic.Valid && _lic.IsTrial && _lic.MaxRuns > 0 && _lic.RunsUsed >= _lic.MaxRuns) {
            // Null checks allow this method to run before every control exists. This block
            // disables the run button but leaves batch runs, the browse buttons and the
            // reactivation button enabled.
            if (btnRun != null) {
                btnRun.Enabled = false;
                btnRun.Text = "试用已用完，点击『更换激活码』升级";
            }
            if (lblStatus != null) {
                lblStatus.Text = "✕  试用次数已用完，点击右上角『🔑 更换激活码』升级为正式版";
                lblStatus.ForeColor = BrandColors.StatusRed;
            }
            if (_lblTrial != null) {
                _lblTrial.ForeColor = BrandColors.StatusRed;
                _lblTrial.Text = _lblTrial.Text + "  ✖ 已耗尽";
            }
        }

        // 授权无效（license.dat 被删除/损坏）→ 禁用全部操作，要求重新激活
        if (_lic == null || !_lic.Valid) {
            // An invalid or missing license disables the run, batch, carrier, browse, recent and
            // template controls. Only the title-bar buttons stay usable, which leaves reactivation
            // as the way forward.
            if (btnRun != null) btnRun.Enabled = false;
            if (cboCarrier != null) cboCarrier.Enabled = false;
            if (btnBrowsePrice != null) btnBrowsePrice.Enabled = false;
            if (btnBrowseOrder != null) btnBrowseOrder.Enabled = false;
            if (btnBrowseBill  != null) btnBrowseBill.Enabled  = false;
            if (btnRecentPrice != null) btnRecentPrice.Enabled = false;
            if (btnRecentOrder != null) btnRecentOrder.Enabled = false;
            if (btnRecentBill  != null) btnRecentBill.Enabled  = false;
            if (btnTemplate != null) btnTemplate.Enabled = false;
            if (btnBatch != null) btnBatch.Enabled = false;
            if (lblStatus != null) {
                lblStatus.Text = "⚠  授权无效，请点击右上角『🔑 更换激活码』进行激活";
                lblStatus.ForeColor = BrandColors.StatusRed;
            }
        }

        // 按授权位初始化：授权位为 1 的可选；为 0 的标记「（未授权）」，选中时弹窗拦截。
        if (_lic != null && _lic.Valid && cboCarrier != null) {
            // Remembers the selection so it can be restored after the items are rebuilt.
            int prevIdx = cboCarrier.SelectedIndex;
            // 只在首次创建 Items 时初始化（避免重复）
            if (cboCarrier.Items.Count == 0) {
                // Bit i of FeatureBits licenses AllCarriers[i]; a clear bit adds a visible suffix
                // to that entry.
                for (int i = 0; i < AppSettings.AllCarriers.Length; i++) {
                    int bit = 1 << i;
                    string display = AppSettings.AllCarriers[i];
                    if ((_lic.FeatureBits & bit) == 0) display += "（未授权）";
                    cboCarrier.Items.Add(display);
                }
                // 注册未授权承运商的选择拦截
                cboCarrier.SelectedIndexChanged += (s, ev) => {
                    // After a reactivation this handler reads the current _lic, because the
                    // closure captures the field, not a copy of the value.
                    if (_lic == null || !_lic.Valid) return;
                    int idx = cboCarrier.SelectedIndex;
                    if (idx >= 0 && idx < AppSettings.AllCarriers.Length) {
                        int bit = 1 << idx;
                        if ((_lic.FeatureBits & bit) == 0) {
                            MessageBox.Show(this,
                                AppSettings.AllCarriers[idx] + " 尚未授权，无法使用。\n" +
                                "请点击右上角『更换激活码』升级。",
                                "未授权承运商", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                };
            }
            // 恢复上一次选中
            if (prevIdx >= 0 && prevIdx < cboCarrier.Items.Count) cboCarrier.SelectedIndex = prevIdx;
            else cboCarrier.SelectedIndex = 0;
        }

        // 授权即将到期状态栏提示（7天内到期）
        if (_lic != null && _lic.Valid && _lic.RemainingDays <= 7 && !_lic.IsTrial) {
            // The expiry warning does not overwrite a status that already reports an exhausted
            // trial or an invalid license, checked through words in the status text.
            if (lblStatus != null && !lblStatus.Text.Contains("耗尽") && !lblStatus.Text.Contains("无效")) {
                lblStatus.Text = string.Format("⚠  授权即将到期，剩余 {0} 天，请及时续费", _lic.RemainingDays);
                lblStatus.ForeColor = BrandColors.StatusAmber;
            }
        }
    }

    /// <summary>
    /// Lists the carriers whose bit is set, in AllCarriers order, joined with " / "; for example
    /// bits 0b101 give entries 0 and 2. A zero byte gives a dash. The loop shifts up to
    /// AllCarriers.Length bits, while the argument is a byte.
    /// </summary>
    private static string DescribeFeatures(byte bits) {
        var allCarriers = AppSettings.AllCarriers;
        var names = new List<string>();
        for (int i = 0; i < allCarriers.Length; i++) {
            if ((bits & (1 << i)) != 0) names.Add(allCarriers[i]);
        }
        if (names.Count == 0) return "—";
        return string.Join(" / ", names.ToArray());
    }


    /// <summary>
    /// Shows fixed tier and price text; nothing here reads the license.
    /// </summary>
    private void OnEditionClick(object sender, EventArgs e) {
        string msg =
            "服务档次说明：\n\n" +
            "【入门档】  ¥199/月\n" +
            "  ≤ 5万单/月，限 3 家承运商\n\n" +
            "【主流档】  ¥299/月\n" +
            "  5-10万单/月，不限次重算\n\n" +
            "【成长档】  ¥399/月\n" +
            "  10-15万单/月，不限承运商扩展\n\n" +
            "【企业档】  ¥599/月\n" +
            "  ≥ 15万单/月，多店铺合并核对\n\n" +
            "透明月费 · 包月不限次 · 不抽成不分润";
        MessageBox.Show(this, msg, "服务档次说明",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Fixed help text for the usage label. It describes the per carrier and folder deduplication
    /// that HasCounted and MarkCounted apply.
    /// </summary>
    private void OnUsageHelpClick(object sender, EventArgs e) {
        string msg =
            "订单数量累计规则：\n\n" +
            "1. 按「承运商 + 订单目录」组合去重\n" +
            "   同一承运商、同一订单目录，本月只计一次\n\n" +
            "2. 跨月自动清零\n" +
            "   每月1日自动重置累计数，重新计数\n\n" +
            "3. 多承运商独立计数\n" +
            "   申通、邮政、韵达等各承运商分别累计\n\n" +
            "4. 重复比对不重复计数\n" +
            "   对相同订单目录多次比对，不会重复扣减配额";
        MessageBox.Show(this, msg, "订单累计规则说明",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>刷新主界面「本月已比对 / 上限」显示，并按使用率改变颜色。</summary>
    private void RefreshUsageDisplay() {
        // Called before the label exists during construction, so the null check returns early in
        // that case.
        if (_lblUsage == null) return;
        try {
            // GetMonthlyTotal takes the secret from SecretXor to read the stored usage; the value
            // is only passed through here.
            byte[] secret = Crypto.SecretXor.GetSecret();
            int used = License.UsageStore.GetMonthlyTotal(secret);
            int limit = License.UsageStore.GetMonthlyLimit(_lic);
            // A limit of zero or less means the license sets no monthly cap, so only the count is
            // shown.
            if (limit <= 0) {
                _lblUsage.Text = "本月已比对：" + used.ToString("N0") + " 单（无上限）";
                _lblUsage.ForeColor = BrandColors.TextHint;
                return;
            }
            _lblUsage.Text = "本月已比对：" + used.ToString("N0") + " / " + limit.ToString("N0") + " 单";
            // Colours by fill level: red at or over the limit, amber from 80 percent (for example
            // 40,000 of 50,000), hint grey below that.
            if (used >= limit) _lblUsage.ForeColor = BrandColors.StatusRed;
            else if (used >= limit * 0.8) _lblUsage.ForeColor = BrandColors.StatusAmber;
            else _lblUsage.ForeColor = BrandColors.TextHint;
        } catch { _lblUsage.Text = ""; }
    }

    // =====================================================================
    // 工具
    // =====================================================================
    private void TryLoadIcon() {
        // Loads the window icon from an embedded resource; if the resource is missing or broken,
        // the default icon stays.
        try {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream("Loader.icon.ico")) {
                if (stream != null) Icon = new Icon(stream);
            }
        } catch { }
    }

    /// <summary>
    /// Kept as a short local alias; EXE-relative files such as specs.json, temp and logs are all
    /// resolved from it.
    /// </summary>
    private static string GetExeDir() => PathHelper.GetExeDir();

    /// <summary>
    /// Picks the order folder. A chosen folder updates the text box, the per-carrier folder map,
    /// the last-used folder and the recent list, and saves all of it.
    /// </summary>
    private void OnBrowseOrderDir(object sender, EventArgs e) {
        // 优先取输入框中已有的路径，若为空则取 EXE 同级目录
        string current = txtOrderDir.Text;
        if (string.IsNullOrEmpty(current) || !Directory.Exists(current))
            current = GetExeDir();

        // An empty result means the picker was dismissed, and nothing is changed.
        string picked = ModernFolderDialog.Show(this, "请选择商家订单文件夹（含各平台订单导出 Excel）", current);
        if (!string.IsNullOrEmpty(picked)) {
            txtOrderDir.Text = picked;
            // 按承运商分别记忆
            var cn = GetCurrentCarrierName();
            // The per-carrier map is skipped when no carrier is selected, but the global last
            // folder and recent list are still updated.
            if (!string.IsNullOrEmpty(cn))
                AppSettings.Instance.CarrierOrderDirs[cn] = picked;
            AppSettings.Instance.LastOrderDir = picked;
            AppSettings.Instance.AddRecentOrderDir(picked);
            AppSettings.Instance.Save();
        }
    }

    /// <summary>
    /// Shared picker for the price and bill workbooks. Which settings it updates depends on which
    /// text box was passed in.
    /// </summary>
    private void BrowseFile(TextBox target, string title) {
        using (var dlg = new OpenFileDialog()) {
            dlg.Title  = title;
            dlg.Filter = "Excel 文件|*.xlsx;*.xls|All Files|*.*";
            // 优先使用输入框已有路径的目录，否则用 EXE 目录
            if (!string.IsNullOrEmpty(target.Text) && File.Exists(target.Text))
                dlg.InitialDirectory = Path.GetDirectoryName(target.Text);
            else
                dlg.InitialDirectory = GetExeDir();
            // Only an OK result writes anything, so cancelling leaves the box and settings
            // unchanged.
            if (dlg.ShowDialog(this) == DialogResult.OK) {
                target.Text = dlg.FileName;
                var cn = GetCurrentCarrierName();
                // target is compared by reference to the two text box fields; any other box would
                // get its text set and nothing saved.
                if (target == txtPriceFile) {
                    AppSettings.Instance.LastPriceFile = dlg.FileName;
                    AppSettings.Instance.AddRecentPriceFile(dlg.FileName);
                    if (!string.IsNullOrEmpty(cn)) AppSettings.Instance.CarrierPriceFiles[cn] = dlg.FileName;
                } else if (target == txtBillFile) {
                    AppSettings.Instance.LastBillFile = dlg.FileName;
                    AppSettings.Instance.AddRecentBillFile(dlg.FileName);
                    if (!string.IsNullOrEmpty(cn)) AppSettings.Instance.CarrierBillFiles[cn] = dlg.FileName;
                }
            }
        }
    }


    /// <summary>
    /// Called on the worker task after every run. Setting a variable to null removes it from this
    /// process's environment.
    /// </summary>
    private static void ClearRuntimeEnvVars() {
        foreach (var name in RuntimeEnvVars) {
            try {
                Environment.SetEnvironmentVariable(name, null);
            } catch { }
        }
    }

    // =====================================================================
    // 模式切换
    // =====================================================================
    private void OnModeChanged(object sender, EventArgs e) {
        // 价格表行仅在价格模式下显示
        if (pnlPriceRow != null) pnlPriceRow.Visible = rdoPrice.Checked;
        // 非价格模式不需要价格表，动态上移已处理订单 & 账单
        if (pnlOrderRow != null && pnlBillRow != null) {
            // Price mode shows the price row, so the order and bill rows move down 32 pixels. For
            // example, with a base of 104 the order row sits at 136 in price mode and at 104
            // otherwise.
            int baseY = _fileRowBaseY;
            if (rdoPrice.Checked) baseY += 32;
            pnlOrderRow.Location = new Point(14, baseY);
            pnlBillRow.Location = new Point(14, baseY + 32);
        }
        if (btnRun != null) {
            // Restores the run button caption for the current mode. OnReactivate also calls this
            // to undo the exhausted-trial caption.
            if (rdoPrice.Checked) btnRun.Text = "▶  开始比对";
            else if (rdoOrder.Checked) btnRun.Text = "▶  开始订单比对";
            else btnRun.Text = "▶  开始重量比对";
        }
    }

    /// <summary>
    /// Weight is not a fallback here: price is returned when neither the order nor the weight
    /// option is checked.
    /// </summary>
    private string GetCurrentMode() {
        if (rdoOrder != null && rdoOrder.Checked) return "order";
        if (rdoWeight != null && rdoWeight.Checked) return "weight";
        return "price";
    }

    // =====================================================================
    // 执行比对 / 取消 / 退出 / 打开结果
    // =====================================================================
    private void OnRun(object sender, EventArgs e) {
        // Kept as a thin wrapper so the button, F5 and the last-analysis click all go through
        // DoRun's validation.
        DoRun();
    }

    /// <summary>
    /// Batch run: checks the order folder, consumes a trial run, skips carrier and folder pairs
    /// already counted this month, checks the monthly cap, sets batch environment variables and
    /// runs the analyzer on the order folder's parent.
    /// </summary>
    private void OnBatchRun(object sender, EventArgs e) {
        if (_running) return;
        // Only the order folder is required; the analyzer looks for carrier bills under its parent
        // folder.
        string dir = (txtOrderDir.Text ?? "").Trim();
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
            MessageBox.Show(this, "请先选择有效的商家订单文件夹。\n\n全部分析将从订单目录的上级目录自动探测所有承运商账单。",
                "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // 批量模式也消耗一次试用额度，防止反复点批量绕过限制
        var verified = License.LicenseGate.ConsumeRunIfTrial();
        // ConsumeRunIfTrial both checks and uses up a trial run before anything starts, so
        // repeated batch clicks count like single runs.
        if (!verified.Valid) {
            if (verified.Error == License.LicenseError.TrialExhausted) {
                MessageBox.Show(this, verified.ErrorMsg + Environment.NewLine + Environment.NewLine
                    + "试用版本到此结束，感谢您的体验。" + Environment.NewLine
                    + "请联系销售获取正式激活码以解除限制。",
                    "试用次数已用完", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                // Unlike DoRun, an exhausted trial here also disables the batch button.
                btnRun.Enabled = false;
                btnBatch.Enabled = false;
            } else {
                MessageBox.Show(this, "授权校验失败：" + verified.ErrorMsg, "授权异常",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            return;
        }

        // Adopts the updated result so the labels show the new run count right away.
        _lic = verified;
        FillLicenseInfo();
        RefreshUsageDisplay();
        // Passes the license features and caps to the analyzer through environment variables
        // before it starts.
        Loader.Analyzer.PropagateLicenseEnv(_lic);

        // 从订单目录的上级目录开始探测所有承运商账单
        string baseDir = dir;
        // A root folder has no parent, in which case the order folder itself is scanned.
        var parentDir = Directory.GetParent(baseDir);
        if (parentDir != null) baseDir = parentDir.FullName;

        // ①过滤未授权承运商 ②过滤当月已累计过的承运商+目录（避免重复计数白耗本月配额）
        byte bits = _lic.FeatureBits;
        // Position i in this list must match bit i of FeatureBits, the same mapping AllCarriers
        // uses elsewhere in this file.
        string[] carrierNames = new[] { "申通", "邮政", "韵达", "极兔", "中通", "圆通", "顺丰", "京东" };
        var skipCarriers = new List<string>();
        // Only licensed carriers are checked; a licensed carrier already counted for this folder
        // this month is added to the skip list.
        for (int i = 0; i < carrierNames.Length; i++) {
            if ((bits & (1 << i)) != 0) {
                // 当月已计过的承运商跳过
                if (License.UsageStore.HasCounted(carrierNames[i], dir)) {
                    skipCarriers.Add(carrierNames[i]);
                }
            }
        }
        // 通过环境变量传递给分析器，批量模式中跳过这些承运商的订单计数
        Environment.SetEnvironmentVariable("EE_BATCH_COUNTED_CARRIERS",
            skipCarriers.Count > 0 ? string.Join(",", skipCarriers) : "");

        // 批量月度配额预检查：若本月已达上限，前置拦截
        byte[] secret = Crypto.SecretXor.GetSecret();
        // The cap check uses the same secret-backed monthly total as the usage label.
        int monthlyUsed = License.UsageStore.GetMonthlyTotal(secret);
        int monthlyLimit = License.UsageStore.GetMonthlyLimit(_lic);
        int pendingCarriers = 0;
        // Counts licensed carriers that are not skipped. When every licensed one is already
        // counted, the cap check below is bypassed, because nothing new would be booked.
        for (int i = 0; i < carrierNames.Length; i++) {
            if ((bits & (1 << i)) != 0 && !skipCarriers.Contains(carrierNames[i]))
                pendingCarriers++;
        }
        // Stops only when new orders could be booked, a cap exists and the month's total has
        // already reached it.
        if (pendingCarriers > 0 && monthlyLimit > 0 && monthlyUsed >= monthlyLimit) {
            MessageBox.Show(this,
                string.Format("本月订单配额已用完（{0:N0} / {1:N0}）\n\n请联系销售升级档次以获取更多配额。", monthlyUsed, monthlyLimit),
                "月度配额已达上限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // EE_BATCH and NO_WAIT stay set after the run, since ClearRuntimeEnvVars removes EE_BATCH
        // but not NO_WAIT.
        Environment.SetEnvironmentVariable("EE_BATCH", "1");
        Environment.SetEnvironmentVariable("NO_WAIT", "1");
        // Rounds AnalysisTimeout up to whole multiples of 60; for example 90 gives 2 and 120 gives
        // 2.
        Environment.SetEnvironmentVariable("EE_MAX_RUN_MIN", ((AppSettings.Instance.AnalysisTimeout + 59) / 60).ToString());
        // Removes single-run parameters left from an earlier run so the batch analyzer does not
        // take them up.
        Environment.SetEnvironmentVariable("EE_MODE", null);
        Environment.SetEnvironmentVariable("EE_CARRIER", null);
        Environment.SetEnvironmentVariable("EE_BILL_FILE", null);
        Environment.SetEnvironmentVariable("EE_ORDER_DIR", null);
        Environment.SetEnvironmentVariable("EE_PRICE_FILE", null);
        Environment.SetEnvironmentVariable("EE_SKIP_CARRIERS", null);
        Environment.SetEnvironmentVariable("EE_QUICK_CHECK", null);
        // Saving here keeps settings changed before the run on disk even if the run crashes the
        // process.
        AppSettings.Instance.Save();

        // 通过 Analyzer 内部静态方法直接运行
        string[] args = new[] { baseDir };
        // Set before SetUIRunningState so OnRunFinished books orders to the batch bucket.
        _isBatchRun = true;
        SetUIRunningState(true);
        SetStatus("正在全部分析…");
        AppendLog("============================================================");
        AppendLog("[Loader] 全部分析（批量模式）");
        AppendLog("[Loader] 基础目录：" + baseDir);
        AppendLog("[Loader] 开始时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        AppendLog("============================================================");

        // A new source per run; OnRunFinished disposes it.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The analyzer runs off the UI thread. Its output and the completion both come back
        // through AppendLog and BeginInvoke.
        Task.Run(() => {
            int code;
            try {
                // The same AppendLog serves as both output sinks, so standard and error lines pass
                // through one parser.
                code = Loader.Analyzer.Run(args, true, AppendLog, AppendLog, token);
            } catch (IOException ioEx) {
                // Locked-file errors are detected by the English wording of the IOException
                // message and get a hint to close the open workbook.
                string hint = (ioEx.Message.Contains("being used") || ioEx.Message.Contains("used by another"))
                    ? ioEx.Message + "\n请关闭 Excel 中已打开的账单/价格表文件后重新运行"
                    : ioEx.Message;
                AppendLog("[FATAL] 文件访问异常：" + hint);
                // 10 and 99 are this form's own codes for file-access and unexpected failures;
                // OnRunFinished maps them to hint texts.
                code = 10;
            } catch (Exception ex) { AppendLog("[Loader] 异常：" + ex.Message); code = 99; }
            // Cleared on the worker before completion is posted, so the next run never sees this
            // run's variables.
            ClearRuntimeEnvVars();
            // If the form was disposed or never got a handle, no completion is posted and
            // OnRunFinished does not run.
            if (!this.IsDisposed && this.IsHandleCreated)
                this.BeginInvoke(new Action(() => OnRunFinished(code, "batch")));
        });
    }

    /// <summary>
    /// Shows a popup of recent paths for one row. Choosing an entry only fills the text box; the
    /// choice is not saved as the last path.
    /// </summary>
    private void ShowRecentPaths(Button anchor, string type) {
        var menu = new ContextMenuStrip();
        // Disposing the previous popup keeps one live menu at a time instead of piling up
        // undisposed menus.
        _popupMenu?.Dispose(); _popupMenu = menu;
        menu.Font = new Font("Microsoft YaHei UI", 9F);

        List<string> items;
        switch (type) {
            case "price": items = AppSettings.Instance.RecentPriceFiles; break;
            case "order": items = AppSettings.Instance.RecentOrderDirs; break;
            case "bill":  items = AppSettings.Instance.RecentBillFiles; break;
            // Any type other than the three known ones returns with an empty menu already created.
            default: return;
        }

        // An empty list shows one disabled placeholder and no clear command.
        if (items.Count == 0) {
            menu.Items.Add("(暂无历史记录)");
            menu.Items[0].Enabled = false;
        } else {
            foreach (var p in items) {
                // Each entry shows the file name plus a shortened folder.
                string text = Path.GetFileName(p);
                string dir = "";
                try { dir = Path.GetDirectoryName(p); } catch { }
                if (!string.IsNullOrEmpty(dir)) {
                    string[] parts = dir.Split(new[] { '\\', '/' });
                    // A folder with more than two parts keeps only its last two; for example
                    // C:\work\shop\bills shows as "...\shop\bills".
                    if (parts.Length > 2) dir = "..." + Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar.ToString(), parts, parts.Length - 2, 2);
                    text = text + "  (" + dir + ")";
                }
                var item = menu.Items.Add(text);
                // The full path rides on Tag, so the click handler needs no captured loop
                // variable.
                item.Tag = p;
                item.ToolTipText = p;
                // Setting Text fires TextChanged, which updates the tooltip and the validity
                // colour.
                item.Click += (s, ev) => {
                    string path = (string)((ToolStripMenuItem)s).Tag;
                    switch (type) {
                        case "price": txtPriceFile.Text = path; break;
                        case "order": txtOrderDir.Text = path; break;
                        case "bill":  txtBillFile.Text = path; break;
                    }
                };
            }
            menu.Items.Add(new ToolStripSeparator());
            var clear = menu.Items.Add("清空历史");
            clear.Click += (s, ev) => {
                // items is the settings list itself, so clearing it empties the stored history
                // before Save writes it.
                items.Clear();
                AppSettings.Instance.Save();
            };
        }

        // Opens the popup just below the anchor button's lower-left corner.
        var pt = anchor.PointToScreen(new Point(0, anchor.Height));
        menu.Show(pt);
    }

    /// <summary>
    /// Builds the template menu: a save command, then one entry per saved template and a confirmed
    /// clear-all, or a disabled placeholder when none exist.
    /// </summary>
    private void OnTemplateClick(object sender, EventArgs e) {
        if (_running) return;
        var menu = new ContextMenuStrip();
        _popupMenu?.Dispose(); _popupMenu = menu;
        menu.Font = new Font("Microsoft YaHei UI", 9F);

        var saveItem = menu.Items.Add("📁  保存当前路径为模板…");
        saveItem.Click += (s, ev) => OnSaveTemplate();
        menu.Items.Add(new ToolStripSeparator());

        var templates = AppSettings.Instance.Templates;
        if (templates.Count == 0) {
            var emptyItem = menu.Items.Add("(暂无保存的模板)");
            emptyItem.Enabled = false;
        } else {
            // Menu order follows the Templates collection's enumeration order.
            foreach (var entry in templates) {
                var item = menu.Items.Add(entry.Key);
                item.Tag = entry.Key;
                // Tag carries the template name so the handler loads the entry that was clicked.
                item.Click += (s, ev) => OnLoadTemplate((string)((ToolStripMenuItem)s).Tag);
            }
            menu.Items.Add(new ToolStripSeparator());
            var clearItem = menu.Items.Add("清空所有模板");
            // Clearing asks for confirmation first, because it removes every template at once.
            clearItem.Click += (s, ev) => {
                if (MessageBox.Show(this, "确定清空所有已保存的模板？", "确认",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) {
                    AppSettings.Instance.Templates.Clear();
                    AppSettings.Instance.Save();
                }
            };
        }

        var pt = btnTemplate.PointToScreen(new Point(0, btnTemplate.Height));
        menu.Show(pt);
    }

    /// <summary>
    /// Saves the three current paths under a name the user types. Only the order folder is
    /// required; the price and bill parts may be empty.
    /// </summary>
    private void OnSaveTemplate() {
        string price = (txtPriceFile.Text ?? "").Trim();
        string order = (txtOrderDir.Text ?? "").Trim();
        string bill  = (txtBillFile.Text ?? "").Trim();
        // An empty order folder stops the save before the name dialog appears.
        if (string.IsNullOrEmpty(order)) {
            MessageBox.Show(this, "请至少选择商家订单目录后再保存模板。", "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using (var f = new Form()) {
            f.Text = "保存模板";
            f.Size = new Size(360, 160);
            f.StartPosition = FormStartPosition.CenterParent;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;

            var lblName = new Label { Text = "模板名称：", Location = new Point(15, 15), AutoSize = true };
            f.Controls.Add(lblName);
            var txtName = new TextBox { Location = new Point(80, 12), Size = new Size(250, 24) };
            f.Controls.Add(txtName);

            var btnOk = new Button { Text = "保存", DialogResult = DialogResult.OK,
                Location = new Point(170, 50), Size = new Size(80, 30) };
            f.Controls.Add(btnOk);
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel,
                Location = new Point(260, 50), Size = new Size(80, 30) };
            f.Controls.Add(btnCancel);
            f.AcceptButton = btnOk; f.CancelButton = btnCancel;

            // Cancel or closing the name dialog saves nothing.
            if (f.ShowDialog(this) == DialogResult.OK) {
                string name = txtName.Text.Trim();
                if (string.IsNullOrEmpty(name)) {
                    MessageBox.Show(this, "请输入模板名称。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // An existing name is overwritten only after a Yes answer.
                if (AppSettings.Instance.Templates.ContainsKey(name)) {
                    var r = MessageBox.Show(this, "模板「" + name + "」已存在，是否覆盖？", "模板重复",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r != DialogResult.Yes) return;
                }
                // Stored as "price|order|bill", which OnLoadTemplate splits on the same separator.
                string v = price + "|" + order + "|" + bill;
                AppSettings.Instance.Templates[name] = v;
                AppSettings.Instance.Save();
            }
        }
    }

    /// <summary>
    /// Loads a named template into the three boxes. Unknown names and values with fewer than three
    /// parts are ignored.
    /// </summary>
    private void OnLoadTemplate(string name) {
        var templates = AppSettings.Instance.Templates;
        string val;
        if (!templates.TryGetValue(name, out val)) return;

        // A limit of 3 keeps any further separators inside the bill part instead of splitting it
        // again.
        string[] parts = val.Split(new[] { '|' }, 3);
        if (parts.Length < 3) return;
        txtPriceFile.Text = parts[0];
        txtOrderDir.Text   = parts[1];
        txtBillFile.Text   = parts[2];
    }

    /// <summary>
    /// Switches the UI between idle and running. Entering the running state also resets every
    /// per-run collection and counter, so results never mix between runs.
    /// </summary>
    private void SetUIRunningState(bool running) {
        _running = running;
        btnRun.Enabled = !running;
        btnBatch.Enabled = !running;
        btnCancel.Enabled = running;
        btnExit.Enabled = !running;
        cboCarrier.Enabled = !running;
        btnBrowsePrice.Enabled = !running;
        btnBrowseOrder.Enabled = !running;
        btnBrowseBill.Enabled  = !running;
        btnRecentPrice.Enabled = !running;
        btnRecentOrder.Enabled = !running;
        btnRecentBill.Enabled  = !running;
        btnTemplate.Enabled = !running;
        // The bar resets to zero both when a run starts and before OnRunFinished sets it to 100.
        prgBar.Value = 0;

        // Only the start of a run resets the state below; finishing keeps _lastRunDir and the spec
        // collections for the result handling that follows.
        if (running) {
            // 让取消按钮在比对期间醒目显示
            btnCancel.BackColor = Color.White;
            btnCancel.ForeColor = BrandRed;
            btnCancel.FlatAppearance.BorderColor = BrandRed;
            btnCancel.Cursor = Cursors.Hand;
            _lastRunDir = "";
            _ordersUsedThisRun = 0;
            _summaryLines.Clear();
            _missingSpecs.Clear();
            _diffSpecs.Clear(); _diffSpecMarks.Clear();
        }
    }

    /// <summary>
    /// Single run: checks the inputs for the chosen mode, consumes a trial run, checks the monthly
    /// cap, sets the analyzer's environment variables and starts Analyzer.Run on a worker task.
    /// </summary>
    private void DoRun() {
        if (_running) return;
        string modeKey = GetCurrentMode();
        // The raw item text is kept here, including any unlicensed suffix; carrierName below
        // strips it for usage bookkeeping.
        string carrier     = (cboCarrier.SelectedItem ?? "").ToString();
        string billPath    = (txtBillFile.Text  ?? "").Trim();
        string orderDir    = (txtOrderDir.Text  ?? "").Trim();
        string pricePath   = (txtPriceFile.Text ?? "").Trim();

        if (string.IsNullOrEmpty(carrier)) {
            MessageBox.Show(this, "请选择一家快递公司。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (string.IsNullOrEmpty(billPath) || !File.Exists(billPath)) {
            MessageBox.Show(this, "请选择有效的快递账单文件（.xlsx）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The order folder is checked when the mode is not price, or when a folder was typed in
        // price mode. An empty folder in price mode is caught by the next check.
        if (modeKey != "price" || !string.IsNullOrEmpty(orderDir)) {
            // 非价格模式：或者价格模式中填了订单目录时检查
            if (string.IsNullOrEmpty(orderDir) || !Directory.Exists(orderDir)) {
                MessageBox.Show(this, "请选择有效的商家订单文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // Price mode also requires an order folder, so every mode needs one.
        if (modeKey == "price" && string.IsNullOrEmpty(orderDir)) {
            MessageBox.Show(this, "价格比对模式需要商家订单文件夹。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (modeKey == "price" && (string.IsNullOrEmpty(pricePath) || !File.Exists(pricePath))) {
            MessageBox.Show(this, "价格比对模式需要价格表文件，请选择。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // 试用次数消耗：每次比对如果落在试用版则 +1。
        // 这是防止克隆虚拟机无限刷试用的核心防护，必须在运行前完成。
        var verifiedRun = License.LicenseGate.ConsumeRunIfTrial();
        // ConsumeRunIfTrial is called only after the inputs are valid, so a validation prompt
        // never uses up a trial run.
        if (!verifiedRun.Valid) {
            if (verifiedRun.Error == License.LicenseError.TrialExhausted) {
                MessageBox.Show(this,
                    verifiedRun.ErrorMsg + Environment.NewLine + Environment.NewLine
                    + "试用版本到此结束，感谢您的体验。" + Environment.NewLine
                    + "请联系销售获取正式激活码以解除限制。",
                    "试用次数已用完", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                // Only the run button is disabled here; FillLicenseInfo and OnRunFinished also
                // react to the exhausted count.
                btnRun.Enabled = false;
            } else {
                MessageBox.Show(this, "授权校验失败：" + verifiedRun.ErrorMsg, "授权异常",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            return;
        }
        // 同步内部 _lic（试用版已消耗一次试用计数）
        _lic = verifiedRun;
        // Refreshes the labels so the trial count shown already includes this run.
        FillLicenseInfo();

        RefreshUsageDisplay();

        // 环境变量同步真实授权状态（FeatureBits + MaxOrders）到分析器
        Loader.Analyzer.PropagateLicenseEnv(verifiedRun);

        // Removing the unlicensed suffix makes the usage key the plain carrier name.
        string carrierName = carrier.Replace("（未授权）", "");
        // 仅记录是否是重复文件夹，实际消耗在运行结束后决定
        bool alreadyCounted = License.UsageStore.HasCounted(carrierName, orderDir);
        // Stored for OnRunFinished, which books usage only for folders not counted yet.
        _alreadyCounted = alreadyCounted;

        // 月度订单配额预检查（仅对新增保存生效，重复比对若未超限不影响）
        byte[] secret = Crypto.SecretXor.GetSecret();
        // The cap is checked only for new carrier and folder pairs; repeating a counted pair this
        // month is always allowed.
        int monthlyUsed = License.UsageStore.GetMonthlyTotal(secret);
        int monthlyLimit = License.UsageStore.GetMonthlyLimit(_lic);
        if (!alreadyCounted && monthlyLimit > 0 && monthlyUsed >= monthlyLimit) {
            MessageBox.Show(this,
                string.Format("本月订单配额已用完（{0:N0} / {1:N0}）\n\n请联系销售升级档次以获取更多配额。", monthlyUsed, monthlyLimit),
                "月度配额已达上限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // A repeated pair passes 0 as the month's usage so that this run does not count toward the
        // cap again.
        Environment.SetEnvironmentVariable("EE_MONTHLY_USED", alreadyCounted ? "0" : monthlyUsed.ToString());
        Environment.SetEnvironmentVariable("EE_MODE",       modeKey);
        Environment.SetEnvironmentVariable("EE_CARRIER",    carrier);
        Environment.SetEnvironmentVariable("EE_BILL_FILE",  billPath);
        Environment.SetEnvironmentVariable("EE_ORDER_DIR",  orderDir);
        // 价格模式选择了价格表就透传过去；其他模式不需要价格表
        Environment.SetEnvironmentVariable("EE_PRICE_FILE", modeKey == "price" ? pricePath : null);
        // NO_WAIT and EE_MAX_RUN_MIN are set on every run and are not cleared afterwards.
        Environment.SetEnvironmentVariable("NO_WAIT", "1");
        Environment.SetEnvironmentVariable("EE_MAX_RUN_MIN", ((AppSettings.Instance.AnalysisTimeout + 59) / 60).ToString());
        // Clears batch-only options left over from a previous run.
        Environment.SetEnvironmentVariable("EE_SKIP_CARRIERS", null);
        Environment.SetEnvironmentVariable("EE_QUICK_CHECK", null);
        AppSettings.Instance.Save();

        // 通过 Analyzer 内部静态方法直接运行
        string exeDir = GetExeDir();
        // A single run passes the EXE folder as the analyzer's base argument, while a batch run
        // passes the order folder's parent.
        string[] args = new[] { exeDir };
        SetUIRunningState(true);
        // Maps the mode key to the label used in the status bar, the log header and the finish
        // message.
        string modeLabel = modeKey == "price" ? "价格比对" : (modeKey == "order" ? "订单比对" : "重量比对");
        SetStatus("正在" + modeLabel + "…");
        AppendLog("============================================================");
        AppendLog("[Loader] " + modeLabel + "：" + carrier);
        AppendLog("[Loader] 账单：" + billPath);
        AppendLog("[Loader] 订单目录：" + orderDir);
        if (modeKey == "price") AppendLog("[Loader] 价格表：" + pricePath);
        AppendLog("[Loader] 开始时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // A trial run logs its number; RunsUsed already includes this run at this point.
        if (_lic != null && _lic.IsTrial && _lic.MaxRuns > 0) {
            AppendLog("[Loader] 试用版：本次为第 " + _lic.RunsUsed.ToString() + " / " + _lic.MaxRuns.ToString() + " 次运行");
        }
        AppendLog("============================================================");

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Copied into a local so the completion callback reports the mode the run started with.
        string currentMode = modeKey;
        Task.Run(() => {
            int code;
            try {
                code = Loader.Analyzer.Run(args, true, AppendLog, AppendLog, token);
            } catch (IOException ioEx) {
                string hint = (ioEx.Message.Contains("being used") || ioEx.Message.Contains("used by another"))
                    ? ioEx.Message + "\n请关闭 Excel 中已打开的账单/价格表文件后重新运行"
                    : ioEx.Message;
                AppendLog("[FATAL] 文件访问异常：" + hint);
                code = 10;
            } catch (Exception ex) { AppendLog("[Loader] 异常：" + ex.Message); code = 99; }
            ClearRuntimeEnvVars();
            if (!this.IsDisposed && this.IsHandleCreated)
                this.BeginInvoke(new Action(() => OnRunFinished(code, currentMode)));
        });
    }

    /// <summary>
    /// Runs on the UI thread after every run. It flushes the log, restores the idle UI, books the
    /// reported orders, reports success, cancellation or failure, offers the spec imports, and
    /// records the last analysis in settings.
    /// </summary>
    private void OnRunFinished(int code, string mode) {
        // 先刷掉日志缓冲，防止丢最后一批日志
        FlushLogBuffer();
        // The buffered lines must be flushed before the finish banner so it lands after the run's
        // last output.
        SetUIRunningState(false);
        btnCancel.Text = "✕  取消";
        prgBar.Value = 100;
        // RunModal returns this value after the window closes.
        _lastExitCode = code; // 保存退出码供 RunModal 返回

        // 试用次数已用完：禁用比对按钮
        if (_lic != null && _lic.Valid && _lic.IsTrial && _lic.MaxRuns > 0 && _lic.RunsUsed >= _lic.MaxRuns) {
            // Repeats the exhausted-trial check, since SetUIRunningState(false) has just
            // re-enabled the run button.
            btnRun.Enabled = false;
            btnRun.Text = "试用次数已用完";
        }

        // Batch gets its own label, because its mode key is "batch" rather than a comparison mode.
        string modeLabel = mode == "price" ? "价格比对" : (mode == "order" ? "订单比对" : (mode == "batch" ? "全部分析" : "重量比对"));
        AppendLog("============================================================");
        AppendLog("[Loader] 结束时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                  + "  退出码=" + code.ToString());
        AppendLog("============================================================");

        // 配额计数在收到分析器上报的订单数后才消耗
        if (_ordersUsedThisRun > 0) {
            // Failures while booking usage are ignored so the result dialogs still appear.
            try {
                byte[] secret2 = Crypto.SecretXor.GetSecret();
                // Batch totals go to a combined bucket under a fixed label, and no folder is
                // marked counted.
                if (_isBatchRun) {
                    // 批量模式：这里把总订单数记到汇总桶，用于总量显示；不写 counted_keys
                    License.UsageStore.AddOrders("批量分析", _ordersUsedThisRun, secret2);
                } else if (!_alreadyCounted) {
                    // Carrier and folder are read from the controls at finish time, not from
                    // values captured when the run started.
                    string carrierName2 = (cboCarrier.SelectedItem ?? "").ToString().Replace("（未授权）", "");
                    string orderDir2 = (txtOrderDir.Text ?? "").Trim();
                    License.UsageStore.MarkCounted(carrierName2, orderDir2);
                    License.UsageStore.AddOrders(carrierName2, _ordersUsedThisRun, secret2);
                    // Setting the flag prevents a double booking if this method is reached again
                    // before the next DoRun resets it.
                    _alreadyCounted = true; // 再次点击比对时同一文件夹不会重复计数
                }
            } catch { }
            RefreshUsageDisplay();
        }

        // Exit code 0 is success, 130 is cancellation, and every other code is a failure.
        if (code == 0) {
            prgBar.Value = 100;
            if (lblProgress != null) lblProgress.Text = "✅ 完成";
            SetStatus(modeLabel + "完成。");
            // 批量模式：声音提醒 + 跳过单家报表自动打开
            if (mode != "batch") {
                // A batch run produces several reports, so only single runs try to open one
                // automatically.
                TryAutoOpenReport();
            }
            // 组装摘要
            string finishMsg = modeLabel + "已完成！";
            if (_summaryLines.Count > 0) {
                finishMsg += "\n\n";
                foreach (string raw in _summaryLines) {
                    string cleaned = raw.Trim();
                    // Removes ANSI colour sequences such as ESC[31m from the summary lines before
                    // they go into the message box.
                    cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\x1B\[[0-9;]*m", "");
                    finishMsg += cleaned + "\n";
                }
            } else {
                string extra = AppSettings.Instance.AutoOpenReport ? "报表已自动打开。" : "";
                if (!string.IsNullOrEmpty(extra)) finishMsg += "\n" + extra;
            }
            // A sound marks the end of a batch run, which can take a long time.
            if (mode == "batch") System.Media.SystemSounds.Asterisk.Play();
            MessageBox.Show(this, finishMsg.Trim(), "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // At most one import prompt is shown: difference specs take priority over missing
            // specs.
            if (_diffSpecs.Count > 0) PromptImportDiffSpecs();
            else if (_missingSpecs.Count > 0) PromptImportMissingSpecs();
        } else if (code == 130) {
            // Cancellation shows no dialog, only a status update.
            if (lblProgress != null) lblProgress.Text = "";
            SetStatus("已取消。");
        } else {
            if (lblProgress != null) lblProgress.Text = "";
            // _lastStage comes from the most recent "[STAGE] " line, so the message names the step
            // that was running when it failed.
            string stageTag = string.IsNullOrEmpty(_lastStage) ? "" : "（失败阶段：" + _lastStage + "）";
            string causeHint;
            // Codes 10 and 99 are set by this form's worker; the others come from Analyzer.Run.
            switch (code) {
                case 1: causeHint = "业务逻辑错误，请查看日志中的 [FATAL] 或 [ERROR] 信息"; break;
                case 2: causeHint = "当前承运商未授权，请检查激活码权限"; break;
                case 10: causeHint = "文件被占用，请关闭 Excel 中已打开的账单/价格表文件后重新运行"; break;
                case 99: causeHint = "程序内部异常，请尝试重新运行"; break;
                case 124: causeHint = "子进程超时被强制终止，可能账单数据量过大"; break;
                case 130: causeHint = "用户手动取消"; break;
                default: causeHint = "未知错误(码=" + code.ToString() + ")，请导出日志发送给客服"; break;
            }
            SetStatus(modeLabel + "失败" + stageTag);
            // 一般错误经 [FATAL] 日志行提示，避免重复弹窗
            if (code != 0 && code != 130 && code != 124 && code != 2) {
                // Codes other than 2 and 124 are reported as a "[FATAL] " line, and AppendLog's
                // fatal branch shows that line in an error dialog. Codes 2 and 124 get the direct
                // dialog in the else branch.
                AppendLog(string.Format("[FATAL] 子进程异常退出，退出码={0}{1}。\n可能原因：{2}",
                    code,
                    string.IsNullOrEmpty(_lastStage) ? "" : "，失败阶段：" + _lastStage,
                    causeHint));
            } else {
                // Reached only for codes 2 and 124, because 0 and 130 never enter this branch.
                MessageBox.Show(this, modeLabel + "失败，退出码 " + code.ToString() + "。" + stageTag
                    + "\n\n可能原因：" + causeHint,
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Per-run flags and the token source are reset on every exit path so the next run starts
        // clean.
        _isBatchRun = false;
        if (_cts != null) {
            _cts.Dispose();
            _cts = null;
        }

        // 记录上次分析
        string result = code == 0 ? (modeLabel + "完成") : (code == 130 ? "已取消" : "失败(退出码" + code.ToString() + ")");
        // The last-analysis record is saved on every result, including cancellation and failure.
        AppSettings.Instance.LastAnalysisTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // The recorded folder is always the EXE-relative temp folder, not the specific run folder.
        AppSettings.Instance.LastAnalysisFolder = Path.Combine(GetExeDir(), "temp");
        AppSettings.Instance.LastAnalysisResult = result;
        AppSettings.Instance.Save();
        RefreshLastAnalysis();
    }

    /// <summary>
    /// Requests cancellation only. The run ends when the analyzer returns, and OnRunFinished then
    /// resets the button text.
    /// </summary>
    private void OnCancel(object sender, EventArgs e) {
        if (!_running || _cts == null) return;
        btnCancel.Text = "⏳  正在取消…";
        btnCancel.Enabled = false;
        btnCancel.ForeColor = BrandColors.StatusRunning;
        SetStatus("正在取消，请等待子进程退出…");
        AppendLog("[Loader] 用户请求取消…");
        // Cancelling a token that was already disposed throws; the exception is ignored.
        try { _cts.Cancel(); } catch { }
    }

    /// <summary>
    /// Close goes through OnFormClosing, and the exit button is disabled while a run is active.
    /// </summary>
    private void OnExit(object sender, EventArgs e) {
        Close();
    }

    // =====================================================================
    // 一键更换激活码
    // - 先确认，再弹出「更换激活码」窗口
    // - 校验通过：刷新授权状态，按需恢复比对界面
    // - 校验失败：恢复原激活码，并显示错误提示
    // =====================================================================
    private void OnReactivate(object sender, EventArgs e) {
        // Replaces the stored license: saves the new code, verifies it, and puts the old code back
        // if verification fails or throws. Blocked while a run is active.
        if (_running) {
            MessageBox.Show(this, "比对正在进行中，请等待完成后再更换激活码。",
                "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // 外面加一层确认框，避免误点
        var confirm = MessageBox.Show(this,
            "更换激活码会用新码覆盖当前授权。" + Environment.NewLine + Environment.NewLine +
            "· 试用版换为正式版后将解除次数与订单上限。" + Environment.NewLine +
            "· 如新码无效，会自动保留原激活码。" + Environment.NewLine + Environment.NewLine +
            "是否继续？",
            "更换激活码", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (confirm != DialogResult.OK) return;

        string newCode;
        // Returns false when the user cancels the activation dialog; a blank code is also ignored.
        if (!ActivationForm.RunModal(out newCode)) return;
        if (string.IsNullOrWhiteSpace(newCode)) return;

        // 先备份原激活码（防止写入新码后校验失败、原授权丢失）
        string old = License.LicenseStore.LoadLicense();
        // The old code was loaded before the new one is saved, so a rollback can restore it.
        try {
            // 写入新激活码后必须重新校验，校验失败立即回滚
            License.LicenseStore.SaveLicense(newCode);
            // Verify reads the license just saved, so the new code is checked as stored.
            var verification = License.LicenseGate.Verify();
            if (!verification.Valid) {
                // If no old code existed, clearing the store leaves the product without a license
                // rather than keeping an invalid code.
                if (!string.IsNullOrEmpty(old)) License.LicenseStore.SaveLicense(old);
                else License.LicenseStore.ClearLicense();
                MessageBox.Show(this, "激活码无效：" + verification.ErrorMsg
                    + Environment.NewLine + Environment.NewLine + "已恢复原激活码。",
                    "更换失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The new result replaces _lic before any UI refresh reads it.
            _lic = verification;
            // 同步环境变量供后续分析使用
            Loader.Analyzer.PropagateLicenseEnv(verification);
            // 如果新码为试用模式且试用已用完，保持比对界面禁用
            bool trialStillExhausted = verification.IsTrial
                && verification.MaxRuns > 0
                && verification.RunsUsed >= verification.MaxRuns;
            // Re-enables the controls FillLicenseInfo may have disabled, unless the new code is a
            // trial that is already used up. The batch button is not re-enabled here.
            if (!trialStillExhausted) {
                // OnModeChanged restores the mode-specific run button caption that the
                // exhausted-trial state replaced.
                if (btnRun != null) { btnRun.Enabled = true; OnModeChanged(null, EventArgs.Empty); }
                if (cboCarrier != null) cboCarrier.Enabled = true;
                if (btnBrowsePrice != null) btnBrowsePrice.Enabled = true;
                if (btnBrowseOrder != null) btnBrowseOrder.Enabled = true;
                if (btnBrowseBill  != null) btnBrowseBill.Enabled  = true;
                if (btnRecentPrice != null) btnRecentPrice.Enabled = true;
                if (btnRecentOrder != null) btnRecentOrder.Enabled = true;
                if (btnRecentBill  != null) btnRecentBill.Enabled  = true;
                if (btnTemplate != null) btnTemplate.Enabled = true;
            }
            if (lblStatus != null) {
                lblStatus.Text = "✓  激活成功";
                lblStatus.ForeColor = BrandColors.StatusGreen;
            }
            // 刷新授权信息展示
            FillLicenseInfo();
            // The monthly limit depends on the license, so usage is refreshed after
            // FillLicenseInfo.
            RefreshUsageDisplay();

            string typeStr = verification.IsTrial ? "试用版" : "正式版";
            MessageBox.Show(this,
                "已成功重新激活！" + Environment.NewLine + Environment.NewLine +
                "版本类型：" + typeStr + Environment.NewLine +
                "到期日期：" + verification.ExpiryDate.ToString("yyyy-MM-dd") + Environment.NewLine +
                "剩余天数：" + verification.RemainingDays.ToString() + " 天",
                "激活成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception ex) {
            // 异常回滚：尝试恢复原激活码
            try { if (!string.IsNullOrEmpty(old)) License.LicenseStore.SaveLicense(old); } catch { }
            MessageBox.Show(this, "更换激活码时发生异常：" + ex.Message, "错误",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// During a run, closing needs confirmation; a Yes cancels the token and lets the window close.
    /// Settings are saved on every close that goes ahead.
    /// </summary>
    private void OnFormClosing(object sender, FormClosingEventArgs e) {
        if (_running) {
            var r = MessageBox.Show(this, "比对正在进行中，确定要关闭并终止比对吗？",
                "确认退出", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) {
                // Declining leaves both the run and the window untouched.
                e.Cancel = true;
                return;
            }
            try { if (_cts != null) _cts.Cancel(); } catch { }
        }
        AppSettings.Instance.Save();
    }

    /// <summary>
    /// Log sink for the UI and the analyzer, callable from any thread. Tagged lines are parsed and
    /// most are not shown; fatal and notice lines are written at once; plain lines are batched and
    /// flushed every 150 ms.
    /// </summary>
    private void AppendLog(string line) {
        if (line == null) return;
        if (this.IsDisposed) return;   // 窗体已关闭，丢弃日志
        // A call from the worker is re-posted to the UI thread with BeginInvoke, so the UI-thread
        // ordering of lines matches the order they were posted.
        if (this.InvokeRequired) {
            try {
                // Posting fails once the handle is gone; such lines are dropped without an error.
                this.BeginInvoke(new Action<string>(AppendLog), line);
            } catch { }
        } else {
            // 进度行格式：[PROGRESS] current/total msg —— 解析后驱动进度条
            if (line.StartsWith("[PROGRESS] ")) {
                // Queued lines are flushed first so text written before the progress line is not
                // displayed after it.
                FlushLogBuffer(); // 先刷缓冲区确保顺序正确
                try {
                    string body = line.Substring("[PROGRESS] ".Length).Trim();
                    // 兼容两种格式：① "6/12 处理账单"（动态计数）② "6/12"
                    string msgText = "";
                    // Matches "current/total" with an optional message, such as "6/12 bills" or
                    // "6/12"; if it does not match, the whole body goes to the status bar.
                    var m = System.Text.RegularExpressions.Regex.Match(body, @"(\d+)/(\d+)\s*(.*)");
                    if (m.Success) {
                        int current = int.Parse(m.Groups[1].Value);
                        int total   = int.Parse(m.Groups[2].Value);
                        msgText = m.Groups[3].Value.Trim();
                        if (total > 0) {
                            // Progress is capped at 99, so only OnRunFinished shows 100; for
                            // example 6/12 gives 50 and 12/12 gives 99. The report stage is capped
                            // further at 90.
                            int v = Math.Min(99, current * 100 / total); // 只有 100% 才算完成
                            // 报表阶段进度封顶于 90%
                            if (msgText.Contains("报表")) v = Math.Min(v, 90);
                            // A total of zero skips the bar update, which also avoids a division
                            // by zero.
                            if (prgBar != null) prgBar.Value = v;
                            if (lblProgress != null) lblProgress.Text = string.IsNullOrEmpty(msgText) ? (v.ToString() + "%") : msgText;
                        }
                    }
                    // Progress lines update the status bar but are not written to the log.
                    string statusText = string.IsNullOrEmpty(msgText) ? body : msgText;
                    SetStatus("正在处理：" + statusText + " …");
                } catch { }
            } else if (line.StartsWith("[BATCH_CARRIER] ")) {
                // Names the carrier currently being processed in a batch run; this line is not
                // logged either.
                string carrierName = line.Substring("[BATCH_CARRIER] ".Length).Trim();
                if (lblProgress != null) lblProgress.Text = "正在分析：" + carrierName;
                SetStatus("批量分析 → " + carrierName + " …");
            } else if (line.StartsWith("[RUN_DIR] ")) {
                // The run folder line is only stored, for opening results later, and is not
                // logged.
                _lastRunDir = line.Substring("[RUN_DIR] ".Length).Trim();
            } else if (line.StartsWith("[ORDERS_USED] ")) {
                int ou;
                // A non-numeric count is ignored and the previous value kept.
                if (int.TryParse(line.Substring("[ORDERS_USED] ".Length).Trim(), out ou)) _ordersUsedThisRun = ou;
            } else if (line.StartsWith("[MISSING_SPEC]\t")) {
                // 格式：[MISSING_SPEC]\t{运单数}\t{估算克重}\t{商品明细}
                string body = line.Substring("[MISSING_SPEC]\t".Length);
                // Fields are count, estimated grams and spec text; three or more are required.
                string[] p = body.Split('\t');
                if (p.Length >= 3) {
                    // A count that is missing or not positive becomes 1, and a negative estimate
                    // becomes 0.
                    int count; int.TryParse(p[0].Trim(), out count); if (count <= 0) count = 1;
                    int est; int.TryParse(p[1].Trim(), out est); if (est < 0) est = 0;
                    string spec = p[2].Trim();
                    // Fields beyond the third are joined back with spaces, so tabs inside the spec
                    // text become spaces.
                    for (int ei = 3; ei < p.Length; ei++) spec = spec + " " + p[ei].Trim();
                    if (!string.IsNullOrEmpty(spec)) {
                        int[] agg;
                        // Repeats of a spec add their counts; the estimate is filled only if no
                        // positive value was stored yet.
                        if (_missingSpecs.TryGetValue(spec, out agg)) {
                            agg[0] += count;
                            if (agg[1] <= 0 && est > 0) agg[1] = est;
                        } else { _missingSpecs[spec] = new int[] { count, est }; }
                    }
                }
            } else if (line.StartsWith("[DIFF_SPEC]\t")) {
                // 格式：[DIFF_SPEC]\t{运单数}\t{估算克重}\t{标记}\t{均差元}\t{商品明细}
                string body = line.Substring("[DIFF_SPEC]\t".Length);
                // Fields are count, grams, mark, average difference in currency units and spec
                // text; five or more are required.
                string[] p = body.Split('\t');
                if (p.Length >= 5) {
                    int count; int.TryParse(p[0].Trim(), out count); if (count <= 0) count = 1;
                    int est; int.TryParse(p[1].Trim(), out est); if (est < 0) est = 0;
                    string mark = p[2].Trim();
                    int avgDiff = 0;
                    double avgD;
                    // The average is stored as rounded cents; for example 3.456 becomes 346. Text
                    // that does not parse leaves 0.
                    if (double.TryParse(p[3].Trim(), out avgD)) avgDiff = (int)Math.Round(avgD * 100);
                    string spec = p[4].Trim();
                    for (int di = 5; di < p.Length; di++) spec = spec + " " + p[di].Trim();
                    if (!string.IsNullOrEmpty(spec)) {
                        int[] agg;
                        // Repeats add to the count and may fill a missing estimate; the average
                        // from the first occurrence is kept.
                        if (_diffSpecs.TryGetValue(spec, out agg)) {
                            agg[0] += count;
                            if (agg[1] <= 0 && est > 0) agg[1] = est;
                        } else { _diffSpecs[spec] = new int[] { count, est, avgDiff }; }
                        // A later non-empty mark replaces an earlier one for the same spec.
                        if (!string.IsNullOrEmpty(mark)) _diffSpecMarks[spec] = mark;
                    }
                }
            } else {
                // Stage lines are remembered for failure messages and still go through the normal
                // buffered path.
                if (line.StartsWith("[STAGE] ")) {
                    // 阶段变化 → 记录当前阶段（该行仍照常写入日志）
                    string stageName = line.Substring("[STAGE] ".Length).Trim();
                    _lastStage = stageName;
                }
                if (line.StartsWith("[FATAL] ")) {
                    // 致命错误 → 立即刷新缓冲（实时可见）+ 弹窗提示
                    FlushLogBuffer();
                    // Fatal lines skip the buffer so they appear right away, before the blocking
                    // dialog opens.
                    AppendLogLine(line);
                    if (_logAutoScroll) {
                        txtLog.SelectionStart = txtLog.TextLength;
                        txtLog.ScrollToCaret();
                    }
                    try {
                        string msg = line.Substring("[FATAL] ".Length).Trim();
                        // The dialog is modal on the UI thread, so further posted log lines wait
                        // until it is closed.
                        MessageBox.Show(this, msg, "出现严重问题", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    } catch { }
                } else if (line.StartsWith("[NOTICE] ")) {
                    // 提示信息 → 状态栏提示（非阻塞）
                    FlushLogBuffer();
                    // Notice lines get a warning-sign prefix, which PickLogColor colours as a
                    // warning, and their text also goes to the status bar.
                    AppendLogLine("⚠ " + line);
                    if (_logAutoScroll) {
                        txtLog.SelectionStart = txtLog.TextLength;
                        txtLog.ScrollToCaret();
                    }
                    try {
                        string msg = line.Substring("[NOTICE] ".Length).Trim();
                        SetStatus(msg);
                    } catch { }
                } else {
                    // Lines containing any of these result keywords are collected for the finish
                    // dialog, and they are still logged.
                    bool isSummary = line.Contains("报表已生成")
                        || line.Contains("====== 完成 ======")
                        || line.Contains("差异运单") || line.Contains("异常运单")
                        || line.Contains("多收金额") || line.Contains("少收金额")
                        || line.Contains("订单总数")  || line.Contains("比对订单");
                    if (isSummary) {
                        _summaryLines.Add(line);
                    }

                    // 日志批量刷新：普通日志行先入队，每 150ms 统一刷一次，
                    // 避免高频直接 AppendText 造成卡顿。
                    if (_logBuf.Count >= 5000) {
                        // Once 5000 lines are waiting, the oldest 1000 are dropped so the queue
                        // cannot grow without bound.
                        for (int i = 0; i < 1000; i++) _logBuf.Dequeue();
                    }
                    _logBuf.Enqueue(line);
                    // The timer is a WinForms timer, so its ticks run on the UI thread just like
                    // this code.
                    if (_logFlushTimer == null) {
                        _logFlushTimer = new System.Windows.Forms.Timer();
                        _logFlushTimer.Interval = 150;
                        _logFlushTimer.Tick += (s, ev) => FlushLogBuffer();
                    }
                    // The running timer is not restarted, so a steady stream of lines still
                    // flushes every 150 ms.
                    if (!_logFlushTimer.Enabled) _logFlushTimer.Start();
                }
            }
        }
    }

    /// <summary>
    /// Writes all queued lines to the log box, each in a colour picked from its prefix, then
    /// scrolls if auto-scroll is on. Also called before ordered or urgent output and at the end of
    /// a run.
    /// </summary>
    private void FlushLogBuffer() {
        // 停止刷新定时器
        if (_logFlushTimer != null) _logFlushTimer.Stop();
        // The timer is stopped even when the queue is empty; the next enqueue starts it again.
        if (_logBuf.Count == 0) return;
        // The queue is copied and cleared before writing, so lines enqueued during the loop wait
        // for the next flush.
        string[] batch = _logBuf.ToArray();
        _logBuf.Clear();

        // Above 102,400 characters, the first half of the text is dropped and a marker line added;
        // for example 120,000 characters leaves the last 60,000. This replaces the whole text, so
        // earlier colours are lost.
        if (txtLog.TextLength > 102400) {
            int cut = txtLog.TextLength / 2;
            txtLog.Text = "[... 早期日志已截断 ...]\r\n" + txtLog.Text.Substring(cut);
        }
        // SuspendLayout and ResumeLayout group the appends into one layout pass.
        txtLog.SuspendLayout();
        for (int i = 0; i < batch.Length; i++) {
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionLength = 0;
            // Colour is applied by placing an empty selection at the end before each append, which
            // is how a RichTextBox colours newly added text.
            txtLog.SelectionColor = PickLogColor(batch[i]);
            txtLog.AppendText(batch[i] + Environment.NewLine);
        }
        // Resetting the selection colour keeps later appends from inheriting the last line's
        // colour.
        txtLog.SelectionColor = LogColorDefault;
        txtLog.ResumeLayout();
        // 自动滚动标志：关闭时停在当前位置回顾日志
        if (_logAutoScroll) {
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }
    }

    // 日志着色：ANSI 已剥成纯文本，仍沿用前缀分类。
    // [FATAL] 弹窗已由上层 [FATAL] 分支处理，这里只做轻量颜色。
    private static readonly Color LogColorError   = BrandColors.LogColorError;
    private static readonly Color LogColorWarn    = BrandColors.LogColorWarn;
    private static readonly Color LogColorStage   = BrandColors.LogColorStage;
    private static readonly Color LogColorDefault = BrandColors.LogColorDefault;

    /// <summary>
    /// Checks run in order and the first match wins: known prefixes, the warning sign, error words
    /// and then warning words; anything else gets the default colour.
    /// </summary>
    private static Color PickLogColor(string line) {
        if (string.IsNullOrEmpty(line)) return LogColorDefault;
        if (line.StartsWith("[FATAL]") || line.StartsWith("[ERROR]")) return LogColorError;
        if (line.StartsWith("[WARN]"))                                 return LogColorWarn;
        if (line.StartsWith("[STAGE]") || line.StartsWith("[PROGRESS]")) return LogColorStage;
        // 兼容 ⚠ 前缀
        if (line.Length > 0 && line[0] == '\u26A0')                    return LogColorWarn;
        // Error words are tested before warning words, so a line containing both is shown as an
        // error.
        if (line.IndexOf("失败", StringComparison.Ordinal) >= 0
            || line.IndexOf("找不到", StringComparison.Ordinal) >= 0
            || line.IndexOf("未找到", StringComparison.Ordinal) >= 0
            || line.IndexOf("不存在", StringComparison.Ordinal) >= 0
            || line.IndexOf("异常", StringComparison.Ordinal) >= 0
            || line.IndexOf("错误", StringComparison.Ordinal) >= 0)   return LogColorError;
        if (line.IndexOf("跳过", StringComparison.Ordinal) >= 0
            || line.IndexOf("无法", StringComparison.Ordinal) >= 0
            || line.IndexOf("自动识别为", StringComparison.Ordinal) >= 0) return LogColorWarn;
        return LogColorDefault;
    }

    /// <summary>
    /// Writes one line at once, bypassing the queue, with the same truncation and colouring as
    /// FlushLogBuffer. It does not scroll; callers decide that.
    /// </summary>
    private void AppendLogLine(string line) {
        if (line == null) return;
        if (txtLog.TextLength > 102400) {
            int cut = txtLog.TextLength / 2;
            txtLog.Text = "[... 早期日志已截断 ...]\r\n" + txtLog.Text.Substring(cut);
        }
        txtLog.SelectionStart = txtLog.TextLength;
        txtLog.SelectionLength = 0;
        txtLog.SelectionColor = PickLogColor(line);
        txtLog.AppendText(line + Environment.NewLine);
        txtLog.SelectionColor = LogColorDefault;
    }

    private void SetStatus(string msg) {
        if (this.InvokeRequired) {
            // The status label can only be changed on the UI thread, so calls from the worker are
            // posted there.
            this.BeginInvoke(new Action<string>(SetStatus), msg);
        } else {
            // Keywords are tested in this order, so an error word wins; "正在处理：…失败" shows red, not
            // as running, and "价格比对完成。" shows done. Only the exact text "就绪" counts as ready.
            // Unmatched messages get no icon and a neutral colour.
            if (msg.Contains("失败") || msg.Contains("错误") || msg.Contains("异常")) {
                lblStatus.ForeColor = BrandColors.StatusRed;
                lblStatus.Text = "✕  " + msg;
            } else if (msg.Contains("完成") || msg == "就绪" || msg.Contains("已取消")) {
                lblStatus.ForeColor = BrandColors.StatusGreen;
                lblStatus.Text = "✓  " + msg;
            } else if (msg.Contains("正在") || msg.Contains("处理") || msg.Contains("比对")) {
                lblStatus.ForeColor = BrandColors.StatusRunning;
                lblStatus.Text = "●  " + msg;
            } else {
                lblStatus.ForeColor = BrandColors.TextLight;
                lblStatus.Text = msg;
            }
        }
    }

    /// <summary>
    /// Opens the run folder with its newest HTML report selected, or the folder alone if it has no
    /// report. Without a run folder it falls back to the EXE's temp folder.
    /// </summary>
    private void OnOpenResult(object sender, EventArgs e) {
        if (!string.IsNullOrEmpty(_lastRunDir) && Directory.Exists(_lastRunDir)) {
            // 优先打开本次运行写入的具体子文件夹（如 temp/<承运商>_<时间戳>）
            try {
                // Searches the top level of the run folder only.
                var htmlFile = Directory.GetFiles(_lastRunDir, "*.html");
                if (htmlFile.Length > 0) {
                    Array.Sort(htmlFile, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                    // The /select switch makes Explorer open the parent folder with the file
                    // highlighted.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + htmlFile[0] + "\"");
                } else {
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + _lastRunDir + "\"");
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "打开结果目录失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        // 回退：打开 EXE 同级 temp 目录（仅作为兜底）
        string dir = Path.Combine(GetExeDir(), "temp");
        // The fallback folder may not exist yet, so its expected path is shown instead of starting
        // Explorer on it.
        if (!Directory.Exists(dir)) {
            MessageBox.Show(this, "结果目录尚未生成（请先点击「开始比对」）。" + Environment.NewLine + Environment.NewLine
                + "预期路径：" + dir, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try {
            System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
        } catch (Exception ex) {
            MessageBox.Show(this, "打开结果目录失败：" + ex.Message, "错误",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Opens the history window on the temp folder, or on the parent of the last run folder when
    /// one is known.
    /// </summary>
    private void OnHistory(object sender, EventArgs e) {
        // 打开历史记录窗口，优先定位到本次运行目录的上级
        string tempDir = Path.Combine(GetExeDir(), "temp");
        if (!string.IsNullOrEmpty(_lastRunDir) && Directory.Exists(_lastRunDir)) {
            // Path.GetDirectoryName returns null for a root path, in which case the default stays.
            tempDir = Path.GetDirectoryName(_lastRunDir) ?? tempDir;
        }
        using (var hf = new HistoryForm(tempDir)) {
            hf.ShowDialog(this);
        }
    }

    // =====================================================================
    // 拖拽文件：把账单 Excel / 订单目录直接拖到窗口上自动填入
    // =====================================================================
    private void OnDragEnter(object sender, DragEventArgs e) {
        // While a run is active, drops are refused, and the drop handler also returns early.
        if (_running) { e.Effect = DragDropEffects.None; return; }
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
            e.Effect = DragDropEffects.Copy;
            // 拖拽悬停时仅改窗口背景色，不动标题
            _origFormBackColor = this.BackColor;
            // The original colour is saved before highlighting so leave and drop can restore it.
            this.BackColor = BrandColors.DragHighlight;
            SetStatus("📂 松开以导入文件…");
        } else {
            e.Effect = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Restores only if a colour was saved, since it stays Color.Empty until the first drag.
    /// </summary>
    private void OnDragLeave(object sender, EventArgs e) {
        if (_origFormBackColor != Color.Empty) this.BackColor = _origFormBackColor;
    }

    /// <summary>
    /// Only the first dropped path is used. A folder becomes the order folder; a .xlsx or .xls file
    /// fills the price box or the bill box; other files are rejected with a log line and a status
    /// message.
    /// </summary>
    private void OnDragDrop(object sender, DragEventArgs e) {
        if (_origFormBackColor != Color.Empty) this.BackColor = _origFormBackColor;
        if (_running) return;
        try {
            var drop = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (drop == null || drop.Length == 0) return;
            // Paths that are neither an existing folder nor an existing file are ignored without a
            // message.
            string path = drop[0];
            if (Directory.Exists(path)) {
                txtOrderDir.Text = path;
                AppendLog("[Loader] 已通过拖拽设置订单目录：" + path);
            } else if (File.Exists(path)) {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".xlsx" || ext == ".xls") {
                    string m = GetCurrentMode();
                    // In price mode a workbook fills the price box only while that box is empty or
                    // points to a missing file; otherwise, and in every other mode, it fills the
                    // bill box.
                    if (m == "price" && (string.IsNullOrEmpty(txtPriceFile.Text) || !File.Exists(txtPriceFile.Text))) {
                        txtPriceFile.Text = path;
                        AppendLog("[Loader] 已通过拖拽设置价格表文件：" + path);
                    } else {
                        txtBillFile.Text = path;
                        AppendLog("[Loader] 已通过拖拽设置账单文件：" + path);
                    }
                } else {
                    AppendLog("[Loader] 拖拽的文件类型不支持(" + ext + ")，只支持 .xlsx/.xls 文件");
                    SetStatus("不支持的文件类型，请拖入 Excel 文件");
                }
            }
        } catch (Exception ex) {
            AppendLog("[Loader] 拖拽处理异常：" + ex.Message);
        }
    }

    // =====================================================================
    // 对账完成后：发现未收录的商品规格 → 引导导入到「商品重量目录」
    // 这些规格的重量未知（计费估算按 0 克），对账结果并不可信，需要维护后重算
    // =====================================================================
    private void PromptImportMissingSpecs() {
        // Offers to import specs the analyzer reported as missing from the catalogue. It lists the
        // ten most frequent, writes them into specs.json on Yes, then opens the catalogue editor.
        var items = new List<KeyValuePair<string, int[]>>(_missingSpecs);
        // 按频次降序：对账里出现最多的优先维护
        items.Sort((a, b) => b.Value[0].CompareTo(a.Value[0]));
        // total counts distinct spec keys, not waybills.
        int total = items.Count;

        var msg = new System.Text.StringBuilder();
        msg.Append("本次对账发现 ").Append(total).Append(" 种商品规格未收录到「商品重量目录」，")
           .Append("这些规格的重量可能算得不准。\r\n\r\n");
        // Only the first ten after sorting are listed; the rest are summarised in a count line.
        int show = Math.Min(10, total);
        for (int i = 0; i < show; i++) {
            int est = items[i].Value[1];
            msg.Append("  · ").Append(TruncateText(items[i].Key, 36)).Append("  (")
               .Append(items[i].Value[0]).Append(" 单, ")
               .Append(est > 0 ? "估算" + est + "g" : "重量未知").Append(")\r\n");
        }
        if (total > show) msg.Append("  … 其余 ").Append(total - show).Append(" 种\r\n");
        msg.Append("\r\n是否现在导入到「商品重量目录」并维护重量？\r\n")
           .Append("（能估算的已填入参考重量，未知的填0，请打开目录逐条核对修改；重量为0的规格不参与对账计算）");

        var r = MessageBox.Show(this, msg.ToString(), "发现未收录的商品规格",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Declining keeps the collected specs in memory until the next run resets them.
        if (r != DialogResult.Yes) return;

        try {
            int updated;
            // added counts new entries; updated counts existing entries whose missing weight was
            // filled in.
            int added = ImportMissingSpecsToCatalog(items, out updated);
            // 打开目录编辑器让用户维护缺失重量
            using (var f = new SpecsEditorForm()) f.ShowDialog(this);
            // forceRead re-reads specs.json because the import and the editor may both have
            // changed the entry count.
            RefreshSpecsCount(forceRead: true);
            AppendLog("[Loader] 已导入 " + added + " 条、更新 " + updated + " 条缺失规格到商品重量目录（能估算的已填参考重量，未知的填0，请核对）。");
        } catch (Exception ex) {
            MessageBox.Show(this, "导入商品重量目录失败：" + ex.Message, "错误",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// 把未收录的商品规格导入到 specs.json。
    /// 已存在同名/同关键词的条目：若其重量未知(0)且本次有估算值，补上估算值（只补不覆盖）。
    /// 新条目：重量>0 → IsFixed=true；无重量 → Note 提示待维护。
    /// </summary>
    private int ImportMissingSpecsToCatalog(List<KeyValuePair<string, int[]>> items, out int updated) {
        // Merges missing specs into specs.json. Each spec text is normalised and looked up among
        // existing keywords; a match only gets a missing weight filled, and anything else becomes
        // a new entry. The file is rewritten, with a .bak copy first, only if something changed.
        updated = 0;
        string path = Path.Combine(GetExeDir(), "specs.json");
        // UTF-8 without a byte order mark for both reading and writing.
        var enc = new System.Text.UTF8Encoding(false);
        List<SpecsEditorForm.ProductItem> list;
        if (File.Exists(path)) {
            // A file that does not exist starts an empty list, which the write below then creates.
            list = SpecsEditorForm.JsonHelper.ParseList(File.ReadAllText(path, enc));
        } else {
            list = new List<SpecsEditorForm.ProductItem>();
        }

        // 建已存在的"规格原文 → 条目"映射
        var existing = new Dictionary<string, SpecsEditorForm.ProductItem>(StringComparer.OrdinalIgnoreCase);
        // Indexes every comma-separated keyword of every entry, ignoring case. When two entries
        // share a keyword, the first one in the list keeps it.
        foreach (var p in list) {
            string kws = p.Keywords ?? "";
            string[] kwArr = kws.Split(',');
            foreach (var k in kwArr) {
                string kk = k.Trim();
                if (!string.IsNullOrEmpty(kk) && !existing.ContainsKey(kk)) existing[kk] = p;
            }
        }

        int added = 0;
        foreach (var it in items) {
            // Full- and half-width commas and semicolons become spaces and runs of whitespace
            // collapse to one, so "A，B;C" becomes "A B C". This keeps the stored keyword from
            // splitting at commas later.
            string raw = (it.Key ?? "").Replace('，', ' ').Replace(',', ' ')
                .Replace('；', ' ').Replace(';', ' ').Trim();
            raw = System.Text.RegularExpressions.Regex.Replace(raw, @"\s+", " ");
            // Texts of one character or less are skipped as too short to be a useful keyword.
            if (raw.Length <= 1) continue;
            int est = it.Value[1];

            SpecsEditorForm.ProductItem matched;
            // An existing entry gets the estimate only if it has no weight yet; weights already
            // set are never overwritten.
            if (existing.TryGetValue(raw, out matched)) {
                // 已存在：重量未知 + 有估算值 → 补上（只补不覆盖）
                if (est > 0 && matched.WeightGrams <= 0) {
                    matched.WeightGrams = est;
                    matched.IsFixed = true;
                    matched.Note = "对账估算重量，请核对";
                    updated++;
                }
                continue;
            }

            // 新条目
            var np = new SpecsEditorForm.ProductItem();
            // The name is cut to 30 characters plus an ellipsis, while the keyword keeps the full
            // normalised text.
            np.Name = TruncateText(raw, 30);
            np.Keywords = raw;
            np.WeightGrams = est;
            np.Unit = "袋";
            np.IsFixed = est > 0;
            np.Note = est > 0 ? "对账估算重量，请核对" : "重量未知，请填写";
            list.Add(np);
            // Registering the new keyword means a later duplicate in the same batch matches it
            // instead of adding a second entry.
            existing[raw] = np;
            added++;
        }

        // No file write when nothing was added or updated, so specs.json and its backup stay
        // untouched.
        if (added > 0 || updated > 0) {
            if (File.Exists(path)) {
                // The backup overwrites any earlier .bak; a failed copy does not stop the write.
                try { File.Copy(path, path + ".bak", true); } catch { }
            }
            File.WriteAllText(path, SpecsEditorForm.JsonHelper.Serialize(list), enc);
        }
        return added;
    }

    /// <summary>
    /// Cuts to max characters and appends an ellipsis; for example a 40-character text with max 36
    /// keeps 36 characters plus "…". Null or empty gives an empty string.
    /// </summary>
    private static string TruncateText(string s, int max) {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= max ? s : s.Substring(0, max) + "…";
    }

    // =====================================================================
    // 对账完成后：所有已比对规格 → 询问导入"商品重量目录"便于维护校准
    // — 与缺失规格(missing)独立
    // — 备注字段将记录运单差异标记，方便搜索追溯
    // =====================================================================
    private void PromptImportDiffSpecs() {
        // Offers to import every compared spec reported through "[DIFF_SPEC]" lines, listing the
        // ten most frequent with their mark, average difference and estimate.
        var items = new List<KeyValuePair<string, int[]>>(_diffSpecs);
        items.Sort((a, b) => b.Value[0].CompareTo(a.Value[0])); // 按运单数降序
        int total = items.Count;

        var msg = new System.Text.StringBuilder();
        msg.Append("本次对账发现 ").Append(total).Append(" 种已比对的商品规格，")
           .Append("建议导入到「商品重量目录」以便后续维护校准。\r\n")
           .Append("（找不到订单的已过滤；备注字段记录比对状态，可搜索）\r\n\r\n");
        int show = Math.Min(10, total);
        for (int i = 0; i < show; i++) {
            int est = items[i].Value[1];
            // Arrays shorter than three elements are treated as having no average difference.
            int avgCents = items[i].Value.Length >= 3 ? items[i].Value[2] : 0;
            string mark = "";
            _diffSpecMarks.TryGetValue(items[i].Key, out mark);
            msg.Append("  · ").Append(TruncateText(items[i].Key, 30)).Append("  (")
               .Append(items[i].Value[0]).Append(" 单");
            if (!string.IsNullOrEmpty(mark)) msg.Append(", ").Append(mark);
            // Cents are shown back in currency units with two decimals; for example 346 shows as
            // 3.46.
            if (avgCents != 0) msg.Append(", 均差¥").Append((avgCents / 100.0).ToString("F2"));
            if (est > 0) msg.Append(", 估").Append(est).Append("g");
            msg.Append(")\r\n");
        }
        if (total > show) msg.Append("  … 其余 ").Append(total - show).Append(" 种\r\n");
        msg.Append("\r\n是否导入到「商品重量目录」？（备注中将记录差异标记，方便查询追溯）");

        var r = MessageBox.Show(this, msg.ToString(), "导入已比对的商品规格",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes) return;

        try {
            int updated;
            // added and updated have the same meaning as in the missing-spec import, but updates
            // here also include note changes.
            int added = ImportDiffSpecsToCatalog(items, out updated);
            using (var f = new SpecsEditorForm()) f.ShowDialog(this);
            RefreshSpecsCount(forceRead: true);
            AppendLog("[Loader] 已导入 " + added + " 条、更新 " + updated + " 条差异规格到商品重量目录（备注已标注差异标记）。");
        } catch (Exception ex) {
            MessageBox.Show(this, "导入商品重量目录失败：" + ex.Message, "错误",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// 把已比对的规格导入 specs.json。
    /// 已存在的条目：有差异标记时备注改为差异标记；若重量未知兜底补上估算值。
    /// 新条目：写入备注含差异标记。
    /// </summary>
    private int ImportDiffSpecsToCatalog(List<KeyValuePair<string, int[]>> items, out int updated) {
        // Like ImportMissingSpecsToCatalog, but a matching entry also gets its note replaced
        // whenever a mark exists, and new entries carry the mark in their note.
        updated = 0;
        string path = Path.Combine(GetExeDir(), "specs.json");
        var enc = new System.Text.UTF8Encoding(false);
        List<SpecsEditorForm.ProductItem> list;
        if (File.Exists(path)) {
            list = SpecsEditorForm.JsonHelper.ParseList(File.ReadAllText(path, enc));
        } else {
            list = new List<SpecsEditorForm.ProductItem>();
        }

        // 已有映射（按规格原文）
        var existing = new Dictionary<string, SpecsEditorForm.ProductItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in list) {
            string kws = p.Keywords ?? "";
            string[] kwArr = kws.Split(',');
            foreach (var k in kwArr) {
                string kk = k.Trim();
                if (!string.IsNullOrEmpty(kk) && !existing.ContainsKey(kk)) existing[kk] = p;
            }
        }

        int added = 0;
        foreach (var it in items) {
            string raw = (it.Key ?? "").Replace('，', ' ').Replace(',', ' ')
                .Replace('；', ' ').Replace(';', ' ').Trim();
            raw = System.Text.RegularExpressions.Regex.Replace(raw, @"\s+", " ");
            if (raw.Length <= 1) continue;
            int est = it.Value[1];
            int avgCents = it.Value.Length >= 3 ? it.Value[2] : 0;
            string mark = "";
            // The mark is looked up by the original key, not the normalised text, because marks
            // were stored under the key as it was received.
            _diffSpecMarks.TryGetValue(it.Key, out mark);
            // 构造备注：差异标记 + 均差 + 运单数
            string noteSuffix = "";
            // The note is built only when a mark exists; for example mark X with 125 cents over 3
            // waybills gives "X 均差¥1.25 (3单)".
            if (!string.IsNullOrEmpty(mark)) {
                noteSuffix = mark;
                if (avgCents != 0) noteSuffix += " 均差¥" + (avgCents / 100.0).ToString("F2");
                noteSuffix += " (" + it.Value[0] + "单)";
            }

            SpecsEditorForm.ProductItem matched;
            if (existing.TryGetValue(raw, out matched)) {
                // 已存在
                bool willUpdate = false;
                // As in the missing-spec import, a weight is only added where none is set.
                if (est > 0 && matched.WeightGrams <= 0) { matched.WeightGrams = est; matched.IsFixed = true; willUpdate = true; }
                if (!string.IsNullOrEmpty(noteSuffix)) {
                    // Unlike the missing-spec import, the whole note is replaced, so any earlier
                    // note text is lost.
                    matched.Note = noteSuffix;
                    willUpdate = true;
                }
                if (willUpdate) updated++;
                continue;
            }

            // 新条目
            var np = new SpecsEditorForm.ProductItem();
            np.Name = TruncateText(raw, 30);
            np.Keywords = raw;
            np.WeightGrams = est;
            np.Unit = "袋";
            np.IsFixed = est > 0;
            // New entries use the mark note if there is one, otherwise the same fallback notes as
            // the missing-spec import.
            np.Note = !string.IsNullOrEmpty(noteSuffix) ? noteSuffix
                      : (est > 0 ? "对账估算重量，请核对" : "重量未知，请填写");
            list.Add(np);
            existing[raw] = np;
            added++;
        }

        if (added > 0 || updated > 0) {
            if (File.Exists(path)) {
                try { File.Copy(path, path + ".bak", true); } catch { }
            }
            File.WriteAllText(path, SpecsEditorForm.JsonHelper.Serialize(list), enc);
        }
        return added;
    }

    /// <summary>
    /// The count is re-read after the editor closes because the editor may have added or removed
    /// entries.
    /// </summary>
    private void OnSpecs(object sender, EventArgs e) {
        using (var f = new SpecsEditorForm()) f.ShowDialog(this);
        RefreshSpecsCount(forceRead: true); // 编辑器关闭后强制刷新缓存
    }

    /// <summary>
    /// These editors own their own files; the main form only opens each one modally and refreshes
    /// nothing afterwards.
    /// </summary>
    private void OnCarton(object sender, EventArgs e) {
        using (var f = new CartonEditorForm()) f.ShowDialog(this);
    }

    private void OnPackRules(object sender, EventArgs e) {
        using (var f = new PackRulesEditorForm()) f.ShowDialog(this);
    }

    private void OnCarriers(object sender, EventArgs e) {
        using (var f = new CarriersEditorForm()) f.ShowDialog(this);
    }

    private void OnThresh(object sender, EventArgs e) {
        using (var f = new ThresholdEditorForm()) f.ShowDialog(this);
    }

    private void OnSpecialProvs(object sender, EventArgs e) {
        using (var f = new SpecialProvsEditorForm()) f.ShowDialog(this);
    }

    private void OnPriceTable(object sender, EventArgs e) {
        using (var f = new PriceTableEditorForm()) f.ShowDialog(this);
    }

    private void OnSettings(object sender, EventArgs e) {
        using (var f = new SettingsForm()) f.ShowDialog(this);
    }

    /// <summary>若设置中启用了「自动打开报表」，尝试打开本次运行目录下最新的 HTML 文件。</summary>
    private void TryAutoOpenReport() {
        // Opens the newest HTML report from the run folder. Without one, it uses a temp folder
        // beside the bill file. Does nothing when the setting is off, and ignores every failure.
        if (!AppSettings.Instance.AutoOpenReport) return;
        try {
            // 优先打开本次运行写入的子文件夹
            string dir = _lastRunDir;
            // The fallback needs an existing bill file to find its folder.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                string billP = (txtBillFile.Text ?? "").Trim();
                if (string.IsNullOrEmpty(billP) || !File.Exists(billP)) return;
                string billDir = Path.GetDirectoryName(billP);
                if (string.IsNullOrEmpty(billDir)) return;
                dir = Path.Combine(billDir, "temp");
            }
            if (!Directory.Exists(dir)) return;
            // Only the top level of the folder is searched, and the newest file by write time is
            // opened.
            var files = Directory.GetFiles(dir, "*.html");
            if (files.Length == 0) return;
            Array.Sort(files, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
            ShellOpen.Document(files[0]);
        } catch { }
    }

    // 设置持久化相关：启动时恢复上次的承运商与其历史路径。
    private void RestoreLastPaths() {
        // Restores the saved carrier when its index still fits the list; the path restore then
        // uses whichever carrier is selected.
        var s = AppSettings.Instance;
        if (s.LastCarrierIndex >= 0 && s.LastCarrierIndex < cboCarrier.Items.Count)
            cboCarrier.SelectedIndex = s.LastCarrierIndex;
        RestoreCarrierPaths();
    }
    /// <summary>
    /// Loads the selected carrier's saved price, order and bill paths. A path that no longer exists
    /// is replaced by an empty string, so the boxes never show missing paths.
    /// </summary>
    private void RestoreCarrierPaths() {
        string cn = GetCurrentCarrierName();
        if (string.IsNullOrEmpty(cn)) return;
        var s = AppSettings.Instance;
        string lastPrice; s.CarrierPriceFiles.TryGetValue(cn, out lastPrice);
        string lastOrder; s.CarrierOrderDirs.TryGetValue(cn, out lastOrder);
        string lastBill;  s.CarrierBillFiles.TryGetValue(cn, out lastBill);
        // Each path must exist as the right kind, a file or a folder, to be restored.
        string newP = !string.IsNullOrEmpty(lastPrice) && File.Exists(lastPrice) ? lastPrice : "";
        string newO = !string.IsNullOrEmpty(lastOrder) && Directory.Exists(lastOrder) ? lastOrder : "";
        string newB = !string.IsNullOrEmpty(lastBill)  && File.Exists(lastBill)  ? lastBill  : "";
        // 路径变化时输入框短闪提示区分承运商
        FlashIfChanged(txtPriceFile, txtPriceFile.Text ?? "", newP);
        FlashIfChanged(txtOrderDir,  txtOrderDir.Text  ?? "", newO);
        FlashIfChanged(txtBillFile,  txtBillFile.Text  ?? "", newB);
    }

    /// <summary>
    /// Sets the text first so TextChanged can apply its validity colour, then briefly highlights
    /// boxes whose value changed. The highlight shows which boxes changed on a carrier switch.
    /// </summary>
    private void FlashIfChanged(TextBox tb, string oldVal, string newVal) {
        tb.Text = newVal;
        if (oldVal != newVal) {
            // Captured after the text is set, so the colour restored later is the one
            // ValidatePathBox just chose.
            var orig = tb.BackColor;
            tb.BackColor = Color.FromArgb(255, 248, 220); // 浅黄色高亮，表示已更新
            var timer = new System.Windows.Forms.Timer { Interval = 600 };
            // Each highlight gets its own one-shot timer that restores the colour after 600 ms and
            // disposes itself.
            timer.Tick += (s, ev) => { tb.BackColor = orig; timer.Stop(); timer.Dispose(); };
            timer.Start();
        }
    }

    /// <summary>
    /// Removes the suffix FillLicenseInfo adds to unlicensed entries, so settings keys use the
    /// plain carrier name. Returns an empty string when nothing is selected.
    /// </summary>
    private string GetCurrentCarrierName() {
        if (cboCarrier == null || cboCarrier.SelectedItem == null) return "";
        return cboCarrier.SelectedItem.ToString().Replace("（未授权）", "");
    }

    /// <summary>
    /// Saves the selected index and loads that carrier's paths, so each carrier keeps its own
    /// files.
    /// </summary>
    private void OnCarrierSelectionChanged(object sender, EventArgs e) {
        if (cboCarrier != null && cboCarrier.SelectedIndex >= 0) {
            AppSettings.Instance.LastCarrierIndex = cboCarrier.SelectedIndex;
            AppSettings.Instance.Save();
            RestoreCarrierPaths();
        }
    }


    /// <summary>
    /// -1 means the specs count has not been read yet; RefreshSpecsCount reads the file until a
    /// count is cached.
    /// </summary>
    private int _cachedSpecsCount = -1;

    /// <summary>
    /// 刷新"商品重量"按钮上的规格数量显示。
    /// 使用缓存避免重复 IO。forceRead=true 时强制重新读取。
    /// </summary>
    private void RefreshSpecsCount(bool forceRead = false) {
        // Also called from the constructor after BuildUi, so the button exists there; the guard
        // covers earlier calls.
        if (btnSpecs == null) return;
        // Uses the cached count unless forceRead is set; the import paths and the editor pass
        // forceRead after changing the file.
        if (!forceRead && _cachedSpecsCount >= 0) {
            UpdateSpecsButtonText(_cachedSpecsCount);
            return;
        }
        try {
            string path = Path.Combine(GetExeDir(), "specs.json");
            if (!File.Exists(path)) {
                _cachedSpecsCount = 0;
                btnSpecs.Text = "📋 商品重量(未配置)";
                btnSpecs.ForeColor = BrandColors.BrandRed;
                return;
            }
            string json = File.ReadAllText(path, new System.Text.UTF8Encoding(false));
            // Removes a leading byte order mark if one is still present, because the serializer
            // would reject it.
            if (json.Length > 0 && json[0] == 0xFEFF) json = json.Substring(1);
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            // Only the top-level array length is used; the entries are not checked.
            var list = ser.Deserialize<System.Collections.ArrayList>(json);
            int n = list != null ? list.Count : 0;
            _cachedSpecsCount = n;
            UpdateSpecsButtonText(n);
        } catch {
            // A parse or read failure shows the plain caption and leaves the cached count
            // unchanged.
            btnSpecs.Text = "📋 商品重量";
        }
    }

    /// <summary>
    /// A count of zero is shown in red to signal that weights are not configured.
    /// </summary>
    private void UpdateSpecsButtonText(int count) {
        if (count == 0) {
            btnSpecs.Text = "📋 商品重量(未配置)";
            btnSpecs.ForeColor = BrandColors.BrandRed;
        } else {
            btnSpecs.Text = "📋 商品重量(" + count.ToString() + "条)";
            btnSpecs.ForeColor = BrandColors.TextMedium;
        }
    }

    /// <summary>将当前日志导出到 EXE 同级 logs/ 目录。</summary>
    private void OnExportLog(object sender, EventArgs e) {
        // Writes the log to a timestamped file under logs beside the EXE, preceded by version,
        // license and path details, then selects the file in Explorer.
        if (txtLog == null || string.IsNullOrWhiteSpace(txtLog.Text)) {
            MessageBox.Show(this, "日志为空，无需导出。", "提示",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try {
            string logDir = Path.Combine(GetExeDir(), "logs");
            if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);

            // 根据当前承运商生成日志文件名
            string carrierName = (cboCarrier.SelectedItem ?? "").ToString().Replace("（未授权）", "").Trim();
            // The carrier prefix is left out when no carrier is selected.
            string carrierTag  = string.IsNullOrEmpty(carrierName) ? "" : carrierName + "_";
            // The name has the form log_<carrier>_yyyyMMdd_HHmmss.txt, with the timestamp taken at
            // export time.
            string fileName    = "log_" + carrierTag + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            string logPath     = Path.Combine(logDir, fileName);

            // 导出时附加当前授权信息，方便排查
            var sb = new StringBuilder();
            sb.AppendLine("===== 系统信息 =====");
            sb.AppendLine("导出时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("版本号：" + VersionLabel);
            if (_lic != null && _lic.Valid) {
                sb.AppendLine("激活状态：" + (_lic.IsTrial ? "试用版" : "正式版"));
                sb.AppendLine("授权快递：" + DescribeFeatures(_lic.FeatureBits));
                sb.AppendLine("授权到期：" + _lic.ExpiryDate.ToString("yyyy-MM-dd"));
            } else {
                sb.AppendLine("激活状态：未激活");
            }
            sb.AppendLine("订单目录：" + txtOrderDir.Text);
            sb.AppendLine("账单文件：" + txtBillFile.Text);
            sb.AppendLine("===== 日志内容 =====");
            sb.Append(txtLog.Text);

            // Only the text in the log box is written; lines still in the queue or already
            // truncated are not included.
            File.WriteAllText(logPath, sb.ToString(), new System.Text.UTF8Encoding(false));

            // 在资源管理器中定位导出的日志文件
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + logPath + "\"");
            // The status message has no error words, so SetStatus shows it in the neutral colour.
            SetStatus("日志已导出：" + fileName);
        } catch (Exception ex) {
            MessageBox.Show(this, "导出失败：" + ex.Message, "错误",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>刷新上次分析记录标签。</summary>
    private void RefreshLastAnalysis() {
        // Shows time, folder name and result of the last analysis, or nothing if none is recorded.
        // Colour and cursor follow the state.
        if (lblLastAnalysis == null) return;
        string time = AppSettings.Instance.LastAnalysisTime;
        string folder = AppSettings.Instance.LastAnalysisFolder;
        string result = AppSettings.Instance.LastAnalysisResult;
        if (string.IsNullOrEmpty(time)) {
            lblLastAnalysis.Text = "";
            lblLastAnalysis.Cursor = Cursors.Default;
        } else {
            string dispFolder = folder;
            // Only the last folder segment is shown; for example C:\app\temp\ shows as temp. The
            // full path is used if that fails or comes out empty.
            try { dispFolder = Path.GetFileName(folder.TrimEnd('\\', '/')); } catch { }
            if (string.IsNullOrEmpty(dispFolder)) dispFolder = folder;
            lblLastAnalysis.Text = "📊 上次：" + time + "  ·  " + dispFolder + "  ·  " + result;
            lblLastAnalysis.Cursor = Cursors.Hand;
            // The colour follows words in the stored result text, in the same spirit as SetStatus.
            if (result.Contains("完成"))       lblLastAnalysis.ForeColor = BrandColors.StatusGreen;
            else if (result.Contains("失败"))  lblLastAnalysis.ForeColor = BrandColors.StatusRed;
            else lblLastAnalysis.ForeColor = BrandColors.TextMuted;
        }
    }

    /// <summary>全局快捷键：F5=开始比对，F6=全部分析，Esc 连按两次=取消，Ctrl+L=清空日志，Ctrl+F=查找。</summary>
    private void OnGlobalKeyDown(object sender, KeyEventArgs e) {
        // F5 and F6 run only while idle; Ctrl+L and Ctrl+F work at any time; Esc acts only during
        // a run and needs a second press to cancel.
        if (e.KeyCode == Keys.F5 && !_running) { e.Handled = true; OnRun(sender, e); }
        else if (e.KeyCode == Keys.F6 && !_running) { e.Handled = true; OnBatchRun(sender, e); }
        else if (e.KeyCode == Keys.L && e.Control) { e.Handled = true; if (txtLog != null) txtLog.Clear(); }
        else if (e.KeyCode == Keys.F && e.Control) { e.Handled = true; ShowLogFindDialog(); }
        else if (e.KeyCode == Keys.Escape && _running) {
            e.Handled = true;
            // The second Esc within three seconds cancels. The first one only arms the cancel and
            // changes the button's look.
            if (_escPending) {
                _escPending = false;
                if (_escResetTimer != null) _escResetTimer.Stop();
                btnCancel.Text = "✕  取消";
                OnCancel(sender, e);
            } else {
                _escPending = true;
                btnCancel.Text = "再按 Esc 确认取消";
                btnCancel.BackColor = BrandColors.StatusAmber;
                btnCancel.ForeColor = Color.White;
                if (_escResetTimer == null) {
                    // Created once; its tick disarms the pending Esc and restores the cancel
                    // button style if the run is still active.
                    _escResetTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                    _escResetTimer.Tick += (s, ev) => {
                        _escResetTimer.Stop();
                        if (_escPending && _running) {
                            _escPending = false;
                            btnCancel.Text = "✕  取消";
                            btnCancel.BackColor = Color.White;
                            btnCancel.ForeColor = BrandRed;
                        }
                    };
                }
                // Restarting gives each first press a full three-second window.
                _escResetTimer.Stop(); _escResetTimer.Start();
            }
        }
    }

    /// <summary>文件路径框实时有效性检测：存在的文件/目录 → 白色背景，否则保持输入框底色。</summary>
    private void ValidatePathBox(TextBox box, bool isDir) {
        // Whitespace-only text counts as empty. Files and folders are checked with the matching
        // Exists call, depending on isDir.
        string p = (box.Text ?? "").Trim();
        if (string.IsNullOrEmpty(p)) {
            box.BackColor = BrandColors.InputBg;
            return;
        }
        bool exists = isDir ? Directory.Exists(p) : File.Exists(p);
        box.BackColor = exists ? Color.White : BrandColors.InputBg;
    }

    /// <summary>左键点击「上次」标签 → 使用上次路径重新运行比对（右键打开报表，见 MouseClick）。</summary>
    private void OnLastAnalysisClick(object sender, EventArgs e) {
        // Click fires for other buttons too; only the left button triggers a re-run here. Right
        // clicks are handled by the MouseClick handler set in BuildUi.
        if (e is MouseEventArgs me && me.Button != MouseButtons.Left) return;
        if (_running) return;
        string time = AppSettings.Instance.LastAnalysisTime;
        if (string.IsNullOrEmpty(time)) return;
        var r = MessageBox.Show(this,
            "将使用上次路径覆盖当前配置并重新运行，是否继续？",
            "一键重跑确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        if (r != DialogResult.OK) return;
        // Only non-empty saved paths replace the current boxes; missing ones leave the current
        // text in place.
        if (!string.IsNullOrEmpty(AppSettings.Instance.LastPriceFile)) txtPriceFile.Text = AppSettings.Instance.LastPriceFile;
        if (!string.IsNullOrEmpty(AppSettings.Instance.LastOrderDir))  txtOrderDir.Text   = AppSettings.Instance.LastOrderDir;
        if (!string.IsNullOrEmpty(AppSettings.Instance.LastBillFile))   txtBillFile.Text   = AppSettings.Instance.LastBillFile;
        AppendLog("[Loader] 一键重跑：使用上次分析路径重新运行");
        // The re-run still goes through DoRun's full validation and trial consumption.
        OnRun(sender, e);
    }

    // ===== 日志查找（FindLog）=====
    private void ShowLogFindDialog() {
        // One find dialog at a time: an open one is focused instead of creating a second. It is
        // owned by this form and stays on top.
        if (_logFindDlg != null && !_logFindDlg.IsDisposed) { _logFindDlg.Focus(); return; }
        _logFindDlg = new Form {
            Text = "查找日志", Size = new Size(340, 110), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false,
            TopMost = true
        };
        _logFindTxt = new TextBox {
            Location = new Point(10, 10), Size = new Size(220, 24),
            Font = new Font("Microsoft YaHei UI", 9F)
        };
        _logFindDlg.Controls.Add(_logFindTxt);
        var btn = new Button {
            Text = "查找下一个", Location = new Point(240, 8), Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat
        };
        btn.FlatAppearance.BorderColor = BrandColors.BtnBorder;
        btn.Click += (s, ev) => FindInLog();
        _logFindDlg.Controls.Add(btn);
        _logFindTxt.KeyDown += (s, ev) => {
            if (ev.KeyCode == Keys.Enter) { FindInLog(); ev.Handled = true; ev.SuppressKeyPress = true; }
        };
        // Shown modeless, so the log can still be scrolled and selected while searching.
        _logFindDlg.Show(this);
        _logFindTxt.Focus();
    }

    /// <summary>
    /// Searches forward from the end of the current selection and wraps to the start once. A
    /// message appears only when the text is not found anywhere.
    /// </summary>
    private void FindInLog() {
        if (_logFindTxt == null || txtLog == null) return;
        string kw = _logFindTxt.Text;
        if (string.IsNullOrEmpty(kw)) return;
        // Starting after the current selection makes repeated searches step through the matches.
        int start = txtLog.SelectionStart + txtLog.SelectionLength;
        int idx = txtLog.Find(kw, start, RichTextBoxFinds.None);
        // The wrap search starts at 0, so a single match is found again instead of reporting not
        // found.
        if (idx < 0) idx = txtLog.Find(kw, 0, RichTextBoxFinds.None);
        if (idx >= 0) {
            txtLog.Select(idx, kw.Length);
            txtLog.ScrollToCaret();
            txtLog.Focus();
        } else {
            MessageBox.Show(this, "已搜索到日志末尾，未找到“" + kw + "”", "查找结果",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
}
