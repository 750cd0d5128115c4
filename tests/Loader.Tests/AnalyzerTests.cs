using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SolneRix.Loader;
using Xunit;

namespace Loader.Tests
{
    /// <summary>
    /// Analyzer.Run in this process: unpacks the embedded payload, starts node.exe (the stand-in
    /// that becomes node) and reads its output. Only runs that end before the engine writes
    /// anything are used, since the program folder here is the Mono runtime's.
    /// </summary>
    [Collection("env")]
    public class AnalyzerTests : IDisposable
    {
        private readonly string _home = TestEnv.NewDataHome();

        public void Dispose()
        {
            foreach (var v in new[] { "EE_MODE", "EE_CARRIER", "EE_BILL_FILE", "EE_FEATURE_BITS" })
                Environment.SetEnvironmentVariable(v, null);
            TestEnv.Drop(_home);
        }

        [Fact]
        public void RunUnpacksThePayloadAndReturnsTheEnginesExitCodeAndLines()
        {
            Environment.SetEnvironmentVariable("EE_MODE", "order");
            Environment.SetEnvironmentVariable("EE_CARRIER", "韵达（未授权）");
            Environment.SetEnvironmentVariable("EE_BILL_FILE", "/nonexistent.xlsx");
            Analyzer.PropagateLicenseEnv(new SolneRix.License.ValidationResult { Valid = true, FeatureBits = 1 });
            var lines = new List<string>();
            int code = Analyzer.Run(new[] { "x" }, true, l => { lock (lines) lines.Add(l); }, l => { lock (lines) lines.Add(l); }, CancellationToken.None);
            Assert.Equal(2, code);
            Assert.Contains(lines, l => l.StartsWith("[ERROR] ") && l.Contains("韵达"));
            Assert.Contains(lines, l => l.StartsWith("[Loader] 运行环境就绪"));
            Assert.True(File.Exists(Path.Combine(_home, "SolneRix", "v3.0", "analyze_cli.js")));

            // A cancelled run is stopped and reported as 130.
            using (var cts = new CancellationTokenSource())
            {
                cts.Cancel();
                Assert.Equal(130, Analyzer.Run(new[] { "x" }, true, null, null, cts.Token));
            }
        }
    }
}
