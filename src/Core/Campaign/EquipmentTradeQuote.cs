/*
 * Holds an equipment trade total and a refusal reason; Ok is true when Reason is null or empty.
 */
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class EquipmentTradeQuote
    {
        public long Total;
        public string Reason = "";
        public bool Ok => string.IsNullOrEmpty(Reason);
    }
}
