using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SolneRix.Crypto;

namespace SolneRix.License
{
    /// <summary>
    /// 启动与每次比对前的授权校验：读取已保存的激活码并解码，检查时钟回拨，读出试用次数计数。
    /// </summary>
    internal static class LicenseGate
    {
        /// <summary>
        /// Small backward clock corrections (time sync) are tolerated; anything further back than
        /// this counts as a rollback.
        /// </summary>
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

        private static string ClockPath { get { return Path.Combine(LicenseStore.BaseDir, "license.clock"); } }
        private static string TrialPath { get { return Path.Combine(LicenseStore.BaseDir, "license.trial"); } }

        public static ValidationResult Verify()
        {
            return Verify(SecretXor.GetSecret(), DateTime.Now);
        }

        public static ValidationResult ConsumeRunIfTrial()
        {
            return ConsumeRunIfTrial(SecretXor.GetSecret(), DateTime.Now);
        }

        internal static ValidationResult Verify(byte[] secret, DateTime now)
        {
            string code = LicenseStore.LoadLicense();
            if (code == null)
            {
                return new ValidationResult
                {
                    Error = LicenseError.InvalidFormat,
                    ErrorMsg = "软件尚未激活，请输入激活码"
                };
            }

            DateTime nowUtc = now.ToUniversalTime();
            DateTime lastSeen = ReadLastSeen();
            if (nowUtc < lastSeen - ClockTolerance)
            {
                return new ValidationResult
                {
                    Error = LicenseError.ClockRollback,
                    ErrorMsg = "检测到系统时间被回调（上次使用时间 " + lastSeen.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                        + "），请校正系统时间后重试"
                };
            }

            ValidationResult r = LicenseCode.Decode(code, secret, MachineId.GetBytes(), now);
            if (!r.Valid) return r;
            // Only the latest time is kept, so a small tolerated step back does not lower it.
            if (nowUtc > lastSeen) WriteLastSeen(nowUtc);
            r.RunsUsed = ReadRunsUsed(r, secret);
            return r;
        }

        internal static ValidationResult ConsumeRunIfTrial(byte[] secret, DateTime now)
        {
            ValidationResult r = Verify(secret, now);
            if (!r.Valid || !r.IsTrial || r.MaxRuns <= 0) return r;
            if (r.RunsUsed >= r.MaxRuns)
            {
                r.Valid = false;
                r.Error = LicenseError.TrialExhausted;
                r.ErrorMsg = string.Format("试用次数已用完（已用 {0} / 共 {1} 次）", r.RunsUsed, r.MaxRuns);
                return r;
            }
            r.RunsUsed++;
            WriteRunsUsed(r, secret);
            return r;
        }

        // ---------------- 时钟 ----------------

        private static DateTime ReadLastSeen()
        {
            try
            {
                long ticks;
                if (File.Exists(ClockPath) && long.TryParse(File.ReadAllText(ClockPath).Trim(), out ticks))
                    return new DateTime(ticks, DateTimeKind.Utc);
            }
            catch { }
            return DateTime.MinValue + ClockTolerance;
        }

        private static void WriteLastSeen(DateTime utc)
        {
            try
            {
                Directory.CreateDirectory(LicenseStore.BaseDir);
                File.WriteAllText(ClockPath, utc.Ticks.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        // ---------------- 试用次数计数 ----------------
        // 文件内容：<激活码签名前缀hex>|<已用次数>|<HMAC hex>。签名前缀把计数绑定到当前激活码，
        // 换新码即从 0 开始；HMAC 不符（被改过）视为已用完。

        private static int ReadRunsUsed(ValidationResult r, byte[] secret)
        {
            string text;
            try
            {
                if (!File.Exists(TrialPath)) return 0;
                text = File.ReadAllText(TrialPath, Encoding.UTF8).Trim();
            }
            catch { return r.MaxRuns; }
            string[] p = text.Split('|');
            int runs;
            if (p.Length != 3 || !int.TryParse(p[1], out runs) || runs < 0
                || !HmacSha256Sig.ConstantTimeEquals(Encoding.ASCII.GetBytes(p[2]), Encoding.ASCII.GetBytes(Mac(p[0] + "|" + p[1], secret))))
                return r.MaxRuns;
            return p[0] == Hex(r.LicenseSigPrefix) ? runs : 0;
        }

        private static void WriteRunsUsed(ValidationResult r, byte[] secret)
        {
            string body = Hex(r.LicenseSigPrefix) + "|" + r.RunsUsed.ToString(CultureInfo.InvariantCulture);
            Directory.CreateDirectory(LicenseStore.BaseDir);
            File.WriteAllText(TrialPath, body + "|" + Mac(body, secret), new UTF8Encoding(false));
        }

        /// <summary>HMAC-SHA256 of the UTF-8 text as lowercase hex; also signs the usage file.</summary>
        internal static string Mac(string text, byte[] secret)
        {
            using (var h = new HMACSHA256(secret))
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static string Hex(byte[] b)
        {
            return b == null ? "" : BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
