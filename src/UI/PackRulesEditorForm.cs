using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolneRix.UI
{
    /// <summary>
    /// 包装换算规则：维护 pack_rules.json（与本程序同目录）。
    /// 订单商品明细含某条「关键字」（如 整箱、两袋装）时，该行按「相当于几件」倍数估算重量。
    /// </summary>
    internal sealed class PackRulesEditorForm : Form
    {
        private DataGridView dgv;
        private Button btnAdd, btnDelete, btnReset, btnSave, btnCancel;
        private Label lblTip;
        private readonly string _rulesPath;
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        public PackRulesEditorForm()
        {
            _rulesPath = PathHelper.ExePath("pack_rules.json");
            BuildUi();
            LoadData();
        }

        // ---------------- UI 构建 ----------------

        private void BuildUi()
        {
            Text = "包装换算 —— 维护包装规格与件数的换算";
            Size = new Size(560, 480);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(520, 420);
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(248, 246, 240);

            lblTip = new Label
            {
                Text = "订单「商品明细」含某条「包装关键字」时，按「相当于件数」乘以商品目录中的单件重量。\n" +
                       "例如：整箱 → 12，两袋装 → 2。从上到下先命中者优先；件数须为大于 0 的数字。",
                Location = new Point(16, 12),
                Size = new Size(520, 60),
                ForeColor = Color.FromArgb(90, 85, 75),
                AutoSize = false
            };
            Controls.Add(lblTip);

            dgv = new DataGridView
            {
                Location = new Point(16, 78),
                Size = new Size(510, 300),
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
                MultiSelect = false,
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

            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "colKeyword", HeaderText = "包装关键字", FillWeight = 60 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "colCount", HeaderText = "相当于件数", FillWeight = 40 });
            Controls.Add(dgv);

            btnAdd = MakeButton("＋ 添加规则", 16);
            btnAdd.Click += (s, e) => dgv.Rows.Add("", "1");

            btnDelete = MakeButton("－ 删除选中", 120);
            btnDelete.Click += OnDelete;

            btnReset = MakeButton("↺ 清空规则", 224);
            btnReset.Click += OnReset;

            btnCancel = MakeButton("取消", 336);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            btnSave = MakeButton("保存", 440);
            btnSave.BackColor = Color.FromArgb(90, 140, 90);
            btnSave.ForeColor = Color.White;
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(70, 120, 70);
            btnSave.Click += OnSave;

            foreach (var b in new[] { btnAdd, btnDelete, btnReset, btnCancel, btnSave })
            {
                b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                Controls.Add(b);
            }
        }

        private Button MakeButton(string text, int x)
        {
            var b = new Button
            {
                Text = text,
                Location = new Point(x, 392),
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
            dgv.Rows.Clear();
            try
            {
                if (!File.Exists(_rulesPath)) return;
                var arr = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(_rulesPath, Utf8NoBom)) as object[];
                if (arr == null) return;
                foreach (object o in arr)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null || !d.ContainsKey("keyword")) continue;
                    double count = d.ContainsKey("count") ? Convert.ToDouble(d["count"], CultureInfo.InvariantCulture) : 1;
                    dgv.Rows.Add(Convert.ToString(d["keyword"]), FormatNum(count));
                }
            }
            catch { }
        }

        private void OnDelete(object sender, EventArgs e)
        {
            var rows = new List<DataGridViewRow>();
            foreach (DataGridViewRow r in dgv.SelectedRows)
                if (!r.IsNewRow) rows.Add(r);
            foreach (var r in rows) dgv.Rows.Remove(r);
        }

        private void OnReset(object sender, EventArgs e)
        {
            var dr = MessageBox.Show("确定清空全部包装换算规则？当前编辑内容将被覆盖。", "清空规则",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr == DialogResult.Yes) dgv.Rows.Clear();
        }

        // ---------------- 保存 ----------------

        private void OnSave(object sender, EventArgs e)
        {
            if (dgv.IsCurrentCellInEditMode) dgv.EndEdit();

            var sb = new StringBuilder("[\n");
            var ser = new JavaScriptSerializer();
            int n = 0;
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                var row = dgv.Rows[i];
                if (row.IsNewRow) continue;
                string kw = Convert.ToString(row.Cells["colKeyword"].Value ?? "").Trim();
                string countText = Convert.ToString(row.Cells["colCount"].Value ?? "").Trim();
                if (kw.Length == 0) continue;
                double count;
                if (!double.TryParse(countText, NumberStyles.Float, CultureInfo.InvariantCulture, out count) || count <= 0)
                {
                    MessageBox.Show($"第 {i + 1} 行「相当于件数」无效，请填写大于 0 的数字。",
                        "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (n++ > 0) sb.Append(",\n");
                sb.Append("  { \"keyword\": ").Append(ser.Serialize(kw))
                  .Append(", \"count\": ").Append(FormatNum(count)).Append(" }");
            }
            sb.Append(n > 0 ? "\n]" : "]");

            try
            {
                if (File.Exists(_rulesPath))
                {
                    try { File.Copy(_rulesPath, _rulesPath + ".bak", true); } catch { }
                }
                File.WriteAllText(_rulesPath, sb.ToString(), Utf8NoBom);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        private static string FormatNum(double v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
