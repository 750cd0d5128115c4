/*
 * Edits the table of packaging weight tiers and saves it as carton.json beside the running
 * executable. The constructor resolves that path first, then builds the grid, then fills it from
 * the file, or from the built-in defaults when the file is missing, unreadable or yields no tiers.
 * On save, the grid rows are validated, sorted so that no-limit tiers come last, serialized by
 * hand into a small JSON array and written. The previous file is first copied to carton.json.bak.
 * ParseTiers and GetNum read back only the layout that Serialize writes, plus loose variants of
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace SolneRix.UI
{
    /// <summary>
    /// 纸箱档位设置窗口。档位定义写在与本程序同目录的 carton.json，
    /// 找不到或无法读取时使用内置默认档。
    /// 档位语义：按包裹净重从小到大落档，每单加一次对应纸箱重量。
    ///   MaxKg = 该档「净重上限(kg)」；0 或留空 = 无上限（兜底档）；
    ///   Add   = 该档「纸箱重量(kg)」。
    /// </summary>
    internal sealed class CartonEditorForm : Form
    {
        /// <summary>
        /// A tier with MaxKg 0 is the no-limit tier. Serialize and ParseTiers save and load tiers
        /// through these two fields alone.
        /// </summary>
        internal class CartonTier { public double MaxKg; public double Add; }

        private DataGridView dgv;
        private Button btnAdd, btnDelete, btnReset, btnSave, btnCancel;
        private Label lblTip;
        private string _cartonPath;
        /// <summary>
        /// Used for both reading and writing, so the saved file carries no byte order mark.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        public CartonEditorForm()
        {
            _cartonPath = GetCartonPath();
            BuildUi();
            LoadData();
        }

        // ---------------- 路径 & 默认 ----------------

        private static string GetCartonPath()
        {
            // Fallback when the main module path cannot be read or has no directory part. Any
            // exception there is swallowed and this base directory is kept.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                string p = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string d = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(d)) dir = d;
            }
            catch { }
            return Path.Combine(dir, "carton.json");
        }

        // 公式：包裹净重<=0.3→+0.032 | <=0.55→+0.041 | <=0.7→+0.049 | <=0.95→+0.073 | <=1.38→+0.088 | <=2→+0.104 | <=2.4→+0.161 | >2.4→+0.215
        private static List<CartonTier> DefaultTiers()
        {
            // Worked example: a parcel with 0.6 kg net is above 0.55 and at most 0.70, so it gets
            // 0.049 added. The final entry, with MaxKg 0, catches everything above 2.4.
            return new List<CartonTier>
            {
                new CartonTier{ MaxKg = 0.30, Add = 0.032 },
                new CartonTier{ MaxKg = 0.55, Add = 0.041 },
                new CartonTier{ MaxKg = 0.70, Add = 0.049 },
                new CartonTier{ MaxKg = 0.95, Add = 0.073 },
                new CartonTier{ MaxKg = 1.38, Add = 0.088 },
                new CartonTier{ MaxKg = 2.00, Add = 0.104 },
                new CartonTier{ MaxKg = 2.40, Add = 0.161 },
                new CartonTier{ MaxKg = 0.00, Add = 0.215 }
            };
        }

        // ---------------- UI 构建 ----------------

        private void BuildUi()
        {
            Text = "纸箱重量设置 —— 维护您的纸箱补偿档位";
            Size = new Size(560, 480);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;   // 可拉伸改大小
            MinimumSize = new Size(520, 420);            // 最小尺寸，保证按钮可见
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(248, 246, 240);

            lblTip = new Label
            {
                Text = "按包裹净重从小到大落档，每单加一次对应纸箱重量。\n" +
                       "「净重上限(kg)」= 该档适用的净重上限；留空或填 0 表示最后一档（无上限）。\n" +
                       "「纸箱重量(kg)」= 落入该档时额外加上的纸箱/包装重量。",
                Location = new Point(16, 12),
                Size = new Size(520, 60),
                ForeColor = Color.FromArgb(90, 85, 75),
                AutoSize = false
            };
            Controls.Add(lblTip);

            // Users cannot add or delete rows directly, so rows come only from BindRows and OnAdd.
            // EditOnEnter puts a cell into edit mode as soon as it gets focus, which is why OnSave
            // ends any edit before it reads values.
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
            // 启用自定义表头样式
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

            // OnSave reads cells through the names colMax and colAdd, so renaming these columns
            // breaks saving.
            var colMax = new DataGridViewTextBoxColumn { Name = "colMax", HeaderText = "净重上限(kg)", FillWeight = 50 };
            var colAdd = new DataGridViewTextBoxColumn { Name = "colAdd", HeaderText = "纸箱重量(kg)", FillWeight = 50 };
            dgv.Columns.Add(colMax);
            dgv.Columns.Add(colAdd);
            Controls.Add(dgv);

            btnAdd = MakeButton("＋ 添加档位", 16);
            btnAdd.Click += OnAdd;

            btnDelete = MakeButton("－ 删除选中", 120);
            btnDelete.Click += OnDelete;

            btnReset = MakeButton("↺ 恢复默认", 224);
            btnReset.Click += OnReset;

            btnCancel = MakeButton("取消", 336);
            // Closes without touching the file, so edits are discarded.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            btnSave = MakeButton("保存", 440);
            btnSave.BackColor = Color.FromArgb(90, 140, 90);
            btnSave.ForeColor = Color.White;
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(70, 120, 70);
            btnSave.Click += OnSave;

            // 让底部按钮跟随窗体底边（拉伸时仍贴在底部可见）
            var bottomBtns = new[] { btnAdd, btnDelete, btnReset, btnCancel, btnSave };
            // Bottom-left anchoring keeps the buttons at a fixed distance from the lower edge when
            // the form is resized. The grid is anchored on all four sides and stretches between
            // them.
            foreach (var b in bottomBtns)
            {
                b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                Controls.Add(b);
            }
        }

        /// <summary>
        /// All buttons share y = 392, just below the grid, which ends at 78 + 300 = 378. Only x
        /// differs, about 104 px apart.
        /// </summary>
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

        // ---------------- 数据加载 / 绑定 ----------------

        private void LoadData()
        {
            // Any exception while reading or parsing the file is swallowed, and the result is
            // treated the same as an empty list. Defaults loaded this way are not written to disk
            // until the user saves.
            List<CartonTier> tiers = null;
            try
            {
                if (File.Exists(_cartonPath))
                    tiers = ParseTiers(File.ReadAllText(_cartonPath, Utf8NoBom));
            }
            catch { }

            if (tiers == null || tiers.Count == 0)
                tiers = DefaultTiers();

            BindRows(tiers);
        }

        /// <summary>
        /// Replaces every row. A MaxKg of 0 or less is shown as an empty cell, and OnSave reads an
        /// empty cell back as 0, meaning no limit.
        /// </summary>
        private void BindRows(List<CartonTier> tiers)
        {
            dgv.Rows.Clear();
            foreach (var t in tiers)
            {
                string maxStr = (t.MaxKg > 0) ? FormatNum(t.MaxKg) : "";
                dgv.Rows.Add(maxStr, FormatNum(t.Add));
            }
        }

        private void OnAdd(object sender, EventArgs e)
        {
            // New rows start as a no-limit tier with weight 0 at the end of the grid. Their final
            // position is decided by the sort in OnSave.
            dgv.Rows.Add("", "0");
        }

        private void OnDelete(object sender, EventArgs e)
        {
            // Selected rows are copied out first because removing rows while enumerating
            // SelectedRows would change the collection being iterated.
            var rows = new List<DataGridViewRow>();
            foreach (DataGridViewRow r in dgv.SelectedRows)
                if (!r.IsNewRow) rows.Add(r);
            foreach (var r in rows) dgv.Rows.Remove(r);
        }

        private void OnReset(object sender, EventArgs e)
        {
            var dr = MessageBox.Show("确定恢复为系统默认纸箱档位？当前编辑内容将被覆盖。", "恢复默认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Only the grid is reset. carton.json stays as it was until Save is pressed.
            if (dr == DialogResult.Yes)
                BindRows(DefaultTiers());
        }

        // ---------------- 保存 ----------------

        private void OnSave(object sender, EventArgs e)
        {
            // 先提交当前单元格编辑
            if (dgv.IsCurrentCellInEditMode) dgv.EndEdit();

            var tiers = new List<CartonTier>();
            // Validation stops at the first bad row and reports its 1-based number, and nothing is
            // written. Rows are checked in grid order, before sorting.
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                var row = dgv.Rows[i];
                if (row.IsNewRow) continue;

                string maxText = Convert.ToString(row.Cells["colMax"].Value ?? "").Trim();
                string addText = Convert.ToString(row.Cells["colAdd"].Value ?? "").Trim();

                double add;
                if (!TryParseNum(addText, out add) || add < 0)
                {
                    MessageBox.Show($"第 {i + 1} 行「纸箱重量」无效，请填写不小于 0 的数字（单位 kg）。",
                        "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Both a blank cell and an explicit 0 become the no-limit value 0. Several
                // no-limit rows or duplicate limits are not rejected.
                double max = 0;
                if (maxText.Length > 0)
                {
                    if (!TryParseNum(maxText, out max) || max < 0)
                    {
                        MessageBox.Show($"第 {i + 1} 行「净重上限」无效，请填写不小于 0 的数字（留空表示无上限）。",
                            "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                tiers.Add(new CartonTier { MaxKg = max, Add = add });
            }

            // Reached when the user has deleted every row.
            if (tiers.Count == 0)
            {
                MessageBox.Show("至少保留一个档位。", "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 按净重上限升序排序（0 视为无上限放最后）
            tiers.Sort((a, b) =>
            {
                // Zero limits map to double.MaxValue so they sort last. Example: limits [0, 0.5,
                // 0.3] become [0.3, 0.5, 0]. List.Sort is not stable, so rows with equal keys may
                // swap order.
                double ka = (a.MaxKg <= 0) ? double.MaxValue : a.MaxKg;
                double kb = (b.MaxKg <= 0) ? double.MaxValue : b.MaxKg;
                return ka.CompareTo(kb);
            });

            try
            {
                if (File.Exists(_cartonPath))
                {
                    // The backup overwrites any earlier .bak file. A failed backup is ignored and
                    // the write still goes ahead.
                    try { File.Copy(_cartonPath, _cartonPath + ".bak", true); } catch { }
                }
                string json = Serialize(tiers);
                File.WriteAllText(_cartonPath, json, Utf8NoBom);
            }
            catch (Exception ex)
            {
                // On a write failure the dialog stays open, so the user's edits are not lost.
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The OK result is set only after the file has been written successfully.
            DialogResult = DialogResult.OK;
            Close();
        }

        private static string FormatNum(double v)
        {
            // Keeps at most three decimals, with '.' as the separator whatever the culture. For
            // example 0.30 gives "0.3", 2.0 gives "2" and 0.0004 gives "0", so finer values are
            // rounded when saved and reloaded.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool TryParseNum(string s, out double v)
        {
            // The full-width comma and the ideographic full stop are turned into '.', so "0，5"
            // parses as 0.5. The invariant culture is tried first, then the current culture, which
            // may accept an ASCII comma as the decimal separator.
            s = (s ?? "").Trim().Replace("，", ".").Replace("。", ".");
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v);
        }

        private static string Serialize(List<CartonTier> tiers)
        {
            var sb = new StringBuilder();
            sb.Append("[\n");
            for (int i = 0; i < tiers.Count; i++)
            {
                var t = tiers[i];
                // Each tier is written on its own line, such as  { "maxKg": 0.3, "add": 0.032 },
                // with a comma after every entry except the last.
                sb.Append("  { \"maxKg\": ").Append(FormatNum(t.MaxKg))
                  .Append(", \"add\": ").Append(FormatNum(t.Add)).Append(" }");
                if (i < tiers.Count - 1) sb.Append(',');
                sb.Append('\n');
            }
            sb.Append("]");
            return sb.ToString();
        }

        private static List<CartonTier> ParseTiers(string json)
        {
            var list = new List<CartonTier>();
            // An empty result makes LoadData fall back to the defaults.
            if (string.IsNullOrWhiteSpace(json)) return list;
            json = json.Trim();
            if (!json.StartsWith("[")) return list;

            // 依次取出每个 {...} 对象，再解析其中的 maxKg / add
            int depth = 0;
            int start = -1;
            // Tracks brace depth so that only top-level objects are cut out. Depth returning to 0
            // marks the end of an object, and start is reset for the next one.
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '{')
                {
                    if (depth == 0) start = i;
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0 && start >= 0)
                    {
                        string obj = json.Substring(start, i - start + 1);
                        try
                        {
                            // A missing key yields 0, so an object without maxKg becomes a
                            // no-limit tier and one without add adds nothing.
                            double max = GetNum(obj, "maxKg", 0);
                            double add = GetNum(obj, "add", 0);
                            list.Add(new CartonTier { MaxKg = max, Add = add });
                        }
                        catch { }
                        start = -1;
                    }
                }
            }
            return list;
        }

        // 宽松取数：支持 maxKg:0.3 / maxKg : 0.3 / maxKg:Infinity（Infinity → 无上限 0）
        private static double GetNum(string json, string key, double def)
        {
            string pat = "\"" + key + "\"";
            // Takes the first case-insensitive match of the quoted key, then reads the value after
            // the next colon.
            int k = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (k < 0) return def;
            int colon = json.IndexOf(':', k + pat.Length);
            if (colon < 0) return def;
            string rest = json.Substring(colon + 1).TrimStart();
            // 提取数值字符
            var numchars = new StringBuilder();
            // Collects the leading run of number characters. Example: for key add in { "maxKg":
            // 0.3, "add": 0.032 }, rest is "0.032 }" and the run is "0.032". A quoted value such
            // as "0.3" stops at the quote, leaving the run empty, so the default is returned.
            foreach (char ch in rest)
            {
                if (char.IsDigit(ch) || ch == '.' || ch == '-' || ch == '+' || ch == 'e' || ch == 'E')
                    numchars.Append(ch);
                else
                    break;
            }
            // The Infinity test runs on the untrimmed rest. For "Infinity" the collected run is
            // empty, and it is this test that returns 0. A value of "-Infinity" does not start
            // with Infinity, so its run "-" fails to parse and the default is returned.
            if (rest.StartsWith("Infinity", StringComparison.OrdinalIgnoreCase)) return 0;
            double v;
            return double.TryParse(numchars.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }
}
