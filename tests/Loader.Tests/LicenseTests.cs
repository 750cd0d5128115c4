/*
 * Checks the licence path in the order the program uses it. LicenseCode.Encode and Decode handle
 * one code, MachineId and Base32 make the machine code, LicenseStore.SaveLicense writes a code
 * into the data folder, and LicenseGate.Verify or ConsumeRunIfTrial re-read and judge what was
 * saved. Because the gate reads from disk, each test saves its code before calling it and relies
 * on the "env" collection so that no other test changes XDG_DATA_HOME meanwhile.
 */
using System;
using System.IO;
using SolneRix.Crypto;
using SolneRix.License;
using Xunit;

namespace Loader.Tests
{
    /// <summary>
    /// Licence gate behind the check: codes are made here from a test-only secret through
    /// LicenseCode.Encode, never from the product's secret. Each test gets its own data folder.
    /// </summary>
    [Collection("env")]
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// Decoding with this key and with SecretXor.GetSecret() must give different results, which
        /// is how the signature tests tell a foreign key from the right one.
        /// </summary>
        private static readonly byte[] TestSecret = System.Text.Encoding.ASCII.GetBytes("test-only secret, not the product's");
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each test and sets the
        /// data folder before LicenseStore is first touched.
        /// </summary>
        private readonly string _home = TestEnv.NewDataHome();

        public void Dispose() { TestEnv.Drop(_home); }

        /// <summary>
        /// Expiry is written as an int in yyyyMMdd form, 30 days after today, and the machine
        /// defaults to this machine's bytes. Only the nonce differs between otherwise equal codes,
        /// which lets a test issue a fresh code.
        /// </summary>
        private static string MakeCode(LicenseKind kind, byte maxRuns, ushort nonce = 1, ushort ordersHundreds = 0, byte[] machine = null)
        {
            return LicenseCode.Encode(new LicensePayload
            {
                MachineId = machine ?? MachineId.GetBytes(),
                ExpiryDate = int.Parse(DateTime.Today.AddDays(30).ToString("yyyyMMdd")),
                FeatureBits = 0x05, Kind = kind, MaxRuns = maxRuns, Nonce = nonce, MaxOrdersHundreds = ordersHundreds
            }, TestSecret);
        }

        [Fact]
        public void ActivationCodeIsCheckedForFormatSignatureAndMachine()
        {
            string code = MakeCode(LicenseKind.Standard, 0, ordersHundreds: 500);
            // Lower case and extra spaces around the dashes still decode, so Decode normalises
            // case and whitespace before it checks anything.
            var ok = LicenseCode.Decode(code.ToLowerInvariant().Replace("-", " - "), TestSecret, MachineId.GetBytes(), DateTime.Now);
            Assert.True(ok.Valid);
            // MaxOrdersHundreds 500 becomes 500 × 100 = 50000 orders.
            Assert.Equal(50000, ok.MaxOrders);
            // An expiry 30 days ahead reports 31, so the expiry day itself is counted.
            Assert.Equal(31, ok.RemainingDays);

            // Both an extra character and a code cut short are reported as format errors, not as
            // signature failures.
            Assert.Equal(LicenseError.InvalidFormat, LicenseCode.Decode(code + "8", TestSecret, MachineId.GetBytes(), DateTime.Now).Error);
            Assert.Equal(LicenseError.InvalidFormat, LicenseCode.Decode(code.Substring(10), TestSecret, MachineId.GetBytes(), DateTime.Now).Error);
            var foreign = LicenseCode.Decode(code, SecretXor.GetSecret(), MachineId.GetBytes(), DateTime.Now);
            Assert.Equal(LicenseError.SignatureFail, foreign.Error);
            Assert.Equal("激活码无效（签名校验失败）", foreign.ErrorMsg);
            // A correctly signed code bound to another machine id (eight zero bytes here) is
            // refused as MachineMismatch.
            var other = LicenseCode.Decode(MakeCode(LicenseKind.Standard, 0, machine: new byte[8]), TestSecret, MachineId.GetBytes(), DateTime.Now);
            Assert.Equal(LicenseError.MachineMismatch, other.Error);
        }

