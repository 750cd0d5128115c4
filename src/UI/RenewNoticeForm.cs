/*
 * Shows a modal warning when a valid license has 7 or fewer days left, unless the flag file
 * already holds today's date. MaybeShow filters the validation result, reads the flag, shows the
 * private NoticeForm, and reads its checkbox only after the dialog closes. The flag is written
 * only when the user ticks the checkbox, so without it the notice appears again on the next call.
 * Every file error is swallowed, so the notice is never blocked by a missing or unreadable flag.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SolneRix.License;

namespace SolneRix.UI
{
    /// <summary>
    /// 授权剩余 ≤ 7 天时启动弹出。每天最多弹一次（本地标记）。
    /// </summary>
    internal static class RenewNoticeForm
    {
        /// <summary>
        /// Holds a single line: the local date, formatted yyyy-MM-dd, of the day the user chose to
        /// silence the notice.
        /// </summary>
        private static readonly string FlagPath
            = Path.Combine(LicenseStore.BaseDir, "renewNotice.flag");

        public static void MaybeShow(ValidationResult lic)
        {
            // Returns before any file or UI work; for example, RemainingDays 7 shows the notice
            // and 8 does not.
            if (lic == null || !lic.Valid || lic.RemainingDays > 7) return;

            // 今天是否已弹过
            try
            {
                if (File.Exists(FlagPath))
                {
                    var content = File.ReadAllText(FlagPath).Trim();
                    // Compared as text with today's local date in the same format, so yesterday's
                    // date or any other content lets the dialog show.
                    if (content == System.DateTime.Today.ToString("yyyy-MM-dd")) return;
                }
            }
            catch { }

            // Wrapped so that a failure here still lets the dialog open.
            try { Application.EnableVisualStyles(); } catch { }

            using (var f = new NoticeForm(lic))
            {
                f.ShowDialog();

                // Read inside the using block after ShowDialog returns, while the form and its
                // checkbox still exist.
                if (f.SuppressToday)
                {
                    try
                    {
                        // The base directory is created first because the flag may be the first
                        // file written there; if the write fails, the notice simply returns on the
                        // next call.
                        if (!Directory.Exists(LicenseStore.BaseDir))
                            Directory.CreateDirectory(LicenseStore.BaseDir);
                        File.WriteAllText(FlagPath, System.DateTime.Today.ToString("yyyy-MM-dd"));
                    }
                    catch { }
                }
            }
        }

        private sealed class NoticeForm : Form
        {
            private CheckBox chkSuppress;

            /// <summary>
            /// False when the checkbox has not been built, so a half-built form never suppresses
            /// the notice.
            /// </summary>
            public bool SuppressToday
            {
                get { return chkSuppress != null && chkSuppress.Checked; }
            }

            public NoticeForm(ValidationResult lic)
            {
                this.Text = "授权即将到期";
                this.StartPosition = FormStartPosition.CenterScreen;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.ClientSize = new Size(420, 200);
                this.Font = new Font("微软雅黑", 9F);

                var lblIcon = new Label {
                    Text = "⚠",
                    Font = new Font("Segoe UI Symbol", 36F),
                    ForeColor = Color.FromArgb(255, 140, 0),
                    Location = new Point(20, 24), Size = new Size(70, 60),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                };
                this.Controls.Add(lblIcon);

                var lblMsg = new Label {
                    Text = string.Format(
                        "当前授权将于 {0} 到期，仅剩 {1} 天。\r\n\r\n如需续期，请联系授权方提前申请新激活码。",
                        lic.ExpiryDate.ToString("yyyy-MM-dd"),
                        lic.RemainingDays),
                    Location = new Point(100, 24), Size = new Size(300, 80),
                    Font = new Font("微软雅黑", 10F)
                };
                this.Controls.Add(lblMsg);

                chkSuppress = new CheckBox {
                    Text = "今日不再提示",
                    Location = new Point(20, 130), Size = new Size(160, 24)
                };
                this.Controls.Add(chkSuppress);

                var btnOk = new Button {
                    Text      = "我知道了",
                    Location  = new Point(290, 130), Size = new Size(110, 32),
                    UseVisualStyleBackColor = true
                };
                btnOk.Click += delegate { Close(); };
                this.Controls.Add(btnOk);

                // Lets Enter close the dialog the same way as clicking the button.
                this.AcceptButton = btnOk;
            }
        }
    }
}
