/*
 * Shows a fixed-size modal dialog that displays this machine's identifier, lets the user copy it,
 * and accepts a pasted activation code. RunModal builds the form. The constructor loads an
 * optional embedded icon, lays out the controls from top to bottom and fills in the identifier
 * box. Pressing activate strips whitespace from the code and passes it, together with a secret,
 * the machine identifier bytes and the local time, to LicenseCode.Decode. Only a valid result is
 * stored in _resultCode, and the dialog then closes with OK after a short delay. All feedback goes
 * through one status label, whose colour and prefix mark it as info, error or success.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Management;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolneRix.UI
{
    /// <summary>激活窗口：首次运行时弹出，要求用户输入激活码。</summary>
    internal sealed class ActivationForm : Form
    {
        // ── 控件 ──
        private TextBox txtMachineId;
        private TextBox txtActivation;
        private Label   lblStatus;
        private Button  btnCopy;
        private Button  btnActivate;

        /// <summary>
        /// Set only after a successful decode in OnActivateClicked. It stays null when the dialog
        /// is closed any other way, and RunModal relies on that.
        /// </summary>
        private string _resultCode;

        /// <summary>显示模态窗口，返回激活码字符串；若用户取消则返回 null。</summary>
        public static bool RunModal(out string activationCode)
        {
            // _resultCode is read after ShowDialog returns but before the using block disposes the
            // form. The result is true only when the dialog ended with OK and a non-empty code was
            // stored. If the window is closed by its title bar during the delay after a success,
            // the code is already set but the result is Cancel, so the method returns false.
            using (var f = new ActivationForm())
            {
                var r = f.ShowDialog();
                activationCode = f._resultCode;
                return r == DialogResult.OK && !string.IsNullOrEmpty(activationCode);
            }
        }

        private ActivationForm()
        {
            Text                   = "快递审计 — 软件激活";
            StartPosition          = FormStartPosition.CenterScreen;
            FormBorderStyle        = FormBorderStyle.FixedDialog;
            MaximizeBox            = false;
            MinimizeBox            = false;
            ShowInTaskbar          = true;
            ClientSize             = new Size(520, 440);
            Font = new Font("微软雅黑", 9);

            // BuildUi must run before FillMachineId, because FillMachineId writes to txtMachineId
            // and, on failure, to lblStatus, and BuildUi creates both.
            TryLoadIcon();
            BuildUi();
            FillMachineId();
        }

        private void TryLoadIcon()
        {
            // Any failure to read or decode the embedded icon is swallowed, so the form still
            // opens with the default icon. A missing resource gives a null stream, which is
            // skipped.
            try
            {
                using (var s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Loader.icon.ico"))
                {
                    if (s != null) Icon = new Icon(s);
                }
            }
            catch { }
        }

        private void BuildUi()
        {
            // y is a running top offset. Each row is placed at y, then y grows by the row height
            // plus spacing, so a new row means adjusting the increments of every row below it.
            int y = 16;

            // 标题
            var lblTitle = new Label
            {
                Text     = "EXPRESS · EAGLE  快递审计 v3.0",
                Font     = new Font("微软雅黑", 14, FontStyle.Bold),
                ForeColor= Color.FromArgb(193, 48, 48),
                Location = new Point(20, y),
                Size     = new Size(480, 32),
                TextAlign= ContentAlignment.MiddleCenter,
            };
            Controls.Add(lblTitle);
            y += 40;

            var lblSub = new Label
            {
                Text      = "首次使用需要激活，请按下面三步操作：",
                Location  = new Point(20, y),
                Size      = new Size(480, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.DimGray,
            };
            Controls.Add(lblSub);
            y += 30;

            // ① 机器码
            var lbl1 = new Label
            {
                Text      = "① 复制下方「机器码」，发送给授权方（微信/电话/邮件）：",
                Location  = new Point(20, y), Size = new Size(480, 20),
                ForeColor = Color.Black,
            };
            Controls.Add(lbl1);
            y += 24;

            txtMachineId = new TextBox
            {
                ReadOnly   = true,
                Font       = new Font("Consolas", 12, FontStyle.Bold),
                Location   = new Point(20, y),
                Size       = new Size(380, 28),
                TextAlign  = HorizontalAlignment.Center,
                BackColor  = Color.FromArgb(255, 250, 230),
            };
            Controls.Add(txtMachineId);

            // Placed at y - 1 with a height of 30, so it lines up with the 28-pixel identifier box
            // beside it.
            btnCopy = new Button
            {
                Text       = "复制",
                Location   = new Point(410, y - 1),
                Size       = new Size(90, 30),
                UseVisualStyleBackColor = true,
            };
            btnCopy.Click += OnCopyClicked;
            Controls.Add(btnCopy);
            y += 44;

            // ② 等待
            var lbl2 = new Label
            {
                Text      = "② 等待授权方回复「激活码」。",
                Location  = new Point(20, y), Size = new Size(480, 20),
                ForeColor = Color.Black,
            };
            Controls.Add(lbl2);
            y += 26;

            // ③ 粘贴
            var lbl3 = new Label
            {
                Text      = "③ 将激活码粘贴到下方文本框，点击「激活」：",
                Location  = new Point(20, y), Size = new Size(480, 20),
                ForeColor = Color.Black,
            };
            Controls.Add(lbl3);
            y += 24;

            txtActivation = new TextBox
            {
                Multiline   = true,
                Font        = new Font("Consolas", 11),
                Location    = new Point(20, y),
                Size        = new Size(480, 70),
                ScrollBars  = ScrollBars.Vertical,
            };
            Controls.Add(txtActivation);
            y += 80;

            // 状态
            lblStatus = new Label
            {
                Text      = "",
                Location  = new Point(20, y),
                Size      = new Size(480, 40),
                Font      = new Font("微软雅黑", 9),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            Controls.Add(lblStatus);
            y += 48;

            // 按钮
            btnActivate = new Button
            {
                Text      = "激  活",
                Location  = new Point(210, y),
                Size      = new Size(100, 36),
                Font      = new Font("微软雅黑", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(193, 48, 48),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
            };
            btnActivate.FlatAppearance.BorderColor = Color.FromArgb(140, 24, 24);
            btnActivate.Click += OnActivateClicked;
            Controls.Add(btnActivate);

            // Enter triggers activation. The multiline activation box does not set AcceptsReturn,
            // so pressing Enter there also presses this button.
            AcceptButton = btnActivate;
        }

        private void FillMachineId()
        {
            try
            {
                // On failure the box shows a placeholder text, and the copy button would then copy
                // that placeholder as it is.
                txtMachineId.Text = SolneRix.License.MachineId.GetDisplay();
            }
            catch (Exception ex)
            {
                txtMachineId.Text = "<采集失败>";
                ShowError("无法获取机器指纹：" + ex.Message);
            }
        }

        private void OnCopyClicked(object sender, EventArgs e)
        {
            try
            {
                // Clipboard.SetText throws on an empty string, and it can throw when another
                // process holds the clipboard. Both cases end up as the error message below.
                Clipboard.SetText(txtMachineId.Text);
                ShowInfo("机器码已复制到剪贴板，可直接粘贴发送给授权方。");
            }
            catch (Exception ex)
            {
                ShowError("复制失败：" + ex.Message);
            }
        }

        private void OnActivateClicked(object sender, EventArgs e)
        {
            string code = txtActivation.Text ?? "";
            // 激活码可能被换行或空格分隔在其它地方，统一去掉空白
            code = code.Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Trim();

            // The Replace chain plus Trim turns a paste such as " AB C\r\nD " into "ABCD". Input
            // made only of whitespace ends up empty and is rejected here.
            if (string.IsNullOrWhiteSpace(code))
            {
                ShowError("请先粘贴激活码再点击激活。");
                return;
            }

            // Decode gets the machine identifier bytes and the current local time. Its result
            // supplies Valid, ErrorMsg, ExpiryDate and RemainingDays, which are used below.
            byte[] secret = SolneRix.Crypto.SecretXor.GetSecret();
            byte[] machineId = SolneRix.License.MachineId.GetBytes();
            var r = SolneRix.License.LicenseCode.Decode(
                code, secret, machineId, DateTime.Now);

            if (!r.Valid)
            {
                ShowError(r.ErrorMsg);
                return;
            }

            // The stored code is the whitespace-stripped text, not the raw paste.
            _resultCode = code.Trim();
            ShowSuccess(string.Format("激活成功！授权至 {0}（剩余 {1} 天）。",
                r.ExpiryDate.ToString("yyyy-MM-dd"), r.RemainingDays));

            // 延迟关闭
            var timer = new System.Windows.Forms.Timer { Interval = 800 };
            // The timer keeps the success message visible for 800 ms before the dialog closes. It
            // stops itself on its first tick, so DialogResult and Close run only once.
            timer.Tick += (s, ev) =>
            {
                timer.Stop();
                DialogResult = DialogResult.OK;
                Close();
            };
            timer.Start();
        }

        // ── 状态行色彩 ──
        private void ShowInfo(string msg)
        {
            lblStatus.ForeColor = Color.FromArgb(20, 110, 20);
            lblStatus.Text = "✓ " + msg;
        }
        private void ShowError(string msg)
        {
            lblStatus.ForeColor = Color.FromArgb(193, 48, 48);
            lblStatus.Text = "✗ " + msg;
        }
        private void ShowSuccess(string msg)
        {
            lblStatus.ForeColor = Color.FromArgb(20, 110, 20);
            // The larger bold font stays for the rest of the dialog's life, because ShowInfo and
            // ShowError change only the colour and the text.
            lblStatus.Font = new Font("微软雅黑", 10, FontStyle.Bold);
            lblStatus.Text = "✓ " + msg;
        }
    }
}