        [Fact]
        public void MachineCodeIsEightStableBytesShownAsGroupedBase32()
        {
            Assert.Equal(MachineId.GetBytes(), MachineId.GetBytes());
            byte[] back;
            // Eight bytes are 64 bits, which need 13 Base32 characters (64 / 5 rounded up). The
            // display groups them 4-4-4-1 with dashes, which is why the last group allows 1 to 4.
            Assert.True(Base32.TryDecode(MachineId.GetDisplay(), out back));
            Assert.Equal(MachineId.GetBytes(), back);
            Assert.Matches("^[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{4}-[A-Z2-7]{1,4}$", MachineId.GetDisplay());
            // '1' is outside the alphabet A–Z and 2–7, so decoding fails.
            Assert.False(Base32.TryDecode("ABCD-1BCD", out back));
        }

        [Fact]
        public void GateRefusesMissingCodeAndRolledBackClock()
        {
            var none = LicenseGate.Verify(TestSecret, DateTime.Now);
            Assert.False(none.Valid);
            Assert.Contains("未激活", none.ErrorMsg);

            LicenseStore.SaveLicense(MakeCode(LicenseKind.Standard, 0));
            Assert.True(LicenseGate.Verify(TestSecret, DateTime.Now).Valid);
            // A clock one minute behind the last check still passes, but one day behind is
            // ClockRollback. The allowed drift lies somewhere between these two.
            Assert.True(LicenseGate.Verify(TestSecret, DateTime.Now.AddMinutes(-1)).Valid);
            var back = LicenseGate.Verify(TestSecret, DateTime.Now.AddDays(-1));
            Assert.False(back.Valid);
            Assert.Equal(LicenseError.ClockRollback, back.Error);
            // The saved code is checked again against the given secret on every Verify.
            Assert.Equal(LicenseError.SignatureFail, LicenseGate.Verify(SecretXor.GetSecret(), DateTime.Now).Error);
        }

        [Fact]
        public void TrialRunsAreCountedUntilUsedUp()
        {
            // MaxRuns 2: each consume adds one to RunsUsed, and a third is refused.
            LicenseStore.SaveLicense(MakeCode(LicenseKind.Trial, 2));
            Assert.Equal(1, LicenseGate.ConsumeRunIfTrial(TestSecret, DateTime.Now).RunsUsed);
            Assert.Equal(2, LicenseGate.ConsumeRunIfTrial(TestSecret, DateTime.Now).RunsUsed);
            var refused = LicenseGate.ConsumeRunIfTrial(TestSecret, DateTime.Now);
            Assert.False(refused.Valid);
            Assert.Equal(LicenseError.TrialExhausted, refused.Error);
            // Verify only reports the count and does not consume a run. An exhausted trial is
            // still valid here and blocks only further runs.
            var verified = LicenseGate.Verify(TestSecret, DateTime.Now);
            Assert.True(verified.Valid);
            Assert.Equal(2, verified.RunsUsed);

            // A new code starts its own count; standard licences are never counted.
            LicenseStore.SaveLicense(MakeCode(LicenseKind.Trial, 2, nonce: 2));
            // Nonce 2 makes a different code, so its count starts again at 1.
            Assert.Equal(1, LicenseGate.ConsumeRunIfTrial(TestSecret, DateTime.Now).RunsUsed);
            LicenseStore.SaveLicense(MakeCode(LicenseKind.Standard, 0));
            Assert.True(LicenseGate.ConsumeRunIfTrial(TestSecret, DateTime.Now).Valid);
        }

        [Fact]
        public void EditedTrialCounterCountsAsUsedUp()
        {
            LicenseStore.SaveLicense(MakeCode(LicenseKind.Trial, 5));
            LicenseGate.ConsumeRunIfTrial(TestSecret, DateTime.Now);
            // The trial counter is a '|'-separated record in the data folder. The middle field is
            // rewritten to 0 and the other two are kept.
            string path = Path.Combine(LicenseStore.BaseDir, "license.trial");
            string[] p = File.ReadAllText(path).Split('|');
            // The changed record no longer matches its stored check, so the gate treats it as used
            // up instead of as reset.
            File.WriteAllText(path, p[0] + "|0|" + p[2]);
            Assert.Equal(LicenseError.TrialExhausted, LicenseGate.ConsumeRunIfTrial(TestSecret, DateTime.Now).Error);
        }
    }
}
