using System;
using System.Collections.Generic;

namespace LorlaVo.Data
{
    /// <summary>
    /// What an opened pack gave, in the form PackRevealPopupController shows: the reward cards and
    /// the currency credited.
    /// </summary>
    [Serializable]
    public class PackRewardsData
    {
        public List<AvatarItemData> items;
        public CurrencyData currency;
    }
}
