using System;
using System.Security.Cryptography;
using System.Text;
using SolneRix.Crypto;

namespace SolneRix.License
{
    /// <summary>
    /// 本机指纹：8 字节，同一台机器每次运行都相同。只用运行时自己给出的信息（WMI 在 Mono 下不可用），
    /// 这样 Windows 和 Mono 下激活窗口都能显示机器码。
    /// </summary>
    internal static class MachineId
    {
        public static byte[] GetBytes()
        {
            // Machine name, processor count and OS platform/bitness are stable across runs and
            // reboots on one machine.
            string src = string.Join("|",
                Environment.MachineName.ToUpperInvariant(),
                Environment.ProcessorCount.ToString(),
                Environment.OSVersion.Platform.ToString(),
                Environment.Is64BitOperatingSystem ? "x64" : "x86");
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("SolneRix-MID|" + src));
                var id = new byte[8];
                Buffer.BlockCopy(h, 0, id, 0, 8);
                return id;
            }
        }

        /// <summary>分组的 Base32 文本，例如 "ABCD-EFGH-IJKL-MN"。</summary>
        public static string GetDisplay()
        {
            return Base32.Group(Base32.Encode(GetBytes()), 4);
        }
    }
}
