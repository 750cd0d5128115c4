/*
 * Tests that change the process-wide data folder join the "env" collection, which runs them one at
 * a time. Each of these tests gets its own temp folder, which is deleted afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace Loader.Tests
{
    [CollectionDefinition("env", DisableParallelization = true)]
    public class EnvCollection { }

    /// <summary>Points the user's local application data (XDG_DATA_HOME under Mono) at a fresh folder.</summary>
    internal static class TestEnv
    {
        public static string NewDataHome()
        {
            string dir = Path.Combine(Path.GetTempPath(), "loader-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            return dir;
        }

        public static void Drop(string dir)
        {
            // Delete errors are ignored so that cleanup never fails a test.
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
