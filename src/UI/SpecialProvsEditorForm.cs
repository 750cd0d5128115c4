/*
 * A modal dialog for editing a list of province or city names kept as a JSON string array in
 * special_provs.json. The constructor fixes the file path, builds the controls and then fills the
 * text box from the file, or from the built-in defaults when the file yields no names. Save reads
 * the text box line by line, trimming and removing duplicates. It writes the array by hand after
 * copying the old file to .bak, and returns DialogResult.OK only when the write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SolneRix.UI {
    // "邮政重点省份设置"弹窗。负责
    //   - 读 special_provs.json（程序目录下）
    //   - 每行录一个省份/城市名（默认含深圳/徐州）
    //   - 点保存写回文件（原文件先备份为 .bak）
    internal sealed class SpecialProvsEditorForm : Form {
        private TextBox txtList;
        private Button btnReset;
        private Button btnSave;
        private Button btnCancel;

        /// <summary>
        /// Fixed once in the constructor; both LoadData and OnSave use this same path.
        /// </summary>
        private readonly string _path;

        /// <summary>
        /// The order matters: LoadData needs _path set and txtList created by BuildUi, or it would
        /// fail on a null text box.
        /// </summary>
        public SpecialProvsEditorForm() {
            _path = GetConfigPath();
            BuildUi();
            LoadData();
        }

        // 统一路径口径：优先取 exe 所在目录，失败时退回应用基目录
        private static string GetConfigPath() {
            // This is the fallback used when the process module path cannot be read or is empty.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            try {
                // Reading MainModule can throw; in that case the catch leaves baseDir as the app
                // base directory.
                string exeDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                if (!string.IsNullOrEmpty(exeDir)) baseDir = exeDir;
            } catch {/* 容错 — 静默忽略 */}
            return Path.Combine(baseDir, "special_provs.json");
        }

        private void BuildUi() {
            Text = "邮政重点省份设置 —— 维护特殊计费区域";
            Size = new System.Drawing.Size(460, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
            this.BackColor = Color.FromArgb(248, 246, 240);

            // 说明
            var lblDesc = new Label {
                Text = "这些是「邮政价格表·补充说明」中标识的特殊计费区域（重点省份/城市）。\n" +
                       "对账报表中命中这些省份的订单会以红色加粗突出显示，便于核查加价。\n\n" +
                       "· 每行填写一个省份/城市名（如：北京、内蒙、新疆）。\n" +
                       "· 采用「包含匹配」，填「内蒙」即可覆盖「内蒙古自治区」，无需重复。\n" +
                       "· 空行自动忽略，重复项自动去重。",
                Location = new System.Drawing.Point(16, 14),
                Size = new System.Drawing.Size(420, 116),
                ForeColor = Color.FromArgb(90, 85, 75),
                AutoSize = false,
            };
            Controls.Add(lblDesc);

            var lblList = new Label {
                Text = "重点省份列表（每行一个）：",
                Location = new System.Drawing.Point(16, 134), Size = new System.Drawing.Size(300, 20),
                ForeColor = Color.FromArgb(70, 65, 58), AutoSize = false,
            };
            Controls.Add(lblList);

            // AcceptsReturn lets Enter insert a new line in the list rather than act as a dialog
            // key.
            txtList = new TextBox {
                Location = new System.Drawing.Point(16, 158), Size = new System.Drawing.Size(420, 264),
                Multiline = true, ScrollBars = ScrollBars.Vertical,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10f),
                AcceptsReturn = true,
            };
            Controls.Add(txtList);

            btnReset = new Button {
                Text = "恢复默认", Location = new System.Drawing.Point(16, 436), Size = new System.Drawing.Size(96, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65), UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            };
            btnReset.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            btnReset.Click += OnReset;
            Controls.Add(btnReset);

            // Its DialogResult closes the dialog without running OnSave, and CancelButton below
            // maps Esc to it, so the file is left untouched.
            btnCancel = new Button {
                Text = "取消", Location = new System.Drawing.Point(244, 436), Size = new System.Drawing.Size(88, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65), UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel,
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            Controls.Add(btnCancel);

            // No DialogResult is set here; OnSave sets OK itself, and only after a successful
            // write.
            btnSave = new Button {
                Text = "保存", Location = new System.Drawing.Point(348, 436), Size = new System.Drawing.Size(88, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(196, 30, 58),
                ForeColor = Color.White, UseVisualStyleBackColor = false, Cursor = Cursors.Hand,
            };
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(196, 30, 58);
            btnSave.Click += OnSave;
            Controls.Add(btnSave);

            this.CancelButton = btnCancel;
        }

        private void LoadData() {
            // A missing file, a read error, or text with no quoted strings all end in an empty
            // list, which the next step replaces with the defaults.
            string raw = "";
            try {
                if (File.Exists(_path)) raw = File.ReadAllText(_path, Encoding.UTF8);
            } catch {/* 容错 — 静默忽略 */}
            List<string> list = ParseArray(raw);
            if (list.Count == 0) list = new List<string>(DefaultProvs);
            txtList.Text = string.Join(Environment.NewLine, list.ToArray());
        }

        // 预设 12 个（邮政文件一级特殊省份：北京、上海、舟山、深圳、徐州、
        // 内蒙、海南、甘肃、青海、宁夏、新疆、西藏）。
        private static readonly string[] DefaultProvs = new string[] {
            "北京", "上海", "舟山",
            "深圳", "徐州",
            "内蒙", "海南", "甘肃", "青海", "宁夏", "新疆", "西藏"
        };

        private void OnReset(object sender, EventArgs e) {
            // This changes only the text box; nothing is written until Save.
            txtList.Text = string.Join(Environment.NewLine, DefaultProvs);
        }

        private void OnSave(object sender, EventArgs e) {
            List<string> list = ReadLines();
            // Saving an empty list is refused and the dialog stays open, so the file keeps its
            // previous contents.
            if (list.Count == 0) {
                MessageBox.Show(this, "重点省份列表不能为空。若不需要任何重点省份，请点「取消」保留原配置。",
                    "输入有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try {
                // The JSON is built by hand: for 北京 and 上海 it gives "[", then indented "北京"
                // followed by a comma, then indented "上海", then "]", each on its own line.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("[");
                for (int i = 0; i < list.Count; i++) {
                    sb.Append("  ").Append(JsonStr(list[i]));
                    // A comma goes after every element except the last.
                    sb.AppendLine(i < list.Count - 1 ? "," : "");
                }
                sb.AppendLine("]");

                if (File.Exists(_path)) {
                    // The backup overwrites any earlier .bak. If the copy fails, the save still
                    // goes ahead.
                    try { File.Copy(_path, _path + ".bak", true); } catch {/* 容错 — 静默忽略 */}
                }
                File.WriteAllText(_path, sb.ToString(), Utf8NoBom);
            } catch (Exception ex) {
                MessageBox.Show(this, "保存失败：" + ex.Message, "保存异常", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Setting OK before Close tells the caller that the file was rewritten.
            DialogResult = DialogResult.OK;
            Close();
        }

        // 一行一个省份：trim + 去空 + 去重（保持原序）
        private List<string> ReadLines() {
            List<string> ret = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            // Splitting on both CR and LF turns each CRLF into an empty entry, which
            // RemoveEmptyEntries then drops.
            string[] parts = (txtList.Text ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts) {
                string t = p.Trim();
                // Lines holding only whitespace become empty after Trim and are skipped here.
                if (t.Length == 0) continue;
                // Duplicates are checked after trimming and with exact, case-sensitive matching,
                // and the first occurrence keeps its place. For example, the input "北京", blank, "
                // 北京 ", "上海" gives [北京, 上海].
                if (seen.Add(t)) ret.Add(t);
            }
            return ret;
        }

        /// <summary>
        /// Returns an empty list for a null or empty input.
        /// </summary>
        private static List<string> ParseArray(string json) {
            List<string> ret = new List<string>();
            if (string.IsNullOrEmpty(json)) return ret;
            // Every double-quoted string anywhere in the text is taken as an item, whatever the
            // surrounding JSON structure; backslash-escaped quotes do not end a match.
            foreach (Match m in Regex.Matches(json, @"""((?:\\.|[^""\\])*)""")) {
                // Escapes are undone in one pass: \t becomes a tab, and any other escaped
                // character, such as a quote or backslash, stands for itself. The result is trimmed.
                string v = Regex.Replace(m.Groups[1].Value, @"\\(.)", x => x.Groups[1].Value == "t" ? "\t" : x.Groups[1].Value).Trim();
                // Items that are empty after trimming are dropped.
                if (v.Length > 0) ret.Add(v);
            }
            return ret;
        }

        /// <summary>
        /// Wraps s in quotes and escapes the quote, backslash, CR, LF and tab characters; every
        /// other character is copied as is.
        /// </summary>
        private static string JsonStr(string s) {
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Passing false to UTF8Encoding means the saved file has no byte-order mark before the
        /// opening bracket.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    }
}
