/*
 * Lists the subdirectories of a given directory whose names begin with a timestamp, and shows each
 * one's time, carrier, mode and file count, newest first. Each list item keeps its full path in
 * Tag, which the buttons use to open the folder in Explorer, open the newest HTML report inside
 * it, or delete it recursively. Scan results live in static fields shared by every instance and
 * are reused for 30 seconds for the same directory. A delete clears that cache so the next load
 * rescans.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SolneRix.UI
{
    internal sealed class HistoryForm : Form
    {
        private ListView _list;
        private string _tempDir;
        /// <summary>
        /// These statics outlive the form, so reopening the window soon after a scan skips the disk
        /// walk.
        /// </summary>
        private static DateTime _lastScanTime = DateTime.MinValue;
        private static string _lastTempDir = "";
        private static List<string[]> _cachedEntries = null; // [时间, 承运商, 模式, 文件数, 目录名, 完整路径]

        public HistoryForm(string tempDir)
        {
            _tempDir = tempDir;
            BuildUi();
            LoadHistory();
        }

        private void BuildUi()
        {
            Text = "历史比对记录";
            Size = new Size(620, 440);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(500, 300);
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(245, 243, 237);

            // AutoEllipsis truncates long directory paths to fit the fixed width.
            var lbl = new Label
            {
                Text = "📋 历史比对记录（" + _tempDir + "）",
                Location = new Point(14, 10),
                Size = new Size(580, 20),
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(80, 75, 65),
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold)
            };
            Controls.Add(lbl);

            _list = new ListView
            {
                Location = new Point(14, 36),
                Size = new Size(580, 310),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Font = new Font("Microsoft YaHei UI", 9f),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // The five columns match entry[0] to entry[4]. entry[5], the full path, goes into the
            // item's Tag.
            _list.Columns.Add("时间", 150);
            _list.Columns.Add("承运商", 80);
            _list.Columns.Add("模式", 80);
            _list.Columns.Add("文件数", 60);
            _list.Columns.Add("目录名", 200);
            // Double-clicking a row does the same as the report button.
            _list.DoubleClick += OnOpenReport;
            Controls.Add(_list);

            int btnY = 354;

            var btnOpenDir = new Button
            {
                Text = "📂 打开目录",
                Location = new Point(14, btnY),
                Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnOpenDir.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            btnOpenDir.FlatAppearance.BorderSize = 1;
            btnOpenDir.Click += OnOpenDir;
            Controls.Add(btnOpenDir);

            var btnOpenReport = new Button
            {
                Text = "📊 打开报表",
                Location = new Point(120, btnY),
                Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnOpenReport.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            btnOpenReport.FlatAppearance.BorderSize = 1;
            btnOpenReport.Click += OnOpenReport;
            Controls.Add(btnOpenReport);

            var btnDelete = new Button
            {
                Text = "🗑 删除",
                Location = new Point(226, btnY),
                Size = new Size(80, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(193, 48, 48),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            btnDelete.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            btnDelete.FlatAppearance.BorderSize = 1;
            btnDelete.Click += OnDelete;
            Controls.Add(btnDelete);

            // The right anchor keeps the close button in the lower-right corner, while the other
            // buttons stay on the left.
            var btnClose = new Button
            {
                Text = "关闭",
                Location = new Point(494, btnY),
                Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(240, 238, 232),
                ForeColor = Color.FromArgb(80, 75, 65),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnClose.FlatAppearance.BorderColor = Color.FromArgb(200, 195, 185);
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);
        }

        private void LoadHistory()
        {
            _list.Items.Clear();
            // A missing or empty directory leaves the list empty and does not touch the cache.
            if (string.IsNullOrEmpty(_tempDir) || !Directory.Exists(_tempDir)) return;

            // Example: if the form is reopened 10 s after a scan of the same directory, the cached
            // list is shown, and directories added on disk in the meantime do not appear until 30
            // s have passed.
            bool useCache = (_cachedEntries != null && _tempDir == _lastTempDir
                             && (DateTime.Now - _lastScanTime).TotalSeconds < 30);

            List<string[]> entries;
            if (useCache)
            {
                entries = _cachedEntries;
            }
            else
            {
                entries = ScanTempDir();
                _cachedEntries = entries;
                _lastTempDir = _tempDir;
                _lastScanTime = DateTime.Now;
            }

            foreach (var entry in entries)
            {
                var item = new ListViewItem(entry[0]);
                item.SubItems.Add(entry[1]);
                item.SubItems.Add(entry[2]);
                item.SubItems.Add(entry[3]);
                item.SubItems.Add(entry[4]);
                item.Tag = entry[5];
                _list.Items.Add(item);
            }
        }

        private List<string[]> ScanTempDir()
        {
            // Exceptions from listing the directory are not caught here and pass to the caller.
            string[] dirs = Directory.GetDirectories(_tempDir);
            var entries = new List<string[]>();
            foreach (var dir in dirs)
            {
                string dirname = Path.GetFileName(dir);
                // The name must have at least 15 characters with '-' at index 8, matching a
                // yyyyMMdd-HHmmss prefix. Other directories are skipped.
                if (dirname.Length < 15 || dirname[8] != '-') continue;
                string tsPart = dirname.Substring(0, 15);
                // Character 15 is treated as a separator and skipped, and the rest becomes the
                // suffix.
                string suffix = dirname.Length > 16 ? dirname.Substring(16) : "";

                string timeStr = "";
                try
                {
                    // The compact prefix is turned into yyyy-MM-dd HH:mm:ss for display. This
                    // zero-padded layout also lets the sort below order entries by time.
                    timeStr = tsPart.Substring(0, 4) + "-" + tsPart.Substring(4, 2) + "-" + tsPart.Substring(6, 2)
                            + " " + tsPart.Substring(9, 2) + ":" + tsPart.Substring(11, 2) + ":" + tsPart.Substring(13, 2);
                }
                catch { timeStr = tsPart; }

                string carrier = "", mode = "";
                // The split is at the last underscore. A suffix of A_B_c gives carrier "A_B" and
                // mode "c". With no underscore, or one only at index 0, the whole suffix is the
                // carrier and the mode stays empty.
                int lastUs = suffix.LastIndexOf('_');
                if (lastUs > 0)
                {
                    carrier = suffix.Substring(0, lastUs);
                    mode = suffix.Substring(lastUs + 1);
                }
                else
                {
                    carrier = suffix;
                }

                int fileCount = 0;
                // Counts only the files directly in the directory, not those in subfolders. Any
                // error leaves the count at 0.
                try { fileCount = Directory.GetFiles(dir).Length; } catch { }

                entries.Add(new string[] { timeStr, carrier, mode, fileCount.ToString(), dirname, dir });
            }

            // The arguments are compared in reverse order, so the newest entries come first.
            entries.Sort((a, b) => string.Compare(b[0], a[0], StringComparison.Ordinal));
            return entries;
        }

        /// <summary>
        /// When nothing is selected, the user is prompted and null is returned, and every caller
        /// stops on null. If several rows are selected, the first one is used.
        /// </summary>
        private string GetSelectedPath()
        {
            if (_list.SelectedItems.Count == 0)
            {
                MessageBox.Show(this, "请先选择一条记录。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }
            return _list.SelectedItems[0].Tag as string;
        }

        private void OnOpenDir(object sender, EventArgs e)
        {
            string path = GetSelectedPath();
            if (path == null) return;
            try
            {
                // The path is quoted so that paths containing spaces reach Explorer as a single
                // argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打开失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnOpenReport(object sender, EventArgs e)
        {
            string path = GetSelectedPath();
            if (path == null) return;
            try
            {
                // Searches only the top level of the record directory.
                var htmls = Directory.GetFiles(path, "*.html");
                if (htmls.Length > 0)
                {
                    // Sorted by last write time, descending, so the most recently written report
                    // is the one opened.
                    Array.Sort(htmls, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                    // ShellOpen opens the HTML file with the system's default handler.
                    ShellOpen.Document(htmls[0]);
                }
                else
                {
                    MessageBox.Show(this, "该记录目录下没有HTML报表文件。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打开失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnDelete(object sender, EventArgs e)
        {
            string path = GetSelectedPath();
            if (path == null) return;
            DialogResult dr = MessageBox.Show(this,
                "确定删除此记录？\n\n" + path + "\n\n（目录及其内容将被永久删除）",
                "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr != DialogResult.Yes) return;
            try
            {
                // Deletes the directory and all of its contents recursively.
                Directory.Delete(path, true);
                // Clearing the cache forces LoadHistory to rescan, otherwise the deleted record
                // could still be shown from the 30-second cache.
                _cachedEntries = null;
                LoadHistory();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "删除失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
