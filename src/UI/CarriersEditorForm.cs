/*
 * A modal editor for carriers.json, which holds each carrier's bill-file keyword, order subfolder,
 * price-table keyword and candidate column names. The constructor finds the file path, builds the
 * controls, then loads the file or falls back to eight built-in carriers. The list box and the
 * detail panel share _items and _currentIndex. Selection changes, add and save each first flush
 * the detail controls back into the item at _currentIndex, so that index must still point at the
 * edited item when the flush runs. Saving checks required fields, makes ids unique, backs up the
 * old file and writes hand-built JSON, while loading reads it with a small character scanner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;

namespace SolneRix.UI
{
    /// <summary>
    /// 承运商设置窗口：维护 carriers.json（账单列名/关键字、子目录、价格表关键字等映射）。
    /// 改完保存即写入程序所在目录的 carriers.json。
    /// </summary>
    internal sealed class CarriersEditorForm : Form
    {
        /// <summary>
        /// One carrier's settings as edited in the form. Column-name lists are held as comma-joined
        /// strings in memory and written to the file as JSON string arrays. Every field starts
        /// non-null, so an object parsed without some keys still has usable empty values.
        /// </summary>
        internal class CarrierItem
        {
            public string Id = "", Name = "", Icon = "", Color = "orange";
            public string BillKeyword = "", OrderSubdir = "", PriceKeyword = "";
            public string TrackCols = "", ProvCols = "", ActualCols = "", FeeWtCols = "", OrigWtCols = "";
            public string OrigWtUnit = "kg";
            public string SheetPickerKeywords = "";
            public string PriceAdapter = "generic";
        }

        /// <summary>
        /// Used for both reading and writing carriers.json.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// These three arrays are the only choices the drop-down lists offer. OnSelectCarrier also
        /// checks loaded values against them and puts a default in place of anything not listed.
        /// </summary>
        private static readonly string[] Colors = { "orange", "blue", "purple", "red", "green" };
        private static readonly string[] Units = { "kg", "g" };
        private static readonly string[] Adapters = { "shentong", "youzheng", "yunda", "generic" };

        private ListBox lstCarriers;
        private Button btnAdd, btnDelete, btnReset, btnSave, btnCancel;
        private Panel pnlDetail;
        private Label lblTip;

        // 详情编辑控件
        private TextBox txtName, txtIcon, txtBillKw, txtOrderSub, txtPriceKw;
        private TextBox txtTrack, txtProv, txtActual, txtFeeWt, txtOrigWt, txtSheetKw;
        private ComboBox cboColor, cboUnit, cboAdapter;

        /// <summary>
        /// The in-memory carrier list, which the list box mirrors one-to-one by index. BindList
        /// must be rerun after any change so positions stay aligned.
        /// </summary>
        private List<CarrierItem> _items = new List<CarrierItem>();
        /// <summary>
        /// Index in _items whose values are currently shown in the detail controls, or -1 when none
        /// is shown; FlushCurrentToModel writes back into this slot.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// While true, FlushCurrentToModel returns without copying the controls into the model.
        /// </summary>
        private bool _loading = false;
        private string _carriersPath;

        /// <summary>
        /// Order matters: LoadData needs the path, and it fills controls that BuildUi creates.
        /// </summary>
        public CarriersEditorForm()
        {
            _carriersPath = GetCarriersPath();
            BuildUi();
            LoadData();
        }

        private static string GetCarriersPath()
        {
            // Starts from the application base directory and switches to the running executable's
            // directory when that can be read. Any exception from querying the process keeps the
            // base directory.
            string where = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                var p = Process.GetCurrentProcess();
                string exeDir = Path.GetDirectoryName(p.MainModule.FileName);
                if (!string.IsNullOrEmpty(exeDir)) where = exeDir;
            }
            catch { }
            return Path.Combine(where, "carriers.json");
        }

        /// <summary>
        /// Built-in set of eight carriers, used by the reset button and when the file is missing,
        /// unreadable or empty. Each call builds a fresh list, so edits never change these
        /// defaults.
        /// </summary>
        private static List<CarrierItem> DefaultCarriers()
        {
            return new List<CarrierItem>
            {
                new CarrierItem{Id="st",Name="申通",Icon="🚚",Color="orange",BillKeyword="申通",OrderSubdir="申通",PriceKeyword="申通",TrackCols="运单号,快递单号",ProvCols="目的省份,目的地省,收件省",ActualCols="应收金额,计费金额",FeeWtCols="结算重量,计费重量",OrigWtCols="结算重量,计费重量",OrigWtUnit="kg",SheetPickerKeywords="",PriceAdapter="shentong"},
                new CarrierItem{Id="yz",Name="邮政",Icon="📮",Color="orange",BillKeyword="邮政",OrderSubdir="邮政",PriceKeyword="邮政",TrackCols="运单号,邮件号,快递单号",ProvCols="寄达省名称,目的地省,收件省",ActualCols="实收邮资,计费金额",FeeWtCols="计费重量(克),计费重量",OrigWtCols="重量(克),重量",OrigWtUnit="g",SheetPickerKeywords="",PriceAdapter="youzheng"},
                new CarrierItem{Id="yd",Name="韵达",Icon="🔵",Color="purple",BillKeyword="韵达",OrderSubdir="韵达",PriceKeyword="",TrackCols="运单号,单号,快递单号",ProvCols="目的地省,收件省",ActualCols="合计,金额,计费金额",FeeWtCols="结算重量,计费重量",OrigWtCols="结算重量,计费重量",OrigWtUnit="kg",SheetPickerKeywords="5月,明细",PriceAdapter="yunda"},
                new CarrierItem{Id="jt",Name="极兔",Icon="🐰",Color="red",BillKeyword="极兔",OrderSubdir="极兔",PriceKeyword="极兔",TrackCols="运单号,单号,快递单号",ProvCols="目的地省,收件省,目的省份",ActualCols="合计,金额,应收金额,计费金额",FeeWtCols="计费重量,结算重量",OrigWtCols="计费重量,结算重量",OrigWtUnit="kg",SheetPickerKeywords="",PriceAdapter="generic"},
                new CarrierItem{Id="zt",Name="中通",Icon="🟦",Color="blue",BillKeyword="中通",OrderSubdir="中通",PriceKeyword="中通",TrackCols="运单号,单号,快递单号",ProvCols="目的地省,收件省,目的省份",ActualCols="合计,金额,计费金额,应收金额",FeeWtCols="计费重量,结算重量",OrigWtCols="计费重量,结算重量",OrigWtUnit="kg",SheetPickerKeywords="",PriceAdapter="generic"},
                new CarrierItem{Id="yt",Name="圆通",Icon="🟨",Color="orange",BillKeyword="圆通",OrderSubdir="圆通",PriceKeyword="圆通",TrackCols="运单号,单号,快递单号",ProvCols="目的地省,收件省,目的省份",ActualCols="合计,金额,计费金额,应收金额",FeeWtCols="计费重量,结算重量",OrigWtCols="计费重量,结算重量",OrigWtUnit="kg",SheetPickerKeywords="",PriceAdapter="generic"},
                new CarrierItem{Id="sf",Name="顺丰",Icon="⚫",Color="purple",BillKeyword="顺丰",OrderSubdir="顺丰",PriceKeyword="顺丰",TrackCols="运单号,单号,快递单号",ProvCols="目的地省,收件省,目的省份",ActualCols="合计,金额,应收金额,计费金额",FeeWtCols="计费重量,结算重量",OrigWtCols="计费重量,结算重量",OrigWtUnit="kg",SheetPickerKeywords="",PriceAdapter="generic"},
                new CarrierItem{Id="jd",Name="京东",Icon="🔴",Color="red",BillKeyword="京东",OrderSubdir="京东",PriceKeyword="京东",TrackCols="运单号,单号,快递单号",ProvCols="目的地省,收件省,目的省份",ActualCols="合计,金额,计费金额,应收金额",FeeWtCols="计费重量,结算重量",OrigWtCols="计费重量,结算重量",OrigWtUnit="kg",SheetPickerKeywords="",PriceAdapter="generic"},
            };
        }

        /// <summary>
        /// Fixed pixel layout. The list is anchored top, bottom and left, so it only grows in
        /// height. The detail panel is anchored on all four sides, and the bottom buttons stay
        /// pinned to their corners when the form is resized.
        /// </summary>
        private void BuildUi()
        {
            Text = "承运商设置 —— 维护账单列名映射";
            Size = new Size(820, 640); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable; MinimumSize = new Size(780, 560);
            Font = new Font("Microsoft YaHei UI", 9f); BackColor = Color.FromArgb(248, 246, 240);

            lblTip = new Label
            {
                Text = "左侧选择承运商，右侧维护其账单列名映射。多个候选列名用英文逗号分隔，系统按顺序优先匹配到哪个用哪个。\n「名称/账单文件关键字/订单子目录」为必填项。改完点保存写入 carriers.json。",
                Location = new Point(16, 10), Size = new Size(770, 42), ForeColor = Color.FromArgb(90, 85, 75), AutoSize = false
            };
            Controls.Add(lblTip);

            lstCarriers = new ListBox
            {
                Location = new Point(16, 58), Size = new Size(180, 470),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                Font = new Font("Microsoft YaHei UI", 10f), IntegralHeight = false
            };
            lstCarriers.SelectedIndexChanged += OnSelectCarrier;
            Controls.Add(lstCarriers);

            pnlDetail = new Panel
            {
                Location = new Point(206, 58), Size = new Size(580, 470),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, AutoScroll = true
            };
            Controls.Add(pnlDetail);
            BuildDetailPanel();

            // 底部按钮
            btnAdd = MakeButton("＋ 添加承运商", 16, 540, 120); btnAdd.Click += OnAddCarrier;
            btnDelete = MakeButton("－ 删除选中", 144, 540, 100); btnDelete.Click += OnDeleteCarrier;
            btnReset = MakeButton("↺ 恢复默认", 252, 540, 100); btnReset.Click += OnReset;
            btnCancel = MakeButton("取消", 588, 540, 90);
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Cancel closes with result Cancel and writes nothing. Only OnSave returns OK, and
            // only after the file was written.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            btnSave = MakeButton("保存", 686, 540, 100);
            btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSave.BackColor = Color.FromArgb(90, 140, 90); btnSave.ForeColor = Color.White;
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(70, 120, 70);
            btnSave.Click += OnSave;
            foreach (Button b in new[] { btnAdd, btnDelete, btnReset }) b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            foreach (Control c in new Control[] { btnAdd, btnDelete, btnReset, btnCancel, btnSave }) Controls.Add(c);
        }

        /// <summary>
        /// Rows are stacked by _rowY, which starts at 14 and grows by 46 per row, so the call order
        /// below is the visual order. With 14 rows the last starts at 14 + 13 × 46 = 612, below the
        /// panel's 470-pixel height, which is why the panel scrolls. The editors start disabled
        /// until a carrier is selected.
        /// </summary>
        private void BuildDetailPanel()
        {
            // 行高 46，标签列宽 120，输入列从 140 起
            _rowY = 14;
            txtName = AddTextRow("承运商名称 *", "如：申通（需与授权名称一致才能启用对账）");
            txtBillKw = AddTextRow("账单文件关键字 *", "账单文件名里包含的字，用于自动找到该家账单");
            txtOrderSub = AddTextRow("订单子目录 *", "订单导出文件所在的子文件夹名");
            txtPriceKw = AddTextRow("价格表关键字", "价格表文件名里包含的字（留空则不做价差比对）");
            txtTrack = AddTextRow("运单号列", "账单里运单号列的候选列名，逗号分隔");
            txtProv = AddTextRow("省份列", "目的省份列的候选列名，逗号分隔");
            txtActual = AddTextRow("实收金额列", "实际收费金额列的候选列名，逗号分隔");
            txtFeeWt = AddTextRow("计费重量列", "计费重量列的候选列名，逗号分隔");
            txtOrigWt = AddTextRow("原始重量列", "原始/称重重量列的候选列名，逗号分隔");
            cboUnit = AddComboRow("原始重量单位", Units, "账单原始重量列的单位");
            txtSheetKw = AddTextRow("工作表关键词", "多Sheet时优先选含这些字的Sheet，逗号分隔（可留空）");
            cboAdapter = AddComboRow("价格算法", Adapters, "shentong/youzheng/yunda 为专用算法，其余用 generic 通用首重续重");
            cboColor = AddComboRow("报表颜色", Colors, "报表中该承运商的主题色");
            txtIcon = AddTextRow("图标", "报表中显示的图标（emoji，可留空）");
            SetDetailEnabled(false);
        }

        /// <summary>
        /// Vertical position of the next row in the detail panel; it only matters while
        /// BuildDetailPanel runs.
        /// </summary>
        private int _rowY;

        private TextBox AddTextRow(string label, string tip)
        {
            var lbl = new Label { Text = label, Location = new Point(14, _rowY + 3), Size = new Size(120, 22), ForeColor = Color.FromArgb(70, 65, 58), TextAlign = ContentAlignment.MiddleRight };
            var t = new TextBox { Location = new Point(140, _rowY), Size = new Size(400, 24), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var tt = new Label { Text = tip, Location = new Point(142, _rowY + 25), Size = new Size(410, 16), ForeColor = Color.FromArgb(160, 155, 148), Font = new Font("Microsoft YaHei UI", 7.5f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            pnlDetail.Controls.Add(lbl); pnlDetail.Controls.Add(t); pnlDetail.Controls.Add(tt);
            _rowY += 46;
            return t;
        }

        /// <summary>
        /// Like AddTextRow, but the box is a fixed-choice DropDownList, so the user can only pick
        /// one of the given items. The hint sits to its right instead of below.
        /// </summary>
        private ComboBox AddComboRow(string label, string[] items, string tip)
        {
            var lbl = new Label { Text = label, Location = new Point(14, _rowY + 3), Size = new Size(120, 22), ForeColor = Color.FromArgb(70, 65, 58), TextAlign = ContentAlignment.MiddleRight };
            var cb = new ComboBox { Location = new Point(140, _rowY), Size = new Size(160, 24), DropDownStyle = ComboBoxStyle.DropDownList };
            cb.Items.AddRange(items);
            var t = new Label { Text = tip, Location = new Point(310, _rowY + 3), Size = new Size(250, 30), ForeColor = Color.FromArgb(160, 155, 148), Font = new Font("Microsoft YaHei UI", 7.5f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            pnlDetail.Controls.Add(lbl); pnlDetail.Controls.Add(cb); pnlDetail.Controls.Add(t);
            _rowY += 46;
            return cb;
        }

        private Button MakeButton(string text, int x, int y, int w)
        {
            var b = new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232), ForeColor = Color.FromArgb(80, 75, 65),
                UseVisualStyleBackColor = false, Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        /// <summary>
        /// Only text boxes and combo boxes are toggled; labels and hints are left as they are.
        /// </summary>
        private void SetDetailEnabled(bool en)
        {
            foreach (Control c in pnlDetail.Controls)
            {
                if (c is TextBox || c is ComboBox) c.Enabled = en;
            }
        }

        /// <summary>
        /// Defaults are used if the file is missing, if reading or parsing throws, or if the file
        /// yields no carriers, as with "[]". Selecting index 0 afterwards fills the detail panel
        /// through OnSelectCarrier.
        /// </summary>
        private void LoadData()
        {
            List<CarrierItem> list = null;
            try
            {
                if (File.Exists(_carriersPath)) list = ParseList(File.ReadAllText(_carriersPath, Utf8NoBom));
            }
            catch { /* 解析失败回落默认 */ }
            if (list == null || list.Count == 0) list = DefaultCarriers();
            _items = list;
            BindList();
            if (_items.Count > 0) lstCarriers.SelectedIndex = 0;
        }

        private void BindList()
        {
            lstCarriers.BeginUpdate();
            lstCarriers.Items.Clear();
            // Each entry is the icon, a space and the name, or the name alone when the icon is
            // empty. The list holds display strings only, so items are matched to carriers by
            // index, not by value.
            foreach (var c in _items) lstCarriers.Items.Add((string.IsNullOrEmpty(c.Icon) ? "" : c.Icon + " ") + c.Name);
            lstCarriers.EndUpdate();
        }

        /// <summary>
        /// Flushes the controls into the previously shown carrier before _currentIndex moves, then
        /// loads the newly selected one. An out-of-range index, such as -1, disables the editors.
        /// </summary>
        private void OnSelectCarrier(object sender, EventArgs e)
        {
            FlushCurrentToModel();
            _currentIndex = lstCarriers.SelectedIndex;
            if (_currentIndex < 0 || _currentIndex >= _items.Count) { SetDetailEnabled(false); return; }
            var c = _items[_currentIndex];
            _loading = true;
            txtName.Text = c.Name; txtIcon.Text = c.Icon;
            txtBillKw.Text = c.BillKeyword; txtOrderSub.Text = c.OrderSubdir; txtPriceKw.Text = c.PriceKeyword;
            txtTrack.Text = c.TrackCols; txtProv.Text = c.ProvCols; txtActual.Text = c.ActualCols;
            txtFeeWt.Text = c.FeeWtCols; txtOrigWt.Text = c.OrigWtCols;
            txtSheetKw.Text = c.SheetPickerKeywords;
            // Any unit other than exactly "g" is shown as "kg". For example, a file value of "G"
            // or "lb" appears as "kg" and is written back as "kg" on the next flush.
            cboUnit.SelectedItem = Units.Length>0 && c.OrigWtUnit=="g" ? "g" : "kg";
            // Unknown adapter names fall back to "generic" and unknown colors to "orange", so each
            // combo shows one of its own items.
            cboAdapter.SelectedItem = Array.IndexOf(Adapters, c.PriceAdapter)>=0 ? c.PriceAdapter : "generic";
            cboColor.SelectedItem = Array.IndexOf(Colors, c.Color)>=0 ? c.Color : "orange";
            _loading = false;
            SetDetailEnabled(true);
        }

        /// <summary>
        /// Copies the editors back into _items[_currentIndex]. Plain fields are trimmed, column
        /// lists go through NormList, and an empty combo selection becomes the matching default.
        /// Does nothing while loading or when no carrier is shown.
        /// </summary>
        private void FlushCurrentToModel()
        {
            if (_loading) return;
            if (_currentIndex < 0 || _currentIndex >= _items.Count) return;
            var c = _items[_currentIndex];
            c.Name = txtName.Text.Trim(); c.Icon = txtIcon.Text.Trim();
            c.BillKeyword = txtBillKw.Text.Trim(); c.OrderSubdir = txtOrderSub.Text.Trim(); c.PriceKeyword = txtPriceKw.Text.Trim();
            c.TrackCols = NormList(txtTrack.Text); c.ProvCols = NormList(txtProv.Text); c.ActualCols = NormList(txtActual.Text);
            c.FeeWtCols = NormList(txtFeeWt.Text); c.OrigWtCols = NormList(txtOrigWt.Text);
            c.SheetPickerKeywords = NormList(txtSheetKw.Text);
            c.OrigWtUnit = cboUnit.SelectedItem as string ?? "kg";
            c.PriceAdapter = cboAdapter.SelectedItem as string ?? "generic";
            c.Color = cboColor.SelectedItem as string ?? "orange";
        }

        /// <summary>规范化候选列名串：全角中文逗号转英文、去首尾空白、连续逗号去空</summary>
        private static string NormList(string s)
        {
            // Example: "运单号， 单号,,快递单号 " becomes "运单号,单号,快递单号". The full-width comma is converted,
            // each part is trimmed and empty parts are dropped. Null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace('，', ',');
            string[] arr = s.Split(',');
            var keep = new List<string>();
            foreach (string raw in arr) { string v = raw.Trim(); if (v.Length > 0) keep.Add(v); }
            return string.Join(",", keep);
        }

        /// <summary>
        /// The current editors are flushed before the new item is appended and the list rebound, so
        /// unsaved edits to the previous carrier are kept. The new carrier gets generic column
        /// names and empty keywords, and OnSave rejects it until the required ones are filled.
        /// </summary>
        private void OnAddCarrier(object sender, EventArgs e)
        {
            FlushCurrentToModel();
            var c = new CarrierItem
            {
                Id = GenId(), Name = "新承运商", Icon = "📦", Color = "blue",
                BillKeyword = "", OrderSubdir = "", PriceKeyword = "",
                TrackCols = "运单号,单号,快递单号", ProvCols = "目的地省,收件省,目的省份",
                ActualCols = "合计,金额,应收金额,计费金额", FeeWtCols = "计费重量,结算重量",
                OrigWtCols = "计费重量,结算重量", OrigWtUnit = "kg", SheetPickerKeywords = "",
                PriceAdapter = "generic"
            };
            _items.Add(c);
            BindList();
            // Selecting the last row shows the new carrier; focusing and selecting its name lets
            // the user type straight over the placeholder.
            lstCarriers.SelectedIndex = _items.Count - 1;
            txtName.Focus(); txtName.SelectAll();
        }

        /// <summary>
        /// Returns the first of c1 through c999 that no carrier uses. For example, with ids st, yz
        /// and c1 the result is c2. If all 999 are taken, a tick-based id is used.
        /// </summary>
        private string GenId()
        {
            var exist = new HashSet<string>();
            foreach (var c in _items) if (!string.IsNullOrEmpty(c.Id)) exist.Add(c.Id);
            for (int i = 1; i < 1000; i++)
            {
                string id = "c" + i;
                if (!exist.Contains(id)) return id;
            }
            return "c" + DateTime.Now.Ticks;
        }

        private void OnDeleteCarrier(object sender, EventArgs e)
        {
            if (_currentIndex < 0 || _currentIndex >= _items.Count) return;
            var c = _items[_currentIndex];
            if (MessageBox.Show("确定删除承运商「" + c.Name + "」？", "删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _loading = true;
            _items.RemoveAt(_currentIndex);
            // _currentIndex is cleared before rebinding. Otherwise the next selection change would
            // flush the deleted carrier's editor contents into whichever item moved into its
            // position.
            _currentIndex = -1;
            _loading = false;
            BindList();
            // If carriers remain, the first is selected. If none remain, the editors are disabled,
            // and OnSave will refuse to write an empty list.
            if (_items.Count > 0) lstCarriers.SelectedIndex = 0;
            else SetDetailEnabled(false);
        }

        /// <summary>
        /// After confirmation, replaces the whole list with a fresh default set. The index is
        /// cleared first so the old editor contents are not flushed into the new list. Nothing is
        /// written until Save.
        /// </summary>
        private void OnReset(object sender, EventArgs e)
        {
            if (MessageBox.Show("确定恢复为系统默认的 8 家承运商配置？当前编辑内容将被覆盖。", "恢复默认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _loading = true;
            _currentIndex = -1;
            _items = DefaultCarriers();
            _loading = false;
            BindList();
            if (_items.Count > 0) lstCarriers.SelectedIndex = 0;
        }

        /// <summary>
        /// Flushes the current editors and requires at least one carrier. It then checks required
        /// fields and makes ids unique in one pass before writing the file.
        /// </summary>
        private void OnSave(object sender, EventArgs e)
        {
            FlushCurrentToModel();
            if (_items.Count == 0) { MessageBox.Show("至少保留一个承运商。", "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // id 去重/补全
            var used = new HashSet<string>();
            // Items are checked in order. The first one with a blank name, bill keyword or order
            // subfolder is selected and reported by its 1-based position, and saving stops. Ids of
            // items checked before it may already have been reassigned in memory.
            for (int i = 0; i < _items.Count; i++)
            {
                var c = _items[i];
                if (string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrWhiteSpace(c.BillKeyword) || string.IsNullOrWhiteSpace(c.OrderSubdir))
                {
                    lstCarriers.SelectedIndex = i;
                    MessageBox.Show("第 " + (i + 1) + " 个承运商「" + (string.IsNullOrEmpty(c.Name) ? "(未命名)" : c.Name) + "」的 名称/账单文件关键字/订单子目录 为必填项。", "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Empty or already-seen ids are replaced, so the first holder of an id keeps it.
                // For example, if two carriers both have c1, the first keeps c1 and the second
                // gets c2, unless c2 is already in used. A later carrier that already had c2 is
                // then renamed in turn.
                if (string.IsNullOrEmpty(c.Id) || used.Contains(c.Id)) c.Id = GenIdExcluding(used);
                used.Add(c.Id);
            }
            try
            {
                // The previous file is copied to carriers.json.bak, overwriting any older backup.
                // A failed backup is ignored and does not stop the save.
                if (File.Exists(_carriersPath))
                {
                    try { File.Copy(_carriersPath, _carriersPath + ".bak", true); } catch { }
                }
                File.WriteAllText(_carriersPath, Serialize(_items), Utf8NoBom);
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // The form closes with OK only after a successful write. A failure shows the exception
            // message and leaves the form open with the edits intact.
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Picks the first of c1 through c9999 not in the given set, which holds only ids already
        /// accepted earlier in the save loop.
        /// </summary>
        private string GenIdExcluding(HashSet<string> used)
        {
            for (int i = 1; i < 10000; i++) { string id = "c" + i; if (!used.Contains(id)) return id; }
            return "c" + DateTime.Now.Ticks;
        }

        // ──────────────── JSON 序列化/解析（无第三方依赖） ────────────────

        private static string Serialize(List<CarrierItem> list)
        {
            // Hand-built JSON array with two-space indentation and a fixed key order; commas
            // separate objects, and none follows the last one. Plain string fields go through Esc,
            // and comma-joined column lists are written as arrays by SerArr.
            var sb = new StringBuilder();
            sb.Append("[\n");
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                sb.Append("  {\n");
                sb.Append("    \"id\": \"").Append(Esc(c.Id)).Append("\",\n");
                sb.Append("    \"name\": \"").Append(Esc(c.Name)).Append("\",\n");
                sb.Append("    \"icon\": \"").Append(Esc(c.Icon)).Append("\",\n");
                sb.Append("    \"color\": \"").Append(Esc(c.Color)).Append("\",\n");
                sb.Append("    \"billKeyword\": \"").Append(Esc(c.BillKeyword)).Append("\",\n");
                sb.Append("    \"orderSubdir\": \"").Append(Esc(c.OrderSubdir)).Append("\",\n");
                sb.Append("    \"priceKeyword\": \"").Append(Esc(c.PriceKeyword)).Append("\",\n");
                sb.Append("    \"trackCols\": ").Append(SerArr(c.TrackCols)).Append(",\n");
                sb.Append("    \"provCols\": ").Append(SerArr(c.ProvCols)).Append(",\n");
                sb.Append("    \"actualCols\": ").Append(SerArr(c.ActualCols)).Append(",\n");
                sb.Append("    \"feeWtCols\": ").Append(SerArr(c.FeeWtCols)).Append(",\n");
                sb.Append("    \"origWtCols\": ").Append(SerArr(c.OrigWtCols)).Append(",\n");
                sb.Append("    \"origWtUnit\": \"").Append(Esc(c.OrigWtUnit)).Append("\",\n");
                sb.Append("    \"sheetPickerKeywords\": ").Append(SerArr(c.SheetPickerKeywords)).Append(",\n");
                sb.Append("    \"priceAdapter\": \"").Append(Esc(c.PriceAdapter)).Append("\"\n");
                sb.Append("  }");
                if (i < list.Count - 1) sb.Append(',');
                sb.Append('\n');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Turns a comma-joined list into a JSON string array, trimming parts and skipping empty
        /// ones. For example, "a, ,b" becomes ["a", "b"], and null or "" becomes [].
        /// </summary>
        private static string SerArr(string csv)
        {
            var sb = new StringBuilder();
            sb.Append('[');
            if (!string.IsNullOrEmpty(csv))
            {
                string[] arr = csv.Split(',');
                bool first = true;
                foreach (string raw in arr)
                {
                    string v = raw.Trim();
                    if (v.Length == 0) continue;
                    if (!first) sb.Append(", ");
                    sb.Append('"').Append(Esc(v)).Append('"');
                    first = false;
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for quotes, newlines and tabs
        /// are not doubled again. Carriage returns are removed. For example, a"b becomes a\"b.
        /// </summary>
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        /// <summary>解析 carriers.json 数组：逐对象提取 {...} 后调用单对象解析</summary>
        private static List<CarrierItem> ParseList(string json)
        {
            // After trimming, the text must begin with '[' or the result is empty. The scan tracks
            // whether it is inside a string literal, honoring backslash escapes, so braces inside
            // values are ignored. Each brace pair that opens and closes at depth zero is cut out
            // and parsed on its own, with nested objects staying inside their outer one. If
            // parsing one object throws, that object is skipped and the rest are kept.
            var list = new List<CarrierItem>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            json = json.Trim();
            if (!json.StartsWith("[")) return list;
            int depth = 0, start = -1;
            bool inStr = false, esc = false;
            for (int i = 0; i < json.Length; i++)
            {
                char ch = json[i];
                if (inStr)
                {
                    if (esc) esc = false; else if (ch == '\\') esc = true; else if (ch == '"') inStr = false;
                    continue;
                }
                switch (ch)
                {
                    case '"': inStr = true; break;
                    case '{':
                        if (depth == 0) start = i;
                        depth++; break;
                    case '}':
                        depth--;
                        if (depth == 0 && start >= 0)
                        {
                            string obj = json.Substring(start, i - start + 1);
                            try { list.Add(ParseOne(obj)); } catch { }
                            start = -1;
                        }
                        break;
                }
            }
            return list;
        }

        /// <summary>
        /// Reads each known key from one object's text; missing keys give "". Only the weight unit
        /// and price adapter get defaults here, "kg" and "generic". An empty color is later shown
        /// as "orange" by OnSelectCarrier.
        /// </summary>
        private static CarrierItem ParseOne(string obj)
        {
            var c = new CarrierItem();
            c.Id = GetStr(obj, "id");
            c.Name = GetStr(obj, "name");
            c.Icon = GetStr(obj, "icon");
            c.Color = GetStr(obj, "color");
            c.BillKeyword = GetStr(obj, "billKeyword");
            c.OrderSubdir = GetStr(obj, "orderSubdir");
            c.PriceKeyword = GetStr(obj, "priceKeyword");
            c.TrackCols = GetArr(obj, "trackCols");
            c.ProvCols = GetArr(obj, "provCols");
            c.ActualCols = GetArr(obj, "actualCols");
            c.FeeWtCols = GetArr(obj, "feeWtCols");
            c.OrigWtCols = GetArr(obj, "origWtCols");
            c.OrigWtUnit = GetStr(obj, "origWtUnit");
            if (string.IsNullOrEmpty(c.OrigWtUnit)) c.OrigWtUnit = "kg";
            c.SheetPickerKeywords = GetArr(obj, "sheetPickerKeywords");
            c.PriceAdapter = GetStr(obj, "priceAdapter");
            if (string.IsNullOrEmpty(c.PriceAdapter)) c.PriceAdapter = "generic";
            return c;
        }

        /// <summary>
        /// Returns "" when the key is absent or its value is not a string, such as a number or
        /// array. Otherwise it reads from the opening quote to the next unescaped quote. It turns
        /// \n and \t into newline and tab and keeps any other escaped character as itself, so \"
        /// gives " and \\ gives one backslash.
        /// </summary>
        private static string GetStr(string json, string key)
        {
            int valueStart;
            if (!LocateValue(json, key, out valueStart)) return "";
            int i = valueStart;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\r' || json[i] == '\n')) i++;
            if (i >= json.Length || json[i] != '"') return "";
            var sb = new StringBuilder();
            bool esc = false;
            for (int k = i + 1; k < json.Length; k++)
            {
                char ch = json[k];
                if (esc)
                {
                    sb.Append(ch == 'n' ? '\n' : ch == 't' ? '\t' : ch);
                    esc = false;
                    continue;
                }
                if (ch == '\\') { esc = true; continue; }
                if (ch == '"') break;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Collects every string literal after '[' up to the first ']' outside a string and joins
        /// them with commas; non-string elements are ignored. A plain string value is also accepted
        /// and returned as is, so "a,b" and ["a","b"] load the same way.
        /// </summary>
        private static string GetArr(string json, string key)
        {
            int valueStart;
            if (!LocateValue(json, key, out valueStart)) return "";
            int i = valueStart;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\r' || json[i] == '\n')) i++;
            if (i >= json.Length) return "";
            if (json[i] == '"') return GetStr(json, key);
            if (json[i] != '[') return "";
            var list = new List<string>();
            bool inStr = false, esc = false;
            var cur = new StringBuilder();
            for (int k = i + 1; k < json.Length; k++)
            {
                char ch = json[k];
                if (inStr)
                {
                    if (esc) { cur.Append(ch == 'n' ? '\n' : ch == 't' ? '\t' : ch); esc = false; continue; }
                    if (ch == '\\') { esc = true; continue; }
                    if (ch == '"') { inStr = false; list.Add(cur.ToString()); cur.Clear(); continue; }
                    cur.Append(ch);
                    continue;
                }
                if (ch == '"') inStr = true;
                else if (ch == ']') break;
            }
            return string.Join(",", list);
        }

        /// <summary>逐个匹配 "key"，跳过空白后紧跟 `:` 的才视为键
        /// （避免把与键同名的字符串值误当作键）</summary>
        private static bool LocateValue(string json, string key, out int valueStart)
        {
            // In {"name": "id", "id": "x"}, a search for id first finds the "id" value after name.
            // It sees a comma rather than a colon there, moves on and matches the real key, and
            // valueStart is the index just after that colon. The search covers the whole text, so
            // a key inside a nested object can also match.
            valueStart = -1;
            string pattern = "\"" + key + "\"";
            int searchFrom = 0;
            while (true)
            {
                int pos = json.IndexOf(pattern, searchFrom, StringComparison.Ordinal);
                if (pos < 0) return false;
                int q = pos + pattern.Length;
                while (q < json.Length && (json[q] == ' ' || json[q] == '\t' || json[q] == '\r' || json[q] == '\n')) q++;
                if (q < json.Length && json[q] == ':')
                {
                    valueStart = q + 1;
                    return true;
                }
                searchFrom = pos + pattern.Length;
            }
        }
    }
}
