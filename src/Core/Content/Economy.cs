/*
 * The goods markets trade and the workshops a clan can buy: fixed tables the whole campaign
 * shares. A good's base price is what one unit fetches where a town holds its ordinary stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    public enum GoodCategory { Food, Raw, Crafted }

    /// <summary>
    /// One tradeable good; the Id carries the "good." prefix that workshops and lookups match on.
    /// </summary>
    public sealed class TradeGoodDef
    {
        public string Id = "", Name = "";
        public GoodCategory Category;
        public long BasePrice;
        public double Weight = 1;
    }

    public static class TradeGoods
    {
        /// <summary>
        /// Builds a good and prefixes its id, so G("grain", …) gives the Id "good.grain"; callers
        /// then pass the full prefixed id to Get.
        /// </summary>
        static TradeGoodDef G(string id, string name, GoodCategory category, long price, double weight)
        {
            return new TradeGoodDef { Id = "good." + id, Name = name, Category = category, BasePrice = price, Weight = weight };
        }

        /// <summary>Every good, food first, then raw materials, then workshop goods.</summary>
        public static readonly IReadOnlyList<TradeGoodDef> All = new[]
        {
            G("grain", "Grain", GoodCategory.Food, 10, 1), G("fish", "Fish", GoodCategory.Food, 12, 1),
            G("meat", "Meat", GoodCategory.Food, 18, 1), G("olives", "Olives", GoodCategory.Food, 14, 1),
            G("grapes", "Grapes", GoodCategory.Food, 14, 1), G("dates", "Dates", GoodCategory.Food, 16, 1),
            G("wool", "Wool", GoodCategory.Raw, 12, 1), G("hides", "Hides", GoodCategory.Raw, 14, 1),
            G("timber", "Timber", GoodCategory.Raw, 12, 2), G("ore", "Ore", GoodCategory.Raw, 20, 2),
            G("silver", "Silver", GoodCategory.Raw, 50, 1), G("fur", "Fur", GoodCategory.Raw, 40, 1),
            G("horses", "Horses", GoodCategory.Raw, 120, 1),
            G("cloth", "Cloth", GoodCategory.Crafted, 55, 1), G("leather", "Leather", GoodCategory.Crafted, 60, 1),
            G("tools", "Tools", GoodCategory.Crafted, 90, 2), G("jewelry", "Jewelry", GoodCategory.Crafted, 160, 0.5),
        };

        /// <summary>Null for a null, empty or unknown id.</summary>
        public static TradeGoodDef Get(string id) { return string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(g => g.Id == id); }
        /// <summary>
        /// A null, empty or unknown id makes Get return null, so the category compares as null and
        /// the result is false rather than an exception.
        /// </summary>
        public static bool IsFood(string id) { return Get(id)?.Category == GoodCategory.Food; }
    }

    /// <summary>A workshop turns its inputs from the town market into one unit of its output a day.</summary>
    public sealed class WorkshopTypeDef
    {
        /// <summary>
        /// OutputGoodId is a full prefixed good id such as "good.cloth", so it can go straight to
        /// TradeGoods.Get.
        /// </summary>
        public string Id = "", Name = "", Description = "", OutputGoodId = "";
        public long Cost, OperatingCost;
        /// <summary>
        /// Keys are prefixed good ids, compared ordinally; each value is how many of that good one
        /// unit of output takes.
        /// </summary>
        public Dictionary<string, int> Inputs = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    public static class WorkshopTypes
    {
        /// <summary>
        /// Prefixes "workshop." on the id and "good." on the input and the output, and builds
        /// exactly one input. For example, W("weavery", "Weavery", "wool", 2, "cloth", 1000, 8, …)
        /// gives Id "workshop.weavery", Inputs {"good.wool": 2}, OutputGoodId "good.cloth", Cost
        /// 1000 and OperatingCost 8.
        /// </summary>
        static WorkshopTypeDef W(string id, string name, string input, int count, string output, long cost, long fee, string description)
        {
            return new WorkshopTypeDef { Id = "workshop." + id, Name = name, Cost = cost, OperatingCost = fee, OutputGoodId = "good." + output,
                Inputs = new Dictionary<string, int>(StringComparer.Ordinal) { { "good." + input, count } }, Description = description };
        }

        /// <summary>
        /// Each workshop takes two of a Raw good from TradeGoods and yields a Crafted one, so every
        /// input and output id resolves there.
        /// </summary>
        public static readonly IReadOnlyList<WorkshopTypeDef> All = new[]
        {
            W("weavery", "Weavery", "wool", 2, "cloth", 1000, 8, "Weaves two wool into a bolt of cloth each day."),
            W("tannery", "Tannery", "hides", 2, "leather", 1000, 8, "Tans two hides into leather each day."),
            W("smithy", "Smithy", "ore", 2, "tools", 1500, 10, "Forges two ore into tools each day."),
            W("silversmith", "Silversmith", "silver", 2, "jewelry", 2000, 12, "Works two silver into jewelry each day."),
        };

        /// <summary>
        /// Linear search by the full prefixed id; null for a null, empty or unknown id.
        /// </summary>
        public static WorkshopTypeDef Get(string id) { return string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(w => w.Id == id); }
    }
}
