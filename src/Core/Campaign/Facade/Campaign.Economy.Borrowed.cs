/*
 * Members of other areas that the economy's files call, in their plainest real form until the
 * owning area writes its own: the unit lookup and the party size limit (armies).
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>A unit of the content pack or of the campaign's own custom content; null when unknown.</summary>
        public UnitDef UnitDef(string id)
        {
            return Content.Units.Get(id) ?? State.CustomContent?.Units?.FirstOrDefault(u => !string.IsNullOrEmpty(id) && u.Id == id);
        }

        /// <summary>30 troops, and one more for each 10 renown of the clan up to 100.</summary>
        public int PartySizeLimit(Party p) { return 30 + (int)Math.Min(70, (State.Clans.Get(p?.ClanId)?.Renown ?? 0) / 10); }
    }
}
