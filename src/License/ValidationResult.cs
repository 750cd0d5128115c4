using System;

namespace SolneRix.License
{
    internal sealed class ValidationResult
    {
        public bool Valid;
        public LicenseError Error;
        public string ErrorMsg;
        public DateTime ExpiryDate;
        public byte FeatureBits;
        public int RemainingDays;
        public bool IsTrial;
        public int MaxRuns;
        public int MaxOrders;
        public int RunsUsed;
        public byte[] LicenseSigPrefix;

        /// <summary>
        /// MaxRuns 0 means unlimited. Otherwise the result is never negative, e.g. MaxRuns 10 with
        /// 12 used gives 0.
        /// </summary>
        public int RunsRemaining => MaxRuns == 0 ? int.MaxValue : Math.Max(0, MaxRuns - this.RunsUsed);
    }
}
