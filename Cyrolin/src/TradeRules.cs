using System;
using UnityEngine;

// Shared trade limits and fee: the client mirrors them to refuse early with
// plain messages; keep them in agreement with the server.
public static class TradeRules
{
        public const int MaxItemsPerOffer = 24;

        // 3% of reserved gold, at least one gold per created order, capped at
        // OrderFeeMax.
        public const float OrderFeePercent = 0.03f;
        public const int OrderFeeMax = 10_000;

        /// <summary>
        /// Zero or negative reserves cost 0. 100 gold costs 3. 10 gold gives 0.3, which rounds to 0
        /// and is raised to 1. 1,000,000 gold gives 30,000, which is capped at 10,000.
        /// </summary>
        public static int OrderFee(long reserved) =>
                reserved <= 0 ? 0 : Math.Max(1,
                        Math.Min(OrderFeeMax, Mathf.RoundToInt(reserved * OrderFeePercent)));
}
