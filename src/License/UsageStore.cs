using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using SolneRix.Crypto;

namespace SolneRix.License
{
    /// <summary>
    /// 本月订单用量：%LOCALAPPDATA%\SolneRix\license.usage.json。
    /// 按承运商累计订单数（全部分析记到「批量分析」），并记录本月已计过的「承运商|订单目录」，
    /// 整个文件用授权密钥签名。跨月自动从 0 开始。
    /// </summary>
    internal static class UsageStore
    {
        /// <summary>
        /// Set when the file exists but cannot be read or fails its signature. Such a file never
        /// lowers the month's count: for the month it was written in, the quota counts as used up.
        /// </summary>
        public static string LastLoadWarning = "";

        private static readonly object _lock = new object();

        private sealed class State
        {
            public string Month;
            public Dictionary<string, int> Orders = new Dictionary<string, int>();
            public List<string> Counted = new List<string>();
            public bool Broken;
        }

        private static string UsagePath { get { return Path.Combine(LicenseStore.BaseDir, "license.usage.json"); } }

        private static string CurrentMonth { get { return DateTime.Now.ToString("yyyy-MM"); } }

        private static string Key(string carrier, string dir)
        {
            return (carrier ?? "").Trim() + "|" + (dir ?? "").Trim();
        }

        public static bool HasCounted(string carrier, string dir)
        {
            lock (_lock) return Load(SecretXor.GetSecret()).Counted.Contains(Key(carrier, dir));
        }

        public static void MarkCounted(string carrier, string dir)
        {
            lock (_lock)
            {
                byte[] secret = SecretXor.GetSecret();
                State s = Load(secret);
                if (s.Broken || s.Counted.Contains(Key(carrier, dir))) return;
                s.Counted.Add(Key(carrier, dir));
                Save(s, secret);
            }
        }

        public static void AddOrders(string carrier, int n, byte[] secret)
        {
            lock (_lock)
            {
                State s = Load(secret);
                if (s.Broken || n <= 0) return;
                int cur;
                s.Orders.TryGetValue(carrier, out cur);
                s.Orders[carrier] = cur + n;
                Save(s, secret);
            }
        }

        public static int GetMonthlyTotal(byte[] secret)
        {
            lock (_lock)
            {
                State s = Load(secret);
                if (s.Broken) return int.MaxValue;
                long total = 0;
                foreach (int v in s.Orders.Values) total += v;
                return (int)Math.Min(int.MaxValue, total);
            }
        }

        /// <summary>The licence's MaxOrders (the monthly hard limit); 0 means no limit.</summary>
        public static int GetMonthlyLimit(ValidationResult lic)
        {
            return lic != null && lic.Valid ? lic.MaxOrders : 0;
        }

        // ---------------- 读写 ----------------

        private static State Load(byte[] secret)
        {
            var fresh = new State { Month = CurrentMonth };
            string path = UsagePath;
            if (!File.Exists(path)) { LastLoadWarning = ""; return fresh; }
            try
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                var s = new State { Month = Convert.ToString(d["month"]) };
                foreach (var kv in (Dictionary<string, object>)d["orders"]) s.Orders[kv.Key] = Convert.ToInt32(kv.Value);
                foreach (object k in (ArrayList)d["counted"]) s.Counted.Add(Convert.ToString(k));
                if (Convert.ToString(d["sig"]) != LicenseGate.Mac(Canonical(s), secret))
                    throw new InvalidDataException("签名不符");
                LastLoadWarning = "";
                return s.Month == CurrentMonth ? s : fresh;
            }
            catch (Exception ex)
            {
                LastLoadWarning = "用量记录文件 license.usage.json 无法读取或校验失败（" + ex.Message + "），本月配额按已用完计，下月自动恢复。";
                // The month inside a broken file cannot be trusted; its write time can tell
                // whether it is from an earlier month.
                if (File.GetLastWriteTime(path).ToString("yyyy-MM") != CurrentMonth) return fresh;
                fresh.Broken = true;
                return fresh;
            }
        }

        private static void Save(State s, byte[] secret)
        {
            var d = new Dictionary<string, object>();
            d["month"] = s.Month;
            d["orders"] = s.Orders;
            d["counted"] = s.Counted;
            d["sig"] = LicenseGate.Mac(Canonical(s), secret);
            Directory.CreateDirectory(LicenseStore.BaseDir);
            File.WriteAllText(UsagePath, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
        }

        private static string Canonical(State s)
        {
            var sb = new StringBuilder(s.Month).Append('\n');
            var names = new List<string>(s.Orders.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string n in names) sb.Append(n).Append('=').Append(s.Orders[n]).Append('\n');
            foreach (string k in s.Counted) sb.Append(k).Append('\n');
            return sb.ToString();
        }
    }
}
