/*
 * Edits a per-carrier price table and saves it to prices.json. For each carrier it keeps weight
 * tiers, a per-tier price for each province, a first-weight price and a per-kg extra price. On
 * construction every name in CarrierNames gets a default model, and the file's "carriers" object
 * then overlays it. The grid only ever shows the current carrier, so WriteBackGrid must copy grid
 * edits into the model before anything reloads it: switching carrier, changing the filter,
 * importing, or saving. Each grid row carries its ProvRow in Tag, so write-back updates objects in
 * place and only rows added in the grid create new model entries. Saving checks every carrier for
 * empty and duplicate province names, copies the old file to .bak, and writes hand-built JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace SolneRix.UI
{
    /// <summary>
    /// 快递价格表编辑器：维护各家「省份 × 重量档」价格（prices.json，可视化编辑）。
    /// </summary>
    internal sealed class PriceTableEditorForm : Form
    {
        /// <summary>
        /// The order here sets the combo box indices; SwitchTo maps a name back to its index with
        /// Array.IndexOf.
        /// </summary>
        private static readonly string[] CarrierNames = new[] { "申通", "邮政", "韵达", "极兔", "中通", "圆通", "顺丰", "京东" };

        /// <summary>
        /// Returns a new array on every call, so no two models share a tier array. For example, 申通
        /// gets {0.5, 1, 2, 3}, which gives the grid columns prov, p0..p3, first and extra, seven
        /// in all. Any name not listed gets the single tier {1.0}.
        /// </summary>
        private static double[] DefaultTiers(string name)
        {
            switch (name)
            {
                case "申通": case "韵达": return new double[] { 0.5, 1.0, 2.0, 3.0 };
                case "邮政": return new double[] { 0.5, 1.0, 2.0, 3.0, 4.0, 5.0, 6.0 };
                default: return new double[] { 1.0 };
            }
        }

        /// <summary>
        /// Gives 6.0 for 邮政 and 1.0 for every other name. The value is not shown in the grid; it is
        /// only defaulted, loaded from the file and written back on save.
        /// </summary>
        private static double DefaultExtraFrom(string name)
        {
            return name == "邮政" ? 6.0 : 1.0;
        }

        // ---- 内部模型（按快递公司独立存储）----
        private sealed class ProvRow
        {
            /// <summary>
            /// One province line of a carrier. P holds one value per tier, matched to
            /// CarrierModel.Tiers by index, and FitLength sizes it to the tier count on load, on
            /// display and on save.
            /// </summary>
            public string Prov = "";
            public double[] P = new double[0];
            public double First;
            public double Extra;
        }

        /// <summary>
        /// Tiers are upper weight bounds in kg, shown as "≤Xkg" column headers. Their count sets
        /// how many p columns the grid has and how long each P array is.
        /// </summary>
        private sealed class CarrierModel
        {
            public double[] Tiers;
            public double ExtraFrom = 1.0;
            public List<ProvRow> Rows = new List<ProvRow>();
        }

        /// <summary>
        /// Keyed by carrier name with ordinal comparison. LoadAll fills it for every entry in
        /// CarrierNames before the file is read, so lookups by the combo's current name always find
        /// a model.
        /// </summary>
        private readonly Dictionary<string, CarrierModel> _carriers = new Dictionary<string, CarrierModel>(StringComparer.Ordinal);

        // ---- UI 控件 ----
        private ComboBox cboCarrier;
        private TextBox txtFilter;
        private DataGridView dgv;
        private Button btnAdd, btnDel, btnImport, btnReset;
        private Button btnCancel, btnSave;

        /// <summary>
        /// Names the carrier whose rows the grid currently shows. WriteBackGrid, LoadRows and the
        /// import and delete handlers all pick their model through it.
        /// </summary>
        private string _current;
        /// <summary>
        /// Set while code rebuilds the grid or fills it. While it is true, the carrier, filter and
        /// validation handlers return at once, so programmatic changes do not trigger write-back or
        /// validation.
        /// </summary>
        private bool _loading;
        private readonly string _path;
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// LoadAll must run before SelectedIndex is set, because setting it fires OnCarrierChanged,
        /// which indexes _carriers to rebuild the columns. The write-back it also runs finds an
        /// empty grid at that point.
        /// </summary>
        public PriceTableEditorForm()
        {
            this._path = GetPricesPath();
            BuildUi();
            LoadAll();
            this._current = CarrierNames[0];
            this.cboCarrier.SelectedIndex = 0;
        }

        /// <summary>
        /// Resolved once in the constructor and reused by LoadAll and OnSave; the backup file sits
        /// next to it with a ".bak" suffix.
        /// </summary>
        private static string GetPricesPath() => PathHelper.ExePath("prices.json");

        // ============ UI 构建 ============
        private void BuildUi()
        {
            this.Text = "快递价格表 —— 维护各家「省份 × 重量档」价格（prices.json）";
            this.Size = new Size(900, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimumSize = new Size(760, 480);
            this.MaximizeBox = true;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = BrandColors.EditorBg;

            var labCarrier = new Label { Text = "快递公司：", Location = new Point(16, 18), AutoSize = true, ForeColor = BrandColors.TextMedium };
            this.Controls.Add(labCarrier);

            this.cboCarrier = new ComboBox
            {
                Location = new Point(88, 14),
                Size = new Size(140, 26),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat
            };
            this.cboCarrier.Items.AddRange(CarrierNames);
            this.cboCarrier.SelectedIndexChanged += OnCarrierChanged;
            this.Controls.Add(this.cboCarrier);

            var labFilter = new Label { Text = "筛选省份：", Location = new Point(248, 18), AutoSize = true, ForeColor = BrandColors.TextMedium };
            this.Controls.Add(labFilter);

            this.txtFilter = new TextBox { Location = new Point(320, 14), Size = new Size(160, 26) };
            this.txtFilter.TextChanged += OnFilterChanged;
            this.Controls.Add(this.txtFilter);

            var labHint = new Label
            {
                Text = "价格 = 逐档命中该档价；超最大档 → 首重价 + ⌈重量 − 续重起算kg⌉ × 续重价。省份可增删改，数值须 ≥ 0。",
                Location = new Point(16, 48),
                Size = new Size(720, 20),
                ForeColor = BrandColors.TextHint,
                AutoSize = false
            };
            this.Controls.Add(labHint);

            // 表格
            this.dgv = new DataGridView
            {
                Location = new Point(16, 76),
                Size = new Size(852, 428),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = true,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter,
                Font = new Font("Microsoft YaHei UI", 9F),
                EnableHeadersVisualStyles = false,
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = BrandColors.AltRowBg }
            };
            this.dgv.ColumnHeadersDefaultCellStyle.BackColor = BrandColors.HeaderBg;
            this.dgv.ColumnHeadersDefaultCellStyle.ForeColor = BrandColors.HeaderFg;
            this.dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            this.dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            this.dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dgv.ColumnHeadersHeight = 32;
            this.dgv.RowTemplate.Height = 28;
            this.dgv.GridColor = BrandColors.GridLine;
            this.dgv.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // Rejects negative or unparseable numbers before they reach the cell, so
            // WriteBackGrid's ParseNum only falls back to 0 for blank cells.
            this.dgv.CellValidating += OnCellValidating;
            this.Controls.Add(this.dgv);

            // 底部按钮
            this.btnAdd = MakeBtn("＋ 新增省份", 16, false);
            this.btnAdd.Click += OnAddProv;
            this.btnDel = MakeBtn("删除选中", 128, false);
            this.btnDel.Click += OnDelete;
            this.btnImport = MakeBtn("从 xlsx 导入", 240, false);
            this.btnImport.Click += OnImportXlsx;
            this.btnReset = MakeBtn("↺ 恢复默认", 352, false);
            this.btnReset.Click += OnResetDefault;

            this.btnCancel = MakeBtn("取消", 668, false);
            // Cancel closes the dialog through its DialogResult. Save has none, so the form closes
            // only after OnSave passes its checks and writes the file.
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnSave = MakeBtn("💾 保存", 772, true);
            this.btnSave.Click += OnSave;
            this.btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            this.Controls.Add(btnAdd); this.Controls.Add(btnDel); this.Controls.Add(btnImport); this.Controls.Add(btnReset);
            this.Controls.Add(btnCancel); this.Controls.Add(btnSave);
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Every button sits at y = 516 and is anchored to the bottom, so it follows the grid when
        /// the form is resized. primary switches the fill and the border to a solid red.
        /// </summary>
        private Button MakeBtn(string text, int x, bool primary)
        {
            var b = new Button
            {
                Text = text,
                Location = new Point(x, 516),
                Size = new Size(104, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(196, 30, 58) : BrandColors.HeaderBg,
                ForeColor = primary ? Color.White : BrandColors.TextMedium,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = primary ? Color.FromArgb(196, 30, 58) : BrandColors.BtnBorder;
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        // ============ 数据加载 ============
        private void LoadAll()
        {
            // Defaults come first, so a missing, unreadable or partial file still leaves a model
            // for every carrier in the combo box.
            foreach (var n in CarrierNames)
                this._carriers[n] = new CarrierModel { Tiers = DefaultTiers(n), ExtraFrom = DefaultExtraFrom(n) };

            string raw = "";
            try
            {
                // A missing file leaves raw empty, and the method returns with the defaults in
                // place and no message.
                if (File.Exists(this._path))
                    raw = File.ReadAllText(this._path, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "prices.json 读取失败，将以默认结构打开：\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            if (string.IsNullOrEmpty(raw)) return;

            try
            {
                // For JSON objects DeserializeObject gives Dictionary<string, object>, and for
                // arrays it gives object[]; the casts below depend on that. Any other shape is
                // skipped quietly.
                var ser = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
                var root = ser.DeserializeObject(raw) as Dictionary<string, object>;
                if (root == null) return;
                object carriersObj;
                if (!root.TryGetValue("carriers", out carriersObj)) return;
                var carriers = carriersObj as Dictionary<string, object>;
                if (carriers == null) return;

                // Every key in the file is loaded, including names not in CarrierNames. Those have
                // no combo entry, but OnSave still checks them and BuildJson still writes them.
                foreach (var kv in carriers)
                {
                    var c = kv.Value as Dictionary<string, object>;
                    if (c == null) continue;
                    // A missing or unreadable extraFrom becomes 1.0 here for every carrier,
                    // whatever DefaultExtraFrom would give.
                    var m = new CarrierModel
                    {
                        Tiers = ToDoubleArray(GetVal(c, "tiers")),
                        ExtraFrom = ToDouble(GetVal(c, "extraFrom"), 1.0),
                        Rows = new List<ProvRow>()
                    };
                    // Tiers that are missing or empty fall back to that key's defaults, so every
                    // model has at least one tier column.
                    if (m.Tiers == null || m.Tiers.Length == 0) m.Tiers = DefaultTiers(kv.Key);
                    var rows = GetVal(c, "rows") as object[];
                    if (rows != null)
                    {
                        foreach (var ro in rows)
                        {
                            var d = ro as Dictionary<string, object>;
                            if (d == null) continue;
                            var pr = new ProvRow
                            {
                                Prov = Convert.ToString(GetVal(d, "prov") ?? "").Trim(),
                                P = ToDoubleArray(GetVal(d, "p")) ?? new double[0],
                                First = ToDouble(GetVal(d, "first"), 0),
                                Extra = ToDouble(GetVal(d, "extra"), 0)
                            };
                            // Rows with a blank name are dropped. A short or long "p" array is
                            // padded with zeros or cut to the tier count, so the grid columns
                            // always line up.
                            if (pr.Prov.Length == 0) continue;
                            pr.P = FitLength(pr.P, m.Tiers.Length);
                            m.Rows.Add(pr);
                        }
                    }
                    // A carrier replaces its default only once it has been fully parsed. If an
                    // exception stops the loop, carriers read before it keep their file data and
                    // the rest keep their defaults.
                    this._carriers[kv.Key] = m;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "prices.json 解析失败，将以默认结构打开：\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Write-back must happen before _current changes, because WriteBackGrid picks its model
        /// through _current. In the other order, the old grid would be written into the newly
        /// chosen carrier.
        /// </summary>
        private void OnCarrierChanged(object sender, EventArgs e)
        {
            if (this._loading) return;
            if (this._current != null && this._carriers.ContainsKey(this._current))
                WriteBackGrid();
            this._current = Convert.ToString(this.cboCarrier.SelectedItem);
            RebuildColumns();
            LoadRows();
        }

        /// <summary>
        /// Columns are named "prov", "p0".."pN-1", "first" and "extra", in that order. LoadRows,
        /// WriteBackGrid and GetCell look cells up by these names, and OnAddProv fills every column
        /// after index 0 with "0".
        /// </summary>
        private void RebuildColumns()
        {
            this._loading = true;
            this.dgv.Columns.Clear();
            var m = this._carriers[this._current];

            this.dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "prov", HeaderText = "省份", FillWeight = 22 });
            for (int i = 0; i < m.Tiers.Length; i++)
            {
                // For a tier of 0.5 the header reads "≤0.5kg"; Fmt drops trailing zeros, so 1.0
                // shows as "≤1kg".
                this.dgv.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "p" + i,
                    HeaderText = "≤" + Fmt(m.Tiers[i]) + "kg",
                    FillWeight = 12
                });
            }
            this.dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "first", HeaderText = "首重价", FillWeight = 12 });
            this.dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "extra", HeaderText = "续重价(每kg)", FillWeight = 14 });

            this.dgv.Columns["prov"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            for (int i = 1; i < this.dgv.Columns.Count; i++)
                this.dgv.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            this._loading = false;
        }

        /// <summary>
        /// Only rows matching the filter are added, so rows hidden by the filter stay untouched in
        /// the model. WriteBackGrid can only touch rows that are in the grid.
        /// </summary>
        private void LoadRows()
        {
            this._loading = true;
            this.dgv.Rows.Clear();
            var m = this._carriers[this._current];
            string filter = (this.txtFilter.Text ?? "").Trim();
            foreach (var pr in m.Rows)
            {
                // The match is a case-insensitive substring test, so a filter of "江" shows both 江苏
                // and 浙江.
                if (filter.Length > 0 && (pr.Prov == null || pr.Prov.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0))
                    continue;
                int row = this.dgv.Rows.Add();
                var r = this.dgv.Rows[row];
                // The Tag links the grid row to its model object; WriteBackGrid and OnDelete use
                // it to update or remove that exact ProvRow.
                r.Tag = pr;
                r.Cells["prov"].Value = pr.Prov;
                var pArr = FitLength(pr.P, m.Tiers.Length);
                for (int i = 0; i < m.Tiers.Length; i++)
                    r.Cells["p" + i].Value = Fmt(pArr[i]);
                r.Cells["first"].Value = Fmt(pr.First);
                r.Cells["extra"].Value = Fmt(pr.Extra);
            }
            // Mono's grid starts editing the first cell as soon as the first row is added, before
            // its value is set; cancelling that edit keeps the value instead of the editor's blank.
            this.dgv.CancelEdit();
            this._loading = false;
        }

        /// <summary>
        /// Copies the visible rows into the current carrier's model. A row with a Tag has its
        /// ProvRow overwritten in place. A named row without a Tag becomes a new ProvRow, appended
        /// to the model and then tagged, so a later write-back does not add it again.
        /// </summary>
        private void WriteBackGrid()
        {
            // Commits a cell still being edited, so its typed text is in Value before the row is
            // read.
            if (this.dgv.IsCurrentCellInEditMode) this.dgv.EndEdit();
            var m = this._carriers[this._current];
            int tn = m.Tiers.Length;
            foreach (DataGridViewRow row in this.dgv.Rows)
            {
                if (row.IsNewRow) continue;
                string prov = Convert.ToString(GetCell(row, "prov")).Trim();
                var pr = row.Tag as ProvRow;
                if (pr == null)
                {
                    // A row added in the grid and left without a name stays out of the model, so
                    // it is lost on the next reload. A tagged row whose name was cleared keeps an
                    // empty Prov, which OnSave then reports.
                    if (prov.Length == 0) continue;
                    pr = new ProvRow();
                    m.Rows.Add(pr);
                    row.Tag = pr;
                }
                pr.Prov = prov;
                // P is rebuilt at exactly the tier count. Blank or unparseable cells become 0
                // through ParseNum.
                var arr = new double[tn];
                for (int i = 0; i < tn; i++)
                    arr[i] = ParseNum(GetCell(row, "p" + i));
                pr.P = arr;
                pr.First = ParseNum(GetCell(row, "first"));
                pr.Extra = ParseNum(GetCell(row, "extra"));
            }
        }

        private object GetCell(DataGridViewRow row, string col)
        {
            var cell = row.Cells[col];
            return cell != null ? cell.Value : null;
        }

        /// <summary>
        /// The filter is cleared first so that the new row is not hidden by it on the next reload.
        /// Clearing it fires OnFilterChanged, which writes back and reloads before the blank row is
        /// added.
        /// </summary>
        private void OnAddProv(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(this.txtFilter.Text))
            {
                this.txtFilter.Text = "";
                LoadRows();
            }
            // _loading keeps OnCellValidating quiet while the new row is filled; the numeric cells
            // start at "0", not blank.
            this._loading = true;
            int idx = this.dgv.Rows.Add();
            this.dgv.Rows[idx].Cells["prov"].Value = "";
            // Index 0 is the prov column, so every column from 1 up is a price column.
            for (int c = 1; c < this.dgv.Columns.Count; c++)
                this.dgv.Rows[idx].Cells[c].Value = "0";
            this._loading = false;
            // The new row has no Tag. It joins the model only when a later write-back finds a name
            // in it.
            this.dgv.CurrentCell = this.dgv.Rows[idx].Cells["prov"];
            this.dgv.BeginEdit(true);
        }

        private void OnDelete(object sender, EventArgs e)
        {
            var rowsToDelete = new List<DataGridViewRow>();
            // A set of row indices, so a row with several selected cells is counted and deleted
            // once.
            var rows = new HashSet<int>();
            foreach (DataGridViewCell cell in this.dgv.SelectedCells)
                rows.Add(cell.RowIndex);
            foreach (int ri in rows)
                if (ri >= 0 && ri < this.dgv.Rows.Count && !this.dgv.Rows[ri].IsNewRow)
                    rowsToDelete.Add(this.dgv.Rows[ri]);
            if (rowsToDelete.Count == 0)
            {
                MessageBox.Show(this, "请先选中要删除的省份行。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, "确认删除选中的 " + rowsToDelete.Count + " 个省份行？", "删除确认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            var m = this._carriers[this._current];
            foreach (var r in rowsToDelete)
            {
                // Rows added in the grid but never written back have no Tag; they are removed from
                // the grid only.
                var pr = r.Tag as ProvRow;
                if (pr != null) m.Rows.Remove(pr);
                this.dgv.Rows.Remove(r);
            }
        }

        private void OnFilterChanged(object sender, EventArgs e)
        {
            if (this._loading) return;
            // Writes back before reloading, so edits to the visible rows are kept when the filter
            // changes which rows are shown.
            WriteBackGrid();
            LoadRows();
        }

        /// <summary>
        /// Only numeric columns are checked. Province names are not checked here; OnSave checks
        /// them for blanks and duplicates.
        /// </summary>
        private void OnCellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (this._loading || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string colName = this.dgv.Columns[e.ColumnIndex].Name;
            if (colName == "prov") return;
            string text = Convert.ToString(e.FormattedValue ?? "").Trim();
            // A blank cell is allowed and becomes 0 when written back.
            if (text.Length == 0)
            {
                this.dgv.Rows[e.RowIndex].ErrorText = "";
                return;
            }
            double v;
            // It uses the same TryParse as write-back, so "￥12" or "3.5元" pass. A failed or
            // negative value cancels the edit and keeps the cell in edit mode.
            if (!TryParse(text, out v) || v < 0)
            {
                this.dgv.Rows[e.RowIndex].ErrorText = "请输入 ≥ 0 的数字";
                e.Cancel = true;
            }
            else
                this.dgv.Rows[e.RowIndex].ErrorText = "";
        }

        private void OnImportXlsx(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Title = "从 xlsx 导入「" + this._current + "」价格表";
                ofd.Filter = "Excel文件 (*.xlsx)|*.xlsx";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;

                List<string> headers;
                List<string[]> rows;
                try
                {
                    // The helper fills a header list and the data rows as string arrays; any
                    // exception it throws is reported and ends the import.
                    SolneRix.UI.SpecsEditorForm.CsvXlsxHelper.ParseXlsxSheets(ofd.FileName, out headers, out rows);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "解析 xlsx 失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (headers == null || headers.Count == 0 || rows == null || rows.Count == 0)
                {
                    MessageBox.Show(this, "未从该 xlsx 解析到有效数据（表头/数据行为空）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var m = this._carriers[this._current];
                // Columns are mapped to the current carrier's existing tiers; the import never
                // changes the tier structure.
                var newRows = MapXlsxToRows(headers, rows, m);
                if (newRows.Count == 0)
                {
                    MessageBox.Show(this, "未能从该 xlsx 识别出省份/价格列。\n表头：" + string.Join(" | ", headers.ToArray()), "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Commits grid edits before the row count is checked, so named rows added in the
                // grid count as existing data. On append they are kept alongside the imported ones.
                WriteBackGrid();
                string msg = m.Rows.Count > 0
                    ? "追加到现有数据（是）\n覆盖现有数据（否）\n取消则放弃导入"
                    : "";
                bool append = false;
                // With existing rows, Yes appends, No overwrites and Cancel aborts. With no rows
                // there is no prompt and the import replaces the empty list. Append does not
                // remove duplicate provinces; OnSave reports them later.
                if (m.Rows.Count > 0)
                {
                    var dr = MessageBox.Show(this, "已解析 " + newRows.Count + " 个省份。导入模式：\n" + msg, "选择导入模式", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (dr == DialogResult.Cancel) return;
                    append = dr == DialogResult.Yes;
                }

                if (append)
                    m.Rows.AddRange(newRows);
                else
                    m.Rows = newRows;

                // Clearing a non-empty filter runs another write-back, but all named grid rows
                // were tagged by the write-back above, so none are added twice. LoadRows then
                // shows the new model.
                this.txtFilter.Text = "";
                LoadRows();
                MessageBox.Show(this, "已导入 " + newRows.Count + " 个省份到「" + this._current + "」，请核对后点击保存。", "导入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>把 xlsx 的 [表头,数据行] 映射为 ProvRow 列表：按关键词识别「省份」列、逐档价格列(表头含 kg/数字)、「首重价」「续重价」列。</summary>
        private List<ProvRow> MapXlsxToRows(List<string> headers, List<string[]> rows, CarrierModel model)
        {
            // Each header gets at most one role, tried in this order: province, first-weight
            // price, extra price, then tier price. The first header matching a keyword claims
            // province, first or extra. For example, ["省份","0.5kg","1kg","2kg","3kg","首重","续重"]
            // gives provCol 0, priceCols {1,2,3,4}, firstCol 5 and extraCol 6.
            int tiersN = model.Tiers.Length;
            int provCol = -1, firstCol = -1, extraCol = -1;
            var priceCols = new List<int>();
            for (int c = 0; c < headers.Count; c++)
            {
                string h = (headers[c] ?? "").Trim();
                string hl = h.ToLowerInvariant();
                // Because province, first and extra are tested first, a header such as "首重1kg"
                // counts as the first-weight column and never as a tier.
                if (provCol < 0 && (h.IndexOf("省", StringComparison.Ordinal) >= 0 || h.IndexOf("区域", StringComparison.Ordinal) >= 0 || h.IndexOf("地区", StringComparison.Ordinal) >= 0))
                { provCol = c; continue; }
                if (firstCol < 0 && (h.IndexOf("首重", StringComparison.Ordinal) >= 0 || h.IndexOf("首价", StringComparison.Ordinal) >= 0))
                { firstCol = c; continue; }
                if (extraCol < 0 && (h.IndexOf("续重", StringComparison.Ordinal) >= 0 || h.IndexOf("续价", StringComparison.Ordinal) >= 0))
                { extraCol = c; continue; }
                // A tier column needs a digit and a weight or range marker, so a plain text header
                // is never treated as a price.
                bool digit = false;
                foreach (char ch in h) if (char.IsDigit(ch)) { digit = true; break; }
                if (digit && (hl.IndexOf("kg") >= 0 || h.IndexOf("千克", StringComparison.Ordinal) >= 0 || h.IndexOf("≤") >= 0 || h.IndexOf("-") >= 0 || h.IndexOf("~") >= 0 || h.IndexOf("—") >= 0))
                    priceCols.Add(c);
            }
            // With no province keyword, the first column is assumed to hold the province names.
            if (provCol < 0) provCol = 0;

            var result = new List<ProvRow>();
            foreach (var d in rows)
            {
                if (d == null || d.Length == 0) continue;
                string prov = provCol < d.Length ? (d[provCol] ?? "").Trim() : "";
                // 跳过备注行
                if (prov.Length < 2) continue;
                if (prov.IndexOf("备注", StringComparison.Ordinal) >= 0 || prov.IndexOf("说明", StringComparison.Ordinal) >= 0) continue;
                var pr = new ProvRow { Prov = prov, P = new double[tiersN] };
                // Tier prices are mapped by position: the i-th recognised price column fills tier
                // i. Extra price columns are ignored, and missing ones leave 0.
                for (int i = 0; i < tiersN; i++)
                {
                    if (i < priceCols.Count && priceCols[i] < d.Length)
                        pr.P[i] = ParseNum(d[priceCols[i]]);
                }
                if (firstCol >= 0 && firstCol < d.Length) pr.First = ParseNum(d[firstCol]);
                if (extraCol >= 0 && extraCol < d.Length) pr.Extra = ParseNum(d[extraCol]);
                // For example, 顺丰 has the single tier {1.0}. A sheet with only "地区", "首重价" and
                // "续重价" gives no price columns, so P[0] copies the first-weight price.
                if (priceCols.Count == 0 && tiersN == 1) pr.P[0] = pr.First; // 无逐档列但首重价一列
                if (firstCol < 0 && tiersN > 0) pr.First = pr.P[tiersN - 1]; // 无首重列则取最大档当首重
                result.Add(pr);
            }
            return result;
        }

        /// <summary>
        /// The columns are rebuilt after the reset because the default tier count can differ from
        /// the tiers loaded from the file.
        /// </summary>
        private void OnResetDefault(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "将把「" + this._current + "」重置为默认档位结构并清空所有省份行，是否继续？", "恢复默认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The filter is cleared while the old model is still in place, so the write-back it
            // triggers lands in the old model, which is then dropped with any unsaved edits.
            this.txtFilter.Text = "";
            this._carriers[this._current] = new CarrierModel
            {
                Tiers = DefaultTiers(this._current),
                ExtraFrom = DefaultExtraFrom(this._current),
                Rows = new List<ProvRow>()
            };
            RebuildColumns();
            LoadRows();
        }

        private void OnSave(object sender, EventArgs e)
        {
            // Writes back first, so the checks and the JSON see the current grid.
            WriteBackGrid();
            // 校验：省份名非空、无重复
            foreach (var kv in this._carriers)
            {
                // Names are compared with ordinal comparison after trimming, so "广东" and "广东 "
                // count as duplicates.
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var pr in kv.Value.Rows)
                {
                    if (string.IsNullOrWhiteSpace(pr.Prov))
                    {
                        MessageBox.Show(this, "「" + kv.Key + "」存在省份名为空的行，请填写或删除。", "校验失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // On failure the combo switches to the offending carrier, showing its
                        // rows, and nothing is written.
                        SwitchTo(kv.Key);
                        return;
                    }
                    if (!set.Add(pr.Prov.Trim()))
                    {
                        MessageBox.Show(this, "「" + kv.Key + "」存在重复省份「" + pr.Prov + "」，请合并或删除。", "校验失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        SwitchTo(kv.Key);
                        return;
                    }
                }
            }

            try
            {
                var json = BuildJson();
                if (File.Exists(this._path))
                {
                    // Keeps the previous file as prices.json.bak, overwriting any older backup; a
                    // failed copy does not stop the save.
                    try { File.Copy(this._path, this._path + ".bak", true); } catch { }
                }
                // Written as UTF-8 without a BOM; LoadAll reads it back with Encoding.UTF8.
                File.WriteAllText(this._path, json, Utf8NoBom);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存失败：" + ex.Message, "保存异常", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Counts only carriers with rows, which matches what BuildJson wrote.
            int cnt = 0;
            foreach (var kv in this._carriers) if (kv.Value.Rows.Count > 0) cnt++;
            MessageBox.Show(this, "已保存 prices.json（" + cnt + " 家有价格数据）。\n对账时将自动优先使用此价格表。", "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Setting SelectedIndex fires OnCarrierChanged, which writes back the current grid and
        /// loads the named carrier. A name not in CarrierNames leaves the view unchanged.
        /// </summary>
        private void SwitchTo(string name)
        {
            if (this._current == name) return;
            int idx = Array.IndexOf(CarrierNames, name);
            if (idx >= 0) this.cboCarrier.SelectedIndex = idx;
        }

        // ============ JSON 输出 ============
        private string BuildJson()
        {
            // The JSON is built by hand with fixed indentation. Commas are added only between
            // items, so there is never a trailing comma.
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"version\": 1,");
            sb.AppendLine("  \"carriers\": {");
            var names = new List<string>();
            // Carriers with no rows are left out of the file, so on the next load they come back
            // with default tiers and extraFrom.
            foreach (var kv in this._carriers) if (kv.Value.Rows.Count > 0) names.Add(kv.Key);
            for (int i = 0; i < names.Count; i++)
            {
                string nm = names[i];
                var m = this._carriers[nm];
                sb.Append("    ").Append(JsonStr(nm)).AppendLine(": {");
                sb.Append("      \"tiers\": [").Append(JoinNums(m.Tiers)).AppendLine("],");
                sb.Append("      \"extraFrom\": ").Append(Fmt(m.ExtraFrom)).AppendLine(",");
                sb.AppendLine("      \"rows\": [");
                for (int j = 0; j < m.Rows.Count; j++)
                {
                    var pr = m.Rows[j];
                    // Each P is padded or cut to the tier count, so every "p" array is exactly as
                    // long as its "tiers".
                    var pArr = FitLength(pr.P, m.Tiers.Length);
                    sb.Append("        { \"prov\": ").Append(JsonStr(pr.Prov))
                      .Append(", \"p\": [").Append(JoinNums(pArr)).Append("]")
                      .Append(", \"first\": ").Append(Fmt(pr.First))
                      .Append(", \"extra\": ").Append(Fmt(pr.Extra)).Append(" }");
                    sb.AppendLine(j < m.Rows.Count - 1 ? "," : "");
                }
                sb.AppendLine("      ]");
                sb.Append("    }").AppendLine(i < names.Count - 1 ? "," : "");
            }
            sb.AppendLine("  }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        // ============ 工具 ============
        private static object GetVal(Dictionary<string, object> d, string key)
        {
            // Gives null both for a missing key and for a null dictionary, so callers handle both
            // cases through their own defaults.
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        private static double ToDouble(object o, double def)
        {
            if (o == null) return def;
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { }
            double v;
            return double.TryParse(Convert.ToString(o), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        private static double[] ToDoubleArray(object o)
        {
            var arr = o as object[];
            // Returns null when the value is not a JSON array; LoadAll then falls back to default
            // tiers or an empty P.
            if (arr == null) return null;
            var d = new double[arr.Length];
            for (int i = 0; i < arr.Length; i++) d[i] = ToDouble(arr[i], 0);
            return d;
        }

        /// <summary>
        /// Returns a new array of exactly len items, copying what fits and leaving 0 elsewhere. For
        /// example, {5, 6} with len 4 gives {5, 6, 0, 0}, and five items with len 4 keep the first
        /// four.
        /// </summary>
        private static double[] FitLength(double[] src, int len)
        {
            var d = new double[len];
            if (src != null)
            {
                for (int i = 0; i < len && i < src.Length; i++) d[i] = src[i];
            }
            return d;
        }

        /// <summary>
        /// Any null, blank or unparseable input gives 0; this is how empty grid and sheet cells
        /// become zero prices.
        /// </summary>
        private static double ParseNum(object o)
        {
            double v;
            return TryParse(Convert.ToString(o ?? ""), out v) ? v : 0;
        }

        private static bool TryParse(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Full-width "，" and "。" become ".", and "%", "￥", "¥" and "元" are removed. For
            // example, "￥12，5" becomes "12.5" and parses as 12.5.
            string t = text.Trim().Replace('，', '.').Replace('。', '.').Replace("%", "").Replace("￥", "").Replace("¥", "").Replace("元", "");
            double parsed;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                // Invariant culture is tried first, so "." always works as the decimal point; the
                // current culture is the second try.
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)) return false;
            }
            value = parsed;
            return true;
        }

        private static string Fmt(double v)
        {
            // At most four decimals, with no trailing zeros, and always "." as the separator:
            // 12.50 gives "12.5" and 1/3 gives "0.3333". Grid cells and the JSON both use this
            // form.
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string JoinNums(double[] arr)
        {
            // A null or empty array gives "", so BuildJson writes "[]".
            if (arr == null || arr.Length == 0) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < arr.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(Fmt(arr[i]));
            }
            return sb.ToString();
        }

        private static string JsonStr(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    // Only the quote, the backslash, \n, \r and \t are escaped; every other
                    // character, including non-ASCII text, is written as it is.
                    default: sb.Append(c); break;
                }
            }
            sb.Append("\"");
            return sb.ToString();
        }
    }
}
