/*
 * Starts the loader: it sets UTF-8 console output and WinForms defaults, allows one GUI instance
 * through a named mutex, and requires a valid license, offering activation and verifying again
 * after saving. With arguments it consumes a trial run and runs the analyzer in this console;
 * without arguments it opens the main window.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SolneRix.License;
using SolneRix.UI;

namespace SolneRix.Loader
{
	internal static class Program
	{
		/// <summary>
		/// The Global prefix makes the mutex visible across user sessions; when that name is
		/// denied, a Local one is used instead.
		/// </summary>
		private const string SingleInstanceMutexName = "Global\\SolneRix_v3_SingleInstance_8F2A4D71-3B6E-4C95-9A07-2E18C5B6F4D2";

		// 进程生命周期内常开的命名互斥体；握有它的 Loader 进程即视为"主窗口已存在"。
		private static Mutex _singleInstanceMutex;

		[STAThread]
		private static int Main(string[] args)
		{
			// Windows 下强制 stdout 设为 UTF-8，防止控制台走 GBK (936) 时输出乱码。
			try { Console.OutputEncoding = Encoding.UTF8; } catch { }
			try
			{
				// 必须在建任何窗口前调用。
				Application.EnableVisualStyles();
			}
			catch { }
			try
			{
				Application.SetCompatibleTextRenderingDefault(false);
			}
			catch { }

			try
			{
				// 单实例守护：探测到其他实例已持有命名互斥体时，
				// 直接退出，避免"第二次打开 exe 后主窗口被遮住"的误解。
				// 仅对 GUI 模式（args 为空）生效；CLI 直接走原逻辑。
				bool isGuiMode = (args == null || args.Length == 0);
				if (isGuiMode)
				{
					bool created;
					try
					{
						// Kept in a static field so the owned mutex lives as long as the process;
						// created is false when another process already made it.
						_singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out created);
					}
					catch (UnauthorizedAccessException)
					{
						// 极少数受限环境下需要换 Local\\ 命名空间。
						if (_singleInstanceMutex != null) { try { _singleInstanceMutex.Close(); } catch { } }
						_singleInstanceMutex = new Mutex(true, "Local\\SolneRix_v3_SingleInstance", out created);
					}
					if (!created)
					{
						try
						{
							MessageBox.Show(
								"快递审计已在运行中，请勿重复打开。\r\n如未看到主窗口，请检查任务栏图标或系统托盘。",
								"程序已打开",
								MessageBoxButtons.OK,
								MessageBoxIcon.Information);
						}
						catch { }
						return 0;
					}
				}

				// 统一先跑一次 LicenseGate.Verify() —— 没有有效 license 就弹激活窗口，
				// 成功后再继续。这样 CLI / GUI 两条路径都有完整的试用期体验。
				ValidationResult lic = LicenseGate.Verify();
				if (!lic.Valid)
				{
					string bytes;
					if (!ActivationForm.RunModal(out bytes))
						return 1; // 用户取消
					LicenseStore.SaveLicense(bytes);
					// 再校验一次，避免写了新文件但实际上无效
					lic = LicenseGate.Verify();
					if (!lic.Valid)
					{
						Console.Error.WriteLine("[Loader] 激活后校验失败：" + lic.ErrorMsg);
						return 1;
					}
				}

				// 许可临近到期：剩余 <=7 天才提示续费。
				if (!(lic.RemainingDays > 7))
				{
					// The check also covers negative values, so 7 remaining days shows the notice
					// and 8 does not.
					RenewNoticeForm.MaybeShow(lic);
				}

				if (args != null && args.Length > 0)
				{
					// The CLI path passes this result, not lic, into the child's environment, and
					// a refused run exits with 2.
					ValidationResult result = LicenseGate.ConsumeRunIfTrial();
					if (!result.Valid)
					{
						Console.Error.WriteLine("[Loader] " + result.ErrorMsg);
						return 2;
					}
					Analyzer.PropagateLicenseEnv(result);
					// Output is not redirected, so node writes straight to this console and the
					// callbacks carry only the loader's own messages; nothing can cancel the run.
					return Analyzer.Run(args, false, ConsoleLog, ConsoleErr, CancellationToken.None);
				}
				else
				{
					// GUI 启动时 license 已经在这里验过，直接再传一份进 MainForm
					// 让它能算剩余天数/试用已用次数并做 UI 显示。
					Analyzer.PropagateLicenseEnv(lic);
					return MainForm.RunModal(lic);
				}
			}
			catch (Exception ex)
			{
				// The key wait keeps a console window open long enough to read the error before
				// exiting with 99.
				Console.Error.WriteLine();
				Console.Error.WriteLine("[Loader] 启动失败：" + ex.Message);
				Console.Error.WriteLine(ex.ToString());
				Console.WriteLine();
				Console.WriteLine("按任意键退出……");
				try { Console.ReadKey(true); } catch { }
				return 99;
			}

		}

		private static void ConsoleLog(string line) { if (line != null) Console.WriteLine(line); }
		private static void ConsoleErr(string line) { if (line != null) Console.Error.WriteLine(line); }
	}
}
