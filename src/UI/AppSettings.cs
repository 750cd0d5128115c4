/*
 * Holds the program's saved preferences, recent paths and templates as public fields of one lazily
 * created instance, stored as JSON in settings.json. The first read of Instance creates the object
 * and loads the file. Callers then change fields directly or through the AddRecent helpers, which
 * keep each list free of duplicates, newest first and capped in length, and they call Save to
 * write everything back. A key that is missing or has the wrong type falls back to a default. Read
 * and write errors are recorded in LoadWarning and SaveWarning instead of being thrown. Save
 * writes a temporary file first and then swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;



namespace SolneRix.UI
{
    /// <summary>
    /// 软件持久化配置，存放于 settings.json（与 exe 同目录）。
    /// 单例模式，通过 AppSettings.Instance 访问。
    /// </summary>
    internal sealed class AppSettings
    {
        /// <summary>
        /// Guards only the first creation of _instance. Reads and writes of the fields after that
        /// take no lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Stays null until Instance is first read. After that, every read returns the same object.
        /// </summary>
        private static AppSettings _instance;

        // ── 全部快递公司名称 ──
        public static readonly string[] AllCarriers = {
            "申通", "邮政", "韵达", "极兔", "中通", "圆通", "顺丰", "京东"
        };

        // ── 配置文件路径 ──
        private string _filePath;

        // ══════════════════════════════════════════════════
        // 字段：全局设置
        // ══════════════════════════════════════════════════

        /// <summary>最近输入过的目录路径列表（最多 10 条，最新的在前）</summary>
        public List<string> RecentFolders = new List<string>();

        /// <summary>勾选后不参与分析的公司</summary>
        public List<string> SkipCarriers = new List<string>();

        /// <summary>最后一次使用的目录（与 RecentFolders[0] 同步）</summary>
        public string LastFolder = "";

        /// <summary>最后一次使用的价格档案文件</summary>
        public string LastPriceFile = "";

        /// <summary>最后一次使用的指定订单目录</summary>
        public string LastOrderDir = "";

        /// <summary>最后一次使用的指定账单文件</summary>
        public string LastBillFile = "";

        /// <summary>每个快递公司最后一次使用的价格档案文件 { "申通" : "path", ... }</summary>
        public Dictionary<string, string> CarrierPriceFiles = new Dictionary<string, string>();

        /// <summary>每个快递公司最后一次使用的指定订单目录 { "申通" : "path", ... }</summary>
        public Dictionary<string, string> CarrierOrderDirs = new Dictionary<string, string>();

        /// <summary>每个快递公司最后一次使用的指定账单文件 { "申通" : "path", ... }</summary>
        public Dictionary<string, string> CarrierBillFiles = new Dictionary<string, string>();

        /// <summary>分析超时（秒）</summary>
        public int AnalysisTimeout = 600;

        /// <summary>上次分析完成的时间</summary>
        public string LastAnalysisTime = "";

        /// <summary>上次分析完成时输入的文件夹路径（用于状态校验）</summary>
        public string LastAnalysisFolder = "";

        /// <summary>上次分析的结果描述（如"8家快递，1216单，耗时145秒"）</summary>
        public string LastAnalysisResult = "";

        /// <summary>上次分析完成时的快递公司 Tab 索引，用于重启后恢复选中的 Tab</summary>
        public int LastCarrierIndex = 0;

        // ── 全局设置 ──

        /// <summary>分析完成后自动打开报告（默认开）</summary>
        public bool AutoOpenReport = true;

        /// <summary>分析日志输出框自动滚动到最新行（默认开）</summary>
        public bool LogAutoScroll = true;

        /// <summary>规格列表每页条数（默认 15）</summary>
        public int SpecsPageSize = 15;

        // ── 下拉框最近文件（最多 5 条） ──
        public List<string> RecentPriceFiles = new List<string>();
        /// <summary>
        /// Like RecentPriceFiles, these lists are capped at five entries only by their AddRecent
        /// helpers. Load keeps whatever non-blank entries the file holds without trimming, so a
        /// hand-edited file can give longer lists.
        /// </summary>
        public List<string> RecentOrderDirs = new List<string>();
        public List<string> RecentBillFiles = new List<string>();

        /// <summary>模板 { 名称 : 内容 }</summary>
        public Dictionary<string, string> Templates = new Dictionary<string, string>();

        // ══════════════════════════════════════════════════
        // 构造 & 单例
        // ══════════════════════════════════════════════════

        private AppSettings()
        {
            // The path is fixed at construction, and both Load and Save use it.
            _filePath = GetSettingsPath();
        }

        public static AppSettings Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops a
                // second thread that was waiting on the lock from creating another instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            var settings = new AppSettings();
                            // The constructor only sets the path. Load runs here once, on the
                            // first access to Instance, while the lock is held, and the instance
                            // is published only after it, so the outer check never sees it half
                            // loaded.
                            settings.Load();
                            _instance = settings;
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>settings.json 的绝对路径（与 exe 同目录）</summary>
        private static string GetSettingsPath()
        {
            return PathHelper.ExePath("settings.json");
        }

        // ══════════════════════════════════════════════════
        // 便捷写入法
        // ══════════════════════════════════════════════════

        public void AddRecentFolder(string folder)
        {
            // Blank input is ignored. Otherwise the trimmed path is moved or inserted to index 0,
            // so [A, B, C] with AddRecentFolder(" B ") gives [B, A, C]. Remove is an exact,
            // case-sensitive match, so "c:\x" and "C:\x" can both stay in the list. With 11
            // entries, RemoveRange(10, 1) drops the oldest.
            if (string.IsNullOrWhiteSpace(folder)) return;
            folder = folder.Trim();

            // 移除已有相同路径（去重）
            RecentFolders.Remove(folder);
            // 插入最前面
            RecentFolders.Insert(0, folder);
            // 最多保留 10 条
            if (RecentFolders.Count > 10)
                RecentFolders.RemoveRange(10, RecentFolders.Count - 10);

            // 同步 LastFolder
            LastFolder = folder;
        }

        /// <summary>添加一条最近使用的价格档案文件路径（最多 5 条）。</summary>
        public void AddRecentPriceFile(string path)
        {
            // Same rule as AddRecentFolder, but with a cap of five and no Last field updated. A
            // sixth distinct path pushes out the entry at index 5.
            if (string.IsNullOrWhiteSpace(path)) return;
            path = path.Trim();
            RecentPriceFiles.Remove(path);
            RecentPriceFiles.Insert(0, path);
            if (RecentPriceFiles.Count > 5)
                RecentPriceFiles.RemoveRange(5, RecentPriceFiles.Count - 5);
        }

        /// <summary>添加一条最近使用的指定订单目录路径（最多 5 条）。</summary>
        public void AddRecentOrderDir(string path)
        {
            // Same move-to-front rule and five-entry cap as AddRecentPriceFile.
            if (string.IsNullOrWhiteSpace(path)) return;
            path = path.Trim();
            RecentOrderDirs.Remove(path);
            RecentOrderDirs.Insert(0, path);
            if (RecentOrderDirs.Count > 5)
                RecentOrderDirs.RemoveRange(5, RecentOrderDirs.Count - 5);
        }

        /// <summary>添加一条最近使用的指定账单文件路径（最多 5 条）。</summary>
        public void AddRecentBillFile(string path)
        {
            // Same move-to-front rule and five-entry cap as AddRecentPriceFile.
            if (string.IsNullOrWhiteSpace(path)) return;
            path = path.Trim();
            RecentBillFiles.Remove(path);
            RecentBillFiles.Insert(0, path);
            if (RecentBillFiles.Count > 5)
                RecentBillFiles.RemoveRange(5, RecentBillFiles.Count - 5);
        }

        /// <summary>加载警告信息（读取/解析异常时填写）。</summary>
        public string LoadWarning = "";

        /// <summary>保存警告信息（序列化/写入异常时填写）。</summary>
        public string SaveWarning = "";

        // ══════════════════════════════════════════════════
        // JSON 读取
        // ══════════════════════════════════════════════════

        private static readonly JavaScriptSerializer _jss = new JavaScriptSerializer();

        public void Load()
        {
            // A missing file leaves every field at its initial value and sets no warning.
            if (!File.Exists(_filePath)) return;

            try
            {
                string json = File.ReadAllText(_filePath, System.Text.Encoding.UTF8);
                // JavaScriptSerializer returns JSON objects as Dictionary<string, object> and
                // arrays as ArrayList; these are the shapes the Get helpers test for. Invalid JSON
                // throws into the catch below.
                var dict = _jss.Deserialize<Dictionary<string, object>>(json);
                // A file holding the JSON literal null deserializes to null, so every field keeps
                // its current value.
                if (dict == null) return;

                // A key missing from the file resets its field: strings become empty, lists and
                // dictionaries become new empty ones, and the rest take the defaults passed here.
                // Fields are assigned one by one, so if an exception is thrown partway, the fields
                // assigned before it keep their loaded values.
                RecentFolders    = GetStringList(dict, "recentFolders");
                SkipCarriers     = GetStringList(dict, "skipCarriers");
                LastFolder       = GetString(dict, "lastFolder");
                LastPriceFile    = GetString(dict, "lastPriceFile");
                LastOrderDir     = GetString(dict, "lastOrderDir");
                LastBillFile     = GetString(dict, "lastBillFile");
                AnalysisTimeout  = GetInt   (dict, "analysisTimeout",  600);
                LastAnalysisTime     = GetString(dict, "lastAnalysisTime");
                LastAnalysisFolder   = GetString(dict, "lastAnalysisFolder");
                LastAnalysisResult  = GetString(dict, "lastAnalysisResult");
                LastCarrierIndex    = GetInt   (dict, "lastCarrierIndex", 0);

                CarrierPriceFiles = GetStringDict(dict, "carrierPriceFiles");
                CarrierOrderDirs  = GetStringDict(dict, "carrierOrderDirs");
                CarrierBillFiles  = GetStringDict(dict, "carrierBillFiles");
                AutoOpenReport    = GetBool(dict, "autoOpenReport",    true);
                LogAutoScroll     = GetBool(dict, "logAutoScroll",     true);
                SpecsPageSize     = GetInt (dict, "specsPageSize",     15);
                RecentPriceFiles  = GetStringList(dict, "recentPriceFiles");
                RecentOrderDirs   = GetStringList(dict, "recentOrderDirs");
                RecentBillFiles   = GetStringList(dict, "recentBillFiles");
                Templates         = GetStringDict(dict, "templates");
            }
            catch (Exception ex)
            {
                // LoadWarning is only ever set. A later successful Load does not clear it.
                LoadWarning = "配置文件加载异常：" + ex.Message;
            }
        }

        // ══════════════════════════════════════════════════
        // JSON 写入（先写 .tmp 再重命名，防止断电损坏）
        // ══════════════════════════════════════════════════

        public void Save()
        {
            try
            {
                // These keys must match the ones Load reads. A new field survives a restart only
                // if it is added both here and in Load.
                var dict = new Dictionary<string, object>();

                dict["lastFolder"]       = LastFolder;
                dict["lastPriceFile"]    = LastPriceFile;
                dict["lastOrderDir"]     = LastOrderDir;
                dict["lastBillFile"]     = LastBillFile;
                dict["analysisTimeout"]  = AnalysisTimeout;
                dict["lastAnalysisTime"]    = LastAnalysisTime;
                dict["lastAnalysisFolder"]  = LastAnalysisFolder;
                dict["lastAnalysisResult"]   = LastAnalysisResult;
                dict["lastCarrierIndex"]     = LastCarrierIndex;
                dict["autoOpenReport"]    = AutoOpenReport;
                dict["logAutoScroll"]      = LogAutoScroll;
                dict["specsPageSize"]      = SpecsPageSize;

                dict["carrierPriceFiles"] = CarrierPriceFiles;
                dict["carrierOrderDirs"]  = CarrierOrderDirs;
                dict["carrierBillFiles"]  = CarrierBillFiles;
                dict["recentFolders"]    = RecentFolders;
                dict["skipCarriers"]     = SkipCarriers;
                dict["recentPriceFiles"] = RecentPriceFiles;
                dict["recentOrderDirs"]  = RecentOrderDirs;
                dict["recentBillFiles"]  = RecentBillFiles;
                dict["templates"]        = Templates;

                string json = _jss.Serialize(dict);

                // 先写临时文件，再重命名。防止写一半掉电导致 settings.json 损坏
                string tmpPath = _filePath + ".tmp";
                // WriteAllText overwrites any .tmp left by an earlier failed save. File.Move fails
                // when the target exists, so an existing file is swapped in one step by
                // File.Replace and there is no moment without a settings file.
                File.WriteAllText(tmpPath, json, System.Text.Encoding.UTF8);
                // A null backup name for File.Replace means no backup copy of the old settings is
                // kept.
                if (File.Exists(_filePath)) File.Replace(tmpPath, _filePath, null);
                else File.Move(tmpPath, _filePath);
            }
            catch (Exception ex)
            {
                // After a failure, the in-memory values can be newer than the file until the next
                // successful Save.
                SaveWarning = "配置文件保存异常：" + ex.Message;
            }
        }

        // ══════════════════════════════════════════════════
        // 解析辅助方法
        // ══════════════════════════════════════════════════

        private static string GetString(Dictionary<string, object> d, string key)
        {
            object val;
            // A value that is not a string, including a number or null, reads as an empty string.
            return d.TryGetValue(key, out val) && val is string s ? s : "";
        }

        private static int GetInt(Dictionary<string, object> d, string key, int def)
        {
            object val;
            // JSON true and false map to 1 and 0. A fractional number, which the serializer gives
            // as a decimal (or a double), is truncated toward zero, so 12.9 gives 12. Any other
            // value, such as a string, is parsed from its text, falling back to def when parsing
            // fails.
            if (!d.TryGetValue(key, out val) || val == null) return def;
            if (val is bool b) return b ? 1 : 0;
            if (val is int i) return i;
            // A long outside the int range wraps under default unchecked conversion instead of
            // throwing, so 4294967297 gives 1. The decimal cast below, by contrast, throws
            // OverflowException when out of range, and Load's catch handles that.
            if (val is long l) return (int)l;
            if (val is double dbl) return (int)dbl;
            if (val is decimal dec) return (int)dec;
            int result;
            return int.TryParse(val.ToString(), out result) ? result : def;
        }

        private static bool GetBool(Dictionary<string, object> d, string key, bool def)
        {
            object val;
            if (!d.TryGetValue(key, out val) || val == null) return def;
            if (val is bool b) return b;
            // A nonzero int counts as true. A long, a decimal, or a string such as "true" falls
            // back to def.
            if (val is int i) return i != 0;
            if (val is double dbl) return dbl != 0;
            return def;
        }

        private static List<string> GetStringList(Dictionary<string, object> d, string key)
        {
            var result = new List<string>();
            // Anything other than a JSON array, including an object or a string, gives an empty
            // list.
            if (!d.TryGetValue(key, out object val) || !(val is System.Collections.ArrayList arr))
                return result;

            foreach (object item in arr)
            {
                // Null, non-string and blank entries are dropped and the order is kept, so ["a",
                // 3, " "] gives ["a"].
                if (item is string s && !string.IsNullOrWhiteSpace(s))
                    result.Add(s);
            }
            return result;
        }

        private static Dictionary<string, string> GetStringDict(Dictionary<string, object> d, string key)
        {
            var result = new Dictionary<string, string>();
            if (!d.TryGetValue(key, out object val) || !(val is Dictionary<string, object> dict))
                return result;

            foreach (var kv in dict)
            {
                // Only string values with a non-empty key are kept, so {"a": "p", "b": 5} gives
                // just a → p.
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value is string s)
                    result[kv.Key] = s;
            }
            return result;
        }
    }
}
