namespace SolneRix.License
{
    /// <summary>服务档位（四档）。</summary>
    internal sealed class TierInfo
    {
        public ServiceTier Tier;
        public string Name;
        public int MaxMonthlyOrders;
        public int MaxCarriers;
        public string Description;
        public int Price;

        public static readonly TierInfo[] All = new[]
        {
            new TierInfo { Tier = ServiceTier.Entry,     Name = "入门档", MaxMonthlyOrders = 50000,  MaxCarriers = 3, Description = "≤ 5万单/月，限 3 家承运商", Price = 199 },
            new TierInfo { Tier = ServiceTier.Mainstream, Name = "主流档",  MaxMonthlyOrders = 100000, MaxCarriers = 0, Description = "5-10万单/月，不限次重算", Price = 299 },
            new TierInfo { Tier = ServiceTier.Growth,    Name = "成长档", MaxMonthlyOrders = 150000, MaxCarriers = 0, Description = "10-15万单/月，不限承运商扩展", Price = 399 },
            new TierInfo { Tier = ServiceTier.Enterprise, Name = "企业档", MaxMonthlyOrders = 0,       MaxCarriers = 0, Description = "≥ 15万单/月，多店铺合并核对", Price = 599 },
        };

        /// <summary>
        /// Bounds are inclusive: 50000 gives Entry, 50001 gives Mainstream and 150001 gives
        /// Enterprise. Zero or negative also maps to Enterprise, whose MaxMonthlyOrders is 0.
        /// </summary>
        public static TierInfo FromMaxOrders(int maxOrders)
        {
            if (maxOrders <= 0) return All[3];
            if (maxOrders <= 50000) return All[0];
            if (maxOrders <= 100000) return All[1];
            if (maxOrders <= 150000) return All[2];
            return All[3];
        }
    }
}
