using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>One thing a place sells.</summary>
    public sealed class TradeSell43
    {
        public string Item = "";
        public int Price;
        public int Stack = 1;
    }

    /// <summary>One thing a place buys.</summary>
    public sealed class TradeBuy43
    {
        public string Item = "";
        public int Price;
    }

    /// <summary>
    /// What one place trades in, kept as pure data.
    /// </summary>
    public sealed class TradeStock43
    {
        public readonly List<TradeSell43> Sells = new List<TradeSell43>();
        public readonly List<TradeBuy43> Buys = new List<TradeBuy43>();

        /// <summary>What the place pays for one item, or 0 if it does not buy it.</summary>
        public int BuyPrice(string item)
        {
            // Null, empty and unlisted items all give 0, so a listed price of 0 reads the same as
            // not buying.
            if (string.IsNullOrEmpty(item)) return 0;
            foreach (TradeBuy43 b in Buys)
                if (string.Equals(b.Item, item, StringComparison.Ordinal)) return b.Price;
            return 0;
        }
    }
}
