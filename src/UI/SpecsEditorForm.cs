using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SolneRix.UI
{
    /// <summary>
    /// 商品重量目录：维护 specs.json（与本程序同目录）。每个商品一条：名称、匹配关键词、
    /// 单件克重、单位、是否固定重量、备注。对账时订单的商品明细含任一关键词即按该条估算重量。
    /// </summary>
    internal sealed class SpecsEditorForm : Form
    {
        /// <summary>
        /// One catalogue item. Keywords is a comma-separated list; an order line whose product text
        /// contains any of them takes this item's weight.
        /// </summary>
        internal class ProductItem
        {
            public string Name = "";
            public string Keywords = "";
            public int WeightGrams;
            public string Unit = "";
            public bool IsFixed;
            public string Note = "";
        }

        private DataGridView dgv;
        private Button btnAdd, btnDelete, btnSave, btnCancel;
        private Label lblTip;
        private readonly string _specsPath;
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        public SpecsEditorForm()
        {
            _specsPath = PathHelper.ExePath("specs.json");
            BuildUi();
            LoadData();
        }

        // ---------------- UI 构建 ----------------

        private void BuildUi()
        {
            Text = "商品重量目录 —— 维护商品单件重量";
            Size = new Size(820, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(640, 420);
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(248, 246, 240);

            lblTip = new Label
            {
                Text = "订单「商品明细」包含某条的任一关键词（多个用英文逗号分隔，不区分大小写）即按该条重量估算，从上到下先命中者优先。\n" +
                       "「单件重量(克)」须为不小于 0 的整数；重量为 0 的商品视为未知规格，不参与重量/价格比对。",
                Location = new Point(16, 12),
                Size = new Size(770, 44),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.FromArgb(90, 85, 75),
                AutoSize = false
            };
            Controls.Add(lblTip);

            dgv = new DataGridView
            {
                Location = new Point(16, 62),
                Size = new Size(770, 356),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter,
                MultiSelect = true,
                Font = new Font("Microsoft YaHei UI", 9f),
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(249, 247, 242)
                }
            };
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 238, 232);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(80, 75, 65);
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.ColumnHeadersHeight = 32;
            dgv.RowTemplate.Height = 28;
            dgv.GridColor = Color.FromArgb(235, 232, 225);
            dgv.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "colName", HeaderText = "商品名称", FillWeight = 22 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "colKeywords", HeaderText = "匹配关键词", FillWeight = 30 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "colWeight", HeaderText = "单件重量(克)", FillWeight = 12 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "colUnit", HeaderText = "单位", FillWeight = 8 });
            dgv.Columns.Add(new DataGridViewCheckBoxColumn { Name = "colFixed", HeaderText = "固定重量", FillWeight = 9 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "colNote", HeaderText = "备注", FillWeight = 19 });
            Controls.Add(dgv);

            btnAdd = MakeButton("＋ 添加商品", 16);
            btnAdd.Click += OnAdd;

            btnDelete = MakeButton("－ 删除选中", 120);
            btnDelete.Click += OnDelete;

            btnCancel = MakeButton("取消", 586);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            btnSave = MakeButton("保存", 690);
            btnSave.BackColor = Color.FromArgb(90, 140, 90);
            btnSave.ForeColor = Color.White;
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(70, 120, 70);
            btnSave.Click += OnSave;

            foreach (var b in new[] { btnAdd, btnDelete })
            {
                b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                Controls.Add(b);
            }
            foreach (var b in new[] { btnCancel, btnSave })
            {
                b.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                Controls.Add(b);
            }
        }

        private Button MakeButton(string text, int x)
        {
            var b = new Button
            {
                Text = text,
                Location = new Point(x, 432),
                Size = new Size(96, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        // ---------------- 数据加载 ----------------

        private void LoadData()
        {
            List<ProductItem> list = new List<ProductItem>();
            try
            {
                // A missing or unreadable file opens an empty catalogue; the file is written only
                // on save.
                if (File.Exists(_specsPath))
                    list = JsonHelper.ParseList(File.ReadAllText(_specsPath, Utf8NoBom));
            }
            catch { }
            dgv.Rows.Clear();
            foreach (var p in list)
                dgv.Rows.Add(p.Name, p.Keywords, p.WeightGrams.ToString(CultureInfo.InvariantCulture), p.Unit, p.IsFixed, p.Note);
        }

        private void OnAdd(object sender, EventArgs e)
        {
            int idx = dgv.Rows.Add("", "", "0", "件", false, "");
            dgv.CurrentCell = dgv.Rows[idx].Cells["colName"];
            dgv.BeginEdit(true);
        }

        private void OnDelete(object sender, EventArgs e)
        {
            var rows = new List<DataGridViewRow>();
            foreach (DataGridViewRow r in dgv.SelectedRows)
                if (!r.IsNewRow) rows.Add(r);
            foreach (var r in rows) dgv.Rows.Remove(r);
        }

        // ---------------- 保存 ----------------

        private void OnSave(object sender, EventArgs e)
        {
            if (dgv.IsCurrentCellInEditMode) dgv.EndEdit();

            var list = new List<ProductItem>();
            // The first invalid row stops the save and leaves the file untouched. Rows with
            // neither a name nor keywords are dropped.
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                var row = dgv.Rows[i];
                if (row.IsNewRow) continue;
                string name = Cell(row, "colName");
                string kws = Cell(row, "colKeywords").Replace('，', ',');
                if (name.Length == 0 && kws.Length == 0) continue;

                int grams;
                if (!int.TryParse(Cell(row, "colWeight"), NumberStyles.Integer, CultureInfo.InvariantCulture, out grams) || grams < 0)
                {
                    MessageBox.Show($"第 {i + 1} 行「单件重量」无效，请填写不小于 0 的整数（单位 克）。",
                        "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                list.Add(new ProductItem
                {
                    Name = name.Length > 0 ? name : kws,
                    Keywords = kws.Length > 0 ? kws : name,
                    WeightGrams = grams,
                    Unit = Cell(row, "colUnit"),
                    IsFixed = row.Cells["colFixed"].Value is bool b && b,
                    Note = Cell(row, "colNote")
                });
            }

            try
            {
                if (File.Exists(_specsPath))
                {
                    try { File.Copy(_specsPath, _specsPath + ".bak", true); } catch { }
                }
                File.WriteAllText(_specsPath, JsonHelper.Serialize(list), Utf8NoBom);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private static string Cell(DataGridViewRow row, string col)
        {
            return Convert.ToString(row.Cells[col].Value ?? "").Trim();
        }

        // ---------------- specs.json 读写 ----------------

        /// <summary>specs.json：顶层数组，每项 {name, keywords, weightGrams, unit, isFixed, note}。</summary>
        internal static class JsonHelper
        {
            public static List<ProductItem> ParseList(string json)
            {
                var list = new List<ProductItem>();
                if (string.IsNullOrWhiteSpace(json)) return list;
                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var arr = ser.DeserializeObject(json.TrimStart('\uFEFF')) as object[];
                if (arr == null) return list;
                foreach (object o in arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    double grams;
                    double.TryParse(Convert.ToString(Get(d, "weightGrams"), CultureInfo.InvariantCulture),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out grams);
                    list.Add(new ProductItem
                    {
                        Name = Convert.ToString(Get(d, "name") ?? ""),
                        Keywords = Convert.ToString(Get(d, "keywords") ?? ""),
                        WeightGrams = (int)Math.Round(grams),
                        Unit = Convert.ToString(Get(d, "unit") ?? ""),
                        IsFixed = Get(d, "isFixed") is bool b && b,
                        Note = Convert.ToString(Get(d, "note") ?? "")
                    });
                }
                return list;
            }

            public static string Serialize(List<ProductItem> list)
            {
                var ser = new JavaScriptSerializer();
                var sb = new StringBuilder("[\n");
                for (int i = 0; i < list.Count; i++)
                {
                    var p = list[i];
                    sb.Append("  { \"name\": ").Append(ser.Serialize(p.Name ?? ""))
                      .Append(", \"keywords\": ").Append(ser.Serialize(p.Keywords ?? ""))
                      .Append(", \"weightGrams\": ").Append(p.WeightGrams.ToString(CultureInfo.InvariantCulture))
                      .Append(", \"unit\": ").Append(ser.Serialize(p.Unit ?? ""))
                      .Append(", \"isFixed\": ").Append(p.IsFixed ? "true" : "false")
                      .Append(", \"note\": ").Append(ser.Serialize(p.Note ?? "")).Append(" }");
                    if (i < list.Count - 1) sb.Append(',');
                    sb.Append('\n');
                }
                sb.Append(']');
                return sb.ToString();
            }

            private static object Get(Dictionary<string, object> d, string key)
            {
                object v;
                return d.TryGetValue(key, out v) ? v : null;
            }
        }

        // ---------------- xlsx 读取（System.IO.Compression + XML，无第三方依赖） ----------------

        internal static class CsvXlsxHelper
        {
            /// <summary>
            /// headers = first non-empty row of the first sheet that has data; rows = the non-empty
            /// rows after it. Empty cells keep their column, so rows line up with headers.
            /// </summary>
            public static void ParseXlsxSheets(string path, out List<string> headers, out List<string[]> rows)
            {
                headers = new List<string>();
                rows = new List<string[]>();
                using (var zip = ZipFile.OpenRead(path))
                {
                    var shared = new List<string>();
                    var sst = zip.GetEntry("xl/sharedStrings.xml");
                    if (sst != null)
                        foreach (var si in Load(sst).Root.Elements().Where(e => e.Name.LocalName == "si"))
                            shared.Add(string.Concat(si.Descendants().Where(e => e.Name.LocalName == "t"
                                && e.Parent.Name.LocalName != "rPh").Select(e => e.Value)));

                    foreach (string sheet in SheetPaths(zip))
                    {
                        var entry = zip.GetEntry(sheet);
                        if (entry == null) continue;
                        var data = new List<string[]>();
                        foreach (var row in Load(entry).Descendants().Where(e => e.Name.LocalName == "row"))
                        {
                            var cells = new SortedDictionary<int, string>();
                            int next = 0;
                            foreach (var c in row.Elements().Where(e => e.Name.LocalName == "c"))
                            {
                                string r = (string)c.Attribute("r");
                                int col = r != null ? ColumnIndex(r) : next;
                                next = col + 1;
                                string v = CellText(c, shared);
                                if (!string.IsNullOrEmpty(v)) cells[col] = v;
                            }
                            if (cells.Count == 0) continue;
                            var arr = new string[cells.Keys.Max() + 1];
                            for (int i = 0; i < arr.Length; i++) arr[i] = "";
                            foreach (var kv in cells) arr[kv.Key] = kv.Value;
                            data.Add(arr);
                        }
                        if (data.Count == 0) continue;
                        headers = data[0].Select(h => h.Trim()).ToList();
                        rows = data.Skip(1).ToList();
                        return;
                    }
                }
            }

            private static XDocument Load(ZipArchiveEntry e)
            {
                using (var s = e.Open()) return XDocument.Load(s);
            }

            /// <summary>Worksheet paths in workbook order, resolved through the workbook's relationships.</summary>
            private static List<string> SheetPaths(ZipArchive zip)
            {
                var result = new List<string>();
                var wb = zip.GetEntry("xl/workbook.xml");
                var rels = zip.GetEntry("xl/_rels/workbook.xml.rels");
                if (wb != null && rels != null)
                {
                    var targets = Load(rels).Root.Elements()
                        .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target"));
                    foreach (var s in Load(wb).Descendants().Where(e => e.Name.LocalName == "sheet"))
                    {
                        var id = s.Attributes().FirstOrDefault(a => a.Name.LocalName == "id");
                        string t;
                        if (id == null || !targets.TryGetValue(id.Value, out t)) continue;
                        result.Add(t.StartsWith("/") ? t.TrimStart('/') : "xl/" + t);
                    }
                }
                if (result.Count == 0)
                    result.AddRange(zip.Entries.Select(e => e.FullName)
                        .Where(n => n.StartsWith("xl/worksheets/") && n.EndsWith(".xml")).OrderBy(n => n));
                return result;
            }

            private static string CellText(XElement c, List<string> shared)
            {
                string type = (string)c.Attribute("t");
                if (type == "inlineStr")
                    return string.Concat(c.Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value));
                var v = c.Elements().FirstOrDefault(e => e.Name.LocalName == "v");
                if (v == null) return "";
                int idx;
                if (type == "s")
                    return int.TryParse(v.Value, out idx) && idx >= 0 && idx < shared.Count ? shared[idx] : "";
                return v.Value;
            }

            /// <summary>"B3" → 1, "AA10" → 26.</summary>
            private static int ColumnIndex(string cellRef)
            {
                int n = 0;
                foreach (char ch in cellRef)
                {
                    if (ch < 'A' || ch > 'Z') break;
                    n = n * 26 + (ch - 'A' + 1);
                }
                return n - 1;
            }
        }
    }
}
