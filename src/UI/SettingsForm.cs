/*
 * Settings dialog for the analysis timeout, a carton weight compensation table, price table
 * status, report cleanup and the auto-open option. The constructor builds the controls first, then
 * LoadData fills the grid from carton.json next to the executable, or from four built-in tiers
 * when that file is absent. ParseCartonJson and OnSave keep the same JSON shape, an array of
 * objects with maxKg, add and an optional desc. They pass through ExtractDouble and ExtractString,
 * which scan text instead of using a JSON library. The timeout and table are kept only through
 * Save, while the auto-open checkbox changes the shared AppSettings instance as soon as it is
 * toggled. The price status label is filled once while building, and cleanup works on temp folders
 * under the last used folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SolneRix.UI
{
    internal sealed class SettingsForm : Form
    {
        private NumericUpDown nudTimeout;
        /// <summary>
        /// Cells hold strings; OnSave parses them again on every save.
        /// </summary>
        private DataGridView dgvCarton;
        private Button btnSave, btnCancel, btnOpenPriceDir, btnCleanTemp;
        /// <summary>
        /// Null until BuildUi creates it, which RefreshPriceStatus checks before use.
        /// </summary>
        private Label lblPriceStatus;

        public SettingsForm()
        {
            // BuildUi must run first: LoadData fills dgvCarton and may show a warning owned by
            // this form.
            BuildUi();
            LoadData();
        }

        private void BuildUi()
        {
            this.Text = "设置中心";
            Size = new Size(560, 530);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.FromArgb(248, 246, 240);

            // Running top coordinate; each section adds its own height so the sections stack
            // without overlapping.
            int y = 16;

            // ===== 分析超时 =====
            var lblTimeout = new Label
            {
                Text = "分析超时（秒）：",
                Location = new Point(18, y + 4), AutoSize = true
            };
            Controls.Add(lblTimeout);

            // Initializer members are assigned in the order written, so Minimum and Maximum are
            // set before Value. A stored timeout outside 60–7200 makes NumericUpDown throw while
            // the form is being built.
            nudTimeout = new NumericUpDown
            {
                Location = new Point(140, y),
                Size = new Size(100, 28),
                Minimum = 60,
                Maximum = 7200,
                Value = AppSettings.Instance.AnalysisTimeout,
                Increment = 60
            };
            Controls.Add(nudTimeout);

            var lblTimeoutHint = new Label
            {
                Text = "（超时后自动终止 node 进程，默认 600 秒）",
                Location = new Point(250, y + 4), AutoSize = true, ForeColor = Color.Gray
            };
            Controls.Add(lblTimeoutHint);

            y += 38;

            // ===== 纸箱补偿规则 =====
            var lblCarton = new Label
            {
                Text = "纸箱补偿规则（净重区间→加重量 kg）：",
                Location = new Point(18, y), AutoSize = true, ForeColor = Color.DimGray
            };
            Controls.Add(lblCarton);
            y += 22;

            // AllowUserToAddRows keeps an empty new row at the bottom, which OnSave skips through
            // IsNewRow.
            dgvCarton = new DataGridView
            {
                Location = new Point(18, y),
                Size = new Size(490, 180),
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            // These column names are the keys OnSave reads. The JSON key for the added weight is
            // "add", not "addKg".
            dgvCarton.Columns.Add(new DataGridViewTextBoxColumn { Name = "maxKg", HeaderText = "上限(kg)", FillWeight = 40 });
            dgvCarton.Columns.Add(new DataGridViewTextBoxColumn { Name = "addKg", HeaderText = "加重(kg)", FillWeight = 40 });
            dgvCarton.Columns.Add(new DataGridViewTextBoxColumn { Name = "desc", HeaderText = "说明", FillWeight = 60 });
            Controls.Add(dgvCarton);
            y += 188;

            // ===== 价格表管理 =====
            btnOpenPriceDir = new Button
            {
                Text = "📂 打开价格表目录",
                Location = new Point(18, y),
                Size = new Size(180, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65),
                Font = new Font("Microsoft YaHei UI", 9F),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btnOpenPriceDir.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            btnOpenPriceDir.FlatAppearance.BorderSize = 1;
            btnOpenPriceDir.Click += OnOpenPriceDir;
            Controls.Add(btnOpenPriceDir);

            // 价格表状态提示
            lblPriceStatus = new Label
            {
                Location = new Point(210, y + 6),
                Size = new Size(320, 20),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5f)
            };
            Controls.Add(lblPriceStatus);
            // Called here, after lblPriceStatus is assigned, so the status appears once as the
            // form opens.
            RefreshPriceStatus();
            y += 44;

            // ===== 清理历史报表 =====
            btnCleanTemp = new Button
            {
                Text = "🗑 清理历史报表",
                Location = new Point(18, y),
                Size = new Size(180, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65),
                Font = new Font("Microsoft YaHei UI", 9F),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btnCleanTemp.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            btnCleanTemp.FlatAppearance.BorderSize = 1;
            btnCleanTemp.Click += OnCleanTemp;
            Controls.Add(btnCleanTemp);

            var lblCleanHint = new Label
            {
                Text = "删除订单目录下所有 temp 子目录中的旧报表",
                Location = new Point(210, y + 6),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            Controls.Add(lblCleanHint);
            y += 44;

            // ===== 自动打开报表 =====
            var chkAutoOpen = new CheckBox
            {
                Text = "比对完成后自动打开报表",
                Location = new Point(18, y + 4),
                AutoSize = true,
                Checked = AppSettings.Instance.AutoOpenReport,
                ForeColor = Color.FromArgb(80, 75, 65)
            };
            // Takes effect immediately on the shared settings instance; pressing Cancel afterwards
            // does not undo it.
            chkAutoOpen.CheckedChanged += delegate { AppSettings.Instance.AutoOpenReport = chkAutoOpen.Checked; };
            Controls.Add(chkAutoOpen);
            y += 34;

            // ===== 保存 / 取消 =====
            btnSave = new Button
            {
                Text = "💾 保存",
                Location = new Point(340, y + 44),
                Size = new Size(90, 30),
                Font = new Font("Microsoft YaHei UI", 9F),
                BackColor = Color.FromArgb(193, 48, 48), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += OnSave;
            Controls.Add(btnSave);

            btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(440, y + 44),
                Size = new Size(80, 30),
                Font = new Font("Microsoft YaHei UI", 9F),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            btnCancel.FlatAppearance.BorderSize = 1;
            // Leaves the timeout and carton table unchanged on disk.
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);
        }

        private void LoadData()
        {
            // 加载纸箱补偿表
            string path = GetConfigPath("carton.json");
            // The defaults in the else branch are used only when the file is missing, not when
            // parsing fails.
            if (File.Exists(path))
            {
                try
                {
                    string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    ParseCartonJson(json);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "纸箱补偿配置加载失败，将使用默认值：\n" + ex.Message,
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                // 默认值
                dgvCarton.Rows.Add("0.3", "0.05", "小盒");
                dgvCarton.Rows.Add("1", "0.15", "普通纸箱");
                dgvCarton.Rows.Add("3", "0.2", "中等纸箱");
                dgvCarton.Rows.Add("999", "0.3", "大箱");
            }
        }

        /// <summary>
        /// Depth counting takes each top-level {...} as one row, including any nested braces inside
        /// it. A missing maxKg, or one of 0 or less (纸箱重量's no-limit tier), becomes 999 and a
        /// missing add becomes 0. Values are shown with at most two decimals, e.g. 0.125 -&gt; "0.13".
        /// </summary>
        private void ParseCartonJson(string json)
        {
            // Cleared first so the file's rows replace the grid content instead of being appended
            // to it.
            dgvCarton.Rows.Clear();

            // 简易 JSON 数组解析 — 逐对象匹配 maxKg / add / desc
            // 格式: [{ "maxKg": 0.3, "add": 0.05, "desc": "小盒" }, ...]
            int depth = 0;
            int objStart = -1;
            for (int i = 0; i < json.Length; i++)
            {
                if (json[i] == '{')
                {
                    // Only an opening brace at depth 0 starts a row, so nested braces stay inside
                    // the current object.
                    if (depth == 0) objStart = i;
                    depth++;
                }
                else if (json[i] == '}')
                {
                    depth--;
                    // The objStart check ignores a '}' that has no matching '{'; for example,
                    // "[{…},{…}]" yields two rows.
                    if (depth == 0 && objStart >= 0)
                    {
                        string obj = json.Substring(objStart, i - objStart + 1);
                        double maxKg = ExtractDouble(obj, "maxKg", 999);
                        if (maxKg <= 0) maxKg = 999;
                        double add = ExtractDouble(obj, "add", 0);
                        string desc = ExtractString(obj, "desc");
                        dgvCarton.Rows.Add(maxKg.ToString("0.##"), add.ToString("0.##"), desc);
                        objStart = -1;
                    }
                }
            }
        }

        private void OnSave(object sender, EventArgs e)
        {
            // === 验证纸箱补偿表格 ===
            var errors = new List<string>();
            // Starting at -1 lets the first row's limit be 0 or more. Each row must then exceed
            // the previous one, e.g. limits 1 then 1 report an error on row 2.
            double lastMax = -1;
            for (int r = 0; r < dgvCarton.Rows.Count; r++)
            {
                var row = dgvCarton.Rows[r];
                // The empty new-row line at the bottom is not data and is not checked.
                if (row.IsNewRow) continue;

                string maxStr = (row.Cells["maxKg"].Value ?? "").ToString().Trim();
                string addStr = (row.Cells["addKg"].Value ?? "").ToString().Trim();

                double maxKg, addKg;
                if (!double.TryParse(maxStr, out maxKg))
                {
                    errors.Add("第" + (r + 1) + "行上限不是有效数字");
                    // A row that fails to parse skips the lastMax update, so the next row is
                    // compared with the last row that did parse.
                    continue;
                }
                if (!double.TryParse(addStr, out addKg))
                {
                    errors.Add("第" + (r + 1) + "行加重不是有效数字");
                    continue;
                }
                // One row can collect two messages, an order error and a negative-weight error,
                // before lastMax moves on.
                if (maxKg <= lastMax)
                    errors.Add("第" + (r + 1) + "行上限必须大于上一行(" + lastMax + ")");
                if (addKg < 0)
                    errors.Add("第" + (r + 1) + "行加重不能为负数");
                lastMax = maxKg;
            }
            if (errors.Count > 0)
            {
                MessageBox.Show(this,
                    "纸箱补偿配置有误：\n" + string.Join("\n", errors),
                    "配置验证", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // === 保存超时设置 ===
            // Set only once the table is valid, so a failed check followed by Cancel keeps the old
            // timeout. Settings are saved before carton.json is written, so a write failure below
            // leaves the timeout already saved.
            AppSettings.Instance.AnalysisTimeout = (int)nudTimeout.Value;
            AppSettings.Instance.Save();

            // === 写入 carton.json ===
            try
            {
                // Writes the same keys ParseCartonJson reads, one object per line, with commas
                // only between objects. An empty table gives an empty array.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("[");
                int cartonCount = 0;
                for (int r = 0; r < dgvCarton.Rows.Count; r++)
                {
                    var row = dgvCarton.Rows[r];
                    if (row.IsNewRow) continue;
                    var maxStr = (row.Cells["maxKg"].Value ?? "").ToString().Trim();
                    var addStr = (row.Cells["addKg"].Value ?? "").ToString().Trim();
                    var desc   = (row.Cells["desc"].Value   ?? "").ToString().Trim();
                    double maxKg, addKg;
                    // The validation pass already rejected such rows, so this only guards against
                    // cells changing between the two loops.
                    if (!double.TryParse(maxStr, out maxKg) || !double.TryParse(addStr, out addKg))
                        continue;
                    if (cartonCount > 0) sb.AppendLine(",");
                    // Values are written with at most two decimals, so finer precision typed in
                    // the grid is lost on save.
                    sb.Append("  { \"maxKg\": " + maxKg.ToString("0.##") + ", \"add\": " + addKg.ToString("0.##"));
                    // desc is left out when empty; ExtractString then returns "" on the next load.
                    if (!string.IsNullOrEmpty(desc))
                        sb.Append(", \"desc\": \"" + desc.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                    sb.Append(" }");
                    cartonCount++;
                }
                sb.AppendLine();
                sb.Append("]");
                string cartonPath = GetConfigPath("carton.json");
                File.WriteAllText(cartonPath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception cex)
            {
                MessageBox.Show(this, "保存纸箱配置失败：" + cex.Message,
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returns without closing, so the user can retry or cancel; the timeout saved
                // above stays saved.
                return;
            }

            MessageBox.Show(this, "设置已保存。", "完成",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // OK tells the caller that both the timeout and the table were written.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnOpenPriceDir(object sender, EventArgs e)
        {
            string priceDir = GetConfigPath("pricetables");
            // Tries to create the folder, then checks again, so the error message appears only
            // when the folder still does not exist.
            if (!Directory.Exists(priceDir))
            {
                try { Directory.CreateDirectory(priceDir); }
                catch { }
            }
            if (Directory.Exists(priceDir))
            {
                // The path is quoted so that folders with spaces reach Explorer as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + priceDir + "\"");
            }
            else
            {
                MessageBox.Show(this, "无法打开价格表目录：" + priceDir,
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resolves names next to the running executable. If reading the main module throws, it
        /// falls back to the application domain's base directory.
        /// </summary>
        private static string GetConfigPath(string fileName)
        {
            try
            {
                var exeDir = Path.GetDirectoryName(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                return Path.Combine(exeDir, fileName);
            }
            catch { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName); }
        }

        /// <summary>
        /// Finds the first case-insensitive match of the quoted key, then collects a leading run of
        /// digits, '.' and '-' after the colon. "\"maxKg\": 0.3," gives 0.3. "1e3" stops at 'e' and
        /// gives 1, and a quoted or missing value gives def.
        /// </summary>
        private static double ExtractDouble(string json, string key, double def)
        {
            string search = "\"" + key + "\"";
            int idx = json.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return def;
            int colon = json.IndexOf(':', idx + search.Length);
            if (colon < 0) return def;
            string rest = json.Substring(colon + 1).TrimStart();
            string numStr = "";
            foreach (char c in rest)
            {
                if (char.IsDigit(c) || c == '.' || c == '-')
                    numStr += c;
                else break;
            }
            double val;
            return double.TryParse(numStr, out val) ? val : def;
        }

        /// <summary>
        /// Returns the text of the first quoted string after the key's colon, or "" when it is
        /// missing or unterminated.
        /// </summary>
        private static string ExtractString(string json, string key)
        {
            string search = "\"" + key + "\"";
            int idx = json.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return "";
            int colon = json.IndexOf(':', idx + search.Length);
            if (colon < 0) return "";
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return "";
            // An escaped quote (\") does not end the string; each backslash skips the next char.
            int q2 = q1 + 1;
            while (q2 < json.Length && json[q2] != '"') q2 += json[q2] == '\\' ? 2 : 1;
            if (q2 >= json.Length) return "";
            // Reverses the two escapes OnSave writes; for example, the stored text a\\\" becomes
            // a\".
            return json.Substring(q1 + 1, q2 - q1 - 1)
                .Replace("\\\\", "\\").Replace("\\\"", "\"");
        }

        // ===== 价格表状态 =====

        private void RefreshPriceStatus()
        {
            // Guards calls made before BuildUi has created the label.
            if (lblPriceStatus == null) return;
            try
            {
                string priceDir = GetConfigPath("pricetables");
                if (!Directory.Exists(priceDir))
                {
                    lblPriceStatus.Text = "⚠ pricetables 目录不存在";
                    lblPriceStatus.ForeColor = Color.FromArgb(200, 160, 0);
                    return;
                }
                // Only .xlsx files directly in the folder are considered, not subfolders.
                var files = Directory.GetFiles(priceDir, "*.xlsx");
                var carriers = AppSettings.AllCarriers;
                var foundStrs = new List<string>();
                var missStrs  = new List<string>();
                foreach (var n in carriers)
                {
                    bool found = false;
                    foreach (var f in files)
                        if (Path.GetFileName(f).Contains(n)) { found = true; break; }
                    if (found) foundStrs.Add(n);
                    else missStrs.Add(n);
                }
                string txt = "";
                // For carriers A, B, C with files for A and C, the text is "✓A/C  ✕B" in amber.
                // All found gives green, and none found is replaced by the red message below.
                if (foundStrs.Count > 0) txt = "✓" + string.Join("/", foundStrs.ToArray());
                if (missStrs.Count > 0 && missStrs.Count < carriers.Length)
                    txt += "  ✕" + string.Join("/", missStrs.ToArray());
                if (foundStrs.Count == 0) txt = "✕ 未找到任何价格表";
                lblPriceStatus.Text = txt;
                lblPriceStatus.ForeColor = (missStrs.Count == 0) ? Color.FromArgb(34, 139, 34)
                    : (foundStrs.Count == 0) ? Color.FromArgb(200, 50, 50)
                    : Color.FromArgb(200, 160, 0);
            }
            catch { lblPriceStatus.Text = "读取失败"; }
        }

        // ===== 清理历史报表 =====

        private void OnCleanTemp(object sender, EventArgs e)
        {
            // Falls back to the executable's folder when no usable last folder is stored.
            string startDir = AppSettings.Instance.LastFolder;
            if (string.IsNullOrEmpty(startDir) || !Directory.Exists(startDir))
            {
                try { startDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); }
                catch { startDir = AppDomain.CurrentDomain.BaseDirectory; }
            }
            var tempDirs = new List<string>();
            try
            {
                if (Directory.Exists(startDir))
                {
                    // Looks only at startDir\temp and at temp inside each immediate child folder,
                    // one level deep.
                    string rootTemp = Path.Combine(startDir, "temp");
                    if (Directory.Exists(rootTemp)) tempDirs.Add(rootTemp);
                    foreach (var sub in Directory.GetDirectories(startDir))
                    {
                        string subTemp = Path.Combine(sub, "temp");
                        if (Directory.Exists(subTemp)) tempDirs.Add(subTemp);
                    }
                }
            }
            catch { }

            if (tempDirs.Count == 0)
            {
                MessageBox.Show(this, "未找到任何 temp 目录，无需清理。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Counting is done before asking so the prompt can show totals; folders that cannot be
            // listed add nothing.
            int totalFiles = 0;
            long totalBytes = 0;
            foreach (var td in tempDirs)
            {
                try
                {
                    var files = Directory.GetFiles(td, "*", SearchOption.AllDirectories);
                    foreach (var f in files) { totalFiles++; totalBytes += new FileInfo(f).Length; }
                }
                catch { }
            }
            if (totalFiles == 0)
            {
                MessageBox.Show(this, "temp 目录已为空，无需清理。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Above 1 MiB the size is shown in MB with one decimal, e.g. 3,500,000 bytes → "3.3
            // MB". Otherwise whole KB by integer division, so exactly 1,048,576 bytes → "1024 KB".
            string sizeStr = totalBytes > 1048576 ? (totalBytes / 1024.0 / 1024.0).ToString("0.#") + " MB"
                : (totalBytes / 1024).ToString("0") + " KB";
            var dr = MessageBox.Show(this,
                "将删除 " + tempDirs.Count + " 个 temp 目录中的 " + totalFiles + " 个文件（" + sizeStr + "）。"
                + Environment.NewLine + Environment.NewLine + "确定要清理吗？",
                "确认清理", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr != DialogResult.Yes) return;

            int deleted = 0, failed = 0;
            // Subfolders are removed recursively (their files count as deleted), then the files
            // directly inside. The temp folders themselves are kept. failed also rises by one for a
            // temp folder whose listing throws.
            foreach (var td in tempDirs)
            {
                try
                {
                    foreach (var sub in Directory.GetDirectories(td))
                    {
                        try
                        {
                            // Files are counted before Delete removes them. If Delete throws, none
                            // of this subfolder's files are added to deleted, and failed rises by
                            // one for the whole subfolder.
                            int subFiles = Directory.GetFiles(sub, "*", SearchOption.AllDirectories).Length;
                            Directory.Delete(sub, true);
                            deleted += subFiles;
                        }
                        catch { failed++; }
                    }
                    foreach (var f in Directory.GetFiles(td))
                    {
                        try { File.Delete(f); deleted++; }
                        catch { failed++; }
                    }
                }
                catch { failed++; }
            }

            // The counts come from the deletion loop, not from the earlier totals, so they can
            // differ from what the prompt showed.
            MessageBox.Show(this,
                "清理完成：已删除 " + deleted + " 个文件" + (failed > 0 ? "，" + failed + " 个文件删除失败（可能被占用）" : "") + "。",
                "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
