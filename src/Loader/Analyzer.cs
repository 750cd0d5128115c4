/*
 * Unpacks a zip payload embedded in this assembly into a per-version folder under local
 * application data, then runs the node.exe found there on analyze_cli.js. Run rebuilds that folder
 * only when a stamp made from VersionTag, the loader's file size and a payload hash differs, or
 * when a required file is missing. A rebuild kills node processes started from that folder,
 * extracts the payload and then writes the stamp. PropagateLicenseEnv must be called before Run,
 * because Run copies this process's environment into the child's start info.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SolneRix.License;

namespace SolneRix.Loader
{
	internal static class Analyzer
	{
		public const string AppDirName = "SolneRix";

		// 本程序版本：每次引擎代码有更新时都要改这里。
		// 只有版本号改变才会触发 Loader 自动重新把新 payload 解压释放到本地，
		// 否则永远是上次装好的旧代码，改的 JS 不会生效。
		public const string VersionTag = "v3.0";

		// 嵌入资源：同一个 Loader.exe 里打包进去的 payload.zip。
		// 编译时由 EmbeddedResource 节点引入，运行时通过 Assembly.GetManifestResourceStream 打开。
		// 本 Loader 会把 payload 解压到 %LOCALAPPDATA%\SolneRix\v3.0\ 下，
		// 然后从解压目录启动 Node.js。
		public const string PayloadRes = "Loader.payload.zip";

		// 每次计算指纹都要完整读取 payload.zip 做一遍 SHA1。
		// 进程生命周期内内容不变，缓存下来直接复用即可。
		private static string _cachedFingerprint = null;

		/// 把许可证关键字段以环境变量形式传递给子进程 analyze_cli.js。
		public static void PropagateLicenseEnv(ValidationResult lic)
		{
			// With no license only the feature bits and kind are set; the expiry, day, order, run
			// and tier variables keep whatever values this process already had.
			if (lic == null)
			{
				Environment.SetEnvironmentVariable("EE_FEATURE_BITS", "0");
				Environment.SetEnvironmentVariable("EE_LICENSE_KIND", "none");
				return;
			}
			Environment.SetEnvironmentVariable(
				"EE_FEATURE_BITS", lic.FeatureBits.ToString());
			Environment.SetEnvironmentVariable(
				"EE_LICENSE_EXPIRY", lic.ExpiryDate.ToString("yyyy-MM-dd"));
			Environment.SetEnvironmentVariable(
				"EE_LICENSE_DAYS", lic.RemainingDays.ToString());
			Environment.SetEnvironmentVariable(
				"EE_LICENSE_KIND", lic.IsTrial ? "trial" : "standard");

			// 商业计费字段：MaxOrders 是月订单硬上限，MaxRuns 是试用次数硬上限。
			// 由于 analyze_cli 在子进程中运行，必须显式传递给它。
			Environment.SetEnvironmentVariable("EE_MAX_ORDERS", lic.MaxOrders.ToString());
			Environment.SetEnvironmentVariable("EE_MAX_RUNS", lic.MaxRuns.ToString());
			Environment.SetEnvironmentVariable("EE_RUNS_USED", lic.RunsUsed.ToString());
			// A trial always takes the first TierInfo.All entry; otherwise the tier is chosen from
			// MaxOrders.
			TierInfo t = lic.IsTrial ? TierInfo.All[0] : TierInfo.FromMaxOrders(lic.MaxOrders);
			Environment.SetEnvironmentVariable("EE_SERVICE_TIER", ((byte)t.Tier).ToString());
			Environment.SetEnvironmentVariable("EE_TIER_NAME", t.Name);
			Environment.SetEnvironmentVariable("EE_TIER_MAX_ORDERS", t.MaxMonthlyOrders.ToString());
			Environment.SetEnvironmentVariable("EE_TIER_MAX_CARRIERS", t.MaxCarriers.ToString());
		}

		/// redirectOutput=true 时把 Node.js 的 stdout/stderr 通过事件转发给宿主。
		///
		/// cancel：宿主线程可以通过 Cancel() 打断正在等待的子进程（GUI 点取消时用）。
		/// watchdog：子进程超过 EE_MAX_RUN_MIN 分钟未结束自动终止。
		public static int Run(string[] args, bool redirectOutput, Action<string> stdoutLog,
			Action<string> stderrLog, CancellationToken cancel)
		{
			string loaderExe = Process.GetCurrentProcess().MainModule.FileName;
			string loaderDir = Path.GetDirectoryName(loaderExe);
			string appRoot = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				AppDirName,
				VersionTag);
			string stamp = Path.Combine(appRoot, ".stamp");
			string node = Path.Combine(appRoot, "node.exe");
			string script = Path.Combine(appRoot, "analyze_cli.js");

			long loaderSize = new FileInfo(loaderExe).Length;
			string payloadFp = ComputePayloadFingerprint();
			// The fingerprint is 16 hex digits, so a 123456-byte loader gives a stamp like
			// v3.0-123456- followed by those digits; a rebuilt exe changes size or hash and forces
			// re-extraction.
			string expectedStamp = VersionTag + "-" + loaderSize + "-" + payloadFp;

			string existing = File.Exists(stamp) ? File.ReadAllText(stamp) : "";
			// A missing stamp reads as empty and never matches; a deleted node.exe or script also
			// forces extraction even when the stamp matches.
			bool needsInit = existing != expectedStamp || !File.Exists(node) || !File.Exists(script);
			if (needsInit)
			{
				Log(stdoutLog, "[Loader] 首次启动 / 版本更新，正在准备运行环境……");

				// 残留的 node 进程会锁住 node.exe，导致无法覆盖写——这里枚举 node 进程
				// 并按路径匹配 node.exe 结束，避免一次启动失败就被卡死。
				KillStaleNodeProcesses(node, stdoutLog);

				Directory.CreateDirectory(appRoot);
				Assembly asm = Assembly.GetExecutingAssembly();
				using (Stream rs = asm.GetManifestResourceStream(PayloadRes))
				{
					if (rs == null)
						throw new InvalidOperationException(
							"未找到嵌入资源 Loader.payload.zip。构建时请先执行 build.ps1 生成 payload.zip。");
					using (ZipArchive zip = new ZipArchive(rs, ZipArchiveMode.Read))
					{
						ExtractTo(zip, appRoot);
					}
				}
				// The stamp is written only after every entry is extracted, so an extraction that
				// throws leaves the old stamp or none, and the next start retries.
				File.WriteAllText(stamp, expectedStamp);
				Log(stdoutLog, "[Loader] 运行环境就绪：" + appRoot);
			}

			StringBuilder sb = new StringBuilder();
			sb.Append(QuoteArg(script));
			if (args != null)
			{
				foreach (string a in args) { sb.Append(' '); sb.Append(QuoteArg(a)); }
			}

			// The child runs in the loader's folder, not appRoot, so relative paths in args
			// resolve next to the exe; the console window is hidden only when output is
			// redirected.
			ProcessStartInfo psi = new ProcessStartInfo
			{
				FileName = node,
				Arguments = sb.ToString(),
				WorkingDirectory = loaderDir,
				UseShellExecute = false,
				CreateNoWindow = redirectOutput
			};
			// Reading EnvironmentVariables fills it from this process's environment, which is how
			// the EE_ variables set by PropagateLicenseEnv reach the child.
			psi.EnvironmentVariables["CAXA_BIN"] = loaderExe;

			if (redirectOutput)
			{
				psi.RedirectStandardOutput = true;
				psi.RedirectStandardError = true;
				psi.StandardOutputEncoding = Encoding.UTF8;
				psi.StandardErrorEncoding = Encoding.UTF8;
			}

			// Watchdog：环境变量 EE_MAX_RUN_MIN 可调（默认 30 min）。超时 kill 子进程，
			// 防止 Node.js/算法异常导致 GUI 假死。
			int maxMin = ParseEnvInt("EE_MAX_RUN_MIN", 30);
			// 心跳间隔 EE_IDLE_WARN_MIN：超时未产生任何 stdout/stderr 的行则周期性记一次日志。
			int idleMin = ParseEnvInt("EE_IDLE_WARN_MIN", 5);
			// Elapsed minutes since the start are compared with maxMin.
			DateTime startTime = DateTime.Now;
			// Written by the output handlers on pool threads and read by the polling loop, hence
			// the Interlocked calls.
			long lastOutputTicks = startTime.Ticks;
			// Highest idle multiple already reported; it is not reset when output resumes, so
			// after a warning at 10 minutes the next one needs at least 15 minutes of silence.
			int idleWarnCount = 0;

			using (Process p = new Process { StartInfo = psi })
			{
				if (redirectOutput)
				{
					p.OutputDataReceived += (s, e) =>
					{
						if (e.Data != null)
						{
							Interlocked.Exchange(ref lastOutputTicks, DateTime.Now.Ticks);
							Log(stdoutLog, e.Data);
						}
					};
					p.ErrorDataReceived += (s, e) =>
					{
						if (e.Data != null)
						{
							Interlocked.Exchange(ref lastOutputTicks, DateTime.Now.Ticks);
							Log(stderrLog, e.Data);
						}
					};
				}

				p.Start();
				if (redirectOutput)
				{
					p.BeginOutputReadLine();
					p.BeginErrorReadLine();
				}

				// The loop polls every 100 ms for cancellation, the run limit and idleness.
				while (!p.HasExited)
				{
					if (cancel.IsCancellationRequested)
					{
						try { p.Kill(); } catch { /* already gone */ }
						// Cancellation returns 130 without waiting for the killed child or its
						// remaining output.
						return 130;
					}
					if ((DateTime.Now - startTime).TotalMinutes > maxMin)
					{
						Log(stdoutLog, string.Format("[FATAL] 子进程运行超过 {0} 分钟，已强制终止（如需调整请设环境变量 EE_MAX_RUN_MIN=分钟数）", maxMin));
						try { p.Kill(); } catch { /* already gone */ }
						return 124;
					}
					// 心跳：卡住侦测。子进程每隔 idleMin 分钟无输出给出明确提示。
					long lastTicks = Interlocked.Read(ref lastOutputTicks);
					double minutesIdle = (DateTime.Now - new DateTime(lastTicks)).TotalMinutes;
					// With idleMin 5 and 12 idle minutes, warnIdx is 2; if idleWarnCount is 0, one
					// warning is logged and the count jumps to 2, skipping the 5-minute one.
					int warnIdx = (int)(minutesIdle / idleMin);
					if (warnIdx > idleWarnCount)
					{
						idleWarnCount = warnIdx;
						Log(stdoutLog, string.Format("[WARN] 子进程已 {0} 分钟无新输出，可能在处理大账单或卡住。如长时间无响应可点取消。", (int)minutesIdle));
					}
					Thread.Sleep(100);
				}
				// 给管道最后一批输出一点时间写完
				if (!p.WaitForExit(3000))
				{
					// The child has already exited; this wait lets the asynchronous readers drain,
					// and the kill only runs if that takes over 3 seconds.
					try { p.Kill(); } catch { }
				}
				// Without a timeout, WaitForExit also waits for redirected streams to reach end of
				// file before the exit code is read.
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		/// <summary>
		/// Returns dflt for a missing, non-numeric, zero or negative value, so EE_MAX_RUN_MIN=0
		/// yields 30 and idleMin is never zero in the division above.
		/// </summary>
		private static int ParseEnvInt(string envName, int dflt)
		{
			try
			{
				string v = Environment.GetEnvironmentVariable(envName);
				int n;
				if (!string.IsNullOrEmpty(v) && int.TryParse(v, out n) && n > 0) return n;
			}
			catch { }
			return dflt;
		}

		private static void Log(Action<string> sink, string line)
		{
			if (sink != null) sink(line);
		}

		private static void ExtractTo(ZipArchive zip, string destDir)
		{
			string baseFull = Path.GetFullPath(destDir);
			foreach (ZipArchiveEntry entry in zip.Entries)
			{
				string rel = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
				if (string.IsNullOrEmpty(rel)) continue;
				// GetFullPath collapses '..' segments, so an entry like ../x resolves outside
				// destDir and fails the prefix check below.
				string dest = Path.GetFullPath(Path.Combine(destDir, rel));
				// Zip Slip defense
				if (!dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
					throw new InvalidOperationException("非法 zip 条目（路径越界）：" + entry.FullName);
				// Names ending in a separator are directory entries; a file's parent folders are
				// created first because entries can come in any order.
				if (rel.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					Directory.CreateDirectory(dest);
				}
				else
				{
					string d = Path.GetDirectoryName(dest);
					if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
					// FileMode.Create overwrites existing files, and the open fails if another
					// process holds the file, which is why stale node processes are killed before
					// extraction.
					using (Stream src = entry.Open())
					using (FileStream dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
						src.CopyTo(dst);
				}
			}
		}

		private static string QuoteArg(string a)
		{
			if (string.IsNullOrEmpty(a)) return "\"\"";
			bool needQuote = false;
			foreach (char c in a)
				if (c == ' ' || c == '\t' || c == '"') { needQuote = true; break; }
			// Arguments without spaces, tabs or quotes pass through unchanged, backslashes
			// included; x "y" becomes "x \"y\"".
			if (!needQuote) return a;
			// Backslashes before a quote or before the closing quote are doubled, so a trailing
			// backslash, as in "C:\a b\", does not escape the closing quote.
			return "\"" + Regex.Replace(a, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
		}

		private static string ComputePayloadFingerprint()
		{
			if (_cachedFingerprint != null) return _cachedFingerprint;
			Assembly asm = Assembly.GetExecutingAssembly();
			using (Stream s = asm.GetManifestResourceStream(PayloadRes))
			{
				if (s == null)
					throw new InvalidOperationException(
						"未找到嵌入资源 Loader.payload.zip。构建时请先执行 build.ps1 生成 payload.zip。");
				using (SHA1 sha = SHA1.Create())
				{
					byte[] h = sha.ComputeHash(s);
					// Only the first 8 of SHA1's 20 bytes are kept, as 16 uppercase hex digits
					// with the dashes removed.
					_cachedFingerprint = BitConverter.ToString(h, 0, 8).Replace("-", "");
					return _cachedFingerprint;
				}
			}
		}

		/// 通过 Process.GetProcessesByName("node") 枚举所有 node.exe 进程，
		/// 对那些 MainModule 路径与我们解压出的 node.exe 相同的进程执行 Kill，
		/// 之后清理解压目录下残留的 .~lock 文件。
		private static void KillStaleNodeProcesses(string nodeExePath, Action<string> log)
		{
			try
			{
				// Both paths are lowercased and compared ordinally, so case differences do not
				// prevent a match.
				string targetFull = Path.GetFullPath(nodeExePath).ToLowerInvariant();
				Process[] procs = Process.GetProcessesByName("node");
				bool anyKilled = false;
				foreach (Process p in procs)
				{
					try
					{
						if (p.HasExited) continue;
						// Reading MainModule can throw for processes this one may not inspect; the
						// catch logs it and moves on.
						ProcessModule mod = p.MainModule;
						if (mod == null) continue;
						string modPath = mod.FileName;
						if (modPath == null) continue;
						if (string.Equals(Path.GetFullPath(modPath).ToLowerInvariant(), targetFull, StringComparison.Ordinal))
						{
							Log(log, "[Loader] 发现残留 node 进程 (PID=" + p.Id + ")，强制结束…");
							p.Kill();
							p.WaitForExit(3000);
							anyKilled = true;
						}
					}
					catch (Exception ex)
					{
						// 进程可能已退出、或权限不足（系统进程）；记一笔 log 继续后续枚举。
						Log(log, "[Loader] 无法处理进程 PID=" + p.Id + "：" + ex.Message);
					}
					finally
					{
						try { p.Dispose(); } catch { }
					}
				}
				if (anyKilled)
				{
					// Kill 返回后系统不一定已回收句柄，稍等一下再删残留的 .~lock 文件。
					Thread.Sleep(500);
					try
					{
						string dir = Path.GetDirectoryName(nodeExePath);
						if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
						{
							// Lock files are searched only in node.exe's folder, which is appRoot,
							// and only after at least one kill.
							foreach (string lockFile in Directory.GetFiles(dir, ".~lock*"))
							{
								try { File.Delete(lockFile); Log(log, "[Loader] 已清理残留锁文件：" + Path.GetFileName(lockFile)); }
								catch { /* 某些锁文件会被持续占用，不影响后续 overwrite */ }
							}
						}
					}
					catch { }
				}
			}
			catch (Exception ex)
			{
				// A failure here is only logged; extraction still proceeds and may fail if
				// node.exe is still locked.
				Log(log, "[Loader] 枚举/清理残留进程失败：" + ex.Message);
			}
		}
	}
}
