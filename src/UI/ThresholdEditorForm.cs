using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SolneRix.UI
{
    /// <summary>
    /// 「阈值设置」编辑器（读写 thresholds.json）：
    ///  · 表格维护 5 项判定参数，仅「数值」列可编辑；「参数/说明」为只读美化列
    ///  · 规则说明分行；输入校验（x>0），「恢复默认」一键回退
    ///  · 兜底检测：「差异中」上限 < 「正常」上限时提醒确认
    /// </summary>
    internal sealed class ThresholdEditorForm : Form
    {
        private DataGridView dgv;
        private Button btnReset;
        private Button btnSave;
        private Button btnCancel;
        private readonly string _path;

        private sealed class ParamDef
        {
            public readonly string Key, Label, Desc;
            public readonly double Def;
            public ParamDef(string key, string label, string desc, double def)
            { Key = key; Label = label; Desc = desc; Def = def; }
        }
        /// <summary>
        /// Row order follows this array. OnReset and OnSave address rows by index, and the save
        /// check compares vals[2] with vals[0] and vals[3] with vals[1], so reordering entries
        /// changes which thresholds are checked against each other.
        /// </summary>
        private static readonly ParamDef[] Params = new[]
        {
            new ParamDef("normalAbs", "【正常】绝对差上限（元）", "差异金额在此值以内可判「正常」，如 0.5", 0.5),
            new ParamDef("normalRel", "【正常】相对差上限（比例）", "差异占应收比例上限，如 0.15 表示 15%", 0.15),
            new ParamDef("midAbs",    "【差异中】绝对差上限（元）", "差异金额在此值以内判「差异中」，如 2", 2.0),
            new ParamDef("midRel",    "【差异中】相对差上限（比例）", "差异占应收比例上限，如 0.3 表示 30%", 0.30),
            new ParamDef("zeroFloor", "微小差异归零阈值（元）", "差异小于此值自动归零（消除浮点误差），如 0.01", 0.01),
        };

        public ThresholdEditorForm()
        {
            _path = GetThresholdsPath();
            BuildUi();
            LoadData();
        }

        /// <summary>
        /// Prefers the directory of the running executable. If MainModule cannot be read or has no
        /// directory, the AppDomain base directory is kept.
        /// </summary>
        private static string GetThresholdsPath()
        {
            var dir = System.AppDomain.CurrentDomain.BaseDirectory;
            try { var p = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName; var d = System.IO.Path.GetDirectoryName(p); if (!string.IsNullOrEmpty(d)) dir = d; } catch { }
            return System.IO.Path.Combine(dir, "thresholds.json");
        }

        private void BuildUi()
        {
            Text = "差异阈值设置 —— 维护您的差异等级判定标准";
            Size = new Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(248, 246, 240);

            var rules = new Label
            {
                Text = "差异 = 实收金额 − 应收金额；相对差 = |差异| ÷ 应收金额。判定顺序：\n" +
                       "① |差异| 小于「归零阈值」→ 视为 0；\n" +
                       "② |差异| ≤ 正常绝对差 且 相对差 ≤ 正常相对差 → 【正常】；\n" +
                       "③ 否则 |差异| ≤ 差异中绝对差 且 相对差 ≤ 差异中相对差 → 【差异中】；否则【差异大】。\n" +
                       "仅「数值」列可编辑，所有数值必须大于 0。",
                Location = new Point(16, 12), Size = new Size(600, 92),
                ForeColor = Color.FromArgb(90, 85, 75), AutoSize = false
            };
            Controls.Add(rules);

            dgv = new DataGridView
            {
                Location = new Point(16, 108), Size = new Size(596, 216),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, MultiSelect = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter,
                Font = new Font("Microsoft YaHei UI", 9f),
                EnableHeadersVisualStyles = false,
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(249, 247, 242) }
            };
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 238, 232);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(60, 55, 45);
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.ColumnHeadersHeight = 32;
            dgv.RowTemplate.Height = 30;
            dgv.GridColor = Color.FromArgb(235, 232, 225);
            dgv.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

            var c1 = new DataGridViewTextBoxColumn { Name = "param", HeaderText = "参数", FillWeight = 32f, ReadOnly = true };
            c1.DefaultCellStyle.BackColor = Color.FromArgb(247, 245, 240);
            c1.DefaultCellStyle.ForeColor = Color.FromArgb(70, 65, 58);
            var c2 = new DataGridViewTextBoxColumn { Name = "value", HeaderText = "数值", FillWeight = 16f };
            c2.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            var c3 = new DataGridViewTextBoxColumn { Name = "desc", HeaderText = "说明", FillWeight = 52f, ReadOnly = true };
            c3.DefaultCellStyle.BackColor = Color.FromArgb(247, 245, 240);
            c3.DefaultCellStyle.ForeColor = Color.FromArgb(120, 115, 105);
            dgv.Columns.AddRange(c1, c2, c3);
            dgv.CellValidating += OnCellValidating;
            Controls.Add(dgv);

            btnReset = MakeBtn("↺ 恢复默认", 16, false); btnReset.Click += OnReset;
            btnCancel = MakeBtn("取消", 408, false); btnCancel.DialogResult = DialogResult.Cancel;
            btnSave = MakeBtn("💾 保存", 504, true); btnSave.Click += OnSave;
            Controls.Add(btnReset); Controls.Add(btnCancel); Controls.Add(btnSave);
            CancelButton = btnCancel;
        }

        private Button MakeBtn(string text, int x, bool primary)
        {
            var b = new Button
            {
                Text = text, Location = new Point(x, 336), Size = new Size(96, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(196, 30, 58) : Color.FromArgb(240, 238, 232),
                ForeColor = primary ? Color.White : Color.FromArgb(80, 75, 65),
                UseVisualStyleBackColor = false, Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = primary ? Color.FromArgb(196, 30, 58) : Color.FromArgb(200, 195, 185);
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        // 输入校验：非数字或不大于 0 时标记该行错误并阻止离开单元格
        private void OnCellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // A negative ColumnIndex belongs to the row header; only the value column is checked.
            if (e.ColumnIndex < 0 || dgv.Columns[e.ColumnIndex].Name != "value") return;
            var t = Convert.ToString(e.FormattedValue ?? "").Trim();
            // An empty cell may be left so the user can move on; OnSave still rejects it through
            // TryParse.
            if (t.Length == 0) { dgv.Rows[e.RowIndex].ErrorText = ""; return; }
            if (!TryParse(t, out _)) { dgv.Rows[e.RowIndex].ErrorText = "请输入大于 0 的数字"; e.Cancel = true; }
            else dgv.Rows[e.RowIndex].ErrorText = "";
        }

        private void LoadData()
        {
            string json = "";
            // A missing or unreadable file leaves json empty, and every row then shows its
            // default.
            try { if (File.Exists(_path)) json = File.ReadAllText(_path, System.Text.Encoding.UTF8); } catch { }
            dgv.Rows.Clear();
            foreach (var p in Params)
            {
                var idx = dgv.Rows.Add(new object[] { p.Label, Fmt(GetNum(json, p.Key, p.Def)), p.Desc });
                // Tag holds the key, but saving and reset go by row position, not by Tag.
                dgv.Rows[idx].Tag = p.Key;
            }
        }

        private void OnReset(object sender, EventArgs e)
        {
            for (int i = 0; i < Params.Length && i < dgv.Rows.Count; i++)
                dgv.Rows[i].Cells["value"].Value = Fmt(Params[i].Def);
        }

        private void OnSave(object sender, EventArgs e)
        {
            // Commits the open editor first; otherwise the cell Value still holds the text from
            // before the current edit.
            if (dgv.IsCurrentCellInEditMode) dgv.EndEdit();
            var vals = new double[Params.Length];
            for (int i = 0; i < Params.Length; i++)
            {
                var t = Convert.ToString(dgv.Rows[i].Cells["value"].Value ?? "").Trim();
                if (!TryParse(t, out vals[i])) { Warn(Params[i].Label); return; }
            }
            // 兜底检测：差异中 上限 < 正常 上限 时提醒（逻辑非强制，用户确认可继续）
            if (vals[2] < vals[0] || vals[3] < vals[1])
            {
                var r = MessageBox.Show(this,
                    "「差异中」的上限小于「正常」的上限，会导致【差异中】等级几乎无法命中。\n" +
                    "是否仍要保存？",
                    "阈值设置提醒", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
            }
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");
                for (int i = 0; i < Params.Length; i++)
                {
                    // Keys are fixed identifiers, so no escaping is needed. FmtNum keeps up to
                    // four decimals: 0.12345 is written as 0.1235, and 0.00004 as 0, which GetNum
                    // replaces by the default on the next load.
                    sb.Append("  \"").Append(Params[i].Key).Append("\": ").Append(FmtNum(vals[i]));
                    sb.AppendLine(i < Params.Length - 1 ? "," : "");
                }
                sb.AppendLine("}");
                // The previous file is copied to thresholds.json.bak first; a failed copy does not
                // stop the save.
                if (File.Exists(_path)) { try { File.Copy(_path, _path + ".bak", true); } catch { } }
                File.WriteAllText(_path, sb.ToString(), Utf8NoBom);
            }
            catch (Exception x)
            {
                MessageBox.Show(this, "保存失败：" + x.Message, "保存异常", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // OK is returned only after the file was written.
            DialogResult = DialogResult.OK; Close();
        }

        private void Warn(string field)
        {
            MessageBox.Show(this, "「" + field + "」必须填写一个大于 0 的数字。", "输入有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static bool TryParse(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // The full-width comma and the ideographic full stop act as decimal points. A '%'
            // divides by 100, so "15%" parses as 0.15.
            var t = text.Trim().Replace('，', '.').Replace('。', '.').Replace("%", "");
            bool percent = text.IndexOf('%') >= 0;
            double parsed;
            // Invariant culture comes first, so "0.5" works under any locale; the current culture
            // is the fallback.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed)) return false;
            }
            // Written as a negation so that NaN is rejected as well as zero and negatives.
            if (!(parsed > 0)) return false;
            value = percent ? parsed / 100 : parsed;
            return true;
        }

        // 从 JSON 简易提取数字（特定 key）
        private static double GetNum(string json, string key, double def)
        {
            if (string.IsNullOrEmpty(json)) return def;
            var q = "\"" + key + "\"";
            // The key is matched with its quotes, case-insensitively, and only its first
            // occurrence counts.
            int i = json.IndexOf(q, StringComparison.OrdinalIgnoreCase); if (i < 0) return def;
            int colon = json.IndexOf(':', i + q.Length); if (colon < 0) return def;
            var rest = json.Substring(colon + 1).TrimStart();
            string num = "";
            // Takes the run of number characters after the colon, e.g. "2.5," gives "2.5". A
            // quoted value yields an empty run, and the default is used.
            foreach (var c in rest)
            {
                if (char.IsDigit(c) || c == '-' || c == '+' || c == '.' || c == 'e' || c == 'E') num += c;
                else break;
            }
            double v;
            // Zero, negative or unparsable values fall back to def, matching the editor's rule
            // that every value is greater than 0.
            if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0) return v;
            return def;
        }

        private static string Fmt(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        private static string FmtNum(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    }
}
