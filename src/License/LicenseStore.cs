using System;
using System.IO;
using System.Text;
using SolneRix.Loader;

namespace SolneRix.License
{
    /// <summary>激活码存放在 %LOCALAPPDATA%\SolneRix\license.dat。</summary>
    internal static class LicenseStore
    {
        public static string BaseDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Analyzer.AppDirName);
            }
        }

        private static string LicensePath { get { return Path.Combine(BaseDir, "license.dat"); } }

        /// <summary>Returns the stored code, or null when there is none or it cannot be read.</summary>
        public static string LoadLicense()
        {
            try
            {
                if (!File.Exists(LicensePath)) return null;
                string code = File.ReadAllText(LicensePath, Encoding.UTF8).Trim();
                return code.Length == 0 ? null : code;
            }
            catch { return null; }
        }

        public static void SaveLicense(string code)
        {
            Directory.CreateDirectory(BaseDir);
            File.WriteAllText(LicensePath, (code ?? "").Trim(), new UTF8Encoding(false));
        }

        public static void ClearLicense()
        {
            if (File.Exists(LicensePath)) File.Delete(LicensePath);
        }
    }
}
