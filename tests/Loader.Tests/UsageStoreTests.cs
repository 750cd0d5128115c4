/*
 * Tests UsageStore. It keeps per-carrier order counts for the current month in license.usage.json
 * under the data folder, signs that file with LicenseGate.Mac, remembers which folders were
 * already counted, and takes the monthly limit from the licence.
 */
using System;
using System.IO;
using SolneRix.Crypto;
using SolneRix.License;
using Xunit;

namespace Loader.Tests
{
    [Collection("env")]
    public class UsageStoreTests : IDisposable
    {
        private readonly string _home = TestEnv.NewDataHome();
        private readonly byte[] _secret = SecretXor.GetSecret();
        private string UsagePath => Path.Combine(LicenseStore.BaseDir, "license.usage.json");

        public void Dispose() { TestEnv.Drop(_home); }

        [Fact]
        public void OrdersAddUpPerMonthAndFoldersAreCountedOnce()
        {
            Assert.Equal(0, UsageStore.GetMonthlyTotal(_secret));
            Assert.False(UsageStore.HasCounted("申通", "/shop/申通"));
            // Marked with a trailing space but found without it, so paths are trimmed before they
            // are compared. The marks are kept per carrier, so the same path under another carrier
            // is not found.
            UsageStore.MarkCounted("申通", "/shop/申通 ");
            UsageStore.AddOrders("申通", 120, _secret);
            UsageStore.AddOrders("批量分析", 30, _secret);
            Assert.True(UsageStore.HasCounted("申通", "/shop/申通"));
            Assert.False(UsageStore.HasCounted("韵达", "/shop/申通"));
            // The month total sums every carrier: 120 + 30 = 150.
            Assert.Equal(150, UsageStore.GetMonthlyTotal(_secret));
            Assert.Equal("", UsageStore.LastLoadWarning);
        }

        [Fact]
        public void EditedFileDoesNotLowerTheMonthAndAnOldMonthStartsAtZero()
        {
            UsageStore.AddOrders("申通", 900, _secret);
            File.WriteAllText(UsagePath, File.ReadAllText(UsagePath).Replace("900", "9"));
            // The edit breaks the signature, so the total reads as int.MaxValue, which blocks use
            // as if the limit were reached, and a warning is set.
            Assert.Equal(int.MaxValue, UsageStore.GetMonthlyTotal(_secret));
            Assert.NotEqual("", UsageStore.LastLoadWarning);
            UsageStore.AddOrders("申通", 1, _secret);
            // A new add does not repair the file; the total stays at the maximum.
            Assert.Equal(int.MaxValue, UsageStore.GetMonthlyTotal(_secret));

            // The same broken file written last month no longer counts.
            File.SetLastWriteTime(UsagePath, DateTime.Now.AddMonths(-1));
            Assert.Equal(0, UsageStore.GetMonthlyTotal(_secret));

            // A well-signed file from an earlier month also starts at zero.
            string body = "2000-01\n申通=500\n";
            // The signed text is the month line followed by one carrier=count line each. A valid
            // signature with an old month field counts as zero.
            File.WriteAllText(UsagePath, "{\"month\":\"2000-01\",\"orders\":{\"申通\":500},\"counted\":[],\"sig\":\""
                + LicenseGate.Mac(body, _secret) + "\"}");
            // The write time is set to now, so only the month field inside the file makes it old.
            File.SetLastWriteTime(UsagePath, DateTime.Now);
            Assert.Equal(0, UsageStore.GetMonthlyTotal(_secret));
            Assert.Equal("", UsageStore.LastLoadWarning);
        }

        [Fact]
        public void MonthlyLimitIsTheLicencesMaxOrders()
        {
            // The limit is MaxOrders for a valid licence, and 0 for an invalid licence or none.
            Assert.Equal(50000, UsageStore.GetMonthlyLimit(new ValidationResult { Valid = true, MaxOrders = 50000 }));
            Assert.Equal(0, UsageStore.GetMonthlyLimit(new ValidationResult { Valid = false, MaxOrders = 50000 }));
            Assert.Equal(0, UsageStore.GetMonthlyLimit(null));
        }
    }
}
